/*
 * Decodes each 6502 address in a fixed order: RAM, the selected sideways bank, the ACIA, the rest
 * of SHEILA, FRED/JIM, then the OS ROM. The ACIA test must come before SHEILA because its eight
 * bytes lie inside SHEILA's page. Writes reach only RAM, the ACIA and SHEILA; the ROMs and
 * FRED/JIM ignore them.
 */
using Emulated.HW.Acorn.BBC;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.ACIA.MC6850;

namespace EmulatedMachines.AcornBBC
{
    /// <summary>
    /// BBC Micro memory map: RAM $0000-$7FFF, the sideways ROM bank that Sheila's ROMSEL ($FE30)
    /// selects at $8000-$BFFF, the OS ROM at $C000-$FFFF with FRED/JIM ($FC00-$FDFF) and SHEILA
    /// ($FE00-$FEFF, the MC6850 ACIA at $FE08) in it.
    /// </summary>
    public class BBCMemory : MachineMemory
    {
        private RAM ram = new RAM(0, 0x8000, "RAM");
        // Blank placeholders for the sixteen sideways ROMs and the OS ROM.
        private ROM[] sidewaysRoms = new ROM[16];
        private ROM os = new ROM(0xC000, 0x4000, new byte[0x4000], "OS");
        public Sheila sheila = new Sheila(0xFE00, 0x100);
        public MC6850 acia = new MC6850(0xFE08, 2, "ACIA");

        public BBCMemory()
        {
            // Every bank maps the same $8000-$BFFF window; only SelectedRom decides which one
            // answers.
            for (int i = 0; i < sidewaysRoms.Length; i++)
                sidewaysRoms[i] = new ROM(0x8000, 0x4000, new byte[0x4000], "ROM" + i);
        }

        /// <summary>
        /// The low nibble of ROMSEL picks the bank, so a value of 0x23 selects bank 3.
        /// </summary>
        private ROM SelectedRom => sidewaysRoms[sheila.Read(0xFE30) & 0x0F];

        public override byte ReadMemory(uint address)
        {
            if (ram.IsMappedAddress(address)) return ram.Read(address);
            if (address < 0xC000) return SelectedRom.Read(address);
            // The two ACIA registers repeat through $FE08-$FE0F: $FE0A reads as $FE08 and $FE0B as
            // $FE09.
            if (address >= 0xFE08 && address < 0xFE10) return acia.Read(0xFE08 + (address & 1));
            if (sheila.IsMappedAddress(address)) return sheila.Read(address);
            // FRED and JIM have nothing behind them and read as 0xFF.
            if (address >= 0xFC00 && address < 0xFE00) return 0xFF;
            return os.Read(address);
        }

        public override void WriteMemory(uint address, byte value)
        {
            if (ram.IsMappedAddress(address)) ram.Write(address, value);
            else if (address >= 0xFE08 && address < 0xFE10) acia.Write(0xFE08 + (address & 1), value);
            else if (sheila.IsMappedAddress(address)) sheila.Write(address, value);
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            // Only the sixteen sideways banks load here; the offset from BBC_ROM0 is the bank
            // number.
            if (type < MemoryType.BBC_ROM0 || type > MemoryType.BBC_ROM15)
                return null;
            int bank = type - MemoryType.BBC_ROM0;
            sidewaysRoms[bank] = new ROM(0x8000, 0x4000, bytes, "ROM" + bank);
            return sidewaysRoms[bank];
        }

        public override bool IsROM(uint address)
        {
            // The I/O page $FC00-$FEFF is the one gap in the ROM area.
            return address >= 0x8000 && (address < 0xFC00 || address >= 0xFF00);
        }

        public override string GetMemoryName(uint address)
        {
            if (ram.IsMappedAddress(address)) return ram.MemoryName;
            if (address < 0xC000) return SelectedRom.MemoryName;
            if (address >= 0xFC00 && address < 0xFF00) return "I/O";
            return os.MemoryName;
        }

        public override void Clock(InterruptInfo ii)
        {
        }

        public override void Reset()
        {
            // RAM and the bank selection stay as they are.
            acia.Reset();
        }
    }
}
