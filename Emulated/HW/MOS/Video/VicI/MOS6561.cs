using Emulated.HW.Memory;

namespace Emulated.HW.MOS.Video.VicI
{
    /// <summary>
    /// The VIC-I (PAL): sixteen registers (mirrored through its range) for the screen and colour
    /// memory addresses, the text size, the colours and the four sound voices. It draws a frame of
    /// text at the end of each frame and makes sound samples at SampleRate.
    /// </summary>
    public class MOS6561 : IOMemoryBase
    {
        public const int CyclesPerLine = 71;
        public const int Lines = 312;
        public const int ClockHz = 1108405;
        public const int SampleRate = 44100;

        /// <summary>
        /// Reads a byte of the VIC's 14-bit address space.
        /// </summary>
        public delegate byte FetchMemory(ushort vicAddress);
        public FetchMemory Fetch;
        /// <summary>
        /// Reads a colour nibble, by offset from the start of colour memory ($9400 or $9600).
        /// </summary>
        public FetchMemory FetchColor;

        public uint[] DisplayMemory = new uint[DisplayWidth * DisplayHeight];
        public const int DisplayWidth = 224;
        public const int DisplayHeight = 256;

        static readonly uint[] Palette =
        {
            0x000000, 0xFFFFFF, 0x782922, 0x87D6DD, 0xAA5FB6, 0x55A049, 0x40318D, 0xBFCE72,
            0xAA7449, 0xEAB489, 0xB86962, 0xC7FFFF, 0xEA9FF6, 0x94E089, 0x8071CC, 0xFFFFB2,
        };

        byte[] regs = new byte[16];
        int cycle;
        int line;
        int sampleTimer;
        int[] voiceCounter = new int[4];
        bool[] voiceLevel = new bool[4];
        ushort noise = 0x7FFF;

        /// <summary>
        /// Registers this chip as an I/O range of the given start and length, under the name
        /// "MOS6561".
        /// </summary>
        public MOS6561(uint start_address, uint length) : base(start_address, length, "MOS6561")
        {
        }

        private enum VicIRegs
        {
            reg1 = 0
        }

        public int Columns => regs[2] & 0x7F;
        public int Rows => (regs[3] >> 1) & 0x3F;
        public int CharHeight => (regs[3] & 1) != 0 ? 16 : 8;
        public ushort ScreenAddress => (ushort)(((regs[5] & 0xF0) << 6) | ((regs[2] & 0x80) << 2));
        public ushort CharacterAddress => (ushort)((regs[5] & 0x0F) << 10);
        public ushort ColorOffset => (ushort)((regs[2] & 0x80) << 2);
        public byte BorderColor => (byte)(regs[15] & 0x07);
        public byte BackgroundColor => (byte)(regs[15] >> 4);
        public byte AuxiliaryColor => (byte)(regs[14] >> 4);

        public static uint Color(int index)
        {
            uint rgb = Palette[index & 0x0F];
            // R in the low byte, as the display buffer wants it.
            return 0xFF000000 | ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | (rgb >> 16);
        }

        public override void Reset()
        {
            System.Array.Clear(regs);
            cycle = 0;
            line = 0;
        }

        public override byte Read(uint address)
        {
            int reg = (int)(address - StartAddress) & 0x0F;
            if (reg == 3)
                return (byte)((regs[3] & 0x7F) | ((line & 1) << 7));
            if (reg == 4)
                return (byte)(line >> 1);
            return regs[reg];
        }

        public override void Write(uint address, byte value)
        {
            regs[(address - StartAddress) & 0x0F] = value;
        }

        public override void Clock(InterruptInfo ii)
        {
            ClockSound(ii);
            if (++cycle < CyclesPerLine)
                return;
            cycle = 0;
            if (++line < Lines)
                return;
            line = 0;
            DrawFrame();
            ii.Vsync = true;
        }

        /// <summary>
        /// Voices 1-3 are square waves and voice 4 is noise; each runs at the clock divided by
        /// 256, 128, 64 or 32 and by (128 - its frequency value), and sounds while its bit 7 is set.
        /// </summary>
        private void ClockSound(InterruptInfo ii)
        {
            float sum = 0;
            for (int v = 0; v < 4; v++)
            {
                byte r = regs[10 + v];
                int halfPeriod = (256 >> v) * (128 - (r & 0x7F)) / 2;
                if (++voiceCounter[v] >= halfPeriod)
                {
                    voiceCounter[v] = 0;
                    if (v == 3)
                    {
                        noise = (ushort)((noise >> 1) | (((noise ^ (noise >> 1)) & 1) << 14));
                        voiceLevel[v] = (noise & 1) != 0;
                    }
                    else
                        voiceLevel[v] = !voiceLevel[v];
                }
                if ((r & 0x80) != 0)
                    sum += voiceLevel[v] ? 1 : -1;
            }

            sampleTimer += SampleRate;
            if (sampleTimer < ClockHz)
                return;
            sampleTimer -= ClockHz;
            ii.SoundSample = sum / 4 * (regs[14] & 0x0F) / 15;
            ii.SoundSampleReady = true;
        }

        /// <summary>
        /// Border, then the text area at the screen origin: each character's code from screen
        /// memory, its colour from colour memory (bit 3 selects multicolour) and its pattern from
        /// character memory.
        /// </summary>
        public void DrawFrame()
        {
            System.Array.Fill(DisplayMemory, Color(BorderColor));
            if (Fetch == null || FetchColor == null)
                return;
            int x0 = (regs[0] & 0x7F) * 4 - 32;
            int y0 = regs[1] * 2 - 56;
            bool inverted = (regs[15] & 0x08) == 0;
            for (int row = 0; row < Rows; row++)
            {
                for (int col = 0; col < Columns; col++)
                {
                    int offset = row * Columns + col;
                    byte code = Fetch((ushort)((ScreenAddress + offset) & 0x3FFF));
                    byte color = FetchColor((ushort)((ColorOffset + offset) & 0x3FF));
                    for (int y = 0; y < CharHeight; y++)
                    {
                        byte bits = Fetch((ushort)((CharacterAddress + code * CharHeight + y) & 0x3FFF));
                        for (int x = 0; x < 8; x++)
                        {
                            int fg;
                            if ((color & 0x08) != 0)
                            {
                                int pair = (bits >> (6 - (x & 6))) & 3;
                                fg = pair == 0 ? BackgroundColor : pair == 1 ? BorderColor : pair == 2 ? color & 7 : AuxiliaryColor;
                            }
                            else
                            {
                                bool on = ((bits >> (7 - x)) & 1) != 0;
                                fg = on != inverted ? color & 7 : BackgroundColor;
                            }
                            SetPixel(x0 + col * 8 + x, y0 + row * CharHeight + y, Color(fg));
                        }
                    }
                }
            }
        }

        private void SetPixel(int x, int y, uint color)
        {
            if (x >= 0 && x < DisplayWidth && y >= 0 && y < DisplayHeight)
                DisplayMemory[y * DisplayWidth + x] = color;
        }
    }
}
