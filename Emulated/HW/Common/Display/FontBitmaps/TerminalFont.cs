namespace Emulated.HW.Common.Display.FontBitmaps
{
    /// <summary>
    /// The character bitmaps of a terminal font style: 256 glyphs of 8 x 16 pixels. The glyph
    /// tables of the styles are not in the project, so each is a blank (zero) placeholder.
    /// </summary>
    public class TerminalFont : FontBase
    {
        public int FontHeight => Height;
        public int FontWidth => Width;

        public TerminalFont(FontStyle style)
        {
            Width = 8;
            Height = 16;
            HeightToUse = Height;
            stretchY = 1;
            mapSpaceChar = 0x20;
            glyphs = new ushort[256 * Height];
        }
    }
}
