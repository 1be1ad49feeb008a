/*
 * Backs the whole address space with a single RAM block starting at 0. Every read, write and name
 * lookup goes straight to that block, and no address is ever reported as ROM.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;

namespace Emulated.Machines.Intel.Generic8080;

public class Generic8080Memory : MachineMemory
{
    private RAM _ram;
    public Generic8080Memory(uint size)
    {
        _ram = new RAM(0, size, "RAM");
    }

    public override void Clock(InterruptInfo ii)
    {
    }

    public override string GetMemoryName(uint address)
    {
        return _ram.MemoryName;
    }

    public override bool IsROM(uint address)
    {
        return false;
    }

    public override MemoryBase? LoadRom(MemoryType type, byte[] bytes)
    {
        // The ROM type is ignored and the bytes go into RAM at offset 0; null is returned because
        // no separate ROM block is created.
        _ram.Load(0, bytes);
        return null;
    }


    public bool LoadRAM(uint offset, byte[] bytes)
    {
        // The machine uses this result to decide whether to point PC at the loaded program.
        return _ram.Load(offset, bytes);
    }

    public override byte ReadMemory(uint address)
    {
        return _ram.Read(address);
    }

    public override void Reset()
    {
        _ram.Reset();
    }

    public override void WriteMemory(uint address, byte value)
    {
        _ram.Write(address, value);
    }
}
