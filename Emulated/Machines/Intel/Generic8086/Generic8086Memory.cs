/*
 * Memory map for the generic 8086 machine, in which every CPU byte access goes through
 * FindMemoryBank to reach whichever ROM, RAM or screen bank claims the address. ROMs exist only
 * after LoadRom has been called for their type. Read returns 0xFF for unmapped addresses, and
 * writes to unmapped addresses or to ROM are dropped. Word-sized accesses use the base class's
 * word helpers.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.Lib;
using Emulated.Machines.ND.ND100.ROMChips;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace Emulated.Machines.Intel.Generic8086
{
    /// <summary>
    /// Video memory window backed by its own RAM. Whether reads and writes reach that RAM depends
    /// on vidmode and on bits 1–2 of VGA_SC[4].
    /// </summary>
    class ScreenDriver : IOMemoryBase
    {
        RAM videoRAM;
        int vidmode;
        byte updatedscreen;

        ushort[] VGA_SC = new ushort[256];
        ushort[] VGA_CRTC = new ushort[256];
        ushort[] VGA_ATTR = new ushort[256];
        ushort[] VGA_GC = new ushort[256];


        public ScreenDriver(uint start_address = 0xA0000, uint length = 0x1FFFF, string name = "Screen") : base(start_address, length, name)
        {
            this.videoRAM = new RAM(start_address, length, name);
        }

        public override void Clock(InterruptInfo ii)
        {
            return;
        }

        public override byte Read(uint address)
        {
            // In modes 0x0D, 0x0E, 0x10 and 0x12, the stored byte is always returned.
            if (vidmode == 0x0D || vidmode == 0x0E || vidmode == 0x10 || vidmode == 0x12)
            {
                return this.videoRAM.Read(address);
            }

            // In any other mode, the read returns 0 unless bit 1 or bit 2 of VGA_SC[4] is set.
            if ((VGA_SC[4] & 6) == 0)
            {
                return 0;
            }

            return this.videoRAM.Read(address);
        }

        public override void Reset()
        {
            
        }

        public override void Write(uint address, byte value)
        {
            // The address is cut to 20 bits before it is stored, so 0x1A0005 becomes 0xA0005.
            uint offset = address & 0xFFFFF;

            // In modes other than 0x0D, 0x10, 0x12 and 0x13, the write only sets the update flag
            // and stores nothing.
            if (vidmode != 0x13 && vidmode != 0x12 && vidmode != 0x0D && vidmode != 0x10)
            {
                updatedscreen = 1;
            }
            else if ((VGA_SC[4] & 6) == 0 && vidmode != 0x0D && vidmode != 0x10 && vidmode != 0x12)
            {
                updatedscreen = 1;
            }
            else
            {
                this.videoRAM.Write(offset, value);
            }

            // The update flag is set after every write, whichever branch ran.
            updatedscreen = 1;
        }
    }
    public class Generic8086Memory : MachineMemory
    {

        RAM ram;
        ROM rom_BIOS;
        ROM rom_BASIC;
        ROM rom_DISC;
        ROM rom_VIDEO;

        ScreenDriver screen;

        public Generic8086Memory(uint memsize)
        {
            this.ram = new RAM(0, memsize, "RAM");

            this.screen = new ScreenDriver(0xA0000, 0x1FFFF, "ScreenDriver");
        }
        
        public override void Clock(InterruptInfo ii)
        {
            return;
        }

        /// <summary>
        /// The first bank that claims the address wins. ROMs are checked before RAM and the screen,
        /// so a ROM mapped over those ranges hides them.
        /// </summary>
        private MemoryBase FindMemoryBank(uint address)
        {        
            MemoryBase m;

            if (this.rom_BIOS != null && this.rom_BIOS.IsMappedAddress(address))
            {
                m = this.rom_BIOS;
                return m;
            }

            if (this.rom_BASIC != null && this.rom_BASIC.IsMappedAddress(address))
            {
                m = this.rom_BASIC;
                return m;
            }

            if (this.rom_DISC != null && this.rom_DISC.IsMappedAddress(address))
            {
                m = this.rom_DISC;
                return m;
            }

            if (this.rom_VIDEO != null && this.rom_VIDEO.IsMappedAddress(address))
            {
                m = this.rom_VIDEO;
                return m;
            }

            if (this.ram.IsMappedAddress(address))
            {
                return this.ram;
            }

            if (this.screen.IsMappedAddress(address))
            {
                return this.screen;
            }

            // When no bank matches, the address is logged and null is returned. Callers treat null
            // as open bus on reads and ignore it on writes.
            Logger.Log($"Unmapped address {address:X6}", Logger.LogLevel.Normal);

            return null;

        }

        public override string GetMemoryName(uint address)
        {
            MemoryBase res=this.FindMemoryBank(address);
            if(res != null)
                return res.MemoryName;
            // An unmapped address has the empty string as its name.
            return "";
        }

        public override string GetMemoryName32(uint address)
        {
            return GetMemoryName(address);
        }

        public override ushort ReadMemory32W(uint address, bool isByte = false)
        {
            // A byte read is returned zero-extended in the ushort.
            return isByte ? ReadMemory(address) : ReadMemoryW(address);
        }

        public override void WriteMemory32W(uint address, ushort word, bool isByte = false)
        {
            if (isByte)
                WriteMemory(address, (byte)word);
            else
                WriteMemoryW(address, word);
        }

        public override bool IsROM(uint address)
        {
            if (this.FindMemoryBank(address) is ROM) return true;
            return false;
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            switch(type)
            {
                // The BIOS is placed so that its last byte sits at 0xFFFFF. For example, a
                // 0x2000-byte image starts at 0xFE000. Loading the same type again replaces the
                // earlier ROM.
                case MemoryType.ROM_BIOS: this.rom_BIOS = new ROM((uint)(0x100000 - (bytes.Length)), (uint)bytes.Length, bytes, "BIOS"); return this.rom_BIOS;
                case MemoryType.ROM_T24_BASIC: this.rom_BASIC = new ROM((uint)0xF6000, (uint)bytes.Length, bytes, "BASIC"); return this.rom_BASIC;
                case MemoryType.ROM_9207_DISC: this.rom_DISC = new ROM((uint)0xD0000, (uint)bytes.Length, bytes, "DISC"); return this.rom_DISC;
                case MemoryType.ROM_SKJERMDRV: this.rom_VIDEO = new ROM((uint)0xC0000, (uint)bytes.Length, bytes, "VIDEO"); return this.rom_VIDEO;
            }

            // For an unrecognised type, nothing is mapped and null is returned.
            return null;
        }

        public override byte ReadMemory(uint address)
        {
            MemoryBase m = this.FindMemoryBank(address);

            if (m == null)
                return 0xff;

            return m.Read(address);          
        }

        public override void Reset()
        {
            return;
        }

        public override void WriteMemory(uint address, byte value)
        {
            MemoryBase m = this.FindMemoryBank(address);

            if (m == null)
                return;

            // Writes to ROM are discarded silently.
            if (m is ROM)
                return;

            m.Write(address, value);
            return;
        }
    }
}
