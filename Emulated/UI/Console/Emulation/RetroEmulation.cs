/*
 * Hosts an emulated machine in an SDL window. It creates or accepts a machine, opens video, audio
 * and joystick devices sized to the machine's screen, then loops running CPU cycles, handling
 * input events and redrawing until the window is closed or an exception escapes. RunMachine sets
 * the call order: InitCPUandHW hooks audio and saves the clock speed, InitSDL opens the devices,
 * the loop alternates machine.Run, GameLoop and UpdateDisplay, and CleanupSDL releases everything.
 * Audio crosses threads through soundSamplesQueue: the machine's audio event appends blocks under
 * a lock, and SDL's audio callback removes one block per callback. Keyboard, text, file drops,
 * clipboard and joystick input are all turned into calls on the machine.
 */
using EmulatedMachines.Machine;
using SDL2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Emulated.Lib;
using Emulated.HW.Peripherals;
using Newtonsoft.Json;
using static SDL2.SDL;
using EmulatedMachines.Commodore.C64;
using Emulated.Machines;
using Emulated.HW.Peripherals.Keyboard;
using System.Reflection.Metadata;
using System.Threading;
using Emulated.UI.Console.Emulation;
using System.Text.Json;

namespace Emulated.UI.Console.Emulation
{
    partial class RetroEmulation
    {
        /// <summary>
        /// Machine kind set by Execute(RetroMachine) and read only by CreateMachineFromFactory.
        /// </summary>
        RetroMachine retroMachine = RetroMachine.UNKNOWN;

        /// <summary>
        /// SDL handles. IntPtr.Zero means not created or not open, and CleanupSDL and the joystick
        /// methods test for that before releasing anything.
        /// </summary>
        private IntPtr window = IntPtr.Zero;
        private IntPtr renderer = IntPtr.Zero;
        /// <summary>
        /// Joystick slots 0 and 1. AddJoystick fills a slot only when it is zero, and
        /// RemoveJoystick zeroes it after closing.
        /// </summary>
        private IntPtr joy0 = IntPtr.Zero;
        private IntPtr joy1 = IntPtr.Zero;

        MachineBase machine;
        /// <summary>
        /// audioSpec is the format requested from SDL and gotSpec receives what the device opened
        /// with. audioDevice stays 0 until a device opens, which also makes
        /// Machine_OnAudioAvailable drop blocks.
        /// </summary>
        SDL_AudioSpec audioSpec;
        SDL_AudioSpec gotSpec;
        uint audioDevice;
        /// <summary>
        /// Four bytes per pixel, allocated in InitSDL. UpdateDisplay draws from the machine's own
        /// buffer instead.
        /// </summary>
        byte[] imageArray;
        bool turbomode = false;
        bool debugmode = false;
        /// <summary>
        /// Clock speed saved by InitCPUandHW, so DisableTurboMode can restore it after SetTurboMode
        /// has set the CPU clock to 0.
        /// </summary>
        private float cpuSpeed;
        /// <summary>
        /// Last block played. It is replayed when the queue is still empty after waiting, and
        /// missingSamples counts those replays.
        /// </summary>
        SoundSamples lastSample = null;
        /// <summary>
        /// Shared between the thread that raises the machine's audio event and SDL's audio thread.
        /// Additions and removals happen under a lock on the list itself.
        /// </summary>
        List<SoundSamples> soundSamplesQueue = new List<SoundSamples>();
        int missingSamples;

        /// <summary>
        /// Port numbers passed to the machine's joystick calls. All controller input in GameLoop
        /// goes to JOYSTICK_PORT_XBOX.
        /// </summary>
        byte JOYSTICK_PORT_KEYBOARD = 0x01;
        byte JOYSTICK_PORT_XBOX = 0x02;

        private void CreateMachineFromFactory()
        {
            // Builds a machine for retroMachine in the graphics environment. The result may be
            // null, which InitCPUandHW reports as failure.
            machine = MachineFactory.CreateMachine(retroMachine, MachineEnvironment.GRAPHICS, "");
            
        }

        /// <summary>
        /// Returns false when no machine exists. Otherwise it subscribes the audio handler and
        /// stores the CPU clock speed, so it must run before any turbo toggling.
        /// </summary>
        public bool InitCPUandHW()
        {
            if (machine == null)
                return false;
            // Blocks raised before InitSDL opens the audio device are discarded by the handler,
            // because audioDevice is still 0.
            machine.OnAudioAvailable += Machine_OnAudioAvailable;

            cpuSpeed = machine.cpu.ClockSpeed;

 
            return true;
        }

        /// <summary>
        /// Opens SDL video, audio and joystick subsystems, a resizable window scaled by the
        /// machine's factors, an accelerated renderer, a float audio device and joystick 0. It
        /// returns false at the first step that fails.
        /// </summary>
        public bool InitSDL(string windowTitle)
        {

            // A zero dimension would give an empty window and pixel buffer, so setup stops before
            // SDL is started.
            if (machine.ScreenWidth == 0 || machine.ScreenHeight == 0)
            {
                Logger.Dbg("Unable to read VIC screensize",Logger.LogLevel.RELEASE);
                return false;
            }
            int w = machine.ScreenWidth;
            int h = machine.ScreenHeight;
            // Example: a 320 by 200 screen gives 320 * 200 * 4 = 256000 bytes.
            imageArray = new byte[w * h * 4];
            SDL.SDL_SetHint("SDL_WINDOWS_DISABLE_THREAD_NAMING", "1");

            if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO | SDL.SDL_INIT_AUDIO | SDL.SDL_INIT_JOYSTICK) < 0)
            {
                Logger.Log($"Unable to initialzie SDL. Error {SDL.SDL_GetError()}", Logger.LogLevel.RELEASE);
                return false;
            }

            // The window is the machine's native size times xFactor and yFactor. For example,
            // factors of 2 turn 320 by 200 into 640 by 400, and UpdateDisplay stretches each frame
            // to fill the window.
            window = SDL.SDL_CreateWindow(windowTitle, SDL.SDL_WINDOWPOS_CENTERED, SDL.SDL_WINDOWPOS_CENTERED,
           w * machine.xFactor, h * machine.yFactor, SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE);


            if (window == IntPtr.Zero)
            {
                Logger.Log("Unable to create window. Error " + SDL.SDL_GetError(), Logger.LogLevel.RELEASE);
                SDL.SDL_Quit();
                return false;
            }

            renderer = SDL.SDL_CreateRenderer(window, -1, SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED );
            if (renderer == IntPtr.Zero)
            {
                Logger.Dbg("SDL could not create a valid renderer.", Logger.LogLevel.ERROR);
                return false;
            }

            // PREPARE AUDIO CALLBACK
            audioSpec = new SDL.SDL_AudioSpec();
            // Requests 44100 Hz mono 32-bit little-endian floats with 128-frame buffers, so each
            // callback must fill 128 * 4 = 512 bytes. SDL_AudioCallback writes raw floats in that
            // layout.
            audioSpec.freq = 44100;
            audioSpec.format = AUDIO_F32LSB;
            audioSpec.channels = 1;
            audioSpec.silence = 0;
            audioSpec.samples = 128;
            audioSpec.callback = SDL_AudioCallback;


            // A null device name opens the default output. An allowed-changes value of 0 makes SDL
            // convert to the requested format rather than change it, so gotSpec matches audioSpec.
            audioDevice = SDL.SDL_OpenAudioDevice(null, 0, ref audioSpec, out gotSpec, 0);
            if (audioDevice == 0)
            {
                Logger.Log($"Failed to open audio. Error {SDL.SDL_GetError()}", Logger.LogLevel.RELEASE);
                SDL.SDL_Quit();
                return false;
            }
            // Unpausing starts SDL calling SDL_AudioCallback on its own audio thread.
            SDL.SDL_PauseAudioDevice(audioDevice, 0);

            // Only device 0 is opened here. Further controllers arrive through SDL_JOYDEVICEADDED
            // in GameLoop, and AddJoystick returns early if that event repeats device 0.
            if(SDL.SDL_NumJoysticks() > 0)
            {
                AddJoystick(0);
            }

            return true;
        }

        /// <summary>
        /// Closes and clears the slot for 0 or 1. An index outside that range, including the -1
        /// that GameLoop passes for an unknown instance id, is logged and matches no case.
        /// </summary>
        void RemoveJoystick(int which)
        {
            if (which < 0 || which > 1)
            {
                Logger.Dbg($"Cannot remove joystick {which} - only joystick 0 and 1", Logger.LogLevel.ERROR);
            }

            Logger.Dbg("Joy removed", Logger.LogLevel.ERROR);
            switch(which)
            {
                case 0:
                    if(joy0 != IntPtr.Zero)
                    {
                        SDL.SDL_JoystickClose(joy0);
                        joy0 = IntPtr.Zero;
                        return;
                    }
                    Logger.Dbg($"Error: Joystick {which} not open", Logger.LogLevel.ERROR);
                    break;
                case 1:
                    if (joy1 != IntPtr.Zero)
                    {
                        SDL.SDL_JoystickClose(joy1);
                        joy1 = IntPtr.Zero;
                        return;
                    }
                    else
                    {
                        Logger.Dbg($"Error: Joystick {which} not open", Logger.LogLevel.ERROR);

                    }
                    break;

            }
        }
        

        /// <summary>
        /// Opens the given device index into the matching empty slot, then logs its name and its
        /// counts of axes, buttons and balls. If the slot is already in use, it returns without
        /// reopening.
        /// </summary>
        void AddJoystick(int which)
        {
            IntPtr js = IntPtr.Zero;

            if (which<0 || which >1)
            {
                Logger.Dbg($"Cannot add joystick {which} - only joystick 0 and 1", Logger.LogLevel.ERROR);
            }

            switch (which)
            { 
                case 0:
                    if( joy0 == IntPtr.Zero)
                    {
                        joy0 = SDL.SDL_JoystickOpen(which);
                        js = joy0;
                    }
                    else
                    {
                        return;
                    }
                    break;
                case 1:
                    if (joy1 == IntPtr.Zero)
                    {
                        joy1 = SDL.SDL_JoystickOpen(which);
                        js = joy1;

                    }
                    else
                    {
                        return;
                    }
                    break;
            }

  
            
            Logger.Dbg($"Opened Joystick {which}", Logger.LogLevel.ERROR);

            Logger.Dbg($"Name              : {SDL.SDL_JoystickNameForIndex(which)}", Logger.LogLevel.ERROR);
            Logger.Dbg($"Number of Axes    : {SDL.SDL_JoystickNumAxes(js)}", Logger.LogLevel.ERROR);
            Logger.Dbg($"Number of Buttons : {SDL.SDL_JoystickNumButtons(js)}", Logger.LogLevel.ERROR);
            Logger.Dbg($"Number of Balls   : {SDL.SDL_JoystickNumBalls(js)}", Logger.LogLevel.ERROR);

        }
        
        /// <summary>
        /// Runs on SDL's audio thread. It checks the queue up to 100 times, yielding with Sleep(0)
        /// between tries; if the queue is still empty it replays lastSample, otherwise it takes the
        /// oldest block. Each float is copied byte by byte in host byte order, which matches
        /// AUDIO_F32LSB on little-endian hosts. If no block has ever been queued, lastSample is
        /// null and the stream is left untouched.
        /// </summary>
        unsafe void SDL_AudioCallback(IntPtr userdata, IntPtr stream, int streamLen)
        {
            int offset = 0;
            SoundSamples sample = null;
            int size = 0;

            // The wait is bounded: after 100 empty checks the callback stops waiting, so SDL's
            // audio thread is not held indefinitely.
            int sleeper = 100;
            while (size==0 && sleeper>0)
            {
                lock (soundSamplesQueue) { size = soundSamplesQueue.Count; }
                if (size == 0)
                {
                    Thread.Sleep(0);
                    sleeper--;
                }
            }
            

            if (soundSamplesQueue.Count == 0)
            {
                sample = lastSample;
                missingSamples++;
            }
            else { 
                lock (soundSamplesQueue) { 
                    sample = soundSamplesQueue[0]; 
                    soundSamplesQueue.RemoveAt(0); 
                } 
            }
            if (sample == null) return;
            // Writes sampleCount * 4 bytes. With the 128-frame spec, a 128-float block exactly
            // fills the 512-byte stream.
            for (int t = 0; t < sample.sampleCount; t++)
            {
                Byte[] bytes = BitConverter.GetBytes(sample.sampleBuffer[t]);
                for (int i = 0; i < 4; i++) ((byte*)stream)[offset++] = bytes[i];
            }
            lastSample = sample;
        }

        /// <summary>
        /// Writes a square wave instead of queued audio. samples grows by 880 per output float, and
        /// the sign flips each time samples / 44100 changes parity, about every 50 floats. That
        /// gives a period near 100 floats, roughly 440 Hz at 44100 Hz.
        /// </summary>
        unsafe void SDL_AudioCallbackFixedPitch(IntPtr userdata, IntPtr stream, int streamLen)
        {
            int tone = 440;
            int samples = 0;
            int s = 0;
            Random random = new Random();
            for (int i = 0; i < streamLen / 4; i++)
            {
                float spl = ((samples / 44100) % 2 == 0) ? -0.5f : 0.5f;

                
                samples += tone * 2;
                Byte[] bytes = BitConverter.GetBytes(spl);
                for (int t = 0; t < 4; t++) ((byte*)stream)[s++] = bytes[t];
            }
        }

        /// <summary>
        /// Copies the event's first SampleCount floats into a new block owned by the queue, then
        /// appends it under the lock, so the audio thread only ever sees whole blocks.
        /// </summary>
        private void Machine_OnAudioAvailable(object? sender, EmulatedMachines.Machine.AudioAvailableEventArgs e)

        {
            if (audioDevice == 0) return;
 
            SoundSamples sample = new SoundSamples();
            sample.sampleCount = e.SampleCount;
            sample.sampleBuffer = new float[e.SampleCount];
            Array.Copy(e.Samples, sample.sampleBuffer, e.SampleCount);
            lock (soundSamplesQueue) { 
                soundSamplesQueue.Add(sample); 
            }

        }

        /// <summary>
        /// Releases resources in reverse order of creation: open joysticks, then the audio device
        /// so callbacks stop, then the renderer, the window and finally SDL_Quit.
        /// </summary>
        private void CleanupSDL()
        {
            if( joy0 != IntPtr.Zero)
                if (SDL.SDL_JoystickGetAttached(joy0) == SDL_bool.SDL_TRUE)
                    SDL.SDL_JoystickClose(joy0);
            if (joy1 != IntPtr.Zero)
                if (SDL.SDL_JoystickGetAttached(joy1) == SDL_bool.SDL_TRUE)
                    SDL.SDL_JoystickClose(joy1);



            if (audioDevice != 0)
                SDL.SDL_CloseAudioDevice(audioDevice);


            if (renderer != IntPtr.Zero)
                SDL.SDL_DestroyRenderer(renderer);

            if (window != IntPtr.Zero)
                SDL.SDL_DestroyWindow(window);

 
            SDL.SDL_Quit();

        }

		/// <summary>
		/// Sets the CPU clock to 0 and marks turbo on. GameLoop switches between this and
		/// DisableTurboMode on the Home key.
		/// </summary>
		public void SetTurboMode()
		{
            machine.cpu.ClockSpeed = 0;
            turbomode = true;
            Logger.Dbg("Enabling turbomode", Logger.LogLevel.ERROR);
		}

        /// <summary>
        /// Restores the clock speed saved by InitCPUandHW.
        /// </summary>
        public void DisableTurboMode()
        {
            turbomode = false;
            machine.cpu.ClockSpeed = this.cpuSpeed;
            Logger.Dbg("Disabling turbomode", Logger.LogLevel.ERROR);
        }

        /// <summary>
        /// Stores the machine kind, builds the machine through the factory and runs it until the
        /// window closes.
        /// </summary>
        public void Execute(RetroMachine config_machine, string programName = "")
        {
            retroMachine = config_machine;
            CreateMachineFromFactory();
            RunMachine(programName);
        }

        /// <summary>
        /// Accepts an existing machine only if it was created for the graphics environment.
        /// Otherwise it logs and returns without opening SDL.
        /// </summary>
        public void Execute(MachineBase m, string programName = "")
        {
            if(m.Environment != MachineEnvironment.GRAPHICS)
            {
                Logger.Dbg("Machine hasnt been initialized with graphics", Logger.LogLevel.ERROR);
                return;
            }
            machine = m;
            RunMachine(programName);
        }

        /// <summary>
        /// Blocks until the loop ends. The setup order matters: InitCPUandHW needs the machine and
        /// InitSDL needs its screen size, and any failed step returns before the loop starts.
        /// </summary>
        private void RunMachine(string programName)
        {
            if (!InitCPUandHW())
            {
                Logger.Dbg("Failed to initialize CPU and HW Engine", Logger.LogLevel.ERROR);
                return;
            }

            if (machine == null)
            {
                return;
            }

            if (!InitSDL(machine.WindowTitle))
            {
                Logger.Dbg("Failed to initialize SDL engine", Logger.LogLevel.ERROR);
                return;
            }

            bool run = true;
            // This holds the machine's cycles per frame; 19656 is used when the
            // machine reports 0.
            int CYCLES_PER_FRAME = machine.cycles_pr_frame;
            if(CYCLES_PER_FRAME == 0)
                CYCLES_PER_FRAME = 19656;
            // Resets the machine with the frame length before the first frame is drawn.
            uint est = machine.ResetRun(CYCLES_PER_FRAME, -1);

            // Shows the initial screen before any input is processed.
            UpdateDisplay();

            SDL.SDL_PauseAudioDevice(audioDevice, 0);

            if (machine is C64Machine)
            {
                // For a C64 this file beside the program is always read before the loop starts (it
                // ships as a blank placeholder: a load address and no bytes).
                byte[] json = System.IO.File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "commando.prg.json"));
                ((C64Machine)machine).LoadByteArrayProgramToRAM(json, json.Length, true);
                // A program name is handed to the machine only after the placeholder image has
                // been loaded into RAM.
                if (!string.IsNullOrEmpty(programName))
                    ((C64Machine)machine).SetStartupProgram(programName);

            }

            // Each pass runs from the current PC for twice the frame length, then drains SDL
            // events, and redraws only when the machine reports a vertical sync. With the 19656
            // fallback, each pass asks for 39312 cycles.
            while (run)
            {
                try
                {
                    uint pc = machine.cpu.CpuRegisters.PC;
                    machine.Run(pc, CYCLES_PER_FRAME * 2, true);
                    run = GameLoop();
                    if(machine.FlagVSYNC)
                        UpdateDisplay();
                }
                catch (Exception e)
                {
                    // Any exception ends the loop after its message is logged, so CleanupSDL still
                    // runs.
                    run = false;
                    Logger.Dbg(e.Message, Logger.LogLevel.ERROR);
                }
            }
            CleanupSDL();
        }


        /// <summary>
        /// Clipboard text is typed into the machine as a keyboard string. Empty or missing text is
        /// ignored.
        /// </summary>
        private void PasteFromClipBoard()
        {
            string clip = SDL.SDL_GetClipboardText();

            if (!String.IsNullOrEmpty(clip))
            { 
                    machine.AddKeyboardString(clip);
                 
            }
        }

        /// <summary>
        /// Drains every pending SDL event once per loop pass and returns false only when SDL_QUIT
        /// was seen. Events after the quit event in the same batch are still handled.
        /// </summary>
        public bool GameLoop()
        {
            bool fRun = true;

            while (SDL.SDL_PollEvent(out SDL.SDL_Event e) != 0)
            {

                switch (e.type)
                {
                    case SDL.SDL_EventType.SDL_DROPFILE:
                        {
                            // Path of the dropped file. Its whole content is read as text and
                            // typed into the machine, and any read error is swallowed so a bad
                            // drop does not stop the loop.
                            string file = Marshal.PtrToStringAnsi(e.drop.file);
                            try
                            {

                                string text = System.IO.File.ReadAllText(file);
                                machine.AddKeyboardString(text);

                            }
                            catch (Exception)
                            {
                            }


                        }
                        break;
                    case SDL.SDL_EventType.SDL_DROPTEXT:
                        {
                            string dropText = Marshal.PtrToStringAnsi(e.drop.file);
                        }
                        break;
                    case SDL.SDL_EventType.SDL_QUIT:
                        fRun = false;
                        break;
                    case SDL_EventType.SDL_MOUSEBUTTONDOWN:
                        {
                            // A right click pastes the clipboard, the same as Ctrl+V.
                            if (e.button.button == SDL_BUTTON_RIGHT)
                            {
                                PasteFromClipBoard();
                            }
                        }
                        break;
                    case SDL_EventType.SDL_TEXTINPUT:
                        {
                            // Text input is typed through the machine's keyboard string queue,
                            // separately from the raw key events below.
                            string result = GetTextInput(e.text);
                            machine.AddKeyboardString(result);
                        }
                        break;
                    case SDL.SDL_EventType.SDL_KEYDOWN:
                        {
                            // Auto-repeat events are ignored, so a held key produces one
                            // SDLKeyDown until its SDLKeyUp.
                            if (e.key.repeat == 0)
                            {
                                // & binds tighter than |, so either Ctrl key qualifies. Ctrl+V is
                                // consumed for pasting and its key-down never reaches the machine,
                                // though its key-up still does.
                                if (e.key.keysym.sym == SDL_Keycode.SDLK_v && (e.key.keysym.mod & SDL_Keymod.KMOD_LCTRL | e.key.keysym.mod & SDL_Keymod.KMOD_RCTRL) > 0)
                                {
                                    PasteFromClipBoard();
                                }
                                else
                                {
                                    // Pause, Home and End are first passed to the machine and then
                                    // also act as host shortcuts: reset, turbo toggle and debug
                                    // trace toggle.
                                    machine.SDLKeyDown(e.key.keysym);

                                    if (e.key.keysym.scancode == SDL_Scancode.SDL_SCANCODE_PAUSE)
                                    {
                                        Logger.Dbg("RESET", Logger.LogLevel.ERROR);
                                        machine.Reset();
                                    }
                                    if (e.key.keysym.scancode == SDL_Scancode.SDL_SCANCODE_HOME)
                                    {
                                        if (!turbomode)
                                        {
                                            SetTurboMode();
                                        }
                                        else
                                        {
                                            DisableTurboMode();
                                        }
                                    }
                                    if (e.key.keysym.scancode == SDL_Scancode.SDL_SCANCODE_END)
                                    {
                                        // Turning debug on logs at REFACTOR level to a log file.
                                        // Turning it off returns to ERROR level with no
                                        // destination.
                                        debugmode = debugmode ? false : true;
                                        if (debugmode)
                                        {
                                            Logger.EnableDebugLogger(Logger.LogLevel.REFACTOR, Logger.LogDestination.LOGFILE);
                                            Logger.Dbg("Enabled debug trace", Logger.LogLevel.ERROR);
                                        }
                                        else
                                        {
                                            Logger.Dbg("Disabled debug trace", Logger.LogLevel.ERROR);
                                            Logger.EnableDebugLogger(Logger.LogLevel.ERROR, Logger.LogDestination.NONE);
                                        }
                                        
                                    }


                                }

                            }
                        }
                        break;
                    case SDL.SDL_EventType.SDL_KEYUP:
                        // Key-ups are not filtered for repeat or for the paste shortcut.
                        machine.SDLKeyUp(e.key.keysym);
                        break;
                    case SDL_EventType.SDL_JOYDEVICEADDED:
                        // The added event carries a device index, which AddJoystick uses directly
                        // as the slot number.
                        AddJoystick(e.jdevice.which);
                        break;
                    case SDL_EventType.SDL_JOYDEVICEREMOVED:
                        // A removed event names the joystick's instance id, not its device index.
                        RemoveJoystick(e.jdevice.which == SDL.SDL_JoystickInstanceID(joy0) ? 0 : e.jdevice.which == SDL.SDL_JoystickInstanceID(joy1) ? 1 : -1);
                        break;
                    case SDL_EventType.SDL_JOYAXISMOTION:
                        {
                            KeyID keynew = KeyID.KEY_UNDEF;
                            KeyID keyOld = KeyID.KEY_UNDEF;


                            // SDL axis values span -32768 to 32767, and 10000 is the dead zone. On
                            // axis 1, 15000 presses down and releases up, -20000 presses up and
                            // releases down, and 4000 releases both.
                            int axisValue = e.jaxis.axisValue;
                            int absAxisValue = Math.Abs(axisValue);

                            // Y Axis
                            if (e.jaxis.axis == 0x01)
                            { 
                                if (absAxisValue > 10000)
                                {

                                    if (axisValue > 0)
                                    {
                                        keynew = KeyID.K_DOWN;
                                        keyOld = KeyID.K_UP;
                                    }
                                    else
                                    {
                                        keynew = KeyID.K_UP;
                                        keyOld = KeyID.K_DOWN;
                                        
                                    }
                                    machine.JoystickPressed(JOYSTICK_PORT_XBOX, keynew);
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, keyOld);
                                } else
                                {
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, KeyID.K_UP);
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, KeyID.K_DOWN);
                                }

                            }


                            // X Axis
                            if (e.jaxis.axis == 0x00)
                            {
                                if (absAxisValue > 10000)
                                {

                                    if (axisValue > 0)
                                    {
                                        keynew = KeyID.K_RIGHT;
                                        keyOld = KeyID.K_LEFT;
                                    }
                                    else
                                    {
                                        keynew = KeyID.K_LEFT;
                                        keyOld = KeyID.K_RIGHT;
                                    }
                                    machine.JoystickPressed(JOYSTICK_PORT_XBOX, keynew);
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, keyOld);
                                }
                                else
                                {
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, KeyID.K_RIGHT);
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, KeyID.K_LEFT);
                                }

                            }

                            // Trigger axis
                            if (e.jaxis.axis == 0x05)
                            {
                                // The trigger presses fire for any positive value, with no dead
                                // zone.
                                if (e.jaxis.axisValue > 0)
                                {
                                    machine.JoystickPressed(JOYSTICK_PORT_XBOX, KeyID.K_FIRE);

                                }
                                else
                                {
                                    machine.JoystickReleased(JOYSTICK_PORT_XBOX, KeyID.K_FIRE);
                                }

                            }
                        }
                        break;

                    case SDL_EventType.SDL_JOYHATMOTION:
                        {
                            // Each of the four directions is set from its own bit. A diagonal such
                            // as up plus left presses both and releases down and right, and a
                            // centred hat releases all four.
                            KeyID key = KeyID.K_UP;
                            if ((e.jhat.hatValue & SDL_HAT_UP) > 0)
                                machine.JoystickPressed(JOYSTICK_PORT_XBOX, key);
                            else
                                machine.JoystickReleased(JOYSTICK_PORT_XBOX, key);


                            key = KeyID.K_DOWN;
                            if ((e.jhat.hatValue & SDL_HAT_DOWN) > 0)
                                machine.JoystickPressed(JOYSTICK_PORT_XBOX, key);
                            else
                                machine.JoystickReleased(JOYSTICK_PORT_XBOX, key);

                            key = KeyID.K_LEFT;
                            if ((e.jhat.hatValue & SDL_HAT_LEFT) > 0)
                                machine.JoystickPressed(JOYSTICK_PORT_XBOX, key);
                            else
                                machine.JoystickReleased(JOYSTICK_PORT_XBOX, key);

                            key = KeyID.K_RIGHT;
                            if ((e.jhat.hatValue & SDL_HAT_RIGHT) > 0)
                                machine.JoystickPressed(JOYSTICK_PORT_XBOX, key);
                            else
                                machine.JoystickReleased(JOYSTICK_PORT_XBOX, key);
                        }
                        break;
                    case SDL_EventType.SDL_JOYBUTTONDOWN:
                        // Buttons 0 to 3 all act as the single fire button; higher buttons are
                        // ignored.
                        Byte b = e.jbutton.button;
                        if (b < 0x04)
                            machine.JoystickPressed(JOYSTICK_PORT_XBOX, KeyID.K_FIRE);

                        break;
                    case SDL_EventType.SDL_JOYBUTTONUP:
                         b = e.jbutton.button;
                        if (b < 0x04)
                            machine.JoystickReleased(JOYSTICK_PORT_XBOX, KeyID.K_FIRE);
                        break;
                    case SDL_EventType.SDL_CLIPBOARDUPDATE:
                        break;
                }
            }
            return fRun;
        }


        /// <summary>
        /// Pins the machine's 32-bit pixel buffer so SDL can wrap it as a surface without copying,
        /// and builds a texture from that surface. It then releases the pin, draws the texture over
        /// the whole window and destroys both objects, so a fresh texture is built every frame.
        /// </summary>
        private void UpdateDisplay()
        {
            IntPtr surface;
            IntPtr texture = IntPtr.Zero;
            uint[] image = machine.GetDisplayBuffer();
            // A null buffer leaves the previous frame on screen.
            if (image == null) return;

            GCHandle pinnedArray = GCHandle.Alloc(image, GCHandleType.Pinned);
            // The masks place red in the lowest byte and alpha in the highest. The pitch is width
            // * 4 bytes, for example 1280 for a 320-pixel row.
            surface = SDL.SDL_CreateRGBSurfaceFrom(pinnedArray.AddrOfPinnedObject(), machine.ScreenWidth, machine.ScreenHeight, 32, (machine.ScreenWidth * 4),
                                                     0x000000FF, 0x0000FF00, 0x00FF0000, 0xFF000000);

            texture = SDL.SDL_CreateTextureFromSurface(renderer, surface);
            // The texture holds its own copy of the pixels, so the pin can be released before
            // rendering.
            pinnedArray.Free();
            GC.Collect();
            SDL.SDL_RenderClear(renderer);

            // Null rectangles copy the whole texture onto the whole render target, stretching the
            // machine's resolution to the window size.
            SDL.SDL_RenderCopy(renderer, texture, IntPtr.Zero, IntPtr.Zero);
            SDL.SDL_RenderPresent(renderer);


			if (surface != IntPtr.Zero)
				SDL.SDL_FreeSurface(surface);

            surface = IntPtr.Zero;
            if (texture != IntPtr.Zero)
                SDL.SDL_DestroyTexture(texture);

            texture = IntPtr.Zero;
        }

        /// <summary>
        /// Fills the first three bytes of each 4-byte pixel with random values from 0 to 254, since
        /// Next's upper bound is exclusive, and sets the fourth byte to 255.
        /// </summary>
        private void UpdateRandomImage(byte[] imageArray)
        {
            Random er = new Random();
            // Create a byte array of random bytes to fill the surface.
            for (int i = 0; i < imageArray.Length; i += 4)
            {
                imageArray[i] = (byte)er.Next(0, 255);
                imageArray[i + 1] = (byte)er.Next(0, 255);
                imageArray[i + 2] = (byte)er.Next(0, 255);
                imageArray[i + 3] = 255;
            }
        }
    }

    /// <summary>
    /// One block of audio, passed from the machine's event to the audio callback through the queue.
    /// </summary>
    class SoundSamples
    { 
        public float[] sampleBuffer;
        /// <summary>
        /// Number of valid floats in sampleBuffer; the callback writes four bytes for each one.
        /// </summary>
        public int sampleCount;
    }
}
