/*
 * Allocates a pixel buffer sized as Screen sizes it, but drawScreen fills all of it with one fixed
 * colour value and reads no display memory, and Output has an empty body, so port writes change
 * nothing here.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;
using Emulated.HW.Zilog.CPU.Z80;

namespace EmulatedMachines.Sinclair.ZXSpectrum.Chips
{
    internal class ScreenV3
    {
        uint[] screen;
        int bordertop = 20;
        int borderbottom = 20;
        int bordersides = 20;

        CpuZ80 cpu = null;

        public int Height = 0;
        public int Width = 0;
        bool RenderBorder = false;


        public ScreenV3(CpuBase cpu, bool renderBorder, bool switchColors, int borderTop=48, int borderBottom=56, int borderSide=64)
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
        /// <summary>
        /// Coordinates are buffer coordinates with no border offset, unlike Screen.SetPixel.
        /// </summary>
        private void SetPixel(int x, int y, uint fgColor)
        {
            screen[x + (y * Width)] = fgColor;
        }

        /// <summary>
        /// Writes every one of the Height*Width entries, 113,664 with the default borders, on each
        /// call to drawScreen.
        /// </summary>
        private void Refresh()
        {
            uint bgColor = 0xFFCD00CD;
            for(int j = 0; j < Height; j++)
            {
                for(int i=0;i<Width;i++)
                {
                    SetPixel(i, j, bgColor);
                }
            }
        }
        internal uint[] drawScreen(bool flash)
        {
            Refresh();
            return screen;
        }
        internal void Output(ushort iOPort, byte iOValue, int totalTStates)
        {            
        }
    }
}
