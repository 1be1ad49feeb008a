namespace Emulated.HW.Motorola.CPU.MC6809
{
    /// <summary>
    /// Addressing modes 0 to 12, where members ending in W are separate values beside their plain
    /// forms.
    /// </summary>
    public enum AdressingMode
    {
        Inherent,
        Immediate,
        ImmediateW,
        Extended,
        ExtendedW,
        Direct,
        Indexed,
        IndexedA,
        IndexedB,
        IndexedD,
        IndexedW,
        Relative,
        RelativeW
    }
}
