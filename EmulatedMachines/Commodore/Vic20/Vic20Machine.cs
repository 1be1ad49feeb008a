/*
 * Wires a 6502 to Vic20Memory and hooks the CPU's clock output, so the memory's devices advance
 * once per CPU cycle. Each cycle clears the shared InterruptInfo, lets the VIC-I fill it, then
 * reads its frame-end and sound-sample flags.
 */
using Emulated.HW.Memory;
using Emulated.HW.MOS.CPU.MOS6502;
using Emulated.HW.MOS.Video.VicI;
using EmulatedMachines.Machine;

namespace EmulatedMachines.Commodore.Vic20
{
    /// <summary>
    /// VIC-20: a 6502 on Vic20Memory, clocking the VIC-I, which gives the screen and the sound.
    /// The keyboard sits behind the 6522 VIAs, which the project does not have.
    /// </summary>
    public class Vic20Machine : MachineBase
    {
        private Vic20Memory mem = new Vic20Memory();
        private InterruptInfo ii = new InterruptInfo();

        public Vic20Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            WindowTitle = "VIC-20 Emulator";
            cpu = new Cpu6502(mem);
            cpu.ClockSpeed = MOS6561.ClockHz;
            cpu.OnClockOut += Cpu_OnClockOut;

            // The frame length in CPU cycles is cycles per line times lines.
            cycles_pr_frame = MOS6561.CyclesPerLine * MOS6561.Lines;
            ScreenWidth = MOS6561.DisplayWidth;
            ScreenHeight = MOS6561.DisplayHeight;
            xFactor = 2;
            yFactor = 2;
        }

        private void Cpu_OnClockOut(bool obj)
        {
            ii.Clear();
            mem.Clock(ii);
            if (ii.Vsync)
                FlagVSYNC = true;
            if (ii.SoundSampleReady)
                AddSoundSample(ii.SoundSample);
        }

        public override uint[] GetDisplayBuffer()
        {
            // Returns the VIC-I's own array rather than a copy, so later cycles keep drawing into
            // what the caller holds.
            return mem.Vic.DisplayMemory;
        }

        public override void Reset()
        {
            // RAM is not cleared on reset.
            mem.Reset();
            ((Cpu6502)cpu).instructions.Reset();
        }
    }
}
