/*
 * Base for a machine's address space: subclasses supply byte reads and writes, region names, ROM
 * checks, clocking, reset and ROM loading. The base builds 16-bit accesses out of two byte
 * accesses at address and address+1, in the byte order set with SetEndian; until that call the
 * field keeps the enum's default value. Subclasses can set MemoryUnavailable to report an access
 * that hit no mapped region. The 32-bit word methods and LoadCartridge do nothing unless a
 * subclass overrides them.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.Common.Memory
{
    public abstract class MachineMemory
    {
        public bool MemoryUnavailable { get; set; }
        private Endian endian;
        public abstract MemoryBase LoadRom(MemoryType type, byte []bytes);

        public abstract bool IsROM(uint address);
        public void SetEndian(Endian e)
        {
            endian = e;
        }

        public abstract void WriteMemory(uint address, byte value);

        public virtual string GetMemoryName32(uint address)
        {
            return address.ToString();
        }

              
        public virtual ushort ReadMemoryW(uint address)
        {
            byte lo = ReadMemory(address);
            byte hi = ReadMemory(address+1);
            return ConvertToEndianWord(lo, hi);
        }

        /// <summary>
        /// lo is the byte from the lower address. With 0x34 there and 0x12 above it, Little gives
        /// 0x1234 and any other order gives 0x3412.
        /// </summary>
        public ushort ConvertToEndianWord(byte lo, byte hi)
        {
            ushort ret;
            if (endian == Endian.Little)
            {
                ret = (ushort)((hi << 8) | lo);
            }
            else
            {
                ret = (ushort)((lo << 8) | hi);
            }
            return ret;
        }

        public virtual void WriteMemoryW(uint address, ushort word)
        {
            if (endian == Endian.Little)
            {
                WriteMemory(address, LO(word));
                WriteMemory(address+1, HI(word));
                return;
            }
            WriteMemory(address, HI(word));
            WriteMemory(address+1, LO(word));
        }

        /// <summary>
        /// Returns the byte that WriteMemoryW stores at the lower address: the low byte for Little
        /// and the high byte otherwise.
        /// </summary>
        public byte GetEndianLO(ushort word)
        {
            if (endian == Endian.Little)
            {
                return LO(word);
            }
            else
            {
                return HI(word);
            }
        }
        public byte GetEndianHI(ushort word)
        {
            if (endian == Endian.Little)
            {
                return HI(word);
            }
            else
            {
                return LO(word);
            }
        }

        public abstract byte ReadMemory(uint address);

        public abstract string GetMemoryName(uint address);

        public virtual void WriteMemory32W(uint address, ushort word, bool isByte = false)
        {
        }

        public virtual ushort ReadMemory32W(uint address, bool isByte = false)
        {
            return 0;
        }

        private byte LO(ushort value)
        {
            return(byte)(value & 0xFF);

        }
        private byte HI(ushort value)
        {
            return (byte)(value >> 8);
        }
        public abstract void Clock(InterruptInfo ii);
        public abstract void Reset();

        public virtual bool LoadCartridge(byte []code)
        {
            return false;
        }
    }
}
