using Emulated.HW.Common.Memory;
using Emulated.HW.Motorola.CPU.MC68KM;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// A 68000 on a flat 1 MB RAM; the reset vectors (SSP at 0, PC at 4) are RAM too.
    /// </summary>
    public class Machine68000 : MachineBase
    {
        private GenericMachineMemory mem;

        public Machine68000(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericMachineMemory(0x100000);
            WindowTitle = "Generic 68000 Emulator";
            this.cpu = new Cpu68KM(mem, Cpu68KM.CpuType.MC68000);

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }
    }
}
