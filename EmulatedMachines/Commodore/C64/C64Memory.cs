/*
 * Resolves every CPU access of the 64K address space to the chip behind it, and serves the
 * VIC-II's own fetches. FindMemoryBank re-evaluates the PLA on each access from the 6510 port
 * register at address 1 and the cartridge's GAME/EXROM lines, so a bank switch takes effect on the
 * next read or write. ReadMemory, WriteMemory, IsROM and GetMemoryName all go through it. The
 * VIC-II bypasses the PLA through VicMemoryFetch, which reads RAM in the CIA2-selected bank and
 * colour RAM through the I/O mapping.
 */
using Emulated.HW.Common.IO;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.MOS.MMU;
using Emulated.HW.MOS.VIC_II;
using EmulatedMachines.Commodore.C128;
using EmulatedMachines.Commodore.C64.Cartridge;
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;

namespace EmulatedMachines.Commodore.C64
{
    /// <summary>
    /// C64 memory map: 64K RAM with BASIC, KERNAL, character ROM, the I/O page and the cartridge
    /// ROMs banked in by the PLA from the 6510 port bits LORAM/HIRAM/CHAREN and the cartridge's
    /// GAME/EXROM lines.
    /// </summary>
    public class C64Memory : MachineMemory
    {
        /// <summary>
        /// Covers addresses 0 and 1; address 1 holds the LORAM, HIRAM and CHAREN bits that
        /// FindMemoryBank reads.
        /// </summary>
        private MOS6510CpuPort _cpuPort = new MOS6510CpuPort(0, 2);
        private RAM _ram = new RAM(0, 0x10000, "RAM");
        private ROM _basic_rom;
        private ROM _kernal_rom;
        private ROM _char_rom;
        private CommodoreIODeviceMapping _io;

        public MOS6569 VicII => _io.VicII;
        public CommodoreIODeviceMapping IO => _io;

        public C64Memory()
        {
            // isC128 false leaves the mapping without an MMU, so the SID also answers at
            // $D500-$D7FF.
            _io = new CommodoreIODeviceMapping(0xD000, 0x1000, false, _cpuPort, 0);
            _io.VicII.SetMemoryFetcher(VicMemoryFetch);
        }

        /// <summary>
        /// The PLA: returns the chip an address reads from, or null for an open (Ultimax) area.
        /// </summary>
        internal MemoryBase FindMemoryBank(uint address)
        {
            // Addresses 0 and 1 go to the 6510 port in every configuration, Ultimax included.
            if (address < 0x02)
            {
                return _cpuPort;
            }
            // With the usual $37 (bits 0-2 set) the map is BASIC, I/O and KERNAL. With $34, LORAM
            // and HIRAM are clear, so $A000-$FFFF is all RAM whatever CHAREN says.
            byte port = _cpuPort.Read(1);
            bool loram = (port & 1) != 0;
            bool hiram = (port & 2) != 0;
            bool charen = (port & 4) != 0;
            CartridgeBase cart = _io.Cartridge;
            // GAME and EXROM are true while the cartridge pulls the line low.
            bool game = cart != null && cart.Enabled && cart.GAME;
            bool exrom = cart != null && cart.Enabled && cart.EXROM;

            if (game && !exrom)
            {
                // Ultimax: 4K RAM, cartridge ROML and ROMH, I/O, the rest open.
                if (address < 0x1000) return _ram;
                if (address >= 0x8000 && address < 0xA000) return CartridgeChip(address);
                if (address >= 0xD000 && address < 0xE000) return _io;
                if (address >= 0xE000) return CartridgeChip(address);
                // Everything else in Ultimax mode is open: reads give $FF and writes are dropped.
                return null;
            }
            if (address >= 0x8000 && address < 0xA000)
            {
                // ROML needs LORAM and HIRAM as well as EXROM. For example, an 8K cartridge (EXROM
                // only) shows its ROM here with port $37, and RAM with $36.
                return (loram && hiram && exrom) ? CartridgeChip(address) : _ram;
            }
            if (address >= 0xA000 && address < 0xC000)
            {
                if (hiram && game && exrom) return CartridgeChip(address);
                // A 16K cartridge (GAME and EXROM) puts ROMH here whenever HIRAM is set. BASIC
                // needs LORAM, HIRAM and no GAME, so an 8K cartridge keeps BASIC visible.
                return (loram && hiram && !game) ? _basic_rom : _ram;
            }
            if (address >= 0xD000 && address < 0xE000)
            {
                if (!loram && !hiram) return _ram;
                // Once LORAM or HIRAM is set, CHAREN picks between I/O and the character ROM.
                return charen ? _io : _char_rom;
            }
            if (address >= 0xE000)
            {
                return hiram ? _kernal_rom : _ram;
            }
            return _ram;
        }

        /// <summary>
        /// Called only when GAME or EXROM is true, which requires a cartridge. The first enabled
        /// chip that maps the address wins; with none, the area is open (null).
        /// </summary>
        private MemoryBase CartridgeChip(uint address)
        {
            foreach (ChipContents chip in _io.Cartridge.chips)
            {
                if (chip.Enabled && chip.rom.IsMappedAddress(address))
                {
                    return chip.rom;
                }
            }
            return null;
        }

        public override byte ReadMemory(uint address)
        {
            MemoryBase mem = FindMemoryBank(address & 0xFFFF);
            // Open areas read $FF.
            return mem == null ? (byte)0xFF : mem.Read(address & 0xFFFF);
        }

        public override void WriteMemory(uint address, byte value)
        {
            address &= 0xFFFF;
            // A null bank (an open Ultimax area) drops the write.
            MemoryBase mem = FindMemoryBank(address);
            // ROM areas write to the RAM below them.
            if (mem == _cpuPort || mem == _io)
            {
                mem.Write(address, value);
            }
            else if (mem != null)
            {
                _ram.Write(address, value);
            }
        }

        public override bool IsROM(uint address)
        {
            // True only when the bank object is a ROM; RAM, the I/O page and open areas give
            // false.
            return FindMemoryBank(address & 0xFFFF) is ROM;
        }

        public override string GetMemoryName(uint address)
        {
            MemoryBase memory = FindMemoryBank(address & 0xFFFF);
            if (memory == null)
            {
                return "(null)";
            }
            if (memory == _io)
            {
                return _io.GetIOMemoryName((ushort)address);
            }
            return memory.MemoryName;
        }

        /// <summary>
        /// Each ROM is placed at its fixed C64 address whatever bytes are given; other memory types
        /// load nothing and return null. Until a ROM is loaded its field is null, so when the PLA
        /// picks it, the area reads as open.
        /// </summary>
        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            switch (type)
            {
                case MemoryType.Basic:
                    _basic_rom = new ROM(0xA000, 0x2000, bytes, "Basic");
                    return _basic_rom;
                case MemoryType.Kernal:
                    _kernal_rom = new ROM(0xE000, 0x2000, bytes, "Kernal");
                    return _kernal_rom;
                case MemoryType.Character:
                    _char_rom = new ROM(0xD000, 0x1000, bytes, "Character");
                    return _char_rom;
            }
            return null;
        }

        public override bool LoadCartridge(byte[] code)
        {
            // A new cartridge replaces any earlier one; if the factory returns null the slot is
            // emptied and false is returned.
            _io.Cartridge = new CartridgeFactory().Initialize(code);
            return _io.Cartridge != null;
        }

        /// <summary>
        /// What the VIC-II reads: colour in the high byte, data in the low byte. It sees the 16K
        /// bank CIA2 selects, with the character ROM at $1000-$1FFF of banks 0 and 2.
        /// </summary>
        private ushort VicMemoryFetch(ushort addr)
        {
            // Only 14 bits reach the VIC-II; the bank (0-3) supplies the top two, e.g. bank 2 with
            // $0400 reads RAM $8400.
            addr &= 0x3FFF;
            byte bank = _io.VicBank;
            byte data;
            // Banks 0 and 2 (bit 0 clear) see the character ROM at $1000-$1FFF, e.g. bank 0 with
            // $1800 reads ROM $D800 + $800.
            if ((bank & 1) == 0 && addr >= 0x1000 && addr < 0x2000)
            {
                data = _char_rom.Read((uint)(0xD000 + (addr & 0x0FFF)));
            }
            else
            {
                data = _ram.Read((uint)((bank << 14) | addr));
            }
            // VIC mode makes the colour read return the stored byte without the $F0 the CPU sees;
            // it is switched off again before returning.
            _io.EnableVicMode();
            byte color = _io.Read((uint)(0xD800 + (addr & 0x3FF)));
            _io.DisableVicMode();
            return (ushort)((color << 8) | data);
        }

        internal void AttachKeyboard(Keyboard kbd)
        {
            _io.AttachKeyboard(kbd);
        }

        internal void InitializeKeyboardMapping(Keyboard kbd, bool isC128)
        {
            _io.InitializeKeyboardMapping(kbd, isC128);
        }

        /// <summary>
        /// The I/O chips are clocked before the CPU port, both on the same InterruptInfo.
        /// </summary>
        public override void Clock(InterruptInfo ii)
        {
            _io.Clock(ii);
            _cpuPort.Clock(ii);
        }

        public override void Reset()
        {
            // RAM is not cleared by a reset.
            _io.Reset();
            _cpuPort.Reset();
        }
    }
}
