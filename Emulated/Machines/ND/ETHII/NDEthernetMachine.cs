/*
 * Sets up a 68010-based machine that runs an image loaded into RAM rather than from ROM. The
 * constructor reads ETHII.BIN from the application directory into memory at address 0. It then
 * sets the CPU's reset vector and raises Level0 so that execution starts there.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.CPU.MC68KM;
using Emulated.Lib;
using Emulated.Machines.Intel.Generic8080;
using Emulated.MachineConfigurations;
using EmulatedMachines.Machine;
using System;
using System.Diagnostics.Contracts;
using System.IO;

namespace Emulated.Machines.ND.ETHII
{
    public class NDEthernetMachine : MachineBase
    {
        public Generic8080Memory mem;

        public NDEthernetMachine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            this.mem = new Generic8080Memory(0x80000);

            // File.ReadAllBytes throws if the image is missing, so the machine is never created
            // without it.
            byte[] bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ETHII.BIN"));
            mem.LoadRAM(0, bytes);

            this.cpu = new Cpu68KM(this.mem, Cpu68KM.CpuType.MC68010);
            // The vector must be set before Level0 is raised, because the raise starts the CPU
            // from it.
            cpu.ResetVector = 0x3BAA;
            cpu.SetIrqFlag(IrqType.Level0);
            EnableConsoleKeyboard();
            WindowTitle = "ND ETH II Emulator";
            ScreenWidth = 400;
            ScreenHeight = 400;
            xFactor = 2;
            yFactor = 2;
        }

        public override void ConsoleKeyPressed(ConsoleKeyInfo k)
        {
        }

        /// <summary>
        /// Calls mem.Reset and then raises Level0 again, repeating the constructor's start
        /// sequence.
        /// </summary>
        public override void Reset()
        {
            mem.Reset();
            cpu.SetIrqFlag(IrqType.Level0);
        }
    }
}
