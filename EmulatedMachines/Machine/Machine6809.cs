using Emulated.HW.Common.Memory;
using Emulated.HW.Motorola.CPU.MC6809;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// A 6809 on a flat 64 KB RAM; the reset vector at $FFFE is RAM too.
    /// </summary>
    public class Machine6809 : MachineBase
    {
        private GenericMachineMemory mem;

        public Machine6809(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericMachineMemory(0x10000);
            WindowTitle = "Generic 6809 Emulator";
            this.cpu = new Cpu6809(mem);

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        public override void Reset()
        {
            ((Cpu6809)cpu).instructions.Reset();
        }
    }
}
