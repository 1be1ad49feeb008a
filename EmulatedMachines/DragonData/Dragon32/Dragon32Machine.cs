using Emulated.HW.Common.CPU;
using Emulated.HW.Common.IO;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.CPU.MC6809;
using Emulated.HW.Motorola.PIA.MC6821;
using Emulated.HW.Motorola.Video.MC6847VDG;
using Emulated.HW.Peripherals.Keyboard;
using EmulatedMachines.Machine;
using SDL2;

namespace EmulatedMachines.DragonData.Dragon32
{
    /// <summary>
    /// Dragon 32: a 6809 on the SAM-mapped bus of DragonMemory. PIA0 scans the keyboard matrix
    /// (columns out on port B, rows in on port A) and the joystick, and raises IRQ on field sync
    /// (CB1); PIA1 carries
    /// the cassette (PA0 in, CA2 motor), the 6-bit sound DAC (PA2-7), the VDG mode (PB3-7) and the
    /// cartridge FIRQ. DragonDOS raises FIRQ on DRQ and NMI on INTRQ. The MC6847 renders the screen
    /// once a frame.
    /// </summary>
    public class Dragon32Machine : MachineBase
    {
        private const int CyclesPerLine = 57;
        private const int CyclesPerSample = 20;

        protected DragonMemory mem;
        private State vdg = new State();
        private CassetteReader cassette = new CassetteReader();
        private InterruptInfo ii0 = new InterruptInfo();
        private InterruptInfo ii1 = new InterruptInfo();
        private InterruptInfo iiDos = new InterruptInfo();
        private int lineCycles;
        private int frameCycles;
        private int sampleCycles;
        private byte dac;
        private bool soundEnabled;
        private uint[] display = new uint[256 * 192];
        private bool joyUp, joyDown, joyLeft, joyRight, joyFire;
        private bool muxY, muxLeftStick;

        public Dragon32Machine(MachineEnvironment env, string configID = "") : this(env, configID, false)
        {
        }

        protected Dragon32Machine(MachineEnvironment env, string configID, bool dragon64) : base(env, configID)
        {
            mem = new DragonMemory(dragon64);
            cpu = new Cpu6809(mem);
            cpu.OnClockOut += ClockDevices;
            WindowTitle = "Dragon 32";
            ScreenWidth = 256;
            ScreenHeight = 192;
            xFactor = 3;
            yFactor = 3;
            cycles_pr_frame = 312 * CyclesPerLine;
            kbd = new Keyboard(8, 8);
            AddKeys();

            vdg.OnReadMemory += (ushort address, ref byte value) => value = address < mem.ram.Length ? mem.ram.Read(address) : (byte)0xFF;
            mem.sam.OnUpdateRegisters += r =>
            {
                vdg.vdg_set_mode_sam(r.vdg_mode);
                vdg.vdg_set_video_offset(r.vdg_display_offset);
                mem.allRam = r.memory_map_type != 0;
            };
            mem.pia0.OnPortWrite += (pt, v) =>
            {
                if (pt == PortType.PORT_B) kbd.SetKeyboardColumn(v);
            };
            mem.pia0.OnPortRead += (PortType pt, ref byte v) =>
            {
                if (pt == PortType.PORT_A) v = ReadKeyboardAndJoystick();
            };
            mem.pia0.OnControlLine2Update += (pt, value) =>
            {
                if (pt == PortType.PORT_A) muxY = value;
                else muxLeftStick = value;
            };
            mem.pia1.OnPortWrite += (pt, v) =>
            {
                if (pt == PortType.PORT_B)
                {
                    vdg.vdg_set_mode_pia((byte)(v >> 3));
                    PortBWritten(v);
                }
                else
                {
                    dac = (byte)(v >> 2);
                    cassette.WriteCassetteBit((v & 0x02) != 0);
                }
            };
            mem.pia1.OnPortRead += (PortType pt, ref byte v) =>
            {
                if (pt == PortType.PORT_A) v = (byte)((v & 0xFE) | (cassette.ReadBitFromTape() ? 1 : 0));
            };
            mem.pia1.OnControlLine2Update += (pt, value) =>
            {
                if (pt == PortType.PORT_A)
                {
                    if (value) cassette.StartCasetteMotor();
                    else cassette.StopCasetteMotor();
                }
                else
                {
                    soundEnabled = value;
                }
            };
        }

        /// <summary>
        /// PIA1 port B outputs beyond the VDG mode; the Dragon 64 uses PB2.
        /// </summary>
        protected virtual void PortBWritten(byte value)
        {
        }

        /// <summary>
        /// The Dragon keyboard matrix: column = PIA0 PB bit, row = PIA0 PA bit.
        /// </summary>
        private void AddKeys()
        {
            string[] rows = { "01234567", "89:;,-./", "@abcdefg", "hijklmno", "pqrstuvw", "xyz" };
            for (byte row = 0; row < rows.Length; row++)
                for (byte col = 0; col < rows[row].Length; col++)
                    kbd.AddKey(col, row, rows[row][col], rows[row][col]);
            kbd.AddKey(3, 5, (int)SDL.SDL_Keycode.SDLK_UP, '^');
            kbd.AddKey(4, 5, (int)SDL.SDL_Keycode.SDLK_DOWN, '\n');
            kbd.AddKey(5, 5, (int)SDL.SDL_Keycode.SDLK_LEFT, '\b');
            kbd.AddKey(6, 5, (int)SDL.SDL_Keycode.SDLK_RIGHT, '\t');
            kbd.AddKey(7, 5, ' ', ' ');
            kbd.AddKey(0, 6, (int)SDL.SDL_Keycode.SDLK_RETURN, '\r');
            kbd.AddKey(1, 6, (int)SDL.SDL_Keycode.SDLK_HOME, '\f');
            kbd.AddKey(2, 6, (int)SDL.SDL_Keycode.SDLK_ESCAPE, '\x1b');
            kbd.AddKey(7, 6, (int)SDL.SDL_Keycode.SDLK_LSHIFT, '\0');
            kbd.AddKey(7, 6, (int)SDL.SDL_Keycode.SDLK_RSHIFT, '\0');
        }

        /// <summary>
        /// Rows on PA0-6 (the right joystick's fire button pulls PA0 low); PA7 is the comparator:
        /// set while the selected joystick axis (CA2: X/Y, CB2: right/left) is at or above the
        /// DAC. The host joystick is the right one, at 0, 32 or 63 on each axis.
        /// </summary>
        private byte ReadKeyboardAndJoystick()
        {
            byte v = (byte)(kbd.ReadKeyboardRow() | 0x80);
            if (joyFire) v &= 0xFE;
            int pot = muxLeftStick ? 32 : muxY ? (joyUp ? 0 : joyDown ? 63 : 32) : (joyLeft ? 0 : joyRight ? 63 : 32);
            if (pot < dac) v &= 0x7F;
            return v;
        }

        public override void JoystickPressed(byte port, KeyID key)
        {
            SetJoystick(key, true);
        }

        public override void JoystickReleased(byte port, KeyID key)
        {
            SetJoystick(key, false);
        }

        private void SetJoystick(KeyID key, bool down)
        {
            switch (key)
            {
                case KeyID.JOY_UP: joyUp = down; break;
                case KeyID.JOY_DOWN: joyDown = down; break;
                case KeyID.JOY_LEFT: joyLeft = down; break;
                case KeyID.JOY_RIGHT: joyRight = down; break;
                case KeyID.JOY_FIRE: joyFire = down; break;
            }
        }

        private void ClockDevices(bool done)
        {
            ii0.Clear();
            mem.pia0.Clock(ii0);
            if (ii0.IRQ) cpu.SetIrqFlag(IrqType.IRQ);
            ii1.Clear();
            mem.pia1.Clock(ii1);
            if (ii1.IRQ) cpu.SetIrqFlag(IrqType.FIRQ);
            iiDos.Clear();
            mem.Clock(iiDos);
            if (iiDos.FIRQ) cpu.SetIrqFlag(IrqType.FIRQ);
            if (iiDos.NMI) cpu.SetIrqFlag(IrqType.NMI);

            if (++lineCycles == CyclesPerLine)
            {
                lineCycles = 0;
                mem.pia0.SetControlLine(ControlPin.CA1, SignalEdge.HIGH_LOW);
                mem.pia0.SetControlLine(ControlPin.CA1, SignalEdge.LOW_HIGH);
            }
            if (++sampleCycles == CyclesPerSample)
            {
                sampleCycles = 0;
                AddSoundSample(soundEnabled ? dac / 31.5f - 1.0f : 0.0f);
            }
            if (++frameCycles >= cycles_pr_frame)
            {
                frameCycles = 0;
                mem.pia0.SetControlLine(ControlPin.CB1, SignalEdge.HIGH_LOW);
                mem.pia0.SetControlLine(ControlPin.CB1, SignalEdge.LOW_HIGH);
                vdg.RenderDisplay();
                FlagVSYNC = true;
            }
        }

        /// <summary>
        /// The VDG's 0xAARRGGBB pixels turned into RGBA with red in the low byte.
        /// </summary>
        public override uint[] GetDisplayBuffer()
        {
            uint[] src = vdg.rgba8_buffer;
            for (int i = 0; i < display.Length; i++)
            {
                uint c = src[i];
                display[i] = (c & 0xFF00FF00) | ((c >> 16) & 0xFF) | ((c & 0xFF) << 16);
            }
            return display;
        }

        public override void SDLKeyDown(SDL.SDL_Keysym key)
        {
            kbd.KeyDown((int)key.sym);
        }

        public override void SDLKeyUp(SDL.SDL_Keysym key)
        {
            kbd.KeyUp((int)key.sym);
        }

        /// <summary>
        /// FD0-FD3 take .VDK disc images, CAS a cassette image.
        /// </summary>
        public override void AttachDeviceFile(string device, string fileName)
        {
            device = device.ToUpper();
            if (device == "CAS")
            {
                cassette.MountCasFile(fileName);
                cassette.Reset();
                return;
            }
            if (device.Length == 3 && device.StartsWith("FD") && mem.dos.AttachDeviceFile(device[2] - '0', fileName))
                return;
            base.AttachDeviceFile(device, fileName);
        }

        /// <summary>
        /// RAM keeps its contents; the chips and the CPU start again from the reset vector.
        /// </summary>
        public override void Reset()
        {
            mem.Reset();
            cassette.Reset();
            vdg.vdg_set_mode_sam(0);
            vdg.vdg_set_video_offset(2);
            vdg.vdg_set_mode_pia(0);
            lineCycles = frameCycles = 0;
            ((Cpu6809)cpu).instructions.Reset();
        }
    }
}
