using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.TikiData.Video;

namespace EmulatedMachines.CPM.Tiki100
{
    /// <summary>
    /// The Tiki-100 memory banking, set by the system register (port 0x1C): bit 2 clear maps the
    /// 16 KB ROM at 0x0000 (writes there go to the RAM below), bit 6 set maps the 32 KB video RAM
    /// at 0x0000-0x7FFF. The 64 KB RAM fills the rest. After reset the ROM is in and the video RAM
    /// out.
    /// </summary>
    public class Tiki100Memory : MachineMemory
    {
        private RAM ram = new RAM(0, 0x10000, "RAM");
        private RAM rom = new RAM(0, 0x4000, "ROM");
        private TikiDisplay display;
        private byte systemRegister;

        public Tiki100Memory(TikiDisplay display)
        {
            this.display = display;
        }

        bool RomEnabled => (systemRegister & 0x04) == 0;
        bool VideoEnabled => (systemRegister & 0x40) != 0;

        public void SetSystemRegister(byte value)
        {
            systemRegister = value;
        }

        public override void Clock(InterruptInfo ii)
        {
            display.Clock(ii);
        }

        public override string GetMemoryName(uint address)
        {
            address &= 0xFFFF;
            if (VideoEnabled && address < 0x8000)
                return display.MemoryName;
            if (RomEnabled && address < 0x4000)
                return rom.MemoryName;
            return ram.MemoryName;
        }

        public override bool IsROM(uint address)
        {
            address &= 0xFFFF;
            return !(VideoEnabled && address < 0x8000) && RomEnabled && address < 0x4000;
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            return rom.Load(0, bytes) ? rom : null;
        }

        public override byte ReadMemory(uint address)
        {
            address &= 0xFFFF;
            if (VideoEnabled && address < 0x8000)
                return display.Read(address);
            if (RomEnabled && address < 0x4000)
                return rom.Read(address);
            return ram.Read(address);
        }

        public override void WriteMemory(uint address, byte value)
        {
            address &= 0xFFFF;
            if (VideoEnabled && address < 0x8000)
                display.Write(address, value);
            else
                ram.Write(address, value);
        }

        public override void Reset()
        {
            systemRegister = 0;
            display.Reset();
        }
    }
}
