/*
 * Backs a region with a byte array sized to its length and indexed by the bus address minus the
 * start. Reads honour the address width and data-bit mask from MemoryBase.
 */
namespace Emulated.HW.Memory
{
    public class RAM : MemoryBase
    {
        private byte[] memory;

        public RAM(uint start_address, uint length, byte[] ram_data, string name) : base(start_address, length, name)
        {
            memory = new byte[length];
            // ram_data longer than length makes CopyTo throw; shorter data leaves the remaining
            // bytes at 0.
            ram_data.CopyTo(memory, 0);
        }

        /// <remarks>
        /// To be called from derived classes
        /// </remarks>
        public RAM(uint start_address, uint length, string name) : base(start_address, length, name)
        {
            memory = new byte[length];
        }

        public void ClearMemory(byte value = 0)
        {
            for (int j = 0; j < memory.Length; ++j)
                memory[j] = value;
        }

        public bool Load(uint offset, byte[] data)
        {
            if (memory == null)
                return false;
            // Bytes are written until the end is reached, then false is returned with the earlier
            // bytes kept: length 0x100, offset 0xF0 and 0x20 bytes write 16 and fail.
            for (int j = 0; j < data.Length; ++j)
            {
                if (offset + j >= memory.Length)
                    return false;
                memory[j + offset] = data[j];
            }
            return true;
        }

        public override byte Read(uint address)
        {
            address = filterAddress(address);
            // An address below the start wraps as a uint and indexes out of range.
            var v = memory[address - StartAddress];
            // The mask applies only on read; Write stores all 8 bits.
            if (_dataBitsMask > 0)
                v &= (byte)_dataBitsMask;
            return v;
        }

        public override void Reset()
        {
        }

        public override void Write(uint address, byte value)
        {
            address = filterAddress(address);
            try
            {
                memory[address - StartAddress] = value;
            }
            catch (System.Exception)
            {
                throw;
            }
        }
    }
}
