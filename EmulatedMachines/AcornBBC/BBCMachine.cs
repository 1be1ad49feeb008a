/*
 * Builds a BBC Micro from one BBCMemory that serves as the 6502's memory and that the machine
 * keeps itself, so Reset can clear that same memory and then reset the CPU's instruction state.
 */
using Emulated.HW.MOS.CPU.MOS6502;
using EmulatedMachines.Machine;

namespace EmulatedMachines.AcornBBC
{
    /// <summary>
    /// BBC Micro: a 6502 on BBCMemory. Bytes sent through the ACIA are printed.
    /// </summary>
    public class BBCMachine : MachineBase
    {
        private BBCMemory mem;

        public BBCMachine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new BBCMemory();
            WindowTitle = "BBC Micro";
            this.cpu = new Cpu6502(mem);

            ScreenWidth = 320;
            ScreenHeight = 256;
            xFactor = 2;
            yFactor = 2;
        }

        /// <summary>
        /// Clears memory first and then the 6502's instruction state; this override sets no
        /// registers itself.
        /// </summary>
        public override void Reset()
        {
            mem.Reset();
            ((Cpu6502)cpu).instructions.Reset();
        }
    }
}
