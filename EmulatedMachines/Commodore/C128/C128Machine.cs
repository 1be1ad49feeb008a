/*
 * Builds a Commodore 128 style machine on a 6502 CPU whose memory is a banked C128Memory, loads
 * BASIC, character and kernal ROM images, and drives all memory-side devices from the CPU clock
 * callback. On each CPU clock, OnClockOut clears the shared InterruptInfo and has the memory clock
 * its devices into it. It then turns the collected flags into CPU interrupt requests, a frame flag
 * and batches of audio samples. Kernal file calls are hooked so that a host-side FileIO object
 * handles them instead of ROM code.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.MOS.CPU.MOS6502;
using Emulated.Lib;
using EmulatedMachines.Commodore.C128.ROMChips;
using EmulatedMachines.Commodore.C64;
using EmulatedMachines.Commodore.C64.ROMHooks;
using EmulatedMachines.Machine;

namespace EmulatedMachines.Commodore.C128
{
    public class C128Machine : MachineBase
    {
        Cpu6502 cpu6502;
        public C128Memory mem;

        /// <summary>
        /// Backs the character in/out, GETIN and STOP handlers below, which exchange characters
        /// through the CPU's A register.
        /// </summary>
        C64Console console = new C64Console();
        
        FileIO fileio;

        // Interrupt flags/registers
        InterruptInfo ii = new InterruptInfo();

        /// <summary>
        /// Write position into sample_buffer; only the first num_samples (128) of its 1024 slots
        /// are filled before a batch is flushed.
        /// </summary>
        int sample_pos = 0;
        float[] sample_buffer = new float[1024];
        private const int num_samples = 128;
        /// <summary>
        /// Byte returned by the carry-setting and ChrIn hook handlers to the CPU's hook mechanism;
        /// GetIn and CheckStop run RTS themselves and return 0x00 instead.
        /// </summary>
        private const byte RtsValue = 0x01;

        public C128Machine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            // 1024 * 128 is exactly 128 KB, so C128Memory does not take its larger-than-128 KB
            // branch and only RAM blocks 0 and 1 exist.
            mem = new C128Memory(1024 * 128);

            cpu = new Cpu6502(mem);
            cpu6502 = (Cpu6502)cpu;
            cpu.ClockSpeed = 985248;

            // hook into cpu to synchronize devices
            cpu.OnClockOut += Cpu_OnClockOut;

            mem.LoadRom(Emulated.HW.Common.Memory.MemoryType.C128Lo, BasicChip.c128basic_lo);
            mem.LoadRom(Emulated.HW.Common.Memory.MemoryType.C128Hi, BasicChip.c128basic_hi);
            mem.LoadRom(Emulated.HW.Common.Memory.MemoryType.CharacterRom, ChargenChip.c128chargen_no);
            mem.LoadRom(Emulated.HW.Common.Memory.MemoryType.Kernal, KernalChip.c128kernal_no);

            AddHooks();

            mem.AttachKeyboard(this.kbd);
            this.mem.InitializeKeyboardMapping(this.kbd, isC128: true);

            WindowTitle = "C128 Emulator";
            ScreenWidth = mem.VicII.DisplayWidth();
            ScreenHeight = mem.VicII.DisplayHeight();
            xFactor = 2;
            yFactor = 2;
            // A frame lasts the VIC-II cycles per raster line times its lines per frame; the base
            // class uses this as the cycle budget for one frame.
            cycles_pr_frame = Emulated.HW.MOS.VIC_II.MOS6569.CYCLES_PER_LINE * Emulated.HW.MOS.VIC_II.MOS6569.LINES_PER_FRAME;
        }

        public override void Reset()
        {
            mem.Reset();
            // Memory devices are reset first, then the CPU is only flagged for a reset interrupt
            // rather than reset directly.
            cpu.SetIrqFlag(IrqType.Reset);
        }

        public override uint[] GetDisplayBuffer()
        {
            // Returns a copy, so the caller's pixels do not change when the VIC-II redraws its own
            // buffer.
            uint[] pixels = new uint[mem.VicII.DisplayMemory.Length];
            mem.VicII.DisplayMemory.CopyTo(pixels, 0);
            return pixels;
        }

        private void AddHooks()
        {
            // All file hooks share this FileIO, which works against a "C64" folder beside the
            // application binaries.
            fileio = new FileIO(cpu6502, Path.Combine(AppContext.BaseDirectory, "C64"));
            // Each hook ties a kernal jump-table address to a FileIO handler under the given name.
            cpu.AddMemoryHook(0xFFBA, "SETLFS", fileio.SETLFS);
            cpu.AddMemoryHook(0xFFBD, "SETNAM", fileio.SETNAM);
            cpu.AddMemoryHook(0xFFC0, "OPEN", fileio.OPEN);
            cpu.AddMemoryHook(0xFFD5, "LOAD", fileio.LOAD);
            cpu.AddMemoryHook(0xFFD8, "SAVE", fileio.SAVE);
        }

        /// <summary>
        /// Runs once per CPU clock; the order is: clear the flags, clock the devices, then act on
        /// what they raised.
        /// </summary>
        private void Cpu_OnClockOut(bool obj)
        {
            // Reset interrupt flags
            ii.Clear();
            // The memory clocks its I/O devices and CPU port, and each of them may set flags in
            // ii.
            mem.Clock(ii);

            // Check if any bus devices have triggered hardware IRQs
            if (ii.IRQ)
            {
                cpu.SetIrqFlag(IrqType.Hardware);
            }

            // NMI is edge-triggered: it is requested only when the line goes from inactive to
            // active, so a line held active does not re-raise it every cycle.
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
                // Example: the 128th sample makes sample_pos 128, so the event fires with a count
                // of 128 and the position returns to 0; the same array is handed out every time
                // and then refilled.
                sample_buffer[sample_pos++] = ii.SoundSample;
                if (sample_pos == num_samples)
                {
                    AudioAvailableEventArgs args = new AudioAvailableEventArgs(sample_pos, sample_buffer);
                    AudioAvailable(args);
                    sample_pos = 0;
                    FlagAudio = true;
                }
            }
        }

        /// <summary>
        /// Sets carry and returns RtsValue; DoRts1, DoRtsListen, SendDataToSerialDevice and DoRts3
        /// do the same, some also logging the call or the byte in A.
        /// </summary>
        private byte DoRts()
        {
            cpu6502.regs.C = true;
            return RtsValue;
        }

        private byte DoRts1()
        {
            Logger.Log("SerialLoad- RTS !!", Logger.LogLevel.Info);
            cpu6502.regs.C = true;
            return RtsValue;
        }

        private byte DoRtsListen()
        {
            cpu6502.regs.C = true;
            return RtsValue;
        }

        private byte SendDataToSerialDevice()
        {
            Logger.Log($"Send Data On Serial Bus: {cpu6502.regs.A:X2}", Logger.LogLevel.Info);
            cpu6502.regs.C = true;
            return RtsValue;
        }

        private byte DoRts3()
        {
            cpu6502.regs.C = true;
            return RtsValue;
        }

        /// <summary>
        /// Sends the byte in A to the console as a char and returns 0x00 rather than RtsValue.
        /// </summary>
        private byte ChrOut()
        {
            console.WriteChar((char)cpu6502.regs.A);
            return 0x00;
        }

        /// <summary>
        /// Puts the console's next character in A.
        /// </summary>
        private byte ChrIn()
        {
            byte ch = console.ReadChar();
            cpu6502.regs.SetA(ch);
            return RtsValue;
        }

        private byte GetIn()
        {

            byte ch = console.GetIn();
            cpu6502.regs.SetA(ch);

            // Performs the return from the hooked routine itself before handing 0x00 back.
            cpu6502.instructions.RTS();
            return 0x00;
        }

        private byte CheckStop()
        {
            // Z is set when the console reports that stop was requested.
            cpu6502.regs.Z = console.CheckStop();

            cpu6502.instructions.RTS();
            return 0x00;
        }

        /// <summary>
        /// Empty: characters passed here are dropped, and keyboard input only arrives through the
        /// kbd attached to memory.
        /// </summary>
        public override void AddKeyboardChar(char key)
        {
        }
    }
}
