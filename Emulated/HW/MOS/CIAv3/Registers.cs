namespace Emulated.HW.MOS.CIAv3
{
    /// <summary>
    /// Sixteen offsets fill 0x00 to 0x0F with the same names and values as CIAv2.Regs, so every
    /// 4-bit value maps to a named register.
    /// </summary>
    public enum Registers
    {
        CIA_PRA = 0x00,
        CIA_PRB = 0x01,
        CIA_DDRA = 0x02,
        CIA_DDRB = 0x03,
        CIA_TALO = 0x04,
        CIA_TAHI = 0x05,
        CIA_TBLO = 0x06,
        CIA_TBHI = 0x07,
        CIA_TOD0 = 0x08,
        CIA_TOD1 = 0x09,
        CIA_TOD2 = 0x0A,
        CIA_TOD3 = 0x0B,
        CIA_SDR = 0x0C,
        CIA_ICR = 0x0D,
        CIA_CRA = 0x0E,
        CIA_CRB = 0x0F
    }
}
