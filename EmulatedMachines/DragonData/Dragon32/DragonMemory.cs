/*
 * Decodes every 16-bit bus address to one block or device through Map, which can also rewrite the
 * address: it folds mirrored PIA registers and moves the vectors down into the BASIC ROM or RAM
 * range. Two flags that other code sets steer Map: allRam (the SAM map type) and rom64Selected
 * (PIA1 PB2). Reset clears both. Reads from unmapped addresses return 0xFF and set
 * MemoryUnavailable. Writes to them are dropped and set the same flag.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.PIA.MC6821;
using Emulated.HW.Motorola.SAM.MC6883;
using EmulatedUtilities.DragonData.Floppy;

namespace EmulatedMachines.DragonData.Dragon32
{
    /// <summary>
    /// The Dragon bus: RAM from $0000, BASIC ROM $8000-$BFFF, DragonDOS ROM $C000-$DFFF, PIA0 at
    /// $FF00 and PIA1 at $FF20 (each mirrored every 4 bytes), DragonDOS at $FF40, the SAM at $FFC0,
    /// and the vectors $FFF0-$FFFF read from the top of the BASIC ROM. The Dragon 64 has 64 KB
    /// RAM: with the SAM map type set the top half is RAM, and PIA1 PB2 picks its BASIC ROM.
    /// ROM images are blank placeholders.
    /// </summary>
    public class DragonMemory : MachineMemory
    {
        internal RAM ram;
        internal ROM basic;
        internal ROM basic64;
        internal ROM dosRom;
        internal MC6821PIA pia0 = new MC6821PIA(0xFF00, 4, "PIA0");
        internal MC6821PIA pia1 = new MC6821PIA(0xFF20, 4, "PIA1");
        internal DragonDOSController dos = new DragonDOSController(0xFF40, 0x20);
        internal MC6883SAM sam = new MC6883SAM(0xFFC0, 32);
        /// <summary>
        /// Has no effect unless RAM is larger than 32 KB.
        /// </summary>
        internal bool allRam;
        /// <summary>
        /// Ignored while basic64 is null, which is the Dragon 32 case unless a Basic_High image was
        /// loaded.
        /// </summary>
        internal bool rom64Selected;

        public DragonMemory(bool dragon64)
        {
            // With 32 KB, the RAM test in Map never passes, so allRam does nothing.
            ram = new RAM(0, dragon64 ? 0x10000u : 0x8000u, "RAM");
            basic = new ROM(0x8000, 0x4000, new byte[0x4000], "BASIC ROM");
            if (dragon64)
                basic64 = new ROM(0x8000, 0x4000, new byte[0x4000], "BASIC 64 ROM");
            dosRom = new ROM(0xC000, 0x2000, new byte[0x2000], "DragonDOS ROM");
        }

        public override void Clock(InterruptInfo ii)
        {
            dos.Clock(ii);
        }

        /// <summary>
        /// Replaces the ROM object outright. Other memory types return null and change nothing.
        /// </summary>
        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            switch (type)
            {
                case MemoryType.Basic: return basic = new ROM(0x8000, 0x4000, Fit(bytes, 0x4000), "BASIC ROM");
                case MemoryType.Basic_High: return basic64 = new ROM(0x8000, 0x4000, Fit(bytes, 0x4000), "BASIC 64 ROM");
                case MemoryType.Cartridge_LO: return dosRom = new ROM(0xC000, 0x2000, Fit(bytes, 0x2000), "DragonDOS ROM");
            }
            return null;
        }

        /// <summary>
        /// Pads short images with zeros and truncates long ones. For example, a 0x3000-byte image
        /// fills the first 0x3000 bytes and leaves the last 0x1000 bytes as zero.
        /// </summary>
        private static byte[] Fit(byte[] bytes, int size)
        {
            byte[] b = new byte[size];
            System.Array.Copy(bytes, b, System.Math.Min(size, bytes.Length));
            return b;
        }

        /// <summary>
        /// RAM and ROM contents stay. Clearing both flags sends the next reads, including the reset
        /// vector, back to the 32-mode BASIC ROM.
        /// </summary>
        public override void Reset()
        {
            pia0.Reset();
            pia1.Reset();
            dos.Reset();
            sam.Reset();
            allRam = false;
            rom64Selected = false;
        }

        /// <summary>
        /// The device or memory block an address reaches; mirrored I/O is folded onto its 4 registers.
        /// </summary>
        private MemoryBase Map(ref uint address)
        {
            address &= 0xFFFF;
            // Even in all-RAM mode, $FF00 and up stays I/O.
            if (address < 0x8000 || (allRam && address < 0xFF00 && ram.Length > 0x8000))
                return ram;
            if (address < 0xC000)
                return rom64Selected && basic64 != null ? basic64 : basic;
            if (address < 0xE000)
                return dosRom;
            // $E000-$FEFF reaches nothing unless all-RAM mode is on.
            if (address < 0xFF00)
                return null;
            if (address < 0xFF20)
            {
                // For example, $FF05 becomes $FF01.
                address = 0xFF00 | (address & 3);
                return pia0;
            }
            if (address < 0xFF40)
            {
                address = 0xFF20 | (address & 3);
                return pia1;
            }
            // DragonDOS gets its 32 addresses unfolded.
            if (address < 0xFF60)
                return dos;
            if (address >= 0xFFC0 && address < 0xFFE0)
                return sam;
            if (address >= 0xFFF0)
            {
                // For example, $FFFE becomes $BFFE, so the vector comes from the end of whichever
                // BASIC ROM is selected, or from RAM in all-RAM mode. $FFE0-$FFEF stay unmapped.
                address -= 0x4000;
                return allRam && ram.Length > 0x8000 ? ram : rom64Selected && basic64 != null ? basic64 : basic;
            }
            return null;
        }

        public override byte ReadMemory(uint address)
        {
            // The flag is reset on each access, so it describes only the last one.
            MemoryUnavailable = false;
            MemoryBase m = Map(ref address);
            if (m == null)
            {
                MemoryUnavailable = true;
                return 0xFF;
            }
            return m.Read(address);
        }

        public override void WriteMemory(uint address, byte value)
        {
            MemoryUnavailable = false;
            MemoryBase m = Map(ref address);
            if (m == null)
            {
                MemoryUnavailable = true;
                return;
            }
            m.Write(address, value);
        }

        public override string GetMemoryName(uint address)
        {
            // Unlike reads and writes, this lookup leaves MemoryUnavailable untouched.
            MemoryBase m = Map(ref address);
            return m == null ? "(NULL)" : m.MemoryName;
        }

        public override bool IsROM(uint address)
        {
            return Map(ref address) is ROM;
        }
    }
}
