namespace Emulated.HW.MOS.CIAv2
{
    /// <summary>
    /// Selects port A (0) or port B (1).
    /// </summary>
    public enum WhichPort
    {
        PortA,
        PortB,
    }
}
