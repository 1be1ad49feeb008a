/*
 * Picks one of four 16 KB banks from the top two bits of a 16-bit address and forwards each read,
 * write and name lookup to that bank. Addresses are masked first, so 0x1C123 becomes 0xC123 and
 * lands in AttributeRam. LoadRom can swap the firmware bank, and Clock and Reset do nothing.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;

namespace Emulated.Machines.ND.TDV2200;

/// <summary>
/// The 8085's 64 KB: firmware ROM 0000-3FFF, RAM 4000-7FFF, the TMS9927's character RAM
/// 8000-BFFF (256 bytes per data row) and attribute RAM C000-FFFF.
/// </summary>
public class TDV2200Memory : MachineMemory
{
    private ROM _firmware;
    private RAM _ram = new RAM(0x4000, 0x4000, "RAM");
    public RAM CharacterRam = new RAM(0x8000, 0x4000, "Character RAM");
    public RAM AttributeRam = new RAM(0xC000, 0x4000, "Attribute RAM");

    public TDV2200Memory()
    {
        _firmware = new ROM(0, 0x4000, ROMChips.TDV2200Rom.firmware, "Firmware");
    }

    private MemoryBase FindMemoryBank(uint address)
    {
        address &= 0xFFFF;
        if (address < 0x4000) return _firmware;
        if (address < 0x8000) return _ram;
        if (address < 0xC000) return CharacterRam;
        return AttributeRam;
    }

    /// <summary>
    /// Any memory type replaces the firmware bank at 0x0000.
    /// </summary>
    public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
    {
        _firmware = new ROM(0, 0x4000, bytes, "Firmware");
        return _firmware;
    }

    public override bool IsROM(uint address)
    {
        // This is a reference test, so it still works after LoadRom replaces the firmware bank.
        return FindMemoryBank(address) == _firmware;
    }

    public override byte ReadMemory(uint address)
    {
        return FindMemoryBank(address).Read(address & 0xFFFF);
    }

    public override void WriteMemory(uint address, byte value)
    {
        FindMemoryBank(address).Write(address & 0xFFFF, value);
    }

    public override string GetMemoryName(uint address)
    {
        return FindMemoryBank(address).MemoryName;
    }

    public override void Clock(InterruptInfo ii)
    {
    }

    /// <summary>
    /// Bank contents survive a reset.
    /// </summary>
    public override void Reset()
    {
    }
}
