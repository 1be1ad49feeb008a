/*
 * Checks the Motorola CPUs, Dragon machines and their support chips in two ways. Most Dragon and
 * 6809/68000 tests feed a RetroCoreRunner script (load, step, breakpoint, dump, disassemble) and
 * match the text it prints. The rest build a Cpu6809, Cpu68K, WD17XXFDC, SAM or VDG directly and
 * drive it call by call. The VDK image from Vdk fills every sector with a formula, so any byte
 * read through the disk controller can be predicted from its track, sector and offset.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.CPU.MC6809;
using Emulated.HW.Motorola.CPU.MC68K;
using Emulated.HW.Motorola.Video.MC6847VDG;
using Emulated.HW.WesternDigital.Floppy.FD179X;
using Emulated.Machines;
using EmulatedMachines.DragonData.Dragon32;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The 6809, Dragon 32/64 and 68000 jobs, and the rules they rest on: the 6809 flags and
    /// timing, the WD2797 commands and status, the SAM mapping, the VDG modes and the 68K decoder.
    /// </summary>
    public class MotorolaTests
    {
        /// <summary>
        /// Spaces are removed before decoding, so the grouping in each string is only for reading;
        /// Convert.FromHexString throws if what remains has an odd length or a non-hex character.
        /// </summary>
        static byte[] Hex(string s) => Convert.FromHexString(s.Replace(" ", ""));

        // LDS #$0F00; LDX #$0500; LDA #5; LDB #3; JSR $0420; STA ,X; STB 1,X; SUBD #1; BRA *
        // $0420: PSHS B; ADDA ,S+; LDB #7; RTS
        static byte[] Program6809()
        {
            // 0x30 bytes so that, loaded at $0400, the subroutine copied to offset 0x20 sits at
            // $0420 where the JSR points; the bytes in between stay zero.
            byte[] p = new byte[0x30];
            Hex("10CE0F00 8E0500 8605 C603 BD0420 A784 E701 830001 20FE").CopyTo(p, 0);
            Hex("3404 ABE0 C607 39").CopyTo(p, 0x20);
            return p;
        }

        // SAM V=6 and PIA1 PB=$F0 (G6R), fill $0400-$0FFF with $AA and $1000-$1BFF with $FF, set
        // PIA0 up with column 0 strobed, then copy the row scan to $0400-$04FF and $0300 forever.
        static readonly byte[] DragonScreenAndKeys = Hex(
            "B7FFC0 B7FFC3 B7FFC5 4F B7FF23 86F8 B7FF22 8604 B7FF23 86F0 B7FF22 8E0400 86AA A780 8C1000 26F9 86FF A780 8C1C00 26F9" +
            "4F B7FF01 B7FF00 B7FF03 86FF B7FF02 8604 B7FF01 B7FF03 86FE B7FF02" +
            "B6FF00 8E0400 A780 8C0500 26F9 B70300 20EE");

        // Drive 0 on; seek track 1; read sector 2 into $0600 polling DRQ/BUSY; status to $05FF.
        static readonly byte[] DragonDosRead = Hex(
            "8604 B7FF48 8601 B7FF43 8610 B7FF40 B6FF40 8501 26F9 8602 B7FF42 8680 B7FF40 8E0600" +
            "B6FF40 8502 2606 8501 26F5 2007 B6FF43 A780 20EC B6FF40 B705FF 1F10 FD05FD 20FE");

        /// <summary>
        /// A VDK image: 12-byte header (plus name), 40 tracks of 18 sectors, byte = track*16 + sector + i.
        /// </summary>
        static byte[] Vdk(string name = "", byte flags = 0)
        {
            // Byte 2 holds the header length including the name (12 for no name, 15 for "ABC"),
            // byte 10 takes the flags argument and byte 11 the name length shifted left by three;
            // the 40 at byte 8 matches the 40 tracks written below.
            var hdr = new List<byte> { 0x64, 0x6B, (byte)(12 + name.Length), 0, 0x10, 0x10, 0x58, 0, 40, 1, flags, (byte)(name.Length << 3) };
            hdr.AddRange(System.Text.Encoding.ASCII.GetBytes(name));
            byte[] data = new byte[40 * 18 * 256];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)((i / (18 * 256)) * 16 + (i / 256) % 18 + 1 + i);
            return hdr.Concat(data).ToArray();
        }

        [Fact]
        public void Machine6809RunsAProgramWithASubroutineAndIndexedStores()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Program6809());
            // After three steps LDS, LDX and LDA have run and PC is $0409. $0415 is the closing
            // BRA *, so Run stops after the subroutine and both stores.
            string output = rc.Run("6809\nLOAD prog.bin 400\nPC 400\nS 3\nBP 415\nRun\nRegs\nM 500 2\nD 400 6\nQ\n");

            Assert.Contains("Initialized machine Generic 6809 Emulator", output);
            Assert.Contains("#[0x0409] ", output);
            // A is 5 + 3 = 8 from the subroutine's ADDA ,S+. SUBD #1 then turns D = $0807 (A = 8,
            // B = 7 from LDB #7) into $0806, which is why B reads 6 while $0501 still holds 7.
            Assert.Contains("A     [0x08]", output);
            Assert.Contains("B     [0x06]", output);
            Assert.Contains("X     [0x0500]", output);
            Assert.Contains("[0500] 08 07 ", output);
            Assert.Contains("LDX #$0500", output);
        }

        [Fact]
        public void Machine6809DaaNegPcRelativeAndCwai()
        {
            using var rc = new RetroCoreRunner();
            // DAA after 55+55 and 99+99, NEGA of 80 after CLRB, each stored with TFR CC,B; STD;
            // BRA over 42; LDA -4,PCR; LDB -8,PCR (16 bit); STD $1106; LDS #$2000; CWAI #$FF
            rc.WriteFile("prog.bin", Hex("86558B55191FA9FD1100 86998B99191FA9FD1102 86805F401FA9FD1104" +
                "200142A68CFCE68DFFF8FD1106 10CE20003CFF"));
            // The program is loaded at $1000, so the three STD results land at $1100, $1102 and
            // $1104. Each pair is the A result followed by CC from TFR CC,B.
            string output = rc.Run("6809\nLOAD prog.bin 1000\nPC 1000\nStep 20\nRegs\nM 1100 8\nM 1FF4 C\nQ\n");

            // The last two bytes are the two PC-relative loads of the 42 skipped by the BRA. One
            // is an 8-bit and the other a 16-bit offset back from the following instruction, so
            // both must reach the same byte.
            Assert.Contains("[1100] 10 53 98 7B 80 7B 42 42 ", output);
            // CWAI stacks the whole register set, 12 bytes, so S drops from $2000 to $1FF4.
            Assert.Contains("S     [0x1FF4]", output);
            // Stacked in the order CC, A, B, DP, X, Y, U, PC. The final 10 30 is the address just
            // past CWAI: the five blocks are 10, 10, 9, 13, 4 and 2 bytes long from $1000, which
            // puts CWAI at $102E and its end at $1030.
            Assert.Contains("[1FF4] F1 42 42 00 00 00 00 00 00 00 10 30 ", output);
        }

        [Fact]
        public void Disassembly6809ShowsWordOperandsInMemoryOrderAndNamesYInThePostByte()
        {
            // LDS #$7F00; PSHS Y; PULS Y; JSR $0420; LBSR $050E; PSHS U; PSHU S
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Hex("10CE7F00 3420 3520 BD0420 170100 3440 3640"));
            string output = rc.Run("6809\nLOAD prog.bin 400\nD 400 12\nQ\n");

            Assert.Contains("$0400   10 CE 7F 00        LDS #$7F00", output);
            Assert.Contains("$0404   34 20              PSHS Y", output);
            Assert.Contains("$0406   35 20              PULS Y", output);
            Assert.Contains("$0408   BD 04 20           JSR $0420", output);
            // The LBSR offset $0100 is added to the address after the instruction: $040E + $0100 =
            // $050E.
            Assert.Contains("$040B   17 01 00           LBSR $050E", output);
            Assert.Contains("$040E   34 40              PSHS U", output);
            Assert.Contains("$0410   36 40              PSHU S", output);
        }

        [Fact]
        public void Dragon64ReadsADragonDosSectorThroughTheWD2797()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("dos.bin", DragonDosRead);
            rc.WriteFile("disk.vdk", Vdk());
            // The routine is $44 bytes long, so $2042 is its final BRA *. Attach puts the VDK into
            // drive 0 before the program starts.
            string output = rc.Run("Dragon64\nLOAD dos.bin 2000\nAttach FD0 disk.vdk\nPC 2000\nBP 2042\nRun\nM 5FD 3\nM 600 4\nM 6FC 4\nQ\n");

            Assert.Contains("Initialized machine Dragon 64", output);
            // The routine stores X (via TFR X,D) at $05FD and the status at $05FF. X has advanced
            // 256 bytes from $0600 to $0700, and a status of 00 means the read ended with no error
            // bit.
            Assert.Contains("[05FD] 07 00 00 ", output);
            // Track 1 sector 2 starts with 0x12, as traced in Vdk, and each later byte is one
            // higher, so offset $FC reads 0E 0F 10 11 after wrapping.
            Assert.Contains("[0600] 12 13 14 15 ", output);
            Assert.Contains("[06FC] 0E 0F 10 11 ", output);
        }

        [Fact]
        public void Dragon32ShowsVideoRamAndScansAKey()
        {
            var machine = new Dragon32Machine(MachineEnvironment.GRAPHICS);
            machine.cpu.Load(DragonScreenAndKeys, 0);
            // Twenty frames give the program time to set the SAM and PIA modes and finish both
            // fill loops before the frame is taken.
            machine.ResetRun(machine.cycles_pr_frame * 20, -1);
            // Taken before the key is pressed; only the $0300 byte is checked after the key
            // events.
            uint[] screen = machine.GetDisplayBuffer();
            var keyH = new SDL2.SDL.SDL_Keysym { sym = (SDL2.SDL.SDL_Keycode)'h' };
            machine.SDLKeyDown(keyH);
            // One frame with the key held lets the endless scan loop copy PIA0's row byte to $0300
            // at least once.
            machine.Run(machine.cpu.CpuRegisters.PC, machine.cycles_pr_frame);
            byte pressed = machine.cpu.Memory.ReadMemory(0x300);
            machine.SDLKeyUp(keyH);
            machine.Run(machine.cpu.CpuRegisters.PC, machine.cycles_pr_frame);

            Assert.Equal(256 * 192, screen.Length);
            // Row 50 lies in the $AA part: set pixels in the first colour (green $30D200, red low), clear black.
            Assert.Equal(0xFF00D230u, screen[50 * 256]);
            // $AA alternates set and clear bits from bit 7 down, so pixel 0 is set and pixel 1 is
            // clear.
            Assert.Equal(0xFF000000u, screen[50 * 256 + 1]);
            // With only column 0 strobed, one row bit reads low while 'h' is held. After key up,
            // the next frame reads $FF again.
            Assert.Equal(0xF7, pressed);
            Assert.Equal(0xFF, machine.cpu.Memory.ReadMemory(0x300));
        }

        [Fact]
        public void Machine68000RunsMoveAddDbraAndJsr()
        {
            byte[] p = new byte[0x40];
            Hex("2E7C00001000 203C00000005 7203 D081 7404 5281 51CAFFFC 4EB900000430 23C000000500 60FE").CopyTo(p, 0);
            Hex("5480 4E75").CopyTo(p, 0x30);
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", p);
            // After three steps PC is $040E, past the 6-byte MOVEA, the 6-byte MOVE.L and the
            // 2-byte MOVEQ. $0424 is the final BRA *.
            string output = rc.Run("68k\nLOAD prog.bin 400\nPC 400\nS 3\nRegs\nBP 424\nRun\nRegs\nM 500 4\nD 400 26\nQ\n");

            Assert.Contains("Initialized machine Generic 68000 Emulator", output);
            Assert.Contains("PC    [0x0000040E]", output);
            // D0 is 5 + 3 = 8, plus 2 added by the subroutine at $0430. DBRA with D2 = 4 runs the
            // loop five times, so D1 = 3 + 5 = 8 and the low word of D2 ends at $FFFF.
            Assert.Contains("D0    [0x0000000A]", output);
            Assert.Contains("D1    [0x00000008]", output);
            Assert.Contains("D2    [0x0000FFFF]", output);
            // RTS pops what JSR pushed, so A7 is back at the value MOVEA set.
            Assert.Contains("A7    [0x00001000]", output);
            Assert.Contains("[0500] 00 00 00 0A ", output);
            Assert.Contains("MOVEA.l #$00001000, A7", output);
            Assert.Contains("JSR.w $430.l", output);
        }

        [Fact]
        public void Disassembly68000ShowsSourceDestinationImmediatesAndBranchTargets()
        {
            // MOVEA.L #$8000,A7; MOVE.L D0,D1; ADD.W (A0)+,D0; MULU #3,D0; NOP; DBRA D1,$100E;
            // DIVU #7,D0; MOVE.W (-2,A0),D0; NOP; NOP; BRA.W $1032; ORI.W #$1234,$2000;
            // ADDI.W #$5678,($10,A0); BNE.W $1032; ORI #$FF,CCR; NOP; MOVEM.L D0-D7/A0-A6,-(A7); NOP;
            // LINK A6,#-8; NOP; BTST #3,D0; NOP
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Hex("2E7C00008000 2200 D058 C0FC0003 4E71 51C9FFFC 80FC0007 3028FFFE 4E71 4E71 60000010" +
                "007912340000 2000 066856780010 6600FFFE 003C00FF 4E71 48E7FFFE 4E71 4E56FFF8 4E71 08000003 4E71"));
            string output = rc.Run("68000\nLOAD prog.bin 1000\nD 1000 4E\nQ\n");

            Assert.Contains("2E 7C 00 00 80 00                    MOVEA.l #$00008000, A7", output);
            Assert.Contains("22 00                                MOVE.l D0, D1", output);
            Assert.Contains("D0 58                                ADD.w (A0)+, D0", output);
            Assert.Contains("C0 FC 00 03                          MULU.w #$0003, D0", output);
            // DBRA displacement $FFFC is counted from the word after the opcode: $1012 - 4 =
            // $100E.
            Assert.Contains("$00001010  51 C9 FF FC                          DBF.w D1, $0000100E", output);
            Assert.Contains("$00001014  80 FC 00 07                          DIVU.w #$0007, D0", output);
            Assert.Contains("30 28 FF FE                          MOVE.w (-$0002,A0), D0", output);
            // $1022 + $0010 = $1032. The BNE at $1032 has displacement $FFFE and points at itself:
            // $1034 - 2.
            Assert.Contains("$00001020  60 00 00 10                          BRA.w $00001032", output);
            Assert.Contains("ORI.w #$1234,$2000.l", output);
            Assert.Contains("ADDI.w #$5678,($0010,A0)", output);
            Assert.Contains("$00001032  66 00 FF FE                          BNE.w $00001032", output);
            Assert.Contains("$00001036  00 3C 00 FF                          ORI to CCR.b #$FF,", output);
            Assert.Contains("$0000103A  4E 71                                NOP", output);
            Assert.Contains("$0000103C  48 E7 FF FE                          MOVEM.w #$FFFE,-(A7)", output);
            Assert.Contains("$00001040  4E 71                                NOP", output);
            Assert.Contains("$00001042  4E 56 FF F8                          LINK.w #$FFF8,", output);
            Assert.Contains("$00001046  4E 71                                NOP", output);
            Assert.Contains("$00001048  08 00 00 03                          BTST.w #$0003,D0", output);
            Assert.Contains("$0000104C  4E 71                                NOP", output);
        }

        [Fact]
        public void Disassembly68000NamesSourceModesByTheirModeBits()
        {
            // MOVE.L D2,$3004; MOVE.L D2,D3; ADD.L D4,D4; MOVE.W D2,D0; MOVE.L (A1),D0; MOVE.W (-2,A1),D3;
            // ADD.L -(A3),D2; MOVE.B (A5)+,D1; NOP; MOVE.W (2,A0,D1.L),D0; MOVE.W (2,A0,D1.W*2),D0
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Hex("23C200003004 2602 D884 3002 2011 3629FFFE D4A3 121D 4E71 30301802 30301202"));
            string output = rc.Run("68000\nLOAD prog.bin 1000\nD 1000 20\nQ\n");

            Assert.Contains("MOVE.l D2, $3004.l", output);
            Assert.Contains("ADD.l D4, D4", output);
            Assert.Contains("MOVE.l (A1), D0", output);
            Assert.Contains("36 29 FF FE                          MOVE.w (-$0002,A1), D3", output);
            Assert.Contains("ADD.l -(A3), D2", output);
            Assert.Contains("MOVE.b (A5)+, D1", output);
            // The eight instructions before it take 6+2+2+2+2+4+2+2 = 22 bytes, putting NOP at
            // $1016.
            Assert.Contains("$00001016  4E 71                                NOP", output);
            Assert.Contains("MOVE.w ($02,A0,D1.l), D0", output);
            // The two brief extension words differ only in bit 11 ($1802 selects a long index
            // register) and bits 9-10 ($1202 selects scale 2). The matches check that the
            // disassembler reads both fields.
            Assert.Contains("MOVE.w ($02,A0,D1.w *2), D0", output);
        }

        [Fact]
        public void TheEmuMenuBuildsBothDragonsThatRunOnBlankRoms()
        {
            foreach (var kind in new[] { RetroMachine.Dragon32, RetroMachine.Dragon64 })
            {
                MachineBase m = MachineFactory.CreateMachine(kind, MachineEnvironment.GRAPHICS, "");
                // One frame is exactly enough to pass a vertical sync on blank ROMs without the
                // CPU reporting a crash.
                m.ResetRun(m.cycles_pr_frame, -1);
                Assert.True(m.FlagVSYNC);
                Assert.False(m.cpu.CpuRegisters.Crashed);
                Assert.Equal(m.ScreenWidth * m.ScreenHeight, m.GetDisplayBuffer().Length);
            }
        }

        [Fact]
        public void SixEightZeroNineSubtractAndCompareSetOverflowOnlyOnSignedOverflow()
        {
            var mem = new GenericMachineMemory(0x10000);
            var cpu = new Cpu6809(mem);
            // SUBD #1; SUBD #1; CMPD #1; CMPX #1
            cpu.Load(Hex("830001 830001 10830001 8C0001"), 0x100);
            // The registers are set before each instruction so each flag pair reflects a single
            // subtraction. X = $8000 serves the CMPX at i = 3.
            cpu.regs.D = 0x0000;
            cpu.regs.X = 0x8000;
            cpu.regs.PC = 0x100;
            bool[] v = new bool[4];
            bool[] c = new bool[4];
            for (int i = 0; i < 4; i++)
            {
                if (i == 1) cpu.regs.D = 0x8000;
                if (i == 2) cpu.regs.D = 0x0100;
                // ExecuteOneClockCycle is called until the pending cycle count is back to zero,
                // which completes exactly one instruction.
                do cpu.ExecuteOneClockCycle(true); while (cpu.regs.Cycles != 0);
                v[i] = cpu.regs.CC_V;
                c[i] = cpu.regs.CC_C;
            }

            // Worked cases: $0000 - 1 = $FFFF borrows (C) but stays in signed range; $8000 - 1 =
            // $7FFF crosses from negative to positive (V, no C); $0100 - 1 needs neither; X $8000
            // - 1 behaves like the second case.
            Assert.Equal(new[] { false, true, false, true }, v);
            Assert.Equal(new[] { true, false, false, false }, c);
        }

        [Fact]
        public void SixEightZeroNineIndexedModesAddTheirExtraCycles()
        {
            var mem = new GenericMachineMemory(0x10000);
            var cpu = new Cpu6809(mem);
            // LDA ,X; LDA ,X+ (2 more); LDA 1,X (1 more)
            cpu.Load(Hex("A684 A680 A601"), 0x100);
            cpu.regs.PC = 0x100;
            var cycles = new List<long>();
            for (int i = 0; i < 3; i++)
            {
                long start = cpu.TotalClockCycles;
                do cpu.ExecuteOneClockCycle(true); while (cpu.regs.Cycles != 0);
                cycles.Add(cpu.TotalClockCycles - start);
            }

            // Only differences from the plain ,X load are checked, so the base cost of LDA cancels
            // out and just the mode's extra cycles remain.
            Assert.Equal(new long[] { 2, 1 }, new[] { cycles[1] - cycles[0], cycles[2] - cycles[0] });
        }

        static void Settle(WD17XXFDC fdc, InterruptInfo ii, int clocks = 5000)
        {
            // Clocks the controller a fixed 5000 times. The tests rely on this being long enough
            // for a seek or restore to finish.
            for (int i = 0; i < clocks; i++) fdc.Clock(ii);
        }

        [Fact]
        public void WD2797TypeOneAndForceInterruptFollowTheStatusRules()
        {
            var fdc = new WD17XXFDC(0, 4, "fdc", ChipType.WD2797);
            var ii = new InterruptInfo();
            var irq = new List<(InterruptType, bool)>();
            fdc.OnIrqtRequest += (t, v) => irq.Add((t, v));
            fdc.SetReady(true);
            fdc.InsertFloppyFile("x.vdk", true, false, Vdk());

            // Register 3 is the data register, which holds the target track for a seek. Register 0
            // takes commands and returns status, and register 1 is the track register.
            fdc.Write(3, 5);
            fdc.Write(0, 0x18);                 // seek track 5, head loaded
            // Read at once, before any clocking, to see the busy bit the command sets.
            byte busy = fdc.Read(0);
            Settle(fdc, ii);
            bool intrq = irq.Contains((InterruptType.Interrupt, true));
            byte afterSeek = fdc.Read(0);
            byte track = fdc.Read(1);
            fdc.Write(3, 60);
            // Track 60 lies beyond the 40 tracks in the image, so the verify fails.
            fdc.Write(0, 0x14);                 // seek past the last track with verify
            Settle(fdc, ii);
            byte seekError = fdc.Read(0);
            fdc.Write(0, 0x00);                 // restore
            Settle(fdc, ii);
            byte restored = fdc.Read(0);
            // Cleared so the check below sees only what the force interrupt commands raise.
            irq.Clear();
            fdc.Write(0, 0xD0);                 // force interrupt without condition
            bool silent = !irq.Contains((InterruptType.Interrupt, true));
            fdc.Write(0, 0xD8);                 // immediate interrupt

            Assert.Equal(0x01, busy & 0x01);
            Assert.True(intrq);
            // The 0x35 mask keeps busy, track 0, seek error and head loaded; after seeking to
            // track 5 only head loaded may be set.
            Assert.Equal(0x20, afterSeek & 0x35);
            Assert.Equal(5, track);
            Assert.Equal(0x10, seekError & 0x11);
            // After restore, only the track 0 bit of busy, track 0 and seek error remains set.
            Assert.Equal(0x04, restored & 0x15);
            Assert.True(silent);
            Assert.Contains((InterruptType.Interrupt, true), irq);
        }

        [Fact]
        public void WD2797SectorCommandsMoveDataWithDrqAndReportErrors()
        {
            var fdc = new WD17XXFDC(0, 4, "fdc", ChipType.WD2797);
            var ii = new InterruptInfo();
            fdc.SetReady(true);
            // A named image: the sector data starts after the name.
            fdc.InsertFloppyFile("x.vdk", true, false, Vdk("ABC"));

            byte ReadStatusUntil(byte mask)
            {
                // Polls status and clocks between reads until a mask bit or the clearing of busy
                // appears. With mask 0, only the end of the command stops it. After 100000 polls
                // it returns 0xFF, which no assertion accepts.
                for (int i = 0; i < 100000; i++)
                {
                    byte s = fdc.Read(0);
                    if ((s & mask) != 0 || (s & 0x01) == 0) return s;
                    fdc.Clock(ii);
                }
                return 0xFF;
            }

            fdc.Write(2, 3);
            fdc.Write(0, 0xA0);                 // write sector 3 of track 0
            for (int i = 0; i < 256; i++)
            {
                // While the write is running each byte must see DRQ and busy together (0x03)
                // before it is written.
                Assert.Equal(0x03, ReadStatusUntil(0x02) & 0x03);
                fdc.Write(3, (byte)(0xFF - i));
            }
            byte afterWrite = ReadStatusUntil(0);
            fdc.Write(0, 0x80);                 // read it back
            var read = new List<byte>();
            // Bytes are taken as long as DRQ comes up; the loop ends when the command finishes
            // with busy clear and no DRQ.
            while ((ReadStatusUntil(0x02) & 0x02) != 0)
                read.Add(fdc.Read(3));
            fdc.Write(2, 2);
            fdc.Write(0, 0x80);
            // Sector 2 was never written, so its first byte still comes from the Vdk formula:
            // offset 256 of track 0 gives 0 + 2 + 256, low byte 0x02.
            byte first = (byte)(ReadStatusUntil(0x02) & 0x02);
            byte sector2 = fdc.Read(3);
            // The force interrupt ends the read after one byte so the next command can start.
            fdc.Write(0, 0xD0);
            // The image has 18 sectors per track, so sector 19 reports record not found (0x10).
            fdc.Write(2, 19);
            fdc.Write(0, 0x80);                 // no sector 19
            byte notFound = ReadStatusUntil(0);
            // Re-inserted with the write-protect argument set, so the next write sector ends with
            // status 0x40.
            fdc.InsertFloppyFile("x.vdk", true, true, Vdk());
            fdc.Write(2, 1);
            fdc.Write(0, 0xA0);
            byte protectedStatus = ReadStatusUntil(0);

            Assert.Equal(0x00, afterWrite);
            Assert.Equal(Enumerable.Range(0, 256).Select(i => (byte)(0xFF - i)), read);
            Assert.Equal(0x02, first);
            Assert.Equal(0x02, sector2);
            Assert.Equal(0x10, notFound);
            Assert.Equal(0x40, protectedStatus);
        }

        [Fact]
        public void SamAddressesSetModeOffsetAndTheDragon64MemoryMap()
        {
            var d64 = new Dragon64Machine(MachineEnvironment.Console);
            var d32 = new Dragon32Machine(MachineEnvironment.Console);
            MachineMemory m = d64.cpu.Memory;
            // A separate SAM with its register callback attached. Even addresses from $FFC0 clear
            // a bit and odd ones set it.
            var sam = new Emulated.HW.Motorola.SAM.MC6883.MC6883SAM(0xFFC0, 32);
            Emulated.HW.Motorola.SAM.MC6883.Registers regs = null;
            sam.OnUpdateRegisters += r => regs = r;
            sam.Write(0xFFC1, 0);               // V0 set
            sam.Write(0xFFC5, 0);               // V2 set
            sam.Write(0xFFCD, 0);               // F3 set
            // V0 and V2 set make mode binary 101 = 5. Starting from offset 2 (F1 set), clearing F1
            // and setting F3 leaves 8.
            sam.Write(0xFFC8, 0);               // F1 clear (reset value 2)

            m.WriteMemory(0x9000, 0x55);        // ROM: ignored
            byte romRead = m.ReadMemory(0x9000);
            m.WriteMemory(0xFFDF, 0);           // map type 1: all RAM
            m.WriteMemory(0x9000, 0x55);
            byte ramRead = m.ReadMemory(0x9000);
            m.WriteMemory(0xBFFE, 0x12);        // the reset vector comes from $BFFE
            byte vector = m.ReadMemory(0xFFFE);
            m.WriteMemory(0xFFDE, 0);
            byte romAgain = m.ReadMemory(0x9000);
            // The Dragon 32 gets the same map type write and RAM write at $9000, yet still reads 0
            // there.
            d32.cpu.Memory.WriteMemory(0xFFDF, 0);
            d32.cpu.Memory.WriteMemory(0x9000, 0x55);

            Assert.Equal(5, regs.vdg_mode);
            Assert.Equal(8, regs.vdg_display_offset);
            Assert.Equal(0, romRead);
            Assert.Equal(0x55, ramRead);
            Assert.Equal(0x12, vector);
            Assert.Equal(0, romAgain);
            Assert.Equal(0, d32.cpu.Memory.ReadMemory(0x9000));
            // Reads at $FF04 return the same byte as $FF00.
            Assert.Equal(m.ReadMemory(0xFF00), m.ReadMemory(0xFF04));
        }

        [Fact]
        public void VdgGraphicsModesReadTheirOwnMemorySize()
        {
            var vdg = new State();
            int reads = 0;
            vdg.OnReadMemory += (ushort a, ref byte v) => reads++;
            var sizes = new List<int>();
            // PIA modes (A/G | GM): G1C, G1R, G2C, G2R, G3C, G3R, G6C, G6R
            for (byte gm = 0; gm < 16; gm += 2)
            {
                reads = 0;
                // 0x10 sets the A/G bit. gm steps by 2 so the low bit stays clear, giving the
                // eight graphics modes in order.
                vdg.vdg_set_mode_pia((byte)(0x10 | gm));
                vdg.RenderDisplay();
                sizes.Add(reads);
            }

            // Each count is the number of display bytes one RenderDisplay reads. For G6C/G6R, 256
            // × 192 pixels at 1 bit per pixel is 6144 bytes.
            Assert.Equal(new[] { 1024, 1024, 2048, 1536, 3072, 3072, 6144, 6144 }, sizes);
        }

        [Fact]
        public void SixEightKDecoderReadsAnImmediateToMemoryOperationOnce()
        {
            var mem = new GenericMachineMemory(0x10000);
            var cpu = new Cpu68K(mem);
            // ORI.W #$1234,($10,A0); MOVE.W #$5678,($20,A0)
            cpu.Load(Hex("00681234 0010 317C5678 0020"), 0x100);
            var ori = cpu.FetchInstruction(0x100);
            var move = cpu.FetchInstruction(0x106);

            // Six bytes are the opcode word, the immediate word and the displacement word. The
            // immediate and displacement must be decoded separately rather than the same extension
            // word twice.
            Assert.Equal(6, ori.InstructionSize);
            Assert.Equal(0x1234u, ori.immediateValue);
            Assert.Equal(0x10u, ori.destinationExtended);
            Assert.Equal(6, move.InstructionSize);
            // The decoder's metadata reports a 16-bit data bus, and the reset vector is taken from
            // address 4.
            Assert.Equal(16, cpu.meta.DataBusBits);
            Assert.Equal(4, cpu.ResetVector);
        }
    }
}
