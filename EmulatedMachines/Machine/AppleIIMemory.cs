using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// Apple II memory map: RAM $0000-$BFFF, the keyboard soft switch at $C000 (the last key with
    /// bit 7 set until the strobe at $C010 is read or written) and ROM $D000-$FFFF.
    /// </summary>
    public class AppleIIMemory : MachineMemory
    {
        private RAM ram = new RAM(0, 0xC000, "RAM");
        // Blank placeholder for the monitor and BASIC ROMs.
        private ROM rom = new ROM(0xD000, 0x3000, new byte[0x3000], "ROM");
        public byte Keyboard;

        public override byte ReadMemory(uint address)
        {
            if (ram.IsMappedAddress(address)) return ram.Read(address);
            if (rom.IsMappedAddress(address)) return rom.Read(address);
            if (address == 0xC000) return Keyboard;
            if (address == 0xC010) Keyboard &= 0x7F;
            return 0;
        }

        public override void WriteMemory(uint address, byte value)
        {
            if (ram.IsMappedAddress(address)) ram.Write(address, value);
            else if (address == 0xC010) Keyboard &= 0x7F;
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            return null;
        }

        public override bool IsROM(uint address)
        {
            return address >= 0xD000;
        }

        public override string GetMemoryName(uint address)
        {
            if (ram.IsMappedAddress(address)) return ram.MemoryName;
            if (rom.IsMappedAddress(address)) return rom.MemoryName;
            return "I/O";
        }

        public override void Clock(InterruptInfo ii)
        {
        }

        public override void Reset()
        {
            Keyboard = 0;
        }
    }
}
