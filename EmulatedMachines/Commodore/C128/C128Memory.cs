/*
 * Models the banked memory of a Commodore 128: two or four 64K RAM blocks, the BASIC low and high
 * ROMs, the kernal and character ROMs, the I/O device mapping and the MOS8722 MMU. Each CPU read
 * or write first checks the MMU register windows, then calls FindMemoryBank. FindMemoryBank
 * decodes the MMU configuration and RAM configuration registers into one backing store for that
 * address. A write to 0xdd00 also records a VIC bank. The VIC-II pulls its data through
 * VicMemoryFetch, which uses that bank and reads RAM block 0, character ROM and colour memory.
 */
using Emulated.HW.Common.IO;
using Emulated.HW.Common.Memory;
using Emulated.HW.MOS.MMU;
using Emulated.HW.MOS.VIC_II;
using Emulated.HW.Memory;

namespace EmulatedMachines.Commodore.C128
{
    public class C128Memory : MachineMemory
    {
        private const ushort BasicRomLO = 0x4000;       // 16384
        private const ushort BasicRomLO_Size = 0x4000;
        private const ushort BasicRomHI = 0x8000;      // 32768
        private const ushort BasicRomHI_Size = 0x4000;
        /// <summary>
        /// The character ROM and the I/O window share the 0xd000 base. FindMemoryBank only picks
        /// the character ROM for 0xd000-0xdfff, and the I/O check runs after it.
        /// </summary>
        private const ushort CharRomAddress = 0xd000;
        private const ushort CharRomSize = 0x2000;
        private const ushort IORamAddress = 0xd000;
        private const ushort IORamSize = 0x1000;
        private const ushort KernelCompleteRomAddress = 0xc000;
        private const ushort KernelCompleteRomSize = 0x4000;

        private MOS6569 _VicII = null;
        public MOS6569 VicII
        {
            get { return _VicII; }
        }
        /// <summary>
        /// Serves addresses 0x0000 and 0x0001 ahead of any MMU banking.
        /// </summary>
        private MOS6510CpuPort _cpuPort = null;
        /// <summary>
        /// Holds 0-3. It changes only on CPU writes to 0xdd00 and shifts VIC fetches into one of
        /// four 16K windows.
        /// </summary>
        private byte vic_bank_select = 0;
        private bool expanded = false;

        // ROM/RAM and IO mapping
        private ROM _kernal_rom;
        private ROM _char_rom;
        private ROM _basic_rom_lo;
        private ROM _basic_rom_hi;
        private IOMemoryBase _io_ram;
        private RAM _ram_block0;
        private RAM _ram_block1;
        private RAM _ram_block2;
        private RAM _ram_block3;
        /// <summary>
        /// Set as a side effect of each FindMemoryBank call. WriteMemory relies on it being fresh
        /// when it redirects ROM writes.
        /// </summary>
        private RAM selected_ram_bank;

        private MOS8722 mmu;
        byte[] MMUConfigurationD500 = new byte[11];
        byte[] MMUConfiguration = new byte[5];

        /// <summary>
        /// Any memsize above 128K adds blocks 2 and 3 and changes the mask passed to the I/O
        /// mapping. Smaller sizes, zero included, still get two blocks. The ROM fields stay null
        /// until LoadRom fills them.
        /// </summary>
        public C128Memory(uint memsize)
        {
            _cpuPort = new MOS6510CpuPort(0, 2);
            _cpuPort.Reset();

            byte bank_mask = 0x02;

            _ram_block0 = new RAM(0, 65536, "RAM0");
            initC128RamPattern(_ram_block0);

            _ram_block1 = new RAM(0, 65536, "RAM1");
            initC128RamPattern(_ram_block1);

            if (memsize > 128 * 1024)
            {
                _ram_block2 = new RAM(0, 65536, "RAM2");
                initC128RamPattern(_ram_block2);
                _ram_block3 = new RAM(0, 65536, "RAM3");
                initC128RamPattern(_ram_block3);
                expanded = true;
                bank_mask = 0x04;
            }

            _io_ram = new CommodoreIODeviceMapping(IORamAddress, IORamSize, true, _cpuPort, bank_mask);
            _VicII = ((CommodoreIODeviceMapping)_io_ram).VicII;
            // From here on, every VIC-II data fetch runs through VicMemoryFetch and so through
            // this object's bank state.
            _VicII.SetMemoryFetcher(VicMemoryFetch);
            
            // The MMU comes from the I/O mapping, so the MMU registers reached here and any
            // reached through the I/O window share one state.
            mmu = ((CommodoreIODeviceMapping)_io_ram).MMU;
        }

        /// <summary>
        /// Fills one 64K block with 0x00/0xFF runs. Bytes 0x0000-0x0001 are 0x00, 0x0002-0x0005 are
        /// 0xFF, 0x0006-0x0009 are 0x00, and the runs alternate every 4 bytes after that. At 0x4000
        /// the extra toggle inverts the phase partway through a run.
        /// </summary>
        private void initC128RamPattern(RAM ram)
        {
            byte low = 0x00;
            byte high = 0xFF;
            bool isLow = true;
            var next = 2; // Phase change after 2 bytes
            var nextLow = 0; // Toggle low/high after 4 bytes
            var nextHigh = 0; // Toggle low/high after 16384 bytes

            for (int i = 0; i <= 0xffff; i++)
            {
                if (i == next)
                {
                    isLow = false;
                    nextLow = 0;
                }
                if (nextLow == 4)
                {
                    isLow = !isLow;
                    nextLow = 0;
                }
                if (nextHigh == 0x4000)
                {
                    isLow = !isLow;
                    nextHigh = 0;
                }
                if (isLow)
                {
                    ram.Write((ushort)i, low);
                }
                else
                {
                    ram.Write((ushort)i, high);
                }
                nextLow++;
                nextHigh++;
            }
        }

        /// <summary>
        /// Later range checks overwrite earlier picks, so I/O beats kernal or character ROM in
        /// 0xd000-0xdfff, and RAM wrap beats everything. A null result means unmapped: reads give
        /// 0x00 and writes are dropped. A ROM that has not been loaded also comes back as null.
        /// </summary>
        private MemoryBase FindMemoryBank(uint address)
        {
            if (address < 0x02)
            {
                return _cpuPort;
            }

            byte config = 0x00;
            MemoryBase mem = null;
            byte lookup = mmu.ConfigurationRegister();

            if (address >= 0xd800 && address <= 0xdbff)
            {
                byte io = _cpuPort.Read(1);
            }

            // Bits 7-6 pick the RAM block. For example, 0x40 gives 1 and selects RAM1.
            config = (byte)(lookup >> 6);
            switch (config)
            {
                case 0x00: selected_ram_bank = _ram_block0; break;
                case 0x01: selected_ram_bank = _ram_block1; break;
                case 0x02:
                    selected_ram_bank = _ram_block2;
                    // Without the expansion, blocks 2 and 3 fold back onto blocks 0 and 1.
                    if (selected_ram_bank == null)
                    {
                        selected_ram_bank = _ram_block0;
                    }
                    break;
                case 0x03:
                    selected_ram_bank = _ram_block3;
                    if (selected_ram_bank == null)
                    {
                        selected_ram_bank = _ram_block1;
                    }
                    break;
            }
            
            mem = selected_ram_bank;

            // Kernal / CharROM / I/O Space
            if (address >= 0xc000 && address <= 0xffff)
            {
                // Bits 5-4 cover 0xc000-0xffff. Only 0 maps ROM and only 3 maps RAM; 1 and 2 leave
                // the range unmapped.
                config = (byte)((lookup >> 4) & 0x03);
                switch (config)
                {
                    case 0x00:
                        mem = _kernal_rom;
                        if (address >= 0xd000 && address <= 0xdfff)
                        {
                            mem = _char_rom;
                        }
                        break;
                    case 0x01: mem = null; break;
                    case 0x02: mem = null; break;
                    case 0x03: mem = selected_ram_bank; break;
                }
            }

            // BASIC Hi
            if (address >= 0x8000 && address <= 0xbfff)
            {
                // Bits 3-2 control 0x8000-0xbfff in the same way.
                config = (byte)((lookup >> 2) & 0x03);
                switch (config)
                {
                    case 0x00: mem = _basic_rom_hi; break;
                    case 0x01: mem = null; break;
                    case 0x02: mem = null; break;
                    case 0x03: mem = selected_ram_bank; break;
                }
            }

            // BASIC Lo
            if (address >= 0x4000 && address <= 0x7fff)
            {
                // Bit 1 alone controls 0x4000-0x7fff: clear maps the BASIC low ROM and set maps
                // RAM.
                config = (byte)((lookup >> 1) & 0x01);
                switch (config)
                {
                    case 0x00: mem = _basic_rom_lo; break;
                    case 0x01: mem = selected_ram_bank; break;
                }
            }

            if (address >= 0xd000 && address <= 0xdfff)
            {
                // Bit 0 clear puts I/O over 0xd000-0xdfff. Set keeps whatever the earlier checks
                // chose.
                config = (byte)(lookup & 0x01);
                switch (config)
                {
                    case 0x00: mem = _io_ram; break;
                    case 0x01: break;
                }
            }

            // RAM wrap
            byte wrap = mmu.RAMConfigurationRegister();
            // Bits 1-0 give the shared size: 1K, 4K, 8K or 16K.
            byte wrap_bank = (byte)(wrap & 0x03);
            ushort wrapSize = 0;
            switch (wrap_bank)
            {
                case 0x00: wrapSize = 0x400; break;
                case 0x01: wrapSize = 0x1000; break;
                case 0x02: wrapSize = 0x2000; break;
                case 0x03: wrapSize = 0x4000; break;
            }
            // Bits 3-2 pick bottom, top or both ends to force onto RAM block 0. For example, 0x05
            // gives size 0x1000 at the bottom, so 0x0000-0x0fff reads block 0 whatever bank is
            // selected. 0x08 gives size 0x400 at the top, so 0xfc00-0xffff goes to block 0.
            wrap_bank = (byte)((wrap >> 2) & 0x03);
            switch (wrap_bank)
            {
                case 0x01:
                    if (address < wrapSize)
                    {
                        mem = _ram_block0;
                    }
                    break;
                case 0x02:
                    if (address > (0xffff - wrapSize))
                    {
                        mem = _ram_block0;
                    }
                    break;
                case 0x03:
                    if (address < wrapSize)
                    {
                        mem = _ram_block0;
                    }
                    if (address > (0xffff - wrapSize))
                    {
                        mem = _ram_block0;
                    }
                    break;
                case 0x00:
                    break;
            }

            return mem; 
        }

        /// <summary>
        /// The MMU registers at 0xff00-0xff04 and 0xd500-0xd50b are handled before banking. They
        /// never reach the RAM underneath.
        /// </summary>
        public override void WriteMemory(uint address, byte value)
        {

            if (address >= 0xff00 && address <= 0xff04
                || address >= 0xd500 && address <= 0xd50b)
            {
                // Handle reads and writes to the MMU IC
                this.mmu.Write(address, value);
                return;
            }

            // This call must come first, because the ROM redirect below reads the
            // selected_ram_bank it sets.
            MemoryBase targetMemory = FindMemoryBank(address);

                        // Cannot write to ROM
            if (targetMemory == _kernal_rom
                || targetMemory == _basic_rom_lo
                || targetMemory == _basic_rom_hi
                || targetMemory == _char_rom)
            {
                // We'll write to the shadowing RAM behind the current ROM bank
                targetMemory = selected_ram_bank;
            }

            if (address < 0x0ff)
            {
                targetMemory.Write(address, value);
            }
            if (address < 0x1ff)
            {
                targetMemory.Write(address, value);
            }
            
            if (targetMemory != null)
            {
                targetMemory.Write(address, value);
            }

            if (address == 0xdd00)
            {
                // Stores the inverted low two bits. For example, 0x03 gives bank 0 and 0x00 gives
                // bank 3. The byte itself has already gone to the mapped memory above.
                vic_bank_select = (byte)((~value) & 0x03);
            }
        }
        /// <summary>
        /// Checks the MMU windows in the same order as WriteMemory. Addresses with no mapped store
        /// read as 0x00.
        /// </summary>
        public override byte ReadMemory(uint address)
        {
            // Handle reads and writes to the MMU IC
            if (address >= 0xff00 && address <= 0xff04
                || address >= 0xd500 && address <= 0xd50b)
            {
                return this.mmu.Read(address);
            }

            // Read data from memory bank mapped to address
            MemoryBase targetMemory = FindMemoryBank(address);
            if (targetMemory != null)
            {
                return targetMemory.Read(address);
            }

            return 0x00;
        }

        /// <summary>
        /// Reports on the current configuration only. The same address can change answer after an
        /// MMU write.
        /// </summary>
        public override bool IsROM(uint address)
        {
            var memory = this.FindMemoryBank(address);
            if (memory is Emulated.HW.Memory.ROM)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clocks the I/O devices before the CPU port on every call.
        /// </summary>
        public override void Clock(InterruptInfo ii)
        {
            // Clock onboard I/O devices - VIC, CIA, SID, DMA, PORT
            _io_ram.Clock(ii);

            if (_cpuPort != null)
            {
                _cpuPort?.Clock(ii);
            }
        }

        public override void Reset()
        {
            _io_ram.Reset();
            if (_cpuPort != null)
            {
                _cpuPort.Reset();
            }
        }

        // Hacking the bejebus out of this
        public byte this[ushort index]
        {
            get
            {
                return this.ReadMemory(index);
            }
            set
            {
                this.WriteMemory(index, value);
            }
        }

        /// <summary>
        /// Each load replaces the ROM object for that slot at a fixed base and size. An unknown
        /// type returns null and leaves the mapping unchanged.
        /// </summary>
        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            // Copy bytes to specific ROM area
            switch (type)
            {
                case Emulated.HW.Common.Memory.MemoryType.C128Lo:
                    _basic_rom_lo = new ROM(BasicRomLO, BasicRomLO_Size, bytes, "Basic128");
                    return _basic_rom_lo;
                case Emulated.HW.Common.Memory.MemoryType.C128Hi:
                    _basic_rom_hi = new ROM(BasicRomHI, BasicRomHI_Size, bytes, "Basic128High");
                    return _basic_rom_hi;
                case Emulated.HW.Common.Memory.MemoryType.Kernal:
                    _kernal_rom = new ROM(KernelCompleteRomAddress, KernelCompleteRomSize, bytes, "Kernal128");
                    return _kernal_rom;
                case Emulated.HW.Common.Memory.MemoryType.CharacterRom:
                    _char_rom = new ROM(CharRomAddress, CharRomSize, bytes, "Character128");
                    return _char_rom;
            }
            return null;
        }

        // Handle reading of VIC/VDC memories
        private byte ReadVicMemory(ushort vic_addr)
        {
            // Folds the low 12 bits into the 0xd000 window. For example, 0x1234 becomes 0xd234.
            var vaddr = (ushort)((vic_addr & 0x0fff) + 0xd000);
            switch (vic_bank_select)
            {
                case 0x00:
                    // In bank 0, VIC addresses 0x1000-0x1fff see character data. If no character
                    // ROM is loaded, the kernal ROM serves that window.
                    if (vic_addr >= 0x1000 && vic_addr <= 0x1fff)
                    {
                        // bank 0
                        if (_char_rom == null)
                        {
                            return _kernal_rom.Read(vaddr);
                        }
                        else
                        {
                            return _char_rom.Read(vaddr);
                        }
                    }
                    break;
                case 0x02:
                    // In bank value 2, the same kind of window sits at 0x9000-0x9fff.
                    if (vic_addr >= 0x9000 && vic_addr <= 0x9fff)
                    {
                        // bank 1
                        if (_char_rom == null)
                        {
                            return _kernal_rom.Read(vaddr);
                        }
                        else
                        {
                            return _char_rom.Read(vaddr);
                        }
                    }
                    break;
                case 0x03:
                    if (vic_addr >= 0xd000 && vic_addr <= 0xdfff)
                    {
                        // In bank 3 there is no kernal fallback, so without a character ROM the
                        // read falls through to RAM.
                        if (_char_rom != null)
                        {
                            return _char_rom.Read(vaddr);
                        }
                    }
                    break;
            }

            // Bank value 1 and every address outside the windows above read RAM block 0, whatever
            // the MMU has selected for the CPU.
            return _ram_block0.Read(vic_addr);
        }

        private ushort ReadColorMem(ushort addr)
        {
            // Keeps the low 10 bits and maps them to 0xd800-0xdbff. For example, 0x0412 reads
            // 0xd812.
            var color_addr = (ushort)((addr & 0x3ff) + 0xd800);
            // VIC mode is switched on only for this one read and switched off straight after.
            _io_ram.EnableVicMode();
            byte color_mem = _io_ram.Read(color_addr);
            _io_ram.DisableVicMode();
            var color = (ushort)(color_mem & 0x0f);
            return color;
        }

        private ushort VicMemoryFetch(ushort addr)
        {
            // Places the 0-3 bank value in bits 14-15. For example, bank 1 with addr 0x0400 gives
            // 0x4400.
            ushort bank_bits = (ushort)(vic_bank_select << 14);
            var vic_addr = (ushort)(addr | bank_bits);
            var data = ReadVicMemory(vic_addr);
            var color = ReadColorMem(vic_addr);
            // Packs the 4-bit colour into bits 8-11 and the data byte into bits 0-7. For example,
            // colour 0x0e with data 0x41 gives 0x0e41.
            var pixel = (ushort)((color << 8) | data);
            return pixel;
        }

        /// <summary>
        /// Does nothing when there is no I/O mapping. The same guard applies to
        /// InitializeKeyboardMapping.
        /// </summary>
        internal void AttachKeyboard(Keyboard kbd)
        {
            if (_io_ram != null)
            {
                ((CommodoreIODeviceMapping)_io_ram).AttachKeyboard(kbd);
            }
        }
        internal void InitializeKeyboardMapping(Keyboard kbd, bool isC128)
        {
            if (_io_ram != null)
            {
                ((CommodoreIODeviceMapping)_io_ram).InitializeKeyboardMapping(kbd, isC128);
            }
        }

        /// <summary>
        /// Uses the current banking. Unmapped addresses give "(null)", and the I/O mapping names
        /// its own registers.
        /// </summary>
        public override string GetMemoryName(uint address)
        {
            MemoryBase memory = this.FindMemoryBank(address);
            if (memory == null)
            {
                return "(null)";
            }
            else if (memory is CommodoreIODeviceMapping)
            {
                return ((CommodoreIODeviceMapping)memory).GetIOMemoryName((ushort)address);
            }
            else
            {
                return memory.MemoryName;
            }
        }
    }
}
