using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.GeneralInstruments.Sound.AY_3_8910;
using Emulated.HW.Memory;
using Emulated.HW.TikiData.Periperhals;
using Emulated.HW.TikiData.RTC;
using Emulated.HW.TikiData.Sound;
using Emulated.HW.TikiData.Video;
using Emulated.HW.Zilog.CPU.Z80;
using EmulatedMachines.CPM.Tiki100.ROMChips;
using EmulatedMachines.Machine;
using SDL2;

namespace EmulatedMachines.CPM.Tiki100
{
    /// <summary>
    /// Tiki-100: a Z80 at 4 MHz with the Tiki chips on their I/O ports (low byte of the port):
    /// 00-03 keyboard, 04-07 serial (TikiSerial: A/B data, A/B control), 08-0B parallel
    /// (TikiParalell), 0C-0F video mode, 14-15 palette, 16/17 sound register/data (the AY-3-8912,
    /// whose port A register 14 TikiSound hands to the display as the scroll register), 18-1B CTC,
    /// 1C-1F system register (memory banking). The floppy controller (10-13) is not here.
    /// </summary>
    public class Tiki100Machine : MachineBase
    {
        private Tiki100Memory mem;
        private CpuZ80 cpuZ80;
        private TikiDisplay display;
        private TikiCtc ctc;
        private TikiSerial serial;
        private TikiParalell parallel;
        private TikiSound sound;
        private GI_AY_3_8910 ay;
        private InterruptInfo ii = new InterruptInfo();
        private byte keyboardRow;
        private int clockCounter;

        public Tiki100Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            display = new TikiDisplay(0, 0x8000, "Video RAM");
            mem = new Tiki100Memory(display);
            mem.LoadRom(MemoryType.ROM, TikiRom.tiki100rom);

            cpu = new CpuZ80(mem);
            cpuZ80 = (CpuZ80)cpu;
            cpuZ80.regs.Z80ClockSpeed = 4e6f;
            cpuZ80.regs.InterruptData = new List<byte> { 0xFF };
            // The display paints a frame in about 16300 of its clocks; clocked every 5th T-state
            // that is 50 frames a second at 4 MHz.
            cycles_pr_frame = 80000;

            ctc = new TikiCtc(cpu);
            serial = new TikiSerial(cpu, ctc);
            parallel = new TikiParalell();
            sound = new TikiSound(display);
            ay = new GI_AY_3_8910(0, 2, "AY-3-8912", 4e6f, 44100, 0.5f);

            cpu.OnClockOut += Cpu_OnClockOut;
            cpu.IOPort.OnIOReadEvent += IOPort_OnIOReadEvent;
            cpu.IOPort.OnIOWriteEvent += IOPort_OnIOWriteEvent;

            InitializeKeyboardMapping();
            Reset();

            WindowTitle = "Tiki-100 Emulator";
            ScreenWidth = 1024;
            ScreenHeight = 256;
            xFactor = 1;
            yFactor = 2;
        }

        public override void Reset()
        {
            mem.Reset();
            ay.Reset();
            cpuZ80.Reset();
            keyboardRow = 0;
        }

        public override uint[] GetDisplayBuffer()
        {
            return display.screen;
        }

        /// <summary>
        /// Runs once per T-state: the CTC counts every T-state, the AY (2 MHz) every second one
        /// and the display every fifth.
        /// </summary>
        private void Cpu_OnClockOut(bool obj)
        {
            clockCounter++;
            ii.Clear();
            ctc.updateCTC(1);
            if ((clockCounter & 1) == 0)
                ay.Clock(ii);
            if (clockCounter % 5 == 0)
                mem.Clock(ii);
            if (ii.Vsync)
                FlagVSYNC = true;
            if (ii.SoundSampleReady)
                AddSoundSample(ii.SoundSample);
        }

        private void IOPort_OnIOReadEvent(object sender, IOEventArgs e)
        {
            byte port = (byte)e.IOPort;
            e.handled = true;
            switch (port)
            {
                case <= 0x03:
                    // Each read gives the next keyboard row (active low); a write starts again at 0.
                    e.IOValue = kbd.ReadSpecificKeyboardRow(keyboardRow);
                    keyboardRow = (byte)((keyboardRow + 1) % 12);
                    break;
                case 0x04:
                case 0x05:
                    e.IOValue = serial.ReadFromSerialPort((byte)(port - 0x04));
                    break;
                case 0x06:
                case 0x07:
                    e.IOValue = serial.ReadSerialPort_Control((byte)(port - 0x06));
                    break;
                case 0x08: e.IOValue = parallel.parAData(); break;
                case 0x09: e.IOValue = parallel.parBData(); break;
                case 0x0A: e.IOValue = parallel.parAStatus(); break;
                case 0x0B: e.IOValue = parallel.parBStatus(); break;
                case 0x17:
                    e.IOValue = ay.Read(1);
                    break;
                case >= 0x18 and <= 0x1B:
                    e.IOValue = ctc.readCtc((byte)(port & 3));
                    break;
                default:
                    e.IOValue = 0xFF;
                    break;
            }
        }

        private void IOPort_OnIOWriteEvent(object sender, IOEventArgs e)
        {
            byte port = (byte)e.IOPort;
            byte value = (byte)e.IOValue;
            switch (port)
            {
                case <= 0x03:
                    keyboardRow = 0;
                    break;
                case 0x04:
                case 0x05:
                    serial.WriteToSerialPort((byte)(port - 0x04), value);
                    break;
                case 0x06:
                case 0x07:
                    serial.WriteSerialPort_Control((byte)(port - 0x06), value);
                    break;
                case 0x08: parallel.newParAData(value); break;
                case 0x09: parallel.newParBData(value); break;
                case 0x0A: parallel.parAControl(value); break;
                case 0x0B: parallel.parBControl(value); break;
                case >= 0x0C and <= 0x0F:
                    display.SetVideoMode(value);
                    break;
                case 0x14:
                case 0x15:
                    display.WritePaletteRegister(value);
                    break;
                case 0x16:
                    sound.soundReg(value);
                    ay.Write(0, value);
                    break;
                case 0x17:
                    sound.soundData(value);
                    ay.Write(1, value);
                    break;
                case >= 0x18 and <= 0x1B:
                    ctc.writeCtc((byte)(port & 3), value);
                    break;
                case >= 0x1C and <= 0x1F:
                    mem.SetSystemRegister(value);
                    break;
            }
        }

        /// <summary>
        /// The commit has no Tiki key matrix, so this one is the machine's own: 8 keys a row, read
        /// row after row from port 0.
        /// </summary>
        private void InitializeKeyboardMapping()
        {
            string[] rows = { "12345678", "90qwerty", "uiopasdf", "ghjklzxc", "vbnm,.-/" };
            for (byte row = 0; row < rows.Length; row++)
            {
                for (byte col = 0; col < rows[row].Length; col++)
                {
                    char c = rows[row][col];
                    kbd.AddKey(col, row, c, c);
                }
            }
            byte r = (byte)rows.Length;
            SDL.SDL_Keycode[] special = { SDL.SDL_Keycode.SDLK_SPACE, SDL.SDL_Keycode.SDLK_RETURN, SDL.SDL_Keycode.SDLK_BACKSPACE,
                SDL.SDL_Keycode.SDLK_ESCAPE, SDL.SDL_Keycode.SDLK_TAB, SDL.SDL_Keycode.SDLK_LSHIFT, SDL.SDL_Keycode.SDLK_RSHIFT,
                SDL.SDL_Keycode.SDLK_LCTRL, SDL.SDL_Keycode.SDLK_UP, SDL.SDL_Keycode.SDLK_DOWN, SDL.SDL_Keycode.SDLK_LEFT,
                SDL.SDL_Keycode.SDLK_RIGHT };
            char[] chars = { ' ', '\r', '\b', (char)27, '\t', '!', '!', '!', '!', '!', '!', '!' };
            for (int i = 0; i < special.Length; i++)
                kbd.AddKey((byte)(i % 8), (byte)(r + i / 8), (int)special[i], chars[i]);
        }
    }
}
