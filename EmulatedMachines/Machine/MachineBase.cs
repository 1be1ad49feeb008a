using Emulated.HW.Common.CPU;
using Emulated.HW.Common.IO;
using Emulated.HW.Peripherals.Keyboard;
using SDL2;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// Base of every machine: the CPU with its memory, the keyboard, the screen the EMU window
    /// shows, sound, settings, and the run loop that the debugger and the window drive.
    /// </summary>
    public abstract class MachineBase
    {
        public CpuBase cpu;
        protected Keyboard kbd = new Keyboard();

        public MachineEnvironment Environment { get; }
        public string ConfigID { get; }
        public string WindowTitle { get; set; } = "";
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public int xFactor { get; set; } = 1;
        public int yFactor { get; set; } = 1;

        /// <summary>
        /// Clock cycles between two frames; 0 lets the EMU window pick its default.
        /// </summary>
        public int cycles_pr_frame;

        /// <summary>
        /// Set by a machine when a frame is ready (cleared when Run starts) and when it has raised
        /// sound samples.
        /// </summary>
        public bool FlagVSYNC;
        public bool FlagAudio;

        public event EventHandler<AudioAvailableEventArgs> OnAudioAvailable;

        const int SoundBufferSize = 128;
        float[] soundBuffer = new float[SoundBufferSize];
        int soundBufferPos;
        uint[] displayBuffer;
        bool consoleKeyboard;
        Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected MachineBase(MachineEnvironment env, string configID)
        {
            Environment = env;
            ConfigID = configID;
        }

        protected void AudioAvailable(AudioAvailableEventArgs e)
        {
            OnAudioAvailable?.Invoke(this, e);
        }

        /// <summary>
        /// Buffers one sample and hands the buffer on once it is full.
        /// </summary>
        protected void AddSoundSample(float sample)
        {
            soundBuffer[soundBufferPos++] = sample;
            if (soundBufferPos < SoundBufferSize)
                return;
            AudioAvailable(new AudioAvailableEventArgs(soundBufferPos, soundBuffer));
            soundBuffer = new float[SoundBufferSize];
            soundBufferPos = 0;
            FlagAudio = true;
        }

        /// <summary>
        /// Keys typed on the console go to ConsoleKeyPressed while the machine runs.
        /// </summary>
        protected void EnableConsoleKeyboard()
        {
            consoleKeyboard = true;
        }

        public virtual void Reset()
        {
            cpu.SetIrqFlag(IrqType.RESET);
        }

        /// <summary>
        /// RGBA pixels, red in the low byte, ScreenWidth x ScreenHeight.
        /// </summary>
        public virtual uint[] GetDisplayBuffer()
        {
            if (displayBuffer == null || displayBuffer.Length != ScreenWidth * ScreenHeight)
                displayBuffer = new uint[ScreenWidth * ScreenHeight];
            return displayBuffer;
        }

        public virtual void AddKeyboardChar(char key)
        {
        }

        public void AddKeyboardString(string text)
        {
            foreach (char c in text)
                AddKeyboardChar(c);
        }

        public virtual void ConsoleKeyPressed(ConsoleKeyInfo key)
        {
            AddKeyboardChar(key.KeyChar);
        }

        public virtual void HookConsole()
        {
        }

        public virtual void SDLKeyDown(SDL.SDL_Keysym key)
        {
            kbd.KeyDown((int)key.sym);
        }

        public virtual void SDLKeyUp(SDL.SDL_Keysym key)
        {
            kbd.KeyUp((int)key.sym);
        }

        public virtual void JoystickPressed(byte port, KeyID key)
        {
            kbd.KeyDown((int)key);
        }

        public virtual void JoystickReleased(byte port, KeyID key)
        {
            kbd.KeyUp((int)key);
        }

        /// <summary>
        /// Runs from address and returns the address where it stopped: at a halt, at a crash or a
        /// memory hook that stops, at an execution breakpoint, after count instructions when
        /// stepping, and otherwise after count clock cycles (0: no limit) or, with
        /// returnOnVSync, at the end of a frame.
        /// </summary>
        public virtual uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
        {
            RegistersBase regs = cpu.CpuRegisters;
            regs.PC = address;
            regs.Cycles = 0;
            regs.CpuStopped = false;
            regs.Crashed = false;
            FlagVSYNC = false;
            long cycles = 0;
            int instructions = 0;

            while (true)
            {
                cpu.ExecuteOneClockCycle(isStepping);
                cycles++;
                if (regs.CpuStopped || regs.Crashed)
                    break;
                if (regs.Cycles == 0)
                {
                    instructions++;
                    if (isStepping && instructions >= count)
                        break;
                    if (!isStepping && cpu.IsBreakpoint(regs.PC, BreakpointType.Execution))
                        break;
                }
                if (returnOnVSync && FlagVSYNC)
                    break;
                if (!isStepping && count > 0 && cycles >= count)
                    break;
                if (consoleKeyboard && (cycles & 0xFFF) == 0 && !Console.IsInputRedirected && Console.KeyAvailable)
                    ConsoleKeyPressed(Console.ReadKey(true));
            }
            return regs.PC;
        }

        /// <summary>
        /// Resets the machine and runs it from where the reset leaves the CPU, for one frame of
        /// cycles (or, with 0 or less, until it stops).
        /// </summary>
        public virtual uint ResetRun(int cyclesPerFrame, int reservedValue)
        {
            Reset();
            return Run(cpu.CpuRegisters.PC, cyclesPerFrame > 0 ? cyclesPerFrame : 0);
        }

        public virtual IEnumerable<string> ListConfig()
        {
            return config.Select(kv => kv.Key + " = " + kv.Value);
        }

        public virtual string GetConfig(string name)
        {
            return config.TryGetValue(name, out string value) ? value : "";
        }

        public virtual void SetConfig(string name, string value)
        {
            config[name] = value;
        }

        public virtual void AttachDeviceFile(string device, string fileName)
        {
            Emulated.Lib.Logger.Dbg("No device '" + device + "' on this machine");
        }

        /// <summary>
        /// Loads the device's bootstrapper and returns its start address, or -1.
        /// </summary>
        public virtual int LoadBootStrapperFromDevice(string device)
        {
            Emulated.Lib.Logger.Dbg("No device '" + device + "' on this machine");
            return -1;
        }
    }

    public class AudioAvailableEventArgs : EventArgs
    {
        public int SampleCount { get; }
        public float[] Samples { get; }

        public AudioAvailableEventArgs(int sampleCount, float[] samples)
        {
            SampleCount = sampleCount;
            Samples = samples;
        }
    }
}
