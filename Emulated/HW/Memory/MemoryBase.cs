/*
 * Gives each mapped region a name, a start address and a length, with abstract Read and Write that
 * take full bus addresses. ReadZ and WriteZ take offsets instead: they mask the offset to the
 * configured address width and add the start address. The optional data-bit mask and address width
 * are set after construction, and subclasses apply them.
 */
namespace Emulated.HW.Memory
{
    public abstract class MemoryBase
    {
        protected uint _startAddress;
        protected uint _length;
        /// <summary>
        /// 0 means reads are not masked.
        /// </summary>
        protected uint _dataBitsMask = 0;
        private byte _addressBits;

        public uint StartAddress => _startAddress;
        public uint Length => _length;
        public string MemoryName => _memoryName;

        protected string _memoryName = string.Empty;

        /// <remarks>
        /// To be called from derived classes
        /// </remarks>
        public MemoryBase(uint start_address, uint length, string name)
        {
            _memoryName = name;
            _startAddress = start_address;
            _length = length;
        }

        public abstract void Reset();

        public abstract byte Read(uint address);

        public byte ReadZ(uint address)
        {
            // The offset is masked first and the start address added afterwards, so Read receives
            // a bus address.
            address = filterAddress(address);
            return Read(address + _startAddress);
        }

        public abstract void Write(uint address, byte value);

        public void WriteZ(uint address, byte value)
        {
            address = filterAddress(address);
            Write(address + _startAddress, value);
        }

        public bool IsMappedAddress(uint address)
        {
            address = filterAddress(address);
            // The range is inclusive: start 0xD000 with length 0x400 maps 0xD000 to 0xD3FF.
            if (address >= _startAddress && address <= _startAddress + _length - 1)
                return true;
            else
                return false;
        }

        public void ResetStartAddress(uint romStartAddress)
        {
            _startAddress = romStartAddress;
        }

        /// <summary>
        /// 4 = A device is only connected to 4 bits.
        /// </summary>
        public void SetDataBits(byte bits)
        {
            // 4 gives 0x0F and 8 gives 0xFF; 0 gives a mask of 0, which turns masking off.
            _dataBitsMask = (1U << bits) - 1;
        }

        public void SetAddressBits(sbyte addressBits)
        {
            // A negative width is derived from length: 0x400 gives 10 bits, and 0x300 rounds up to
            // 10.
            if (addressBits < 0)
                _addressBits = CalculateBits((int)_length);
            else
            {
                _addressBits = (byte)addressBits;
            }
        }

        internal uint filterAddress(uint address)
        {
            // A width of 0, the default, passes addresses through unchanged.
            if (_addressBits == 0)
                return address;
            else
            {
                var mask = (1U << _addressBits) - 1;
                return address & mask;
            }
        }

        internal byte CalculateBits(int number)
        {
            return (byte)System.Math.Ceiling(System.Math.Log(number, 2));
        }
    }
}
