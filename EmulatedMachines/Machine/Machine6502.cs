using Emulated.HW.Common.Memory;
using Emulated.HW.MOS.CPU.MOS6502;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// A 6502 on a flat 64 KB RAM; the reset vector at $FFFC is RAM too.
    /// </summary>
    public class Machine6502 : MachineBase
    {
        private GenericMachineMemory mem;

        public Machine6502(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericMachineMemory(0x10000);
            WindowTitle = "Generic 6502 Emulator";
            this.cpu = new Cpu6502(mem);

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        public override void Reset()
        {
            mem.Reset();
            ((Cpu6502)cpu).instructions.Reset();
        }
    }
}
