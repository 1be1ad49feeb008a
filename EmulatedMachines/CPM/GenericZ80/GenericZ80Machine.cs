using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Zilog.CPU.Z80;
using Emulated.Lib;
using EmulatedMachines.CPM.GenericZ80.ROMChips;
using EmulatedMachines.Machine;

namespace EmulatedMachines.CPM.GenericZ80
{
    /// <summary>
    /// A Z80 CP/M machine: programs run from 0x100, console calls to the BDOS entry at address 5
    /// are trapped (as Generic8080Machine does), and a jump to address 0 (warm boot) ends the run.
    /// </summary>
    public class GenericZ80Machine : MachineBase
    {
        private GenericZ80Memory mem;

        public GenericZ80Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericZ80Memory();
            mem.LoadRom(MemoryType.CpmKernel, CpmChips.CpmKernel);
            mem.LoadRom(MemoryType.CpmMonitor, CpmChips.CpmMonitor);
            WindowTitle = "Generic Z80 CP/M Emulator";
            this.cpu = new CpuZ80(mem);
            cpu.CpuRegisters.PC = 0x100;

            cpu.AddMemoryHook(0x05, "BDOS", BDOS);
            cpu.AddMemoryHook(0x00, "ExitToCPM", ExitToCPM);

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        /// <summary>
        /// The CCP would start the loaded program at 0x100, so a reset leaves PC there.
        /// </summary>
        public override void Reset()
        {
            mem.Reset();
            ((CpuZ80)cpu).Reset();
            cpu.CpuRegisters.PC = 0x100;
        }

        /// <summary>
        /// A HALT stops the run with PC on it; running again starts afresh from the given address.
        /// </summary>
        public override uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
        {
            ((CpuZ80)cpu).regs.IsHalted = false;
            return base.Run(address, count, returnOnVSync, reserved, reservedValue, isStepping);
        }

        private MemoryHookInfo BDOS()
        {
            Registers regs = ((CpuZ80)cpu).regs;
            Logger.Log($"BDOS {regs.C:X2}", Logger.LogLevel.Debug3);
            // C holds the function: 2 prints the character in E, 9 the text at DE up to '$'.
            switch (regs.C)
            {
                case 0x02:
                    Logger.DbgC((char)regs.E);
                    break;
                case 0x09:
                    uint address = (uint)(regs.D << 8 | regs.E);
                    byte c1 = mem.ReadMemory(address++);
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
}
