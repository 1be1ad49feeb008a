using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.MOS.Video.VicI;

namespace EmulatedMachines.Commodore.Vic20
{
    /// <summary>
    /// VIC-20 memory map: RAM $0000-$7FFF, the character ROM at $8000, the VIC-I at $9000
    /// (mirrored to $90FF), colour RAM at $9400-$97FF, BASIC at $C000 and the KERNAL at $E000.
    /// The VIC-I sees $0000-$1FFF of its own space at $8000 and $2000-$3FFF at $0000.
    /// </summary>
    public class Vic20Memory : MachineMemory
    {
        private RAM ram = new RAM(0, 0x8000, "RAM");
        // Blank placeholders for the character, BASIC and KERNAL ROMs.
        private ROM charRom = new ROM(0x8000, 0x1000, new byte[0x1000], "Character");
        private ROM basicRom = new ROM(0xC000, 0x2000, new byte[0x2000], "Basic");
        private ROM kernalRom = new ROM(0xE000, 0x2000, new byte[0x2000], "Kernal");
        private ColorRAM colorRam = new ColorRAM(0x9400, 0x400);
        public MOS6561 Vic = new MOS6561(0x9000, 0x100);

        public Vic20Memory()
        {
            Vic.Fetch = a => ReadMemory((uint)((a & 0x2000) != 0 ? a & 0x1FFF : 0x8000 | a));
            Vic.FetchColor = offset => colorRam.Read(0x9400u + offset);
        }

        private MemoryBase Find(uint address)
        {
            address &= 0xFFFF;
            foreach (MemoryBase m in new MemoryBase[] { ram, charRom, Vic, colorRam, basicRom, kernalRom })
                if (m.IsMappedAddress(address))
                    return m;
            return null;
        }

        public override byte ReadMemory(uint address)
        {
            return Find(address)?.Read(address & 0xFFFF) ?? 0xFF;
        }

        public override void WriteMemory(uint address, byte value)
        {
            Find(address)?.Write(address & 0xFFFF, value);
        }

        public override string GetMemoryName(uint address)
        {
            return Find(address)?.MemoryName ?? "(NULL)";
        }

        public override bool IsROM(uint address)
        {
            return Find(address) is ROM;
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            return null;
        }

        public override void Clock(InterruptInfo ii)
        {
            Vic.Clock(ii);
        }

        public override void Reset()
        {
            Vic.Reset();
        }
    }
}
