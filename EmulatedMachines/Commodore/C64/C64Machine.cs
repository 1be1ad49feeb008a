using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.MOS.CPU.MOS6502;
using EmulatedMachines.Commodore.C64.ROMHooks;
using EmulatedMachines.Machine;

namespace EmulatedMachines.Commodore.C64
{
    /// <summary>
    /// PAL C64: a 6510 at 985248 Hz on C64Memory, every device clocked once per CPU cycle. The
    /// BASIC, KERNAL and character ROMs are blank placeholders (the images are not part of the
    /// project), so the reset vector reads $0000; programs are loaded into RAM. The KERNAL
    /// LOAD/SAVE entries are served by FileIO from the folder "C64" beside the program.
    /// </summary>
    public class C64Machine : MachineBase
    {
        Cpu6502 cpu6502;
        public C64Memory mem;

        C64Console console = new C64Console();

        FileIO fileio;

        InterruptInfo ii = new InterruptInfo();

        public C64Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new C64Memory();

            cpu = new Cpu6502(mem);
            cpu6502 = (Cpu6502)cpu;
            cpu.ClockSpeed = 985248;

            // hook into cpu to synchronize devices
            cpu.OnClockOut += Cpu_OnClockOut;

            mem.LoadRom(MemoryType.Basic, new byte[0x2000]);
            mem.LoadRom(MemoryType.Kernal, new byte[0x2000]);
            mem.LoadRom(MemoryType.Character, new byte[0x1000]);

            AddHooks();

            mem.AttachKeyboard(this.kbd);
            mem.InitializeKeyboardMapping(this.kbd, isC128: false);

            WindowTitle = "C64 Emulator";
            ScreenWidth = mem.VicII.DisplayWidth();
            ScreenHeight = mem.VicII.DisplayHeight();
            xFactor = 2;
            yFactor = 2;
            cycles_pr_frame = Emulated.HW.MOS.VIC_II.MOS6569.CYCLES_PER_LINE * Emulated.HW.MOS.VIC_II.MOS6569.LINES_PER_FRAME;
        }

        public override void Reset()
        {
            mem.Reset();
            cpu.SetIrqFlag(IrqType.Reset);
        }

        public override uint[] GetDisplayBuffer()
        {
            uint[] pixels = new uint[mem.VicII.DisplayMemory.Length];
            mem.VicII.DisplayMemory.CopyTo(pixels, 0);
            return pixels;
        }

        private void AddHooks()
        {
            fileio = new FileIO(cpu6502, Path.Combine(AppContext.BaseDirectory, "C64"));
            cpu.AddMemoryHook(0xFFBA, "SETLFS", fileio.SETLFS);
            cpu.AddMemoryHook(0xFFBD, "SETNAM", fileio.SETNAM);
            cpu.AddMemoryHook(0xFFC0, "OPEN", fileio.OPEN);
            cpu.AddMemoryHook(0xFFD5, "LOAD", fileio.LOAD);
            cpu.AddMemoryHook(0xFFD8, "SAVE", fileio.SAVE);
        }

        /// <summary>
        /// CHROUT, CHRIN, GETIN and STOP go to the debugger's console.
        /// </summary>
        public override void HookConsole()
        {
            cpu.AddMemoryHook(0xFFD2, "CHROUT", () => { console.WriteChar((char)cpu6502.regs.A); return MemoryHookInfo.ReturnWithRTS; });
            cpu.AddMemoryHook(0xFFCF, "CHRIN", () => { cpu6502.regs.SetA(console.ReadChar()); return MemoryHookInfo.ReturnWithRTS; });
            cpu.AddMemoryHook(0xFFE4, "GETIN", () => { cpu6502.regs.SetA(console.GetIn()); return MemoryHookInfo.ReturnWithRTS; });
            cpu.AddMemoryHook(0xFFE1, "STOP", () => { cpu6502.regs.Z = console.CheckStop(); return MemoryHookInfo.ReturnWithRTS; });
        }

        /// <summary>
        /// Runs on every CPU clock: devices first, then their IRQ (level), NMI (edge), frame end,
        /// badline bus hold and sound samples reach the CPU and the window.
        /// </summary>
        private void Cpu_OnClockOut(bool obj)
        {
            ii.Clear();
            mem.Clock(ii);

            if (ii.IRQ)
            {
                cpu.SetIrqFlag(IrqType.Hardware);
            }
            if (ii.NMI && !ii.LastNMI)
            {
                cpu.SetIrqFlag(IrqType.NMI);
            }
            if (ii.Vsync)
            {
                FlagVSYNC = true;
            }
            cpu6502.SetRdyFlag(ii.Badline);
            if (ii.SoundSampleReady)
            {
                AddSoundSample(ii.SoundSample);
            }
        }

        /// <summary>
        /// Loads a program into RAM; with hasLoadAddress its first two bytes are the load address
        /// (a PRG file), else it goes to the BASIC start $0801. Returns the end address.
        /// </summary>
        public ushort LoadByteArrayProgramToRAM(byte[] data, int length, bool hasLoadAddress)
        {
            if (hasLoadAddress)
            {
                return fileio.LoadByteToRAM(data, length);
            }
            ushort address = 0x0801;
            for (int i = 0; i < length; i++)
            {
                mem.WriteMemory(address++, data[i]);
            }
            return address;
        }

        /// <summary>
        /// Loads the PRG file and starts it at its load address (with blank ROMs there is no BASIC
        /// to RUN it).
        /// </summary>
        public void SetStartupProgram(string fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            LoadByteArrayProgramToRAM(data, data.Length, true);
            cpu.CpuRegisters.PC = (uint)(data[0] | (data[1] << 8));
        }

        public override void AttachDeviceFile(string device, string fileName)
        {
            if (device.ToUpper() != "CART")
            {
                base.AttachDeviceFile(device, fileName);
                return;
            }
            if (mem.LoadCartridge(File.ReadAllBytes(fileName)))
            {
                Reset();
            }
        }
    }
}
