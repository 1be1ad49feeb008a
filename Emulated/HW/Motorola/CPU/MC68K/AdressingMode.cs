/*
 * Byte values put the three-bit mode in bits 3 to 5 and, for mode 7, the register field in bits 0
 * to 2; for example, AbsLong is 0b111_001, which is 0x39.
 */
namespace Emulated.HW.Motorola.CPU.MC68K
{
    public enum AdressingMode : byte
    {
        DataRegisterDirect = 0b00_000_000,

        AddressRegisterDirect = 0b00_001_000,

        AddressIndirect = 0b00_010_000,

        AddressIndirectPostIncrement = 0b00_011_000,

        AddressIndirectPostDecrement = 0b00_100_000,

        AddressRegisterIndirectwithDisplacement = 0b00_101_000,

        AddressRegisterIndirectwithIndex = 0b00_110_000,

        /// <summary>
        /// The mode 7 members differ only in their low three bits: 000 short, 001 long, 010 and 011
        /// PC-relative, and 100 immediate.
        /// </summary>
        AbsoluteShort = 0b00_111_000,

        AbsLong = 0b00_111_001,

        PCRelativewithDisplacement = 0b00_111_010,

        PCRelativewithIndex = 0b00_111_011,

        Immediate = 0b00_111_100,

        /// <summary>
        /// NOT_USED is 0xFF, outside the range of encoded modes.
        /// </summary>
        NOT_USED = 0xff,
    }
}
