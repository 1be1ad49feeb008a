namespace Emulated.HW.Motorola.PIA.MC6821
{
    /// <summary>
    /// Port A is 0 and port B is 1.
    /// </summary>
    public enum PortType
    {
        PORT_A,
        PORT_B
    }
}
