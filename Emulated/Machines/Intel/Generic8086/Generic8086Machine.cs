using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Intel.CPU.I8086;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.CPU.MC68KM;
using Emulated.Machines.Intel.Generic8086.ROMChips;
using Emulated.MachineConfigurations;
using EmulatedMachines.Machine;

namespace Emulated.Machines.Intel.Generic8086
{
    public class Generic8086Machine : MachineBase
    {
        Generic8086Memory mem;
        Cpu8086 cpu8086;

        public Generic8086Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            // 0xA0000 bytes is 640 KiB of RAM, ending exactly where the 0xA0000 video region
            // begins.
            this.mem = new Generic8086Memory(0xA0000);

            this.cpu = new Cpu8086(mem);
            // Kept as a typed reference so 8086-specific members can be used without casting on
            // each access.
            this.cpu8086 = (Cpu8086)this.cpu;
            // There is no BIOS, so programs are LOADed into RAM and run from the prompt at their
            // address: CS starts at 0 until a Reset puts the CPU at FFFF:0000.
            this.cpu8086.regs.CS = 0;
            this.cpu.IOPort.OnIOReadEvent += IOPort_OnIOReadEvent;
            this.cpu.IOPort.OnIOWriteEvent += IOPort_OnIOWriteEvent;
            // LoadRom places the BIOS so that its last byte sits at 0xFFFFF, whatever the image
            // size.
            mem.LoadRom(MemoryType.ROM_BIOS, Bios.bios8086);
            WindowTitle = "8086 Emulator";
            ScreenWidth = 640;
            ScreenHeight = 480;
            xFactor = 1;
            yFactor = 1;
        }

        private void IOPort_OnIOWriteEvent(object sender, IOEventArgs e)
        {
            
        }

        private void IOPort_OnIOReadEvent(object sender, IOEventArgs e)
        {
            
        }

        /// <summary>
        /// Memory reset is a no-op for this machine. Level0 is the reset line, so the CPU restarts
        /// at FFFF:0000.
        /// </summary>
        public override void Reset()
        {
            mem.Reset();
            cpu.SetIrqFlag(IrqType.Level0);
        }
    }
}
