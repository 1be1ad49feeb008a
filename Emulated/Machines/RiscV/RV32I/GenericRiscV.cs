using Emulated.HW.Common.Memory;
using Emulated.HW.RISC.CPU.RISC_V;
using EmulatedMachines.Machine;

namespace Emulated.Machines.RiscV.RV32I
{
    /// <summary>
    /// An RV32I/RV32M CPU on a flat 64 KB little-endian RAM; reset starts it at address 0.
    /// </summary>
    public class GenericRiscV : MachineBase
    {
        private GenericMachineMemory mem;

        public GenericRiscV(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericMachineMemory(0x10000);
            WindowTitle = "Generic RISC-V RV32I Emulator";
            this.cpu = new CpuRiscV(mem);

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }
    }
}
