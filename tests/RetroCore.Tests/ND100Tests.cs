/*
 * Checks the ND-100 in two ways: console or pseudo-terminal sessions that load hand-built
 * programs, and direct calls on CpuND100, NDBusMaster and NDBusTerminal. Programs are lists of
 * 16-bit words built from octal opcodes. Words turns them into big-endian bytes, which are then
 * wrapped as BPUN, PROG or paper-tape files, or the words are typed in with Deposit. A bare
 * Deposit writes to the address after the previous one. Tests that build a CpuND100 save
 * Numeric.currentNumericPresentation and restore it in finally, so this static setting, shared
 * with every other test, is left as found.
 */
using System.Diagnostics;
using Emulated.HW.ND.CPU.ND100;
using Emulated.HW.ND.CPU.NDBUS;
using Emulated.Lib;
using Emulated.Machines.ND.ND100;
using Emulated.Utilities.ND.FileLoader;

namespace RetroCore.Tests
{
    /// <summary>
    /// The ND-100 jobs from the prompt (BPUN, PROG, Attach/Boot, paper tape, the EMU window) and the
    /// rules they rest on: the BPUN checksum, paging, the console terminal and a disc read.
    /// </summary>
    public class ND100Tests
    {
        /// <summary>
        /// Parses an octal literal, so opcodes keep their octal form; O("400") is 256.
        /// </summary>
        static int O(string octal) => Convert.ToInt32(octal, 8);
        /// <summary>
        /// These are instruction bases that take an operand by OR; for example, SAA | 'H' gives
        /// 0170510.
        /// </summary>
        static readonly int SAA = O("170400"), IOX = O("164000"), WAIT = O("151000"), JAZ = O("131000"), JMP = O("124000");

        /// <summary>
        /// Writes each word as two bytes, high byte first, so 0x1234 becomes 0x12, 0x34. The byte
        /// casts drop any bits above 16.
        /// </summary>
        static byte[] Words(IEnumerable<int> words) => words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();

        /// <summary>SAA c; IOX 0305 (terminal output) for each character, then WAIT.</summary>
        static List<int> Printer(string text)
        {
            var p = new List<int>();
            foreach (char c in text)
                p.AddRange(new[] { SAA | c, IOX | O("305") });
            // The final WAIT stops the run once the text has been sent.
            p.Add(WAIT);
            return p;
        }

        /// <summary>
        /// Builds a BPUN image in this order: an ASCII header holding the octal address twice, the
        /// address and word count, the data words, their 16-bit sum, and a zero word. checksumError
        /// skews the stored sum. For Printer("HI\r\n"), the nine words add to 0x839BC, so the
        /// stored sum is 0x39BC, octal 034674.
        /// </summary>
        static byte[] Bpun(int address, List<int> words, int checksumError = 0)
        {
            var file = new List<byte>(System.Text.Encoding.ASCII.GetBytes($"0{Convert.ToString(address, 8)}/0{Convert.ToString(address, 8)}!"));
            file.AddRange(Words(new[] { address, words.Count }));
            file.AddRange(Words(words));
            file.AddRange(Words(new[] { (words.Sum() + checksumError) & 0xFFFF, 0 }));
            return file.ToArray();
        }

        [Fact]
        public void BpunProgramPrintsOnTheConsoleAndStopsWithStepBreakpointAndDeposit()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("hi.bpun", Bpun(O("400"), Printer("HI\r\n")));
            rc.WriteFile("empty.bpun", Bpun(O("400"), new List<int>()));
            // The empty file's checksum is 0. After Run, P is 0411, one past the WAIT at 0410.
            // Step 2 from 0400 stops at 0402. The bare Deposit writes 0164305 to 0501, the word
            // after 0500.
            string output = rc.Run("ND100\nBPUN empty.bpun\nBPUN hi.bpun\nRun\nRegs\nD 0400 2\nPC 0400\nStep 2\nBP 0404\nRun 0400\nDeposit 0500 0170501\nDeposit 0164305\n!Deposit 0500 0501\nQ\n");

            Assert.Contains("Checksum: 000000  [OK]", output);
            Assert.Contains("Checksum: 034674  [OK]", output);
            Assert.Contains("HI\r\n", output);
            Assert.Contains("WAIT instruction ran with IONI off", output);
            Assert.Contains("P     [000411 ]", output);
            Assert.Contains("000401     164305             IOX 305", output);
            Assert.Contains("#[000402] ", output);
            Assert.Contains("#[000404] ", output);
            Assert.Contains("DEPOSIT 000500 170501", output);
            Assert.Contains("DEPOSIT 000501 164305", output);
        }

        [Fact]
        public void ProgFileLoadsBothBanksAndStartsAtItsStartAddress()
        {
            using var rc = new RetroCoreRunner();
            List<int> bank1 = Printer("OK\r\n");
            // The layout is a 0x200-byte header, a 131072-byte first bank, then the second bank's
            // two words. The header's fourth word is 01000 + count - 1, which is 01010 for these
            // nine words.
            byte[] prog = new byte[0x200 + 131072 + 4];
            Words(new[] { O("1000"), O("1000"), O("1000"), O("1000") + bank1.Count - 1, O("2000"), O("2001") }).CopyTo(prog, 0);
            Words(bank1).CopyTo(prog, 0x200);
            Words(new[] { O("123"), O("456") }).CopyTo(prog, 0x200 + 131072);
            rc.WriteFile("ok.prog", prog);
            // Cutting off the last two bytes removes the second bank's word 1, which causes the
            // EOF error.
            rc.WriteFile("short.prog", prog.Take(prog.Length - 2).ToArray());

            string output = rc.Run("ND100\nPROG ok.prog\nRun\n!Deposit 02000 02001\nPROG short.prog\nQ\n");

            Assert.Contains("#[001000] OK\r\n", output);
            Assert.Contains("DEPOSIT 002000 000123", output);
            Assert.Contains("DEPOSIT 002001 000456", output);
            Assert.Contains("[ERROR] Unexpected EOF at word 1", output);
        }

        [Fact]
        public void ConfigWithAHawkDiscMountsItsImageAndBoots()
        {
            using var rc = new RetroCoreRunner();
            byte[] image = new byte[16384];
            Words(Printer("BOOT\r\n")).CopyTo(image, 0);
            rc.WriteFile("hawk0.img", image);
            byte[] other = new byte[16384];
            Words(Printer("TWO\r\n")).CopyTo(other, 0);
            rc.WriteFile("two.img", other);

            // The ND100-HAWK configuration attaches hawk0.img on its own, and Boot runs the
            // program at the image's start. Attach then swaps in two.img. The lowercase "hawk"
            // still names the device. PAPERTAPE has nothing attached, so booting from it fails.
            string output = rc.Run("ND100 ND100-HAWK\nBoot HAWK\nAttach HAWK two.img\nBoot hawk\nBoot PAPERTAPE\nQ\n");

            Assert.Contains("Attaching hawk0.img to Hawk Disk Controller 1 unit 0", output);
            Assert.Contains("BOOT\r\n", output);
            Assert.Contains("TWO\r\n", output);
            Assert.Contains("Boot from 'PAPERTAPE' failed", output);
        }

        [Fact]
        public void PapertapeLoadsAProgramThatReadsATapeThroughTheReader()
        {
            using var rc = new RetroCoreRunner();
            // Start the reader, read a character, stop at 0, print it, again.
            byte[] code = Words(new[] { SAA | 4, IOX | O("403"), IOX | O("400"), JAZ | 3, IOX | O("305"), JMP | 0xFB, WAIT });
            // The block header's third byte is the block length, counting the code plus the 6
            // header bytes; the code follows the header.
            byte[] block = new byte[] { 1, 0, (byte)(code.Length + 6), 0, 0x00, 0x08 }.Concat(code).ToArray();
            byte[] empty = { 1, 0, 6, 0, 0x00, 0x08 };
            // Each block is followed by its negated byte sum, so the block and this checksum byte
            // add to 0 modulo 256.
            rc.WriteFile("reader.ptap", block.Append((byte)-block.Sum(b => b)).Concat(empty).Append((byte)-empty.Sum(b => b)).ToArray());
            // The trailing \0 lets JAZ leave the loop. The run then ends at WAIT, giving P 02007
            // after the seven words at 02000.
            rc.WriteFile("tape.txt", System.Text.Encoding.ASCII.GetBytes("TAPE\r\n\0"));

            string output = rc.Run("ND100\nLoadPapertape reader.ptap\nAttach PAPERTAPE tape.txt\nRun 02000\nQ\n");

            Assert.Contains("Block end with correct checksum", output);
            Assert.Contains("TAPE\r\n", output);
            Assert.Contains("#[002007] ", output);
        }

        [Fact]
        public void JumpsSkipAddAndRmpyKeepTheStatusAndSigns()
        {
            using var rc = new RetroCoreRunner();
            // LDA 100000; SAT 1; SKP IF DA LSS ST; SAB 1; SAT -2; SAX 3; RMPY ST DX; BSET ONE SSO;
            // JMP *2; JMP *2; JAN -1; WAIT; SAA 1; AAA 1; BSET ONE SSC; JAZ *2; WAIT; 100000
            string deposits = string.Join("", new[] { "044021", "0171001", "0142465", "0170001", "0171376", "0171403", "0141267", "0174250",
                "0124002", "0124002", "0130777", "0151000", "0170401", "0172401", "0174260", "0131002", "0151000", "0100000" }
                .Select((w, i) => i == 0 ? $"Deposit 0100 {w}\n" : $"Deposit {w}\n"));

            // Splitting on "Register info" puts the first Regs dump in regs[1] and the second in
            // regs[2].
            string[] regs = rc.Run("ND100\n" + deposits + "Run 0100\nRegs\nRun\nRegs\nQ\n").Split("Register info");

            Assert.Contains("FLAGS [ptkzqOcm]", regs[1]);
            // Together, A 177777 and D 177772 form the 32-bit -6, the product of T = -2 and X = 3,
            // so RMPY kept the sign.
            Assert.Contains("A     [177777 ]", regs[1]);
            Assert.Contains("D     [177772 ]", regs[1]);
            Assert.Contains("B     [000001 ]", regs[1]);
            // The only flag change from the first dump is C, which BSET ONE SSC sets before JAZ.
            Assert.Contains("FLAGS [ptkzqOCm]", regs[2]);
        }

        [Fact]
        public void RdivOfTheMostNegativeDividendByMinusOneSetsZ()
        {
            using var rc = new RetroCoreRunner();
            // LDA 100000; RCLR DD; SAT -1; RDIV ST; WAIT; 100000
            string output = rc.Run("ND100\nDeposit 0100 044005\nDeposit 0146101\nDeposit 0171377\nDeposit 0141660\nDeposit 0151000\nDeposit 0100000\nRun 0100\nRegs\nQ\n");

            // Dividing 100000 (-32768) by -1 has no 16-bit result; FLAGS shows Z and A stays
            // 100000.
            Assert.Contains("FLAGS [ptkZqocm]", output);
            Assert.Contains("A     [100000 ]", output);
        }

        [Fact]
        public void EmuMenuOpensTheNd100WindowWaitingInOpcom()
        {
            using var rc = new RetroCoreRunner();
            // OPCOM's prompt comes through the console terminal once the window's loop runs the machine.
            var (text, _) = rc.RunWindow("EMU\n19\n", "? ", 20000);
            Assert.Contains(" 19  ND100", text);
            Assert.DoesNotContain("Failed", text);
            Assert.Contains("? ", text);
        }

        /// <summary>
        /// Types the input at RetroCore on script's pseudo-terminal, so the keys after ResetRun
        /// reach the console terminal (OPCOM), and returns what it printed.
        /// </summary>
        static string RunOnTerminal(RetroCoreRunner rc, string input)
        {
            // script runs RetroCore on a pseudo-terminal, with /dev/null as the typescript file.
            // -q hides script's own messages, -f flushes output, -e returns RetroCore's exit code,
            // and -c gives the quoted command.
            var psi = new ProcessStartInfo("script", new[] { "-qfec", $"'{Path.Combine(AppContext.BaseDirectory, "RetroCore")}'", "/dev/null" })
            {
                WorkingDirectory = rc.Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process p = Process.Start(psi);
            // Reading starts before any input is written, so a full output pipe cannot block
            // RetroCore while the test is still writing.
            var output = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            // After 30 seconds the whole process tree is killed and the test fails instead of
            // hanging.
            if (!p.WaitForExit(30000))
            {
                p.Kill(true);
                Assert.Fail("RetroCore did not stop");
            }
            return output.Result;
        }

        [Fact]
        public void OpcomStepsBreaksStartsAtZeroAndLoadsFromADevice()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("hi.bpun", Bpun(0, Printer("HI\r\n")));
            rc.WriteFile("ok.bpun", Bpun(O("400"), Printer("OK\r\n")));
            byte[] image = new byte[4096];
            Words(Printer("BT")).CopyTo(image, 0);
            rc.WriteFile("boot.img", image);
            // Examine 0, step 2, breakpoint at 4, start at 0; then no device at 0700, a binary load
            // (bit 020000) and a bootstrap from the paper tape reader at 0400.
            string output = RunOnTerminal(rc, "ND100\nBPUN hi.bpun\nResetRun\n0/x2Z4.0!Attach PAPERTAPE ok.bpun\nResetRun\n" +
                "0700&020400&Attach PAPERTAPE boot.img\nResetRun\n0400&Q\n");

            // 0170510 is SAA | 'H', the first word of hi.bpun, which was loaded at address 0.
            Assert.Contains("0/170510 ", output);
            Assert.Contains("2ZH000002", output);
            Assert.Contains("Set breakpoint at 000004", output);
            // Starting at 0 prints HI, and the WAIT then brings back OPCOM's "? " prompt.
            Assert.Contains("0!HI? ", output);
            Assert.Contains("No device at 000700", output);
            // The 020400& command, with bit 020000 for a binary load, brings in ok.bpun from the
            // reader and prints OK.
            Assert.Contains("0400!OK", output);
            Assert.Contains("BT? ", output);
        }

        [Fact]
        public void OpcomIoExamineShowsTheValueIoxReads()
        {
            using var rc = new RetroCoreRunner();
            // 0306: the terminal's output status, ready.
            string output = RunOnTerminal(rc, "ND100\nDeposit 0 0151000\nResetRun\n0306IO/x0!Q\n");

            // Octal 010 is 0x0008, the ready bit that the terminal's output status returns.
            Assert.Contains("0306IO/000010 ", output);
        }

        [Fact]
        public void BpunChecksumIsTheSixteenBitSumOfTheDataWords()
        {
            var words = new List<int> { 0xFFFF, 0x0002, O("151000") };
            var good = new BPUN();
            var bad = new BPUN();

            Assert.True(good.LoadBPUN(Bpun(O("400"), words)));
            // The skewed file still loads; only the stored and calculated sums differ.
            Assert.True(bad.LoadBPUN(Bpun(O("400"), words, checksumError: 1)));

            // 0xFFFF + 2 + 0xD200 = 0x1D201; dropping the carry leaves 0xD201.
            Assert.Equal((uint)((0xFFFF + 2 + O("151000")) & 0xFFFF), good.CalculatedChecksum);
            Assert.Equal(good.Checksum, good.CalculatedChecksum);
            Assert.NotEqual(bad.Checksum, bad.CalculatedChecksum);
        }

        [Fact]
        public void PagingMapsVirtualPagesThroughThePageTableThePcrSelects()
        {
            var presentation = Numeric.currentNumericPresentation;
            try
            {
                var cpu = new CpuND100(new ND100Memory(0x40000, new NDBusMaster()), new NDBusMaster());
                // PT0 and PT1 map virtual page 1 (0x0400-0x07FF) to frames 5 and 6, read/write/fetch.
                cpu.WritePhysicalMemory(0xFF00 + 1, 0xE000 | 5);
                cpu.WritePhysicalMemory(0xFF40 + 1, 0xE000 | 6);
                cpu.regs.PONI = true;

                // 0x0403 is page 1 (address / 1024) at offset 3, so PT0 maps it to 5 * 1024 + 3 =
                // 5123.
                Assert.Equal(5 * 1024 + 3, cpu.mapVirtualToPhysical(0x0403));
                cpu.regs.PCR[0] = (ushort)(1 << 9); // standard page table 1
                // With PCR selecting table 1, the same address maps to frame 6, giving 6147.
                Assert.Equal(6 * 1024 + 3, cpu.mapVirtualToPhysical(0x0403));

                // A page with no permissions is not in memory: a page fault aborts the access.
                Assert.Throws<CPUException>(() => cpu.mapVirtualToPhysical(0x0803));

                // Past the installed memory: the access reads 0 and raises memory out of range.
                cpu.regs.PONI = false;
                Assert.Equal(0, cpu.ReadPhysicalMemory(0x30000));
                Assert.True((cpu.regs.IID & (uint)CpuND100.InternalInterrupt.MEMORY_OUT_OF_RANGE) != 0);
            }
            finally
            {
                Numeric.currentNumericPresentation = presentation;
            }
        }

        /// <summary>
        /// Runs one decimal instruction at 0100 on an ND-100/CX with A,D and X,T holding the two
        /// operands' addresses and descriptors; success skips the error return, so PC ends at 0102.
        /// </summary>
        static void RunDecimal(CpuND100 cpu, string opcode, int a, int d, int x, int t)
        {
            // The opcode is placed at 0100 and PC is pointed at it, so one clock cycle runs
            // exactly that instruction.
            cpu.WritePhysicalMemory((uint)O("100"), (ushort)O(opcode));
            cpu.regs.PC = (uint)O("100");
            var r = cpu.regs.currentRegisters;
            (r.A, r.D, r.X, r.T) = ((ushort)a, (ushort)d, (ushort)x, (ushort)t);
            cpu.ExecuteOneClockCycle(false);
            // PC 0102 means the error return at 0101 was skipped.
            Assert.Equal((uint)O("102"), cpu.regs.PC);
        }

        static ushort[] ReadWords(CpuND100 cpu, int address, int count) =>
            Enumerable.Range(address, count).Select(a => (ushort)cpu.ReadPhysicalMemory((uint)a)).ToArray();

        [Fact]
        public void PackAndUpackReadAndWriteAnOddLongUnsignedAsciiField()
        {
            var presentation = Numeric.currentNumericPresentation;
            try
            {
                var cpu = new CpuND100(new ND100Memory(0x40000, new NDBusMaster()), new NDBusMaster(), CpuND100.CpuType.ND100CX);
                // "00000000000012345": 17 unsigned ASCII characters (format 4), two a word.
                ushort[] ascii = { 0x3030, 0x3030, 0x3030, 0x3030, 0x3030, 0x3030, 0x3132, 0x3334, 0x3500 };
                for (int i = 0; i < ascii.Length; i++)
                    cpu.WritePhysicalMemory((uint)(0x1000 + i), ascii[i]);

                // The source is ASCII at 0x1000 with descriptor 0x2000 | 17; the target is 6 BCD
                // digits at 0x1100. The leading zeros drop out, so the result words 0x1234 and
                // 0x5C00 hold the digits 12345 followed by the sign nibble C.
                RunDecimal(cpu, "140124", 0x1000, 0x2000 | 17, 0x1100, 6);     // PACK into 6 BCD digits
                Assert.Equal(new ushort[] { 0x1234, 0x5C00 }, ReadWords(cpu, 0x1100, 2));

                // With the descriptors swapped, UPACK must rebuild all 17 characters, including
                // the 0x00 in the low half of the last word.
                RunDecimal(cpu, "140125", 0x1100, 6, 0x1200, 0x2000 | 17);     // UPACK back to ASCII
                Assert.Equal(ascii, ReadWords(cpu, 0x1200, ascii.Length));
            }
            finally
            {
                Numeric.currentNumericPresentation = presentation;
            }
        }

        [Fact]
        public void ShdeShiftsByTheDifferenceOfTheDecimalPointsOnce()
        {
            var presentation = Numeric.currentNumericPresentation;
            try
            {
                var cpu = new CpuND100(new ND100Memory(0x40000, new NDBusMaster()), new NDBusMaster(), CpuND100.CpuType.ND100CX);
                cpu.WritePhysicalMemory(0x1100, 0x1234);                        // 12.345+, point 3
                cpu.WritePhysicalMemory(0x1101, 0x5C00);

                // 3 << 5 | 6 means point 3 and length 6, and 1 << 5 | 6 means point 1. The
                // difference of 2 drops two digits, so 12.345 becomes 12.3 with the sign C kept,
                // stored as 0x0012, 0x3C00.
                RunDecimal(cpu, "140126", 0x1100, 3 << 5 | 6, 0x1300, 1 << 5 | 6); // to point 1: 12.3+
                Assert.Equal(new ushort[] { 0x0012, 0x3C00 }, ReadWords(cpu, 0x1300, 2));
            }
            finally
            {
                Numeric.currentNumericPresentation = presentation;
            }
        }

        [Fact]
        public void TerminalRegistersRaiseInputLevel12AndOutputLevel10()
        {
            var bus = new NDBusMaster();
            var terminal = new NDBusTerminal(0);
            var printed = new List<char>();
            terminal.OnTextOutput += (id, c) => printed.Add(c);
            bus.AddIODevice(terminal, "TERMINAL");

            terminal.AddInput('A');
            // Offset 2 is register 0302; 0x0008 flags a waiting character. No interrupt is raised
            // while input interrupts are off.
            Assert.Equal(0x0008, terminal.Read(2));          // 0302: character ready, no interrupt
            Assert.Equal(0, bus.interruptBits);

            terminal.Write(3, 1);                              // 0303: input interrupt on
            Assert.Equal(1 << 12, bus.interruptBits);
            // IdentDevice(12) answers with the terminal's ident code, octal 044.
            Assert.Equal(O("44"), bus.IdentDevice(12));
            Assert.Equal('A', terminal.Read(0));               // 0300 takes the character
            Assert.Equal(0, terminal.Read(0));
            // Reading consumes the character, so a second read gives 0. The status drops to
            // 0x0001: interrupt enabled, nothing ready.
            Assert.Equal(0x0001, terminal.Read(2));

            terminal.Write(7, 1);                              // 0307: output interrupt on
            terminal.Write(5, 'Z' | 0x80);                     // 0305: parity bit dropped
            Assert.Equal(new[] { 'Z' }, printed);
            // Only bit 10 is left, so taking the character also cleared level 12.
            Assert.Equal(1 << 10, bus.interruptBits);
            // 0x0009 is the ready bit 0x0008 plus the interrupt-enable bit 0x0001.
            Assert.Equal(0x0009, terminal.Read(6));            // 0306: ready, interrupt enabled
        }

        [Fact]
        public void HawkReadCommandCopiesTheAddressedBlockToMemory()
        {
            using var rc = new RetroCoreRunner();
            byte[] image = new byte[16384];
            // Image blocks are 256 bytes (128 words), so block 3 starts at byte 768.
            Words(new[] { 0x1111, 0x2222, 0x3333, 0x4444 }).CopyTo(image, 3 * 256);
            rc.WriteFile("hawk0.img", image);
            // Core address 02000, block 3, 4 words, then control word "activate, read".
            string deposits = string.Join("", new[] { "044011", "0164501", "0170403", "0164503", "0170404", "0164507", "0170404", "0164505", "0151000", "02000" }
                .Select((w, i) => i == 0 ? $"Deposit 0400 {w}\n" : $"Deposit {w}\n"));

            string output = rc.Run("ND100 ND100-HAWK\n" + deposits + "Run 0400\n!Deposit 02000 02004\nQ\n");

            // 0x1111 is octal 010421 and 0x4444 is 042104. The zero at 02004 shows that only the 4
            // requested words were copied.
            Assert.Contains("DEPOSIT 002000 010421", output);
            Assert.Contains("DEPOSIT 002003 042104", output);
            Assert.Contains("DEPOSIT 002004 000000", output);
        }

        [Fact]
        public void HawkBlockAddressHeadBitSelectsTheSecondHead()
        {
            using var rc = new RetroCoreRunner();
            byte[] image = new byte[16384];
            // Block address 040 (head 1) reads image block 30, and 0400 (cylinder 1) reads image
            // block 60.
            Words(new[] { 0x1111 }).CopyTo(image, 30 * 256);
            Words(new[] { 0x2222 }).CopyTo(image, 60 * 256);
            rc.WriteFile("hawk0.img", image);
            // Core address 02000, 1 word; block 040 (head 1), activate read; block 0400 (cylinder 1),
            // activate read; WAIT.
            string deposits = string.Join("", new[] { "044015", "0164501", "0170401", "0164507", "0170440", "0164503", "0170404", "0164505",
                "044006", "0164503", "0170404", "0164505", "0151000", "02000", "0400" }
                .Select((w, i) => i == 0 ? $"Deposit 0400 {w}\n" : $"Deposit {w}\n"));

            string output = rc.Run("ND100 ND100-HAWK\n" + deposits + "Run 0400\n!Deposit 02000 02001\nQ\n");

            Assert.Contains("DEPOSIT 002000 010421", output);
            Assert.Contains("DEPOSIT 002001 021042", output);
        }

        [Fact]
        public void FloppyFormatTrackFillsTheTrackFromItsFirstSector()
        {
            using var rc = new RetroCoreRunner();
            byte[] image = new byte[8192];
            Words(new[] { 0x1234 }).CopyTo(image, 0);
            rc.WriteFile("floppy.img", image);
            // Drive 0, 128 x 26; format track 0; read sector 1 of track 0 from buffer address 0;
            // clear the buffer address; its first word to 0415; WAIT.
            string deposits = string.Join("", new[] { "0170401", "0165565", "044011", "0165563", "044010", "0165563", "0170440", "0165563",
                "0165560", "004004", "0151000", "0400", "010040" }
                .Select((w, i) => i == 0 ? $"Deposit 0400 {w}\n" : $"Deposit {w}\n"));

            // After formatting, the word read back is the fill word, not the 0x1234 that the image
            // held at the start of track 0.
            string output = rc.Run("ND100 ND100-FLOPPY\nAttach FLOPPY floppy.img\n" + deposits + "Run 0400\n!Deposit 0415 0415\nQ\n");

            Assert.Contains("DEPOSIT 000415 157255", output);  // the 0xDEAD fill word
        }
    }
}
