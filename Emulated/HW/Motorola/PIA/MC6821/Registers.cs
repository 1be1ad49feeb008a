namespace Emulated.HW.Motorola.PIA.MC6821
{
    /// <summary>
    /// Offsets 0 to 3 alternate data and control registers, port A first and then port B.
    /// </summary>
    public enum Registers
    {
        PeripheralRegisterA = 0,
        ControlRegisterA = 1,
        PeripheralRegisterB = 2,
        ControlRegisterB = 3,
    }
}
