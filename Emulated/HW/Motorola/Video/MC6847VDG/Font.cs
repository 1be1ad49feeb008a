namespace Emulated.HW.Motorola.Video.MC6847VDG
{
    /// <summary>
    /// The chip's internal character ROM and its semigraphics patterns, 12 rows of 8 pixels per
    /// glyph. Blank placeholders: the ROM image is not part of the project.
    /// </summary>
    internal static class Font
    {
        internal static readonly byte[,] semi_graph_4 = new byte[16, 12];
        internal static readonly byte[,] font_img5x7 = new byte[64, 12];
        internal static readonly byte[,] semi_graph_6 = new byte[32, 12];
    }
}
