/*
 * Runs a 48K ZX Spectrum: a Z80 over SpeccyMemory, with the 16K ROM at 0x0000 and RAM above it,
 * started from a built-in snapshot. Each CPU clock-out tick goes through Cpu_OnClockOut, which
 * counts toward a frame of cycles_pr_frame ticks, raises the frame interrupt and then polls memory
 * and beeper through the shared InterruptInfo. Port writes drive the screen and the beeper, and
 * port reads answer keyboard half-row queries from the key matrix built in
 * InitializeKeyboardMapping. The host pulls frames through GetDisplayBuffer, which also advances
 * the flash phase, or through GetScreenInBytes.
 */
using System;
using Emulated.Lib;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.Zilog.CPU.Z80;
using EmulatedMachines.Sinclair.ZXSpectrum.Chips;
using EmulatedMachines.Sinclair.ZXSpectrum.ROMChips;
using EmulatedUtilities.Sinclair.Snapshot;
using EmulatedMachines.Machine;

namespace EmulatedMachines.Sinclair.ZXSpectrum
{
    public class SpeccyMachine : MachineBase
    {
        public SpeccyMemory mem;
        private CpuZ80 cpuZ80;
        private Screen screen;
        private SnapshotManager sm;
        private Beeper beeper;
        /// <summary>
        /// Reused on every tick; ClockIO clears it first, so its flags describe a single tick only.
        /// </summary>
        InterruptInfo ii = new InterruptInfo();
        /// <summary>
        /// Frames left before the flash phase flips; see GetDisplayBuffer.
        /// </summary>
        private int flashcounter = 16;
        /// <summary>
        /// Clock-out ticks since the last frame interrupt.
        /// </summary>
        private int vscync_cycle_counter = 0;
        public uint[] screenints;
        /// <summary>
        /// Byte copy returned by GetScreenInBytes, allocated on the first call and then reused, so
        /// callers get the same array each time with new contents.
        /// </summary>
        private byte[] result = null;
        bool flash = false;

        public SpeccyMachine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            // 0xC000 bytes of RAM placed right after the 16K ROM, covering 0x4000–0xFFFF.
            mem = new SpeccyMemory(0xC000);

            cpu = new CpuZ80(mem);

            InitializeKeyboardMapping();

            screen = new Screen(cpu, renderBorder: true, switchColors: false, 20, 20, 20);

            sm = new SnapshotManager();
            cpuZ80 = (CpuZ80)cpu;
            cpuZ80.regs.Z80ClockSpeed = 3.5e6f;
            // 69888 T-states per frame at 3.5 MHz gives about 50.08 frames per second.
            cycles_pr_frame = 69888;
            // The data bus floats high while an interrupt is acknowledged: RST 38 in IM 0, vector xxFF in IM 2.
            cpuZ80.regs.InterruptData = new List<byte> { 0xFF };

            beeper = new Beeper();
            beeper.beeper_init((int)cpuZ80.regs.Z80ClockSpeed, 44000, 0.25f);

            cpu.OnClockOut += Cpu_OnClockOut;
            cpu.IOPort.OnIOReadEvent += IOPort_OnIOReadEvent;
            cpu.IOPort.OnIOWriteEvent += IOPort_OnIOWriteEvent;

            //Load the rom in this case spectrum 48K
            mem.LoadRom(MemoryType.ROM, KernelChip.spectrum48k);

            // The ROM is loaded before the snapshot is applied, so reads of 0x0000–0x3FFF return
            // ROM bytes as soon as the snapshot's state starts running.
            string x = "";

            //Load a Snapshot of a game
            sm.LoadSnapshotFromArray(cpuZ80, Games.manicMiner, SnapshotFormat.Z80, out x);
            Logger.Log("Snapshot:" + x);

            WindowTitle = "ZX Spectrum Emulator";
            // 296 = 256 + 40 and 232 = 192 + 40, the Spectrum's 256×192 picture with a border band
            // around it.
            ScreenWidth = 296;
            ScreenHeight = 232;
            //Scale factors used by console.
            xFactor = 3;
            yFactor = 3;
        }
        //Used when emulator is used as a library from another application.
        public byte[] GetScreenInBytes(bool flash)
        {
            // Renders with the caller's flash phase, not the internal one. The byte buffer's size
            // is fixed by the first frame's length at 4 bytes per uint.
            screenints = screen.drawScreen(flash);
            if (result is null)
            {
                result = new byte[screenints.Length * sizeof(uint)];
            }

            Buffer.BlockCopy(screenints, 0, this.result, 0, this.result.Length);

            return result;
        }

        public override uint[] GetDisplayBuffer()
        {
            // The counter runs from 16 down to 0 and is reset on the next call, so the phase flips
            // once every 17 frames, first on the 17th call.
            if (flashcounter == 0)
            {
                flashcounter = 16;
                flash = !flash;
            }
            else
                flashcounter--;

            return screen.drawScreen(flash);
        }

        private void IOPort_OnIOWriteEvent(object sender, IOEventArgs e)
        {
            // Every port write reaches the screen first, with the current total T-state count,
            // whatever the port.
            screen.Output(e.IOPort, e.IOValue, (int)cpuZ80.regs.TotalTStates);

            // Only the low byte is compared, so any port ending in 0xFE, such as 0x7FFE, counts as
            // the speaker port.
            if ((e.IOPort & 0xff) == 0xFE)
            {
                // The speaker (EAR) is bit 4 of the written value; bit 3 is the MIC line.
                bool b = (e.IOValue & 0x10) != 0;
                beeper.SetSound(b);
            }
            if ((e.IOPort & 0xff) != 0xFE) {
                Logger.Log($"IOWrite: port-{e.IOPort:X4} value-{e.IOValue:X2}");
            }
        }

        private void IOPort_OnIOReadEvent(object sender, IOEventArgs e)
        {
            //return ffh when nothing pressed 
            e.IOValue = 0xff;
            // Marks the read as answered. If no case below matches, the value stays 0xFF, meaning
            // no key down on any row.
            e.handled = true;

            //Signal temporarily clear when any key pressed.
            if (((e.IOPort >>8) & 0xff) == 1 || ((e.IOPort >> 8) & 0xff) == 0 || ((e.IOPort >> 8) & 0xff) == 2)
            {
                // High bytes 0, 1 and 2 take a shortcut. With any key down, only bit 0 is cleared
                // and the read ends without saying which key, so port 0x00FE with Z held reads
                // 0xFE.
                if (kbd.NumKeysDown() > 0)
                {
                    e.IOValue &= 0xfe;
                    return;
                }
            }

            // Each case selects one half-row: the row index is the position of the single zero bit
            // in the high byte. For example, 0xFDFE has high byte 0xFD = 1111 1101, whose zero is
            // bit 1, so it reads row 1 (A to G). Other ports with several zero bits match no case
            // and read 0xFF.
            switch (e.IOPort)
            {
                case 0xfefe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(0);
                    return;

                case 0xfdfe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(1);
                    return;

                case 0xfbfe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(2);
                    return;

                case 0xf7fe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(3);
                    return;

                case 0xeffe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(4);
                    return;

                case 0xdffe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(5);
                    return;

                case 0xbffe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(6);
                    return;

                case 0x7ffe:
                    e.IOValue = kbd.ReadSpecificKeyboardRow(7);
                    return;
            }
        }

        public override void HookConsole()
        {
            AddHooksConsole();
        }

        private void Cpu_OnClockOut(bool obj)
        {
            //clock out every transition 
            vscync_cycle_counter++;

            // The counter must exceed cycles_pr_frame, so the interrupt comes on tick 69889 and
            // the count restarts from 0, giving a period of 69889 ticks.
            if (vscync_cycle_counter > cycles_pr_frame)
            {
                FlagVSYNC = true;
                vscync_cycle_counter = 0;
                cpu.SetIrqFlag(IrqType.IRQ);
            }

            // Runs on every tick, including the interrupt tick.
            ClockIO();
        }

        private void ClockIO()
        {
            // SpeccyMemory.Clock sets no flags, so after this clear only beeper_tick can set them.
            ii.Clear();
            mem.Clock(ii);
            beeper.beeper_tick(ii);

            if (ii.IRQ)
            {
                cpu.SetIrqFlag(IrqType.IRQ);
            }

            // NMI is raised only when NMI is set and LastNMI is not, so a line held across ticks
            // triggers once.
            if (ii.NMI && !ii.LastNMI)
            {
                cpu.SetIrqFlag(IrqType.NMI);
            }

            if (ii.Vsync)
            {
                FlagVSYNC = true;
            }
            if (ii.SoundSampleReady)
            {
                // Each sample is handed to the base class's sound output as soon as the beeper
                // reports it ready.
                AddSoundSample(ii.SoundSample);
            }
        }

        public override void Reset()
        {
            cpu.SetIrqFlag(IrqType.RESET);
        }

        private void AddHooksConsole()
        {
        }

        /// <summary>
        /// Builds the 8-row key matrix. The first argument is the position within a row (0–4), and
        /// the second is the half-row that IOPort_OnIOReadEvent reads, so row 0 is port 0xFEFE,
        /// with Left Shift at position 0 and Z at 1. Several host keys may share one position: Left
        /// Arrow and keypad 4 both press the 5 position (row 3, position 4).
        /// </summary>
        private void InitializeKeyboardMapping()
        {
            byte row = 0;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_LSHIFT, '!');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_z, 'z');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_x, 'x');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_c, 'c');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_v, 'v');
            row++;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_a, 'a');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_s, 's');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_d, 'd');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_f, 'f');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_g, 'g');
            row++;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_q, 'q');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_w, 'w');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_e, 'e');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_r, 'r');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_t, 't');
            row++;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_1, '1');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_2, '2');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_3, '3');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_4, '4');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_5, '5');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_KP_4, '5');//SDLK_KP_4
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_LEFT, '5');//LEFT
            row++;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_0, '0');
            // Backspace shares the 0 position, and the arrow keys below share 8, 7 and 6.
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_BACKSPACE, '0');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_9, '9');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_8, '8');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_KP_6, '8');//SDLK_KP_6
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_RIGHT, '8');//SDLK_RIGHT
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_7, '7');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_KP_8, '7');//SDLK_KP_8
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_UP, '7');// SDLK_UP
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_6, '6');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_KP_2, '6'); //SDLK_KP_2
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_DOWN, '6');//SDLK_DOWN
            row++;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_p, 'p');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_o, 'o');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_i, 'i');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_u, 'u');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_y, 'y');
            row++;
            // Return sits at row 6, position 0, read through port 0xBFFE.
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_RETURN, '!');
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_l, 'l');
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_k, 'k');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_j, 'j');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_h, 'h');
            row++;
            kbd.AddKey(0, row, (int)SDL2.SDL.SDL_Keycode.SDLK_SPACE, ' ');
            // Right Alt takes row 7, position 1, next to Space on port 0x7FFE.
            kbd.AddKey(1, row, (int)SDL2.SDL.SDL_Keycode.SDLK_RALT, '!'); //RALT
            kbd.AddKey(2, row, (int)SDL2.SDL.SDL_Keycode.SDLK_m, 'm');
            kbd.AddKey(3, row, (int)SDL2.SDL.SDL_Keycode.SDLK_n, 'n');
            kbd.AddKey(4, row, (int)SDL2.SDL.SDL_Keycode.SDLK_b, 'b');
        }
    }
}
