using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;

namespace EmulatedMachines.CPM.GenericZ80
{
    /// <summary>
    /// 64 KB of RAM laid out as a 64K CP/M 2.2 system: the TPA from 0x100, the kernel (CCP and
    /// BDOS) at 0xDC00 and the monitor (BIOS) at 0xF200. All of it is RAM; the two slots only say
    /// where LoadRom places the kernel and monitor images.
    /// </summary>
    public class GenericZ80Memory : MachineMemory
    {
        public const uint KernelAddress = 0xDC00;
        public const uint MonitorAddress = 0xF200;

        private RAM _ram = new RAM(0, 0x10000, "RAM");

        public override void Clock(InterruptInfo ii)
        {
        }

        public override string GetMemoryName(uint address)
        {
            if (address >= MonitorAddress)
                return "CP/M monitor";
            if (address >= KernelAddress)
                return "CP/M kernel";
            return _ram.MemoryName;
        }

        public override bool IsROM(uint address)
        {
            return false;
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            switch (type)
            {
                case MemoryType.CpmKernel:
                    return _ram.Load(KernelAddress, bytes) ? _ram : null;
                case MemoryType.CpmMonitor:
                    return _ram.Load(MonitorAddress, bytes) ? _ram : null;
            }
            return _ram.Load(0, bytes) ? _ram : null;
        }

        public override byte ReadMemory(uint address)
        {
            return _ram.Read(address & 0xFFFF);
        }

        public override void Reset()
        {
            _ram.Reset();
        }

        public override void WriteMemory(uint address, byte value)
        {
            _ram.Write(address & 0xFFFF, value);
        }
    }
}
