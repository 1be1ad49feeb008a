/*
 * Renders the 256x192 display memory into a row-major pixel buffer of uint colours, optionally
 * inside a border. drawScreen fills the buffer with the colour last set through WritePort and then
 * redraws every bitmap byte, taking ink and paper from each byte's attribute cell. Flash and
 * _Memory_OnWrite redraw only the affected bytes or 8x8 cells, and the write path uses
 * FlashStateInverse, the flash phase of the last drawScreen. In Table_Colors, entries 8-15 form
 * the BRIGHT row.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;
using Emulated.HW.Zilog.CPU.Z80;
using System;
using System.IO;

namespace EmulatedMachines.Sinclair.ZXSpectrum.Chips
{
    internal class Screen
    {
        int bordertop = 20;
        int borderbottom = 20;
        int bordersides = 20;
        public double tstatesperpixel = 0.58;

        bool FlashStateInverse = false;

        CpuZ80 cpu = null;

        public int Height = 0;
        public int Width = 0;
        bool RenderBorder = false;

        uint[] screen;

        uint[] Table_Colors =
            {
            0xFF000000, 0xFFCD0000, 0xFF0000CD, 0xFFCD00CD, 0xFF00CD00, 0xFFCDCD00, 0xFF00CDCD, 0xFFCDCDCD,
            0xFF000000, 0xFFFF0000, 0xFF0000FF, 0xFFFF00FF, 0xFF00FF00, 0xFFFFFF00, 0xFF00FFFF, 0xFFFFFFFF
            };

        uint BackColor = 0;


        /// <summary>
        /// With the default borders the buffer is 384 columns by 296 rows (256+2*64, 192+48+56);
        /// without a border it is exactly 256x192.
        /// </summary>
        public Screen(CpuBase cpu, bool renderBorder, bool switchColors, int borderTop=48, int borderBottom=56, int borderSide=64)
        {
            this.RenderBorder = renderBorder;
            if (renderBorder)
            {
                bordertop = borderTop;
                borderbottom = borderBottom;
                bordersides = borderSide;
            }
            else
            {
                bordertop = 0;
                borderbottom = 0;
                bordersides = 0;
            }

            Height = 192 + (bordertop + borderbottom);
            Width = 256 + (bordersides * 2);

            screen = new uint[Height * Width];
            this.cpu = (CpuZ80)cpu;
        }

        public void WriteFileSCR(string FileName)
        {
            FileStream FS = new FileStream(FileName, FileMode.Create);
            FS.Close();
        }

        public void ReadFileSCR(string FileName)
        {
            FileStream FS = new FileStream(FileName, FileMode.Open);
            if (FS.Length != 6912) throw new Exception("Invalid file size.");
            FS.Close();
        }

        /// <summary>
        /// Scans the 768 attribute bytes and redraws the eight pixel rows of each cell whose bit 7
        /// is set, swapping ink and paper when flashState is true.
        /// </summary>
        public void Flash(bool flashState)
        {
            for (ushort Address = 0x5800; Address < 0x5B00; Address++)
                if ((cpu.Memory.ReadMemory(Address) & 0x80) != 0)
                {
                    uint Foreground, Background;
                    GetColorsFromAttributeAddress(Address, flashState, out Foreground, out Background);
                    Draw8Bytes(GetPixelAddressFromAttributeAddress(Address), Foreground, Background);
                }
        }

        public void Refresh(bool flash)
        {
            for (ushort Address = 0x4000; Address < 0x5800; Address++) 
                DrawSingleByte(Address, flash);
        }

        public uint[] drawScreen(bool flash)
        {
            // Kept so that later redraws on memory writes use the same flash phase as this frame.
            FlashStateInverse = flash;
            // The border takes the colour last written to port FE; the 256x192 picture sits inside it.
            Array.Fill(screen, BackColor);
            Refresh(flash);
            return screen;
        }

        public void DrawSingleByte(ushort Address, bool flash)
        {
            byte Value = cpu.Memory.ReadMemory(Address);
            ushort addr = (ushort)(Address - (16384));

            byte x = (byte)(addr & (32 - 1)); //cols 32
            byte tmp = (byte)(addr >> 5); //rows 192
            // Bitmap offsets interleave rows: the top two row bits, then the low three, then the
            // middle three. For example, 0x4020 has tmp 1, giving y 8, and 0x4100 has tmp 8,
            // giving y 1.
            byte y = (byte)((tmp & (64 + 128)) + ((tmp & 7) << 3) + ((tmp >> 3) & 7));

            uint Foreground, Background;
            GetColorsFromPixelAddress(Address, flash, out Foreground, out Background);

            for (byte j = 0; j < 8; j++)
            {
                byte px = (byte)((x << 3) | (j)); //x * 8 + j
                // Bit 7 is the leftmost of the eight pixels.
                byte w = (byte)(128 >> j);

                if ((Value & w) != 0)
                    SetPixel(px, y, Foreground);
                else
                    SetPixel(px, y, Background);
            }
        }
        /// <summary>
        /// Only the low byte of the value reaches WritePort.
        /// </summary>
        internal void Output(ushort iOPort, ushort iOValue, int totalTStates)
        {
            WritePort(iOPort, (byte)iOValue);            
        }


        /// <summary>
        /// Same address decoding as the other overload, but it uses colours supplied by the caller
        /// instead of reading the attribute.
        /// </summary>
        public void DrawSingleByte(ushort Address, uint fgColor, uint bgColor)
        {
            byte Value = cpu.Memory.ReadMemory(Address);
            ushort addr = (ushort)(Address - (16384));

            byte x = (byte)(addr & (32 - 1)); //cols 32
            byte tmp = (byte)(addr >> 5); //rows 192
            byte y = (byte)((tmp & (64 + 128)) + ((tmp & 7) << 3) + ((tmp >> 3) & 7));

            for (byte j = 0; j < 8; j++)
            {
                byte px = (byte)((x << 3) | (j)); //x * 8 + j
                byte w = (byte)(128 >> j);


                if ((Value & w) != 0)
                {
                    SetPixel(px, y, fgColor);
                }
                else
                {
                    SetPixel(px, y, bgColor);
                }
            }
        }

        private void SetPixel(byte x, byte y, uint fgColor)
        {
            // Shifts past the left and top border. With the default borders, pixel (0,0) lands at
            // 64 + 48*384 = 18496.
            screen[x + bordersides + ((y + bordertop) * Width)] = fgColor;
        }

        public void Draw8Bytes(ushort Address, uint fgColor, uint bgColor)
        {
            // The eight pixel rows of a character cell lie 256 bytes apart, so OR-ing l<<8 steps
            // through them; Address must have bits 8-10 clear, as
            // GetPixelAddressFromAttributeAddress returns.
            for (ushort l = 0; l < 8; l++) DrawSingleByte((ushort)(Address | (l << 8)), fgColor, bgColor);
        }

        public ushort GetPixelAddressFromAttributeAddress(ushort AttributeAddress)
        {
            ushort Offset = (ushort)(AttributeAddress - 0x5800);
            // Bits 8-9 of the attribute offset give the screen third and move to bits 11-12, while
            // the low byte keeps the cell row and column. For example, 0x5820 gives 0x4020 (y 8),
            // and 0x5900 gives 0x4800 (y 64).
            ushort PixelOffset = (ushort)((Offset & (768)) << 3 | Offset & 255);
            return (ushort)(0x4000 + PixelOffset);
        }

        public void GetColorsFromPixelAddress(ushort Address, bool FlashReversed, out uint Foreground, out uint Background)
        {
            ushort Offset = (ushort)(Address - 0x4000);
            // Inverse of the mapping above: 0x4120 (offset 288, y 9) gives (288>>3)&768 = 0 and
            // 288&255 = 32, so attribute 0x5820.
            uint AttributeOffset = (uint)((Offset >> 3) & (768)) | (Offset & 255u);
            GetColorsFromAttribute(cpu.Memory.ReadMemory(AttributeOffset + 0x5800), FlashReversed, out Foreground, out Background);
        }

        public void GetColorsFromAttributeAddress(ushort Address, bool FlashReversed, out uint Foreground, out uint Background)
        {
            GetColorsFromAttribute(cpu.Memory.ReadMemory(Address), FlashReversed, out Foreground, out Background);
        }

        private void GetColorsFromAttribute(byte Attribute, bool FlashReversed, out uint Foreground, out uint Background)
        {
            // Ink is bits 0-2; BRIGHT (bit 6) selects the second table row, as for paper.
            uint Index = (Attribute & 7u) | (((uint)Attribute >> 3) & 8u);
            Foreground = Table_Colors[Index];

            // Paper bits 3-5 plus bit 6 give 0..15.
            uint IndexBack = ((uint)Attribute >> 3) & 15u;
            // For example, attribute 0x47 gives ink index 15 and paper index 8.
            Background = Table_Colors[IndexBack];

            // Colours swap only when the flash phase is on and this attribute has bit 7 set.
            if (FlashReversed && (Attribute & 128) != 0)
            {
                uint t = Foreground;
                Foreground = Background;
                Background = t;
            }
        }

        /// <summary>
        /// Writes below 0x4000 or at 0x5B00 and above are neither stored nor drawn. Memory is
        /// written before redrawing because the draw routines read it back; an attribute write
        /// redraws its whole cell.
        /// </summary>
        private void _Memory_OnWrite(ushort Address, byte Value)
        {
            if (Address >= 0x5B00) return;

            if (Address >= 0x5800)
            {
                cpu.Memory.WriteMemory(Address, Value);
                uint Foreground, Background;
                GetColorsFromAttributeAddress(Address, FlashStateInverse, out Foreground, out Background);
                Draw8Bytes(GetPixelAddressFromAttributeAddress(Address), Foreground, Background);
                return;
            }

            if (Address >= 0x4000)
            {
                cpu.Memory.WriteMemory(Address, Value);
                DrawSingleByte(Address, FlashStateInverse);
                return;
            }
        }

        public bool WritePort(ushort Port, byte Value)
        {
            if ((Port & 1) == 0)
            {
                // Any even port sets the border, and only the low three bits count, so it always
                // uses the non-bright row. It shows at the next drawScreen.
                BackColor = Table_Colors[Value & 7]; return true;
            }
            return false;
        }

    }
}
