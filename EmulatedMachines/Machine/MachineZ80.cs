using Emulated.HW.Common.Memory;
using Emulated.HW.Zilog.CPU.Z80;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// A Z80 on a flat 64 KB RAM; it starts at 0x0000, which is RAM too.
    /// </summary>
    public class MachineZ80 : MachineBase
    {
        private GenericMachineMemory mem;

        public MachineZ80(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new GenericMachineMemory(0x10000);
            WindowTitle = "Generic Z80 Emulator";
            this.cpu = new CpuZ80(mem);

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        public override void Reset()
        {
            mem.Reset();
            ((CpuZ80)cpu).Reset();
        }

        /// <summary>
        /// A HALT stops the run with PC on it; running again starts afresh from the given address.
        /// </summary>
        public override uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
        {
            ((CpuZ80)cpu).regs.IsHalted = false;
            return base.Run(address, count, returnOnVSync, reserved, reservedValue, isStepping);
        }
    }
}
