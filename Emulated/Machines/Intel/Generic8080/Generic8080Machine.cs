/*
 * Builds an 8080 CPU, or an 8085 when configID is "8085", over 64 KB of flat RAM. It loads a test
 * program at 0x100 and hooks addresses 0x05 and 0x00, the CP/M BDOS entry and warm-boot points.
 * The BDOS hook sends console output to the debug log. The I/O port events are subscribed to but
 * their handlers do nothing.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Intel.CPU.i8080;
using Emulated.Lib;
using Emulated.Machines.Intel.Generic8080.ROMChips;
using EmulatedMachines.Machine;

namespace Emulated.Machines.Intel.Generic8080;

public class Generic8080Machine : MachineBase
{
    private Generic8080Memory mem;
    public Generic8080Machine(MachineEnvironment env, string configID = "") : base(env, configID)
    {
        // 0x10000 bytes covers the full 16-bit address range of the 8080/8085.
        mem = new Generic8080Memory(0x10000);

        if (configID == "8085")
        {
            WindowTitle = "Generic 8085 Emulator";
            this.cpu = new Cpu8080(mem, Cpu8080.CpuType.i8085);
        }
        else
        {
            WindowTitle = "Generic 8080 Emulator";
            this.cpu = new Cpu8080(mem);
        }

        // Load test program
        if (mem.LoadRAM(0x100, CPUTEST.CPUTESTROM))
        {
            Logger.Dbg("Test program loaded at 0x100");
            // PC moves to the program only when the load succeeds; otherwise it keeps the CPU's
            // starting value.
            cpu.CpuRegisters.PC = 0x100;
        }

        cpu.IOPort.OnIOReadEvent += IOPort_OnIOReadEvent;
        cpu.IOPort.OnIOWriteEvent += IOPort_OnIOWriteEvent;

        AddHooks();

        ScreenWidth = 200;
        ScreenHeight = 200;
        xFactor = 2;
        yFactor = 2;
    }

    private void IOPort_OnIOWriteEvent(object? sender, IOEventArgs e)
    {

    }

    private void IOPort_OnIOReadEvent(object? sender, IOEventArgs e)
    {

    }

    public override void Reset()
    {
        mem.Reset();
        // Memory is reset before the reset interrupt is flagged, and the test program is not
        // reloaded here.
        cpu.SetIrqFlag(IrqType.Reset);
    }

    private void AddHooks()
    {
        cpu.AddMemoryHook(0x05, "BDOS", BDOS);
        cpu.AddMemoryHook(0x00, "ExitToCPM", ExitToCPM);
    }

    private MemoryHookInfo BDOS()
    {
        Registers regs = (Registers)cpu.CpuRegisters;
        Logger.Log($"BDOS {regs.C:X2}", Logger.LogLevel.Debug3);
        // C holds the CP/M function number; function 2 prints the character in E, function 9
        // prints a string, and any other function only returns.
        switch (regs.C)
        {
            case 0x02:
                Logger.DbgC((char)regs.E);
                break;
            case 0x09:
                // DE is the string address, so D=0x02 and E=0x5A give 0x025A.
                uint address = (uint)(regs.D << 8 | regs.E);
                byte c1 = mem.ReadMemory(address++);
                // Bytes are printed up to, but not including, the '$' terminator.
                while (c1 != (byte)'$')
                {
                    Logger.DbgC((char)c1);
                    c1 = mem.ReadMemory(address++);
                }
                break;
        }
        return MemoryHookInfo.SoftReturn;
    }

    private MemoryHookInfo ExitToCPM()
    {
        Logger.Log("Exit back to CPM");
        return MemoryHookInfo.Exit;
    }
}
