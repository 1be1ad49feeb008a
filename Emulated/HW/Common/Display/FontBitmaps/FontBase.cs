/*
 * Holds a glyph table and returns one character's bit rows. GetFontBits maps space to mapSpaceChar
 * and adds the font's offset when fontNum is positive. It then reads Height/stretchY stored rows
 * per glyph and stretches them to Height rows, leaving odd rows blank when stretchY exceeds 1.
 */
namespace Emulated.HW.Common.Display.FontBitmaps
{
	public class FontBase
	{
		public ushort Height { get; internal set; }
		public ushort HeightToUse { get; internal set; }
		public ushort Width { get; internal set; }
		public ushort stretchY { get; internal set; }
		public bool IncludeBlankSpace { get; internal set; }
		public ushort[] glyphs { get; internal set; }
		public ushort[] fontNumOffset { get; internal set; }
		public ushort mapSpaceChar { get; internal set; }

		public ushort[] GetFontBits(ushort fontValue, int fontNum)
		{
			if (fontValue == 0x20) fontValue = mapSpaceChar;
			int fontOffset = 0;
			if (fontNum > 0 && fontNumOffset != null)
			{
				if (fontNumOffset.Length > fontNum)
				{
					fontOffset = fontNumOffset[fontNum];
				}
				fontValue = (ushort)(fontValue + fontOffset);
			}
			// With Height 16 and stretchY 2, each glyph stores 8 rows, so glyph 3 starts at index
			// 24.
			int fontStart = fontValue * (this.Height / stretchY);
			if (glyphs == null) return null;
			if (fontStart >= glyphs.Length) return null;
			ushort[] fontArray = new ushort[Height];
			for (int i = 0; i < Height; i++)
			{
				int getThisLine = i / stretchY;
				if (stretchY > 1 && i % 2 == 1)
				{
					fontArray[i] = 0;
				}
				else
				{
					fontArray[i] = (ushort)(glyphs[getThisLine + fontStart]);
				}
			}
			return fontArray;
		}

		public FontBase()
		{
		}
	}
}
