namespace Emulated.HW.Motorola.Video.MC6847VDG
{
    /// <summary>
    /// Display modes 0 to 15: two alphanumeric modes, five semigraphic modes, eight graphic modes
    /// in C and R pairs, and then DMA.
    /// </summary>
    internal enum VideoMode
    {
        ALPHA_INTERNAL = 0,
        ALPHA_EXTERNAL,
        SEMI_GRAPHICS_4,
        SEMI_GRAPHICS_6,
        SEMI_GRAPHICS_8,
        SEMI_GRAPHICS_12,
        SEMI_GRAPHICS_24,
        GRAPHICS_1C,
        GRAPHICS_1R,
        GRAPHICS_2C,
        GRAPHICS_2R,
        GRAPHICS_3C,
        GRAPHICS_3R,
        GRAPHICS_6C,
        GRAPHICS_6R,
        DMA,
    };
}
