/*
 * Maps a named region like MemoryBase, but Read returns a uint and Write reports success as a
 * bool. ReadZ and WriteZ add the start address to an offset without any masking, and
 * IsMappedAddress can be overridden.
 */
namespace Emulated.HW.Memory
{
    public abstract class MemoryBase32
    {
        protected uint _startAddress;
        protected uint _length;

        public uint StartAddress => _startAddress;
        public uint Length => _length;
        public string MemoryName => _memoryName;

        protected string _memoryName = string.Empty;
        public MemoryBase32(uint start_address, uint length, string name)
        {
            _memoryName = name;
            _startAddress = start_address;
            _length = length;
        }

        public abstract void Reset();

        public abstract uint Read(uint address);

        public uint ReadZ(uint address)
        {
            return Read(address + _startAddress);
        }

        public abstract bool Write(uint address, byte value);

        public bool WriteZ(uint address, byte value)
        {
            return Write(address + _startAddress, value);
        }

        public virtual bool IsMappedAddress(uint address)
        {
            // Inclusive range: start 0x100 with length 0x10 maps 0x100 to 0x10F.
            if (address >= _startAddress && address <= _startAddress + _length - 1)
                return true;
            else
                return false;
        }

        public void ResetStartAddress(uint romStartAddress)
        {
            _startAddress = romStartAddress;
        }
    }
}
