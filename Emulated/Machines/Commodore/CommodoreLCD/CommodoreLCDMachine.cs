/*
 * Runs a 6502 on a fixed 64 KB map: 16 KB of RAM at the bottom and three 16 KB ROM images above
 * it. Every access is masked to 16 bits and sent by Find to the chip that holds the address.
 * Memory has no clocked devices, so Clock and Reset do nothing.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.MOS.CPU.MOS6502;
using Emulated.Machines.Commodore.CommodoreLCD.ROMChips;
using EmulatedMachines.Machine;

namespace Emulated.Machines.Commodore.CommodoreLCD
{
    /// <summary>
    /// Commodore LCD: a 6502 with RAM $0000-$3FFF and its three ROM chips, the calculator
    /// (u105) at $4000, u103 at $8000 and the kernal (u102, with the vectors) at $C000.
    /// </summary>
    public class CommodoreLCDMachine : MachineBase
    {
        private CommodoreLCDMemory mem = new CommodoreLCDMemory();

        public CommodoreLCDMachine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            WindowTitle = "Commodore LCD";
            this.cpu = new Cpu6502(mem);

            ScreenWidth = 480;
            ScreenHeight = 128;
            xFactor = 2;
            yFactor = 2;
        }

        public override void Reset()
        {
            ((Cpu6502)cpu).instructions.Reset();
        }
    }

    public class CommodoreLCDMemory : MachineMemory
    {
        private RAM ram = new RAM(0, 0x4000, "RAM");
        private ROM[] roms =
        {
            new ROM(0x4000, 0x4000, SS_CALC_13apr_u105.Image, "u105"),
            new ROM(0x8000, 0x4000, sizapr_u103.Image, "u103"),
            new ROM(0xC000, 0x4000, kizapr_u102.Image, "u102"),
        };

        private MemoryBase Find(uint address)
        {
            // Past RAM, address >> 14 gives 1 to 3, so subtracting 1 indexes roms; e.g. 0xC123 >>
            // 14 = 3 selects roms[2] (u102). Callers mask to 0xFFFF first, which keeps the index
            // in 0..2.
            return ram.IsMappedAddress(address) ? ram : roms[(address >> 14) - 1];
        }

        public override byte ReadMemory(uint address) => Find(address & 0xFFFF).Read(address & 0xFFFF);

        public override void WriteMemory(uint address, byte value) => Find(address & 0xFFFF).Write(address & 0xFFFF, value);

        public override string GetMemoryName(uint address) => Find(address & 0xFFFF).MemoryName;

        /// <summary>
        /// Everything not in RAM is one of the ROMs.
        /// </summary>
        public override bool IsROM(uint address) => !ram.IsMappedAddress(address & 0xFFFF);

        /// <summary>
        /// The ROM images are fixed when the object is built, so nothing can be loaded and null is
        /// returned.
        /// </summary>
        public override MemoryBase LoadRom(MemoryType type, byte[] bytes) => null;

        public override void Clock(InterruptInfo ii)
        {
        }

        public override void Reset()
        {
        }
    }
}
