namespace Emulated.HW.Motorola.PIA.MC6821
{
    /// <summary>
    /// Selects a port's data register (0) or control register (1).
    /// </summary>
    public enum PortRegister
    {
        DATA,
        CONTROL,
    }
}
