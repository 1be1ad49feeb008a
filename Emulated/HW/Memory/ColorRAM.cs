/*
 * Keeps only the low nibble of each byte passed to Write, so 0xF3 is stored as 0x03.
 */
namespace Emulated.HW.Memory
{
    public class ColorRAM : RAM
    {
        public ColorRAM(uint start_address, uint length) : base(start_address, length, "ColorRAM")
        {
        }

        public override void Write(uint address, byte value)
        {
            base.Write(address, (byte)(value & 0x0F));
        }
    }
}
