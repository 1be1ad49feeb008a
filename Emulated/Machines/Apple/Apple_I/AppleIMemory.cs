/*
 * Routes the machine's byte reads and writes to RAM, the PIA and the monitor ROM, testing them in
 * that order. Any address none of them claims goes to the base memory. Writes into the ROM range
 * are dropped.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.PIA.MC6821;
using Emulated.Lib;

namespace Emulated.Machines
{
    namespace Apple
    {
        namespace Apple_I
        {
            /// <summary>
            /// Memory map built on GenericMachineMemory: RAM from 0, the PIA's keyboard and display
            /// ports at $D010-$D013 and the monitor ROM at $FF00.
            /// </summary>
            public class AppleIMemory : GenericMachineMemory
            {
                private RAM ram;
                private ROM rom_BIOS;
                public MC6821PIA pia = new MC6821PIA(0xD010, 4);

                public AppleIMemory(uint memsize) : base(memsize)
                {
                    // memsize goes only to the base constructor; these fixed ranges do not depend
                    // on it.
                    ram = new RAM(0, 0xD000, "RAM");
                    // Blank placeholder for the monitor ROM.
                    rom_BIOS = new ROM(0xFF00, 0x100, new byte[0x100], "Monitor");
                }

                public override byte ReadMemory(uint address)
                {
                    // The first matching device wins, so RAM takes any address that overlaps a
                    // later device.
                    if (ram.IsMappedAddress(address)) return ram.Read(address);
                    if (pia.IsMappedAddress(address)) return pia.Read(address);
                    if (rom_BIOS.IsMappedAddress(address)) return rom_BIOS.Read(address);
                    return base.ReadMemory(address);
                }

                public override void WriteMemory(uint address, byte value)
                {
                    // A ROM address matches no branch, so the write is ignored rather than passed
                    // to the base.
                    if (ram.IsMappedAddress(address)) ram.Write(address, value);
                    else if (pia.IsMappedAddress(address)) pia.Write(address, value);
                    else if (!rom_BIOS.IsMappedAddress(address)) base.WriteMemory(address, value);
                }

                public override bool IsROM(uint address)
                {
                    return rom_BIOS.IsMappedAddress(address);
                }

                public override void Reset()
                {
                    // Only the PIA's state is reset; RAM and ROM keep their contents, and the base
                    // Reset is not called.
                    pia.Reset();
                }
            }
        }
    }
}
