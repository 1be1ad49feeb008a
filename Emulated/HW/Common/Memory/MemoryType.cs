/*
 * Kinds of memory region and ROM image, used to tell LoadRom what is being loaded. They include
 * sixteen numbered BBC ROM slots, 0 to 15. Aliases reuse earlier values, so C128Lo equals Basic
 * and CharacterRom equals Character.
 */
using System;
using System.Net.WebSockets;

namespace Emulated.HW.Common.Memory
{
    public enum MemoryType
    {
        None,
        RAM,
        Basic,
        Basic_High,
        Character,
        IO,
        Kernal,
        Cartridge_LO,
        Cartridge_HI,

        BBC_ROM0,
        BBC_ROM1,
        BBC_ROM2,
        BBC_ROM3,
        BBC_ROM4,
        BBC_ROM5,
        BBC_ROM6,
        BBC_ROM7,
        BBC_ROM8,
        BBC_ROM9,
        BBC_ROM10,
        BBC_ROM11,
        BBC_ROM12,
        BBC_ROM13,
        BBC_ROM14,
        BBC_ROM15,


        CpmKernel,
        CpmMonitor,
        ROM, ROM_BIOS, ROM_T24_BASIC, ROM_9207_DISC, ROM_SKJERMDRV,
        C128Lo = Basic, C128Hi = Basic_High, CharacterRom = Character,

    }
}
