/*
 * Models a machine whose whole address space is one RAM block that starts at address 0 and has the
 * size given to the constructor. Reads outside that block return 0xFF and writes there are
 * dropped, and both set MemoryUnavailable so the caller can tell an unmapped access from real
 * data. ROM and RAM loads both copy into the same RAM, and IsROM is false for every address.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.Common.Memory
{
    public class GenericMachineMemory : MachineMemory
    {
        private RAM ram;
        public GenericMachineMemory(uint memsize)
        {
            ram = new RAM(0, memsize, "RAM");
        }
        public override void Clock(InterruptInfo ii)
        {
        }
        public override MemoryBase LoadRom(MemoryType type, byte []bytes)
        {
            // The memory type is ignored: the image is placed at offset 0, and null tells the
            // caller that RAM.Load refused it.
            if (ram.Load(0, bytes))
            {
                return ram;
            }
            return null;
        }
        public bool LoadRAM(uint offset, byte []bytes)
        {
            return ram.Load(offset, bytes); 
        }
        public override void Reset()
        {
            ram.Reset();
        }

        public override byte ReadMemory(uint address)
        {
            MemoryUnavailable = false;
            if (ram.IsMappedAddress(address))
            {
                return ram.Read(address);
            }
            MemoryUnavailable = true;
            return 0xFF;
        }

        public override void WriteMemory(uint address, byte value)
        {
            MemoryUnavailable = false;
            if (ram.IsMappedAddress(address))
            {
                ram.Write(address, value);
                return;
            }
            MemoryUnavailable = true;
        }


        public override string GetMemoryName(uint address)
        {
            if (ram.IsMappedAddress(address))
            {
                return ram.MemoryName;
            }
            return "(NULL)";
        }

        public override bool IsROM(uint address)
        {
            return false;
        }
    }
}
