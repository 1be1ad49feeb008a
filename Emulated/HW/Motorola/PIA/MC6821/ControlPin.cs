namespace Emulated.HW.Motorola.PIA.MC6821
{
    /// <summary>
    /// Four control lines, CA1 and CA2 then CB1 and CB2, as values 0 to 3.
    /// </summary>
    public enum ControlPin
    {
        CA1,
        CA2,
        CB1,
        CB2,
    }
}
