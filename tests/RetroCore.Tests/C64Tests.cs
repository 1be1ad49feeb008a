/*
 * Checks the C64 emulation at two levels. Whole-machine tests load raw 6502 code, by default at
 * $C000, and run it one of two ways: through a RetroCoreRunner script (pick the machine, LOAD,
 * Run, dump memory with M, quit) whose text output is matched, or on a C64Machine built by
 * Machine() and run for a cycle budget before memory, pixels, audio samples or files are
 * inspected. Chip tests clock a CIA, VIC-II or SID on its own through an InterruptInfo and read
 * their registers back.
 */
using Emulated.HW.Memory;
using Emulated.HW.MOS.CIA;
using Emulated.HW.MOS.SID;
using Emulated.HW.MOS.VIC_II;
using Emulated.Machines;
using EmulatedMachines.Commodore.C64;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// Commodore 64: the jobs (a program with screen, colours, sprite and raster IRQ; a
    /// SID tone; KERNAL LOAD/SAVE and the startup program; the keyboard; the EMU menu) and the
    /// rules they rest on.
    /// </summary>
    public class C64Tests
    {
        // $C000: SEI; $01=$35; $D018=$15; IRQ vector; 256 screen codes 1 in green; border red, background
        // blue; sprite 0 (block at $0340, yellow) at 100,100; raster IRQ at line $80; CLI; wait for
        // the IRQ (it stores $D012 in $03 and counts in $02); JAM.
        static readonly byte[] ScreenProgram = Convert.FromHexString(
            "78a9358501a9158d18d0a9668dfeffa9c08dffffa200a9019d0004a9059d00d8e8d0f3a9028d20d0a9068d21d0" +
            "a90d8df807a9ffa23e9d4003ca10faa9018d15d0a9648d00d08d01d0a9078d27d0a9808d12d0a91b8d11d0a901" +
            "8d1ad08d19d058a502f0fc02ad12d08503a9ff8d19d0e60240");

        // $C000: RTS at SETLFS and a SETNAM that stores $B7/$BB/$BC (the KERNAL is blank); SETLFS 1,8;
        // SETNAM "DATA.prg" ($C200); SAVE $C100-$C103; clear $C100 and $C103; LOAD; JAM.
        static byte[] FileProgram()
        {
            // 0x208 bytes holds code from offset 0, the four data bytes at 0x100 and the 8-byte
            // name at 0x200, which ends at exactly 0x208.
            byte[] image = new byte[0x208];
            Convert.FromHexString(
                "a9358501a9608dbaffa9858dbdffa9b78dbeffa9868dbfffa9bb8dc0ffa9848dc1ffa9bc8dc2ffa9608dc3ffa9" +
                "01a208a00020baffa908a200a0c220bdffa90085fba9c185fca9fba204a0c120d8ffa9008d00c18d03c1a90020" +
                "d5ff02").CopyTo(image, 0);
            // Loaded at $C000, offset 0x100 lands at $C100, the range the program saves, clears
            // and loads back.
            new byte[] { 0x11, 0x22, 0x33, 0x44 }.CopyTo(image, 0x100);
            "DATA.prg"u8.ToArray().CopyTo(image, 0x200);
            return image;
        }

        /// <summary>
        /// Builds a console C64 and copies the program into memory without running it, so each
        /// caller picks its own start address and cycle budget.
        /// </summary>
        static C64Machine Machine(byte[] program, ushort address = 0xC000)
        {
            var machine = new C64Machine(MachineEnvironment.Console);
            machine.cpu.ClockSpeed = 0;
            machine.cpu.Load(program, address);
            return machine;
        }

        [Fact]
        public void ProgramSetsScreenColoursSpriteAndRasterInterrupt()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("screen.bin", ScreenProgram);
            // M takes a hex or 0x address and a byte count, and prints lines shaped "[ADDR] XX XX
            // ", which the assertions match.
            string output = rc.Run("C64\nLOAD screen.bin C000\nRun C000\nM 2 2\nM 0xD020 2\nM 0x0400 2\nM 0xD800 1\nQ\n");

            Assert.Contains("Initialized machine C64 Emulator", output);
            // The handler counts IRQs in $02 and stores the raster line in $03, so "01 80" means
            // one IRQ, taken on line $80.
            Assert.Contains("[0002] 01 80 ", output);
            // Colour registers and colour RAM read back with the upper nibble set, so red 2 and
            // blue 6 show as F2 and F6, and green 5 as F5.
            Assert.Contains("[D020] F2 F6 ", output);
            Assert.Contains("[0400] 01 01 ", output);
            Assert.Contains("[D800] F5 ", output);
        }

        [Fact]
        public void WindowFrameShowsBorderBackgroundAndSprite()
        {
            // The program loops where it waited for the IRQ, so that whole frames are drawn.
            byte[] program = (byte[])ScreenProgram.Clone();
            // ToHexString yields two uppercase characters per byte, so the search string is
            // uppercase and the index is halved to a byte offset; (byte)wait is the JMP's low byte
            // only while the loop sits below $C100.
            int wait = Convert.ToHexString(program).IndexOf("A502F0FC02") / 2;
            new byte[] { 0x4C, (byte)wait, 0xC0 }.CopyTo(program, wait);
            C64Machine machine = Machine(program);
            // Three frames' worth of cycles makes sure at least one complete frame is in the
            // display buffer.
            machine.Run(0xC000, 3 * machine.cycles_pr_frame);
            uint[] pixels = machine.GetDisplayBuffer();
            int w = machine.ScreenWidth;

            Assert.Equal(400, w);
            Assert.Equal(MOS6569._m6569_colors[2] | 0xFF000000, pixels[5 * w + 5]);
            Assert.Equal(MOS6569._m6569_colors[6] | 0xFF000000, pixels[(60 - 16) * w + 60]);
            // Sprite X 100 is pixel 124 (the window starts at X -24); Y 100 shows from line 101.
            Assert.Equal(MOS6569._m6569_colors[7] | 0xFF000000, pixels[(101 - 16) * w + 124]);
            Assert.Equal(MOS6569._m6569_colors[6] | 0xFF000000, pixels[(101 - 16) * w + 124 + 24]);
            Assert.Equal(MOS6569._m6569_colors[6] | 0xFF000000, pixels[(100 - 16) * w + 124]);
        }

        [Fact]
        public void SidToneReachesTheAudioEvent()
        {
            // Voice 1: frequency $1CD6, sustain 15, volume 15, sawtooth + gate; loop.
            C64Machine machine = Machine(Convert.FromHexString("a9d68d00d4a91c8d01d4a9f08d06d4a90f8d18d4a9218d04d44c19c0"));
            var samples = new List<float>();
            // Only the first SampleCount values of each buffer are real samples.
            machine.OnAudioAvailable += (s, e) => samples.AddRange(e.Samples.Take(e.SampleCount));
            machine.Run(0xC000, 20000);

            // AddSoundSample raises the event only when 128 samples are buffered, so the count is
            // always a multiple of 128; any partial buffer left at the end of 20000 cycles is
            // never reported.
            Assert.Equal(6 * 128, samples.Count);
            // Peaks past both +0.2 and -0.2 show that the waveform swings around zero.
            Assert.True(samples.Max() > 0.2f && samples.Min() < -0.2f);
        }

        [Fact]
        public void KernalSaveAndLoadUseTheFolderBesideTheProgram()
        {
            // The file is expected in a folder named after device 8 under the C64 folder beside
            // the test binaries.
            string file = Path.Combine(AppContext.BaseDirectory, "C64", "8", "DATA.prg");
            using var rc = new RetroCoreRunner();
            rc.WriteFile("io.bin", FileProgram());
            string output = rc.Run("C64\nLOAD io.bin C000\nRun C000\nM 0xC100 4\nQ\n");

            // A saved file starts with its load address, low byte first ($C100 as 00 C1), then the
            // four data bytes.
            Assert.Equal(new byte[] { 0x00, 0xC1, 0x11, 0x22, 0x33, 0x44 }, File.ReadAllBytes(file));
            // The program cleared $C100 and $C103 before LOAD, so reading 11 22 33 44 shows the
            // LOAD restored them from the file.
            Assert.Contains("[C100] 11 22 33 44 ", output);
            File.Delete(file);
        }

        [Fact]
        public void StartupProgramIsLoadedAndStartedAtItsLoadAddress()
        {
            // The PRG starts with its load address $C000, low byte first, followed by three code
            // bytes.
            string prg = Path.GetTempFileName();
            File.WriteAllBytes(prg, new byte[] { 0x00, 0xC0, 0xE6, 0x02, 0x02 });
            C64Machine machine = Machine(Array.Empty<byte>());
            byte[] placeholder = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "commando.prg.json"));
            // The machine is reset and run for 100 cycles before the startup program is set; the
            // following Run continues from wherever that left PC.
            machine.ResetRun(100, -1);
            machine.LoadByteArrayProgramToRAM(placeholder, placeholder.Length, true);
            machine.SetStartupProgram(prg);
            machine.Run(machine.cpu.CpuRegisters.PC, 1000);
            File.Delete(prg);

            Assert.Equal(1, machine.mem.ReadMemory(2));
            // PC is expected at $C003, just past the program's three code bytes at its load
            // address.
            Assert.Equal(0xC003u, machine.cpu.CpuRegisters.PC);
        }

        [Fact]
        public void WindowKeyReachesTheMatrixTheProgramScansAfterReset()
        {
            // DDRA=$FF; column 1 ($FD) on port A; port B to $02; JAM.
            C64Machine machine = Machine(Convert.FromHexString("a9ff8d02dca9fd8d00dcad01dc850202"));
            // Memory is reset first so the CIA starts from its power-on state before the key is
            // pressed.
            machine.mem.Reset();
            machine.SDLKeyDown(new SDL2.SDL.SDL_Keysym { sym = SDL2.SDL.SDL_Keycode.SDLK_a });
            machine.Run(0xC000, 200);
            // Column 1 is selected by driving bit 1 low ($FD); the held A key reads back on port B
            // as bit 2 low, $FB.
            Assert.Equal(0xFB, machine.mem.ReadMemory(2));

            machine.SDLKeyUp(new SDL2.SDL.SDL_Keysym { sym = SDL2.SDL.SDL_Keycode.SDLK_a });
            machine.JoystickPressed(2, Emulated.HW.Peripherals.Keyboard.KeyID.JOY_FIRE);
            machine.Run(0xC000, 200);
            // With the key released, port B reads $FF even while fire is held on port 2, so the
            // joystick does not show up in this column scan.
            Assert.Equal(0xFF, machine.mem.ReadMemory(2));
            // Joystick port 2 reads on the port A inputs.
            machine.mem.WriteMemory(0xDC02, 0);
            // With DDRA at 0, every port A bit is an input, and fire pulls bit 4 low: $FF becomes
            // $EF.
            Assert.Equal(0xEF, machine.mem.ReadMemory(0xDC00));
        }

        [Fact]
        public void EmuMenuBuildsTheC64()
        {
            Assert.IsType<C64Machine>(MachineFactory.CreateMachine(RetroMachine.Commodore64, MachineEnvironment.GRAPHICS, ""));
        }

        [Theory]
        [InlineData(0x37, "Basic", "VIC-II", "Kernal")]
        [InlineData(0x36, "RAM", "VIC-II", "Kernal")]
        [InlineData(0x35, "RAM", "VIC-II", "RAM")]
        [InlineData(0x33, "Basic", "Character", "Kernal")]
        [InlineData(0x34, "RAM", "RAM", "RAM")]
        public void PlaBanksByTheCpuPort(byte port, string a000, string d000, string e000)
        {
            var memory = new C64Memory();
            memory.LoadRom(Emulated.HW.Common.Memory.MemoryType.Basic, new byte[0x2000]);
            memory.LoadRom(Emulated.HW.Common.Memory.MemoryType.Kernal, new byte[0x2000]);
            memory.LoadRom(Emulated.HW.Common.Memory.MemoryType.Character, new byte[0x1000]);
            // The direction register at $00 is written before the port at $01, so the banking bits
            // act as outputs when the port value arrives.
            memory.WriteMemory(0, 0x2F);
            memory.WriteMemory(1, port);

            Assert.Equal(new[] { a000, d000, e000 }, new[] { memory.GetMemoryName(0xA000), memory.GetMemoryName(0xD000), memory.GetMemoryName(0xE000) });
        }

        [Theory]
        [InlineData(0, 1, 0xAA, "Basic")]   // 8K: ROML at $8000, BASIC stays
        [InlineData(0, 0, 0xAA, "CARTRIDGE")] // 16K: ROML and ROMH
        [InlineData(1, 0, 0xAA, "(null)")]   // Ultimax: $A000 is open
        public void CartridgeGameAndExromMapItsRom(byte exrom, byte game, byte at8000, string a000)
        {
            // The image is a 0x40-byte CRT header, one 0x10-byte CHIP header and 16K of ROM.
            byte[] crt = new byte[0x40 + 0x10 + 0x4000];
            "C64 CARTRIDGE   "u8.ToArray().CopyTo(crt, 0);
            // Header length $40, stored big-endian, with the low byte at offset 19.
            crt[19] = 0x40;
            // EXROM and GAME lines at header offsets 24 and 25; the three InlineData rows cover
            // 8K, 16K and Ultimax modes.
            crt[24] = exrom;
            crt[25] = game;
            "CHIP"u8.ToArray().CopyTo(crt, 0x40);
            // The CHIP load address high byte is $80 and the size high byte is $40, so 16K is
            // loaded at $8000.
            crt[0x40 + 12] = 0x80;
            crt[0x40 + 14] = 0x40;
            // The first ROM byte maps to $8000 in every mode, so the read at $8000 always expects
            // $AA.
            crt[0x50] = 0xAA;
            var memory = new C64Memory();
            memory.LoadRom(Emulated.HW.Common.Memory.MemoryType.Basic, new byte[0x2000]);

            Assert.True(memory.LoadCartridge(crt));
            Assert.Equal(at8000, memory.ReadMemory(0x8000));
            Assert.Equal(a000, memory.GetMemoryName(0xA000));
        }

        [Fact]
        public void CiaTimerUnderflowRaisesIrqAndRegistersRepeatEvery16()
        {
            var cia = new MOS6526(0xDC00, 0x100, DeviceType.CIA6526R1);
            // Registers repeat every 16 bytes, so $DC14 reaches timer A latch low at $DC04.
            cia.Write(0xDC14, 10);      // timer A latch low, through the mirror
            cia.Write(0xDC05, 0);
            var ii = new InterruptInfo();
            cia.Clock(ii);
            cia.Clock(ii);
            cia.Write(0xDC0D, 0x81);
            cia.Write(0xDC0E, 0x19);    // force load, one-shot, start
            int cycles = 0;
            // The 100-cycle cap ends the loop even if no IRQ is ever raised.
            while (!ii.IRQ && cycles < 100)
            {
                ii.Clear();
                cia.Clock(ii);
                cycles++;
            }

            // A latch of 10 is allowed 11 to 15 cycles, leaving room for the delay between start
            // and the first count.
            Assert.InRange(cycles, 11, 15);
            // The ICR read through its mirror $DC1D gives $81 (IRQ bit plus timer A), and that
            // read clears it, so $DC0D then reads 0.
            Assert.Equal(0x81, cia.Read(0xDC1D));
            Assert.Equal(0x00, cia.Read(0xDC0D));
        }

        [Fact]
        public void VicRaisesRasterIrqOnItsLineAndHoldsTheBusOnBadlines()
        {
            var vic = new MOS6569(0xD000, 0x400);
            vic.Write(0xD011, 0x1B);
            vic.Write(0xD012, 0x40);
            vic.Write(0xD01A, 0x01);
            var ii = new InterruptInfo();
            var badlineCycles = new Dictionary<int, int>();
            int irqLine = -1;
            // 63 cycles times $42 is 66 raster lines (0 to $41); the line is read before Clock, so
            // each cycle counts toward the line it started on.
            for (int i = 0; i < 63 * 0x42; i++)
            {
                ii.Clear();
                int line = vic.Read(0xD012);
                vic.Clock(ii);
                if (ii.Badline)
                    badlineCycles[line] = badlineCycles.GetValueOrDefault(line) + 1;
                if (ii.IRQ && irqLine < 0)
                    irqLine = line;
            }

            Assert.Equal(0x40, irqLine);
            // With YSCROLL 3 from $1B, badlines fall 8 lines apart at $33 and $3B; the next, $43,
            // lies past the loop.
            Assert.Equal(new[] { 0x33, 0x3B }, badlineCycles.Keys.OrderBy(k => k));
            Assert.Equal(43, badlineCycles[0x33]);
        }

        [Fact]
        public void SidOscillatorFollowsFrequencyAndEnvelopeAttacks()
        {
            var sid = new MOS6581(0xD400, 0x400);
            var ii = new InterruptInfo();
            sid.Write(0xD40E, 0x00);    // voice 3 frequency $0100
            sid.Write(0xD40F, 0x01);
            sid.Write(0xD413, 0x00);    // attack 0: 9 cycles a step
            sid.Write(0xD414, 0xF0);
            sid.Write(0xD412, 0x21);    // sawtooth, gate
            for (int i = 0; i < 9 * 128; i++)
                sid.Clock(ii);

            // The oscillator adds $100 each cycle: 1152 cycles give $48000, and $D41B shows bits
            // 16-23, which is $04.
            Assert.Equal(0x04, sid.Read(0xD41B));   // 1152 * $100 = $48000
            // 128 cycles of 9 each raise the envelope to 128; 127 more take it to $FF.
            Assert.Equal(128, sid.Read(0xD41C));
            for (int i = 0; i < 9 * 127; i++)
                sid.Clock(ii);
            Assert.Equal(0xFF, sid.Read(0xD41C));
        }

        [Fact]
        public void CpuCountsCyclesAndStoresDoNotReadTheirTarget()
        {
            // LDA ($FF),Y with the pointer wrapping to $00; STA $DC0D; JAM.
            C64Machine machine = Machine(Convert.FromHexString("b1ff8d0ddc02"));
            machine.mem.WriteMemory(0xFF, 0x00);
            // The zero-page pointer wraps from $FF to $00, so the address is $2F00 and A loads
            // $77.
            machine.mem.WriteMemory(0x00, 0x2F);    // pointer high byte at $00: the 6510 DDR
            machine.mem.WriteMemory(0x2F00, 0x77);
            var cpu = (Emulated.HW.MOS.CPU.MOS6502.Cpu6502)machine.cpu;
            // $7F clears every interrupt mask, so the timer underflow only sets the ICR flag and
            // raises no IRQ.
            machine.mem.WriteMemory(0xDC0D, 0x7F);
            machine.mem.WriteMemory(0xDC04, 1);
            machine.mem.WriteMemory(0xDC05, 0);
            machine.mem.WriteMemory(0xDC0E, 0x19);
            // Stepping with count 1 runs exactly one instruction.
            machine.Run(0xC000, 1, false, false, -1, true);
            long afterLoad = cpu.TotalClockCycles;
            machine.Run(cpu.CpuRegisters.PC, 1, false, false, -1, true);

            // LDA (zp),Y with no page crossing counts 5 cycles.
            Assert.Equal(5, afterLoad);
            Assert.Equal(0x77, cpu.regs.A);
            // The store hits the ICR after the timer has underflowed; bit 0 still set afterwards
            // shows the store did not read, and so did not clear, the ICR.
            Assert.Equal(0x01, machine.mem.ReadMemory(0xDC0D) & 0x01);
        }

        [Fact]
        public void NmiThatComesJustAfterAnIrqIsTakenIsServicedToo()
        {
            // IRQ vector $C060 (counts in $02), NMI vector $C068 (counts in $03); 16 times: CIA1 timer A
            // IRQ after $20 cycles and CIA2 timer A NMI after $18+X, so one NMI comes on each cycle
            // around the IRQ's; JAM.
            using var rc = new RetroCoreRunner();
            rc.WriteFile("nmi.bin", Convert.FromHexString(
                "78a9358501a9c08dffff8dfbffa9608dfeffa9688dfaffa90085028503a200" +
                "a97f8d0ddc8d0dddad0ddcad0ddda9208d04dca9008d05dc8a1869188d04dda9008d05dd" +
                "a9818d0ddc8d0ddd58a9198d0edc8d0edda04088d0fd78e8e010d0c002" +
                "48e602ad0ddc684048e603ad0ddd6840"));
            string output = rc.Run("C64\nLOAD nmi.bin C000\nRun C000\nM 2 2\nQ\n");

            // Both $02 (IRQs) and $03 (NMIs) reach $10, one of each for all 16 passes, even when
            // the NMI lands next to the IRQ.
            Assert.Contains("[0002] 10 10 ", output);
        }

        [Fact]
        public void TimeOfDayIsSetWhileHaltedKeepsItsRateBitRollsAtNoonAndAlarmsOnEqual()
        {
            // 50 Hz; 05:30:15.7 into the halted clock, read to $10; 60 Hz, read to $14; 11:59:59.9 and
            // 12:59:59.9 PM, hours and tenths to $18 and $1A after a tenth; alarm 00:00:00.5 and clock
            // 00:00:00.0, ICR to $1C after 0.3 s and to $1D after 0.6 s; JAM.
            using var rc = new RetroCoreRunner();
            rc.WriteFile("tod.bin", Convert.FromHexString(
                "a9808d0edca9008d0fdca9058d0bdca9308d0adca9158d09dca9078d08dcad0bdc8510ad0adc8511ad09dc8512ad08dc8513" +
                "a9008d0edcad0bdc8514ad0adc8515ad09dc8516ad08dc8517" +
                "a9118d0bdca9598d0adca9598d09dca9098d08dca250a00088d0fdcad0f8ad0bdc8518ad08dc8519" +
                "a9928d0bdca9598d0adca9598d09dca9098d08dca250a00088d0fdcad0f8ad0bdc851aad08dc851b" +
                "a9808d0fdca9008d0bdca9008d0adca9008d09dca9058d08dca9008d0fdca9008d0bdca9008d0adca9008d09dca9008d08dc" +
                "ad0ddca2e6a00088d0fdcad0f8ad0ddc851ca2e6a00088d0fdcad0f8ad0ddc851d02"));
            string output = rc.Run("C64\nLOAD tod.bin C000\nRun C000\nM 10 E\nQ\n");

            // $10-$13 and $14-$17 both read 05 30 15 07 across the change to 60 Hz; 11:59:59.9 AM
            // rolls to $92 (PM 12) and 12:59:59.9 PM to $81 (PM 1), each with tenths 0; the ICR
            // reads 00 before the 0.5 s alarm and 04 after it.
            Assert.Contains("[0010] 05 30 15 07 05 30 15 07 92 00 81 00 00 04 ", output);
        }

        [Theory]
        [InlineData("92", "04")]    // an alarm at 12:00:00.0 PM fires at noon
        [InlineData("12", "00")]    // one at 12:00:00.0 AM does not
        public void TimeOfDayAlarmAtTwelveKeepsToItsAmPmBit(string alarmHours, string icr)
        {
            // 50 Hz; alarm hours:00:00.0; clock 11:59:59.9 AM; ICR cleared; ICR to $10 and hours to $11
            // after about 0.3 s; JAM.
            using var rc = new RetroCoreRunner();
            // The alarm hours byte is spliced into the code as an immediate operand, so one
            // program serves both rows.
            rc.WriteFile("noon.bin", Convert.FromHexString(
                "a9808d0edc8d0fdca9" + alarmHours + "8d0bdca9008d0adc8d09dc8d08dc8d0fdca9118d0bdca9598d0adc8d09dc" +
                "a9098d08dcad0ddca2e6a00088d0fdcad0faad0ddc8510ad0bdc8511ad08dc02"));
            string output = rc.Run("C64\nLOAD noon.bin C000\nRun C000\nM 10 2\nQ\n");

            // Hours read $92 after the noon rollover in both rows; only the ICR differs, showing
            // the alarm compares the AM/PM bit too.
            Assert.Contains($"[0010] {icr} 92 ", output);
        }

        [Fact]
        public void SidDecayFallsToSustainInThreeTimesTheAttack()
        {
            // Voice 3: AD $00, SR $00, sawtooth + gate; about 12800 cycles; envelope to $10; JAM.
            using var rc = new RetroCoreRunner();
            rc.WriteFile("env.bin", Convert.FromHexString("a9008d13d4a9008d14d4a9218d12d4a20aa00088d0fdcad0f8ad1cd4851002"));
            string output = rc.Run("C64\nLOAD env.bin C000\nRun C000\nM 10 1\nQ\n");

            // An envelope of 00 shows decay has reached the sustain level of 0 within about 12800
            // cycles.
            Assert.Contains("[0010] 00 ", output);
        }

        [Fact]
        public void ZaxxonCartridgeMapsItsMirroredRomAndFirstBank()
        {
            // Chip length (size+16) and ROM size are big-endian, the bank goes at offset 11 and
            // the load high byte at 12; for example, size $1000 gives length bytes 10 10.
            static byte[] Chip(int bank, int load, int size, byte fill) =>
                [.. "CHIP"u8, 0, 0, (byte)((size + 16) >> 8), (byte)(size + 16), 0, 0, 0, (byte)bank, (byte)(load >> 8), 0, (byte)(size >> 8), 0, .. Enumerable.Repeat(fill, size)];
            byte[] header = new byte[0x40];
            "C64 CARTRIDGE   "u8.ToArray().CopyTo(header, 0);
            header[19] = 0x40;
            // The cartridge type is big-endian at 22-23, so only its low byte, 18, is set here.
            header[23] = 18;    // Zaxxon; GAME and EXROM 0
            using var rc = new RetroCoreRunner();
            // A 4K chip at $8000 filled with $11, then 8K bank 0 ($22) and 8K bank 1 ($33), both
            // at $A000.
            rc.WriteFile("zaxxon.crt", [.. header, .. Chip(0, 0x8000, 0x1000, 0x11), .. Chip(0, 0xA000, 0x2000, 0x22), .. Chip(1, 0xA000, 0x2000, 0x33)]);
            string output = rc.Run("C64\nAttach CART zaxxon.crt\nM 0x8000 1\nM 0x9000 1\nM 0xA000 1\nQ\n");

            Assert.Contains("[8000] 11 ", output);
            // $9000 reads $11 as well, because the 4K chip repeats across $8000-$9FFF.
            Assert.Contains("[9000] 11 ", output);
            // $A000 reads $22: bank 0 is mapped, not bank 1.
            Assert.Contains("[A000] 22 ", output);
        }
    }
}
