/*
 * Maps the Z80's 64K address space onto two banks: a 16K ROM at 0x0000–0x3FFF once LoadRom runs,
 * and RAM from 0x4000 of the size given to the constructor. Each read or write looks up its bank
 * by address, checking the ROM first. Writes to ROM or to unmapped addresses are dropped, and
 * unmapped or failing reads return 0xFF.
 */
using System;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.Lib;


namespace EmulatedMachines.Sinclair.ZXSpectrum
{
    public class SpeccyMemory : MachineMemory
    {
        const ushort KernelRomAddress = 0x0000;
        const ushort KernelRomSize = 0x4000;
        ROM _speccy_ROM;
        RAM _ram;

        public bool FlagIrq { get; private set; }
        public bool FlagNmi { get; private set; }

        public SpeccyMemory(uint memsize) : base()
        {
            ushort RamStartAddress = KernelRomSize;
            // With the machine's 0xC000, RAM spans 0x4000–0xFFFF and leaves no gap above the ROM.
            _ram = new RAM(RamStartAddress, memsize, "RAM");
        }

        public override void Reset()
        {
        }


        /// <summary>
        /// ROM is checked before RAM, so a ROM address never reaches RAM. Before LoadRom a ROM
        /// address is unmapped.
        /// </summary>
        private MemoryBase FindMemoryBank(uint address)
        {
            if (_speccy_ROM != null && _speccy_ROM.IsMappedAddress(address))
            {
                return _speccy_ROM;
            }
            else if (_ram.IsMappedAddress(address))
            {
                return _ram;
            }
            else
            {
                Logger.Log("Unmapped address " + Numeric.Num2Str(address, 4, false), Logger.LogLevel.debug, 0, false);
            }

            return null;
        }

        public override void WriteMemory(uint address, byte value)
        {
            MemoryBase memory = FindMemoryBank(address);

            // Writes into ROM are dropped without notice, which keeps the ROM bytes unchanged
            // while the CPU runs.
            if (memory is ROM) //RO
            {
                return;
            }
            if (memory != null)
            {
                memory.Write(address, value);
            }
        }

        public override byte ReadMemory(uint address)
        {
            try
            {
                // Default for addresses that no bank maps.
                byte b = 0xFF;
                MemoryBase memory = null;

                memory = FindMemoryBank(address);

                if (memory != null)
                    b = memory.Read(address);

                return b;
            }
            catch (Exception)
            {
                return 0xff;
            }
        }

        public override bool IsROM(uint address)
        {
            if (FindMemoryBank(address) is ROM)
            {
                return true;
            }

            return false;
        }

        public override void Clock(InterruptInfo ii)
        {
        }

        public byte this[ushort index]
        {
            get
            {
                return ReadMemory(index);
            }
            set
            {
                WriteMemory(index, value);
            }
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            if (type == MemoryType.ROM)
            {
                // A second call replaces the ROM bank. Other memory types are not handled and
                // return null.
                _speccy_ROM = new(KernelRomAddress, KernelRomSize, bytes, "ZX ROM");
                return _speccy_ROM;
            }
            return null;
        }

        internal void LoadRAM(uint startAddress, byte[] data)
        {
            // Writes go straight to RAM, skipping the ROM check. Each address is cut to 16 bits,
            // so startAddress + i past 0xFFFF wraps to 0x0000.
            for (int i = 0; i < data.Length; i++)
                _ram.Write((ushort)(startAddress + i), data[i]);
        }

        public override string GetMemoryName(uint address)
        {
            MemoryBase mem = FindMemoryBank(address);
            if (mem == null)
                return "(null)";
            return mem.MemoryName;
        }
    }
}
