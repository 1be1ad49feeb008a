namespace Emulated.HW.MOS.CIAv3
{
    /// <summary>
    /// Selects port A (0) or port B (1) for this chip version.
    /// </summary>
    public enum PortType
    {
        PORT_A,
        PORT_B
    }
}
