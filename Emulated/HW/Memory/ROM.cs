/*
 * Read-only region: reads come from a copy of the supplied data, with the address width and
 * data-bit mask applied, and writes are ignored.
 */
namespace Emulated.HW.Memory
{
    public class ROM : MemoryBase
    {
        private byte[] memory;

        public ROM(uint start_address, uint length, byte[] rom_data, string romName) : base(start_address, length, romName)
        {
            // A length of 0 takes the size from the data, so a 0x2000-byte image maps 0x2000
            // addresses.
            if (length == 0 && rom_data != null)
            {
                length = (uint)rom_data.Length;
                _length = length;
            }
            memory = new byte[(int)length];
            rom_data.CopyTo(memory, 0);
        }

        public override byte Read(uint address)
        {
            address = filterAddress(address);
            var v = memory[address - StartAddress];
            if (_dataBitsMask > 0)
                v &= (byte)_dataBitsMask;
            return v;
        }

        public override void Reset()
        {
        }

        public override void Write(uint address, byte value)
        {
        }
    }
}
