using Emulated.HW.Common.Memory;
using Emulated.HW.DEC.CPU.PDP11;
using Emulated.HW.DEC.UniBus;
using Emulated.HW.Memory;

namespace Emulated.Machines.Digital.PDP11
{
    /// <summary>
    /// PDP-11 physical memory: RAM from 0 up to the configured size, and the I/O page (0x3FE000 and
    /// up, 22-bit) where each UNIBUS device answers on UniBusAddressBase..+UniBusAddressLength.
    /// The CPU accesses it through ReadMemory32W/WriteMemory32W; an address nothing answers is a
    /// bus error (trap to 4). The debugger's byte access never traps.
    /// </summary>
    public class PDP11Memory : MachineMemory
    {
        private const uint IOPageStart = 0x3FE000;

        private byte[] ram;
        internal List<UniBusDeviceBase> devices = new List<UniBusDeviceBase>();
        internal CpuPDP11 cpu;

        public PDP11Memory(uint size)
        {
            ram = new byte[Math.Min(size, (uint)RegistersMMU.MAX_MEMORY)];
        }

        public uint Size => (uint)ram.Length;

        /// <summary>
        /// The device whose range holds the address; the smallest range wins, so a device that
        /// covers the whole page (CPU MEM) only gets what no other device answers.
        /// </summary>
        internal UniBusDeviceBase GetDevice(uint address)
        {
            UniBusDeviceBase found = null;
            foreach (UniBusDeviceBase d in devices)
            {
                if (address >= d.UniBusAddressBase && address < d.UniBusAddressBase + d.UniBusAddressLength)
                {
                    if (found == null || d.UniBusAddressLength < found.UniBusAddressLength)
                        found = d;
                }
            }
            return found;
        }

        public override ushort ReadMemory32W(uint address, bool isByte = false)
        {
            if (address < ram.Length)
            {
                if (isByte)
                    return ram[address];
                address &= 0xFFFFFFFE;
                return (ushort)(ram[address] | (ram[address + 1] << 8));
            }
            UniBusDeviceBase d = GetDevice(address);
            if (d != null)
                return (ushort)(isByte ? d.Read(address) : d.ReadW(address));
            BusError(address);
            return 0;
        }

        public override void WriteMemory32W(uint address, ushort word, bool isByte = false)
        {
            if (address < ram.Length)
            {
                if (isByte)
                {
                    ram[address] = (byte)word;
                    return;
                }
                address &= 0xFFFFFFFE;
                ram[address] = (byte)word;
                ram[address + 1] = (byte)(word >> 8);
                return;
            }
            UniBusDeviceBase d = GetDevice(address);
            if (d != null)
            {
                if (isByte)
                    d.Write(address, (byte)word);
                else
                    d.WriteW(address, word);
                return;
            }
            BusError(address);
        }

        /// <summary>
        /// Non-existent memory below the I/O page sets CPUERR bit 5, a UNIBUS timeout on the page
        /// bit 4; both trap to 4.
        /// </summary>
        private void BusError(uint address)
        {
            if (cpu == null)
                return;
            cpu.regs.CPUError |= address >= IOPageStart ? Registers.CPUError_UNIBUSTimeout : Registers.CPUError_NoneExistentMemory;
            cpu.Trap(CpuPDP11.TRAP_BUS, CpuTrapFlags.Flag.NONE, CpuPDP11.TrapReason.FAULT, address);
        }

        public override byte ReadMemory(uint address)
        {
            MemoryUnavailable = false;
            if (address < ram.Length)
                return ram[address];
            UniBusDeviceBase d = GetDevice(address);
            if (d != null)
                return (byte)d.Read(address);
            MemoryUnavailable = true;
            return 0;
        }

        public override void WriteMemory(uint address, byte value)
        {
            MemoryUnavailable = false;
            if (address < ram.Length)
            {
                ram[address] = value;
                return;
            }
            UniBusDeviceBase d = GetDevice(address);
            if (d != null)
            {
                d.Write(address, value);
                return;
            }
            MemoryUnavailable = true;
        }

        public override string GetMemoryName(uint address)
        {
            if (address < ram.Length)
                return "RAM";
            UniBusDeviceBase d = GetDevice(address);
            return d != null ? d.MemoryName : "(NULL)";
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            return null;
        }

        public override bool IsROM(uint address)
        {
            return false;
        }

        public override void Clock(InterruptInfo ii)
        {
            foreach (UniBusDeviceBase d in devices)
                d.Clock(ii);
        }

        public override void Reset()
        {
            foreach (UniBusDeviceBase d in devices)
                d.Reset();
        }
    }
}
