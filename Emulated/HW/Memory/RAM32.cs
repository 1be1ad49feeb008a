/*
 * Backs a region of MemoryBase32 with a byte array indexed by the bus address minus the start.
 * Out-of-range accesses are absorbed rather than thrown.
 */
namespace Emulated.HW.Memory
{
    public class RAM32 : MemoryBase32
    {
        private byte[] memory;

        public RAM32(uint start_address, uint length, byte[] ram_data, string name) : base(start_address, length, name)
        {
            memory = new byte[length];
            ram_data.CopyTo(memory, 0);
        }

        /// <remarks>
        /// To be called from derived classes
        /// </remarks>
        public RAM32(uint start_address, uint length, string name) : base(start_address, length, name)
        {
            memory = new byte[length];
        }

        public void ClearMemory(byte value = 0)
        {
            for (int j = 0; j < memory.Length; ++j)
                memory[j] = value;
        }

        public override uint Read(uint address)
        {
            try
            {
                // Any address outside the array, including one below the start (which wraps as a
                // uint), returns 0.
                return memory[address - StartAddress];
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        public override void Reset()
        {
        }

        public override bool Write(uint address, byte value)
        {
            try
            {
                // An out-of-range write stores nothing and returns false.
                memory[address - StartAddress] = value;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
