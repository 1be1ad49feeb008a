using Emulated.HW.DEC.CPU.PDP11;
using Emulated.Machines;
using Emulated.Machines.Digital.PDP11;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The PDP-11 jobs from the prompt, and the rules they rest on: MMU mapping, the odd-address
    /// trap and the RK11 read command.
    /// </summary>
    public class PDP11Tests
    {
        static byte[] Words(params int[] words) => words.SelectMany(w => new[] { (byte)w, (byte)(w >> 8) }).ToArray();

        static byte[] Octal(string words) => Words(words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => Convert.ToInt32(w, 8)).ToArray());

        // At origin: MOV #msg,R0; loop: MOVB (R0)+,R1; BEQ done; TSTB @#177564; BPL .-4;
        // MOVB R1,@#177566; BR loop; done: HALT; msg at origin+030
        static byte[] PrintProgram(int origin, string text) => Words(
            0x15C0, origin + 0x18, 0x9401, 0x0306, 0x8BDF, 0xFF74, 0x80FD, 0x905F, 0xFF76, 0x01F8, 0, 0)
            .Concat(System.Text.Encoding.ASCII.GetBytes(text + "\0")).ToArray();

        static byte[] TapeBlock(int address, byte[] data)
        {
            int n = data.Length + 6;
            byte[] b = new byte[] { 1, 0, (byte)n, (byte)(n >> 8), (byte)address, (byte)(address >> 8) }.Concat(data).ToArray();
            return b.Append((byte)-b.Sum(x => x)).ToArray();
        }

        [Fact]
        public void PdpRunsAProgramThatPrintsOnTheConsoleWithBreakpointAndSteps()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", PrintProgram(0x200, "HELLO"));
            string output = rc.Run("PDP\nLOAD prog.bin 1000\nD 1000 1010\nBP 1016\nRun 1000\nRegs\nStep\n!BP 1016\nRun\nQ\n");

            Assert.Contains("Initialized machine DEC PDP-11 Emulator - 1170", output);
            Assert.Contains("MOV #1030, R0", output);
            Assert.Contains("PC    [001016 ]", output);
            Assert.Contains("R1    [000110 ]", output);
            Assert.Contains("#[001022] ", output);
            Assert.Contains("ELLO", output);
            Assert.Contains("#[001026] ", output);
        }

        [Fact]
        public void LinePrinterIsReadyStraightAfterTheMachineIsBuilt()
        {
            using var rc = new RetroCoreRunner();
            // TSTB @#177514; BPL .-4; MOVB #'L',@#177516; HALT
            rc.WriteFile("lp.bin", Words(0x8BDF, 0xFF4C, 0x80FD, 0x95DF, 'L', 0xFF4E, 0));
            string output = rc.Run("PDP\nLOAD lp.bin 1000\nRun 1000\nQ\n");

            Assert.Contains("LCPU Halted", output);
        }

        [Fact]
        public void ByteInstructionsOnARegisterWorkOnItsLowByte()
        {
            using var rc = new RetroCoreRunner();
            // MOV #400,R0; ASRB R0; SEC; SBCB R0; HALT
            rc.WriteFile("b.bin", Words(0x15C0, 0x100, 0x8C80, 0x00B1, 0x8B80, 0));
            string output = rc.Run("PDP\nLOAD b.bin 1000\nRun 1000\nRegs\nQ\n");

            Assert.Contains("FLAGS [M0 P0 tNzvC]", output);
            Assert.Contains("R0    [000777 ]", output);
        }

        [Fact]
        public void LongIntegersLoadIntoSinglePrecisionRounded()
        {
            using var rc = new RetroCoreRunner();
            // SETF; SETL; LDCLF @#2000,AC0; STF AC0,@#2100; LDCLF @#2004,AC0; STF AC0,@#2104; HALT
            rc.WriteFile("f.bin", Octal("170001 170012 177037 002000 174037 002100 177037 002004 174037 002104 000000"));
            // 16777217 and 33554431, high word first
            rc.WriteFile("d.bin", Octal("000400 000001 000777 177777"));
            string output = rc.Run("PDP\nLOAD f.bin 1000\nLOAD d.bin 2000\nRun 1000\nM 2100 8\nQ\n");

            // 16777218.0 and 33554432.0
            Assert.Contains("[00002100 ] 00046200  00000001  00046400  00000000", output);
        }

        [Fact]
        public void ClockTickStaysInTheCsrAndInterruptsWhenEnabled()
        {
            using var rc = new RetroCoreRunner();
            // Priority 7; vector 100 -> 001100: HALT; wait for a tick; CSR = IE only; CSR to 002000;
            // priority 0; a short wait; HALT at 001056.
            rc.WriteFile("kw.bin", Octal("12737 340 177776 12737 1100 100 12737 340 102 105737 177546 100375 " +
                "12737 100 177546 13737 177546 2000 5037 177776 12700 20 77001 0"));
            string output = rc.Run("PDP\nLOAD kw.bin 1000\nRun 1000\nRegs\n!Deposit 2000 2000\nQ\n");

            Assert.Contains("DEPOSIT 002000 000300", output);  // monitor bit kept
            Assert.Contains("PC    [001102 ]", output);        // the tick's interrupt was taken
        }

        [Fact]
        public void KeyReachesTheConsoleWhileTheProgramWaits()
        {
            var m = new PDP11Machine(MachineEnvironment.Console, "");
            // TSTB @#177560; BPL .-4; MOVB @#177562,@#2000; HALT
            byte[] p = Words(0x8BDF, 0xFF70, 0x80FD, 0x97DF, 0xFF72, 0x0400, 0);
            for (int i = 0; i < p.Length; i++)
                m.cpu.Memory.WriteMemory(0x200 + (uint)i, p[i]);

            uint pc = m.Run(0x200, 5000);
            m.AddKeyboardChar('Z');
            m.Run(pc);

            Assert.Equal((byte)'Z', m.cpu.Memory.ReadMemory(0x400));
        }

        [Fact]
        public void RkConfigAttachesAnImageAndBootsItsBlockZero()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("disk.rk05", PrintProgram(0, "BOOTED").Concat(new byte[1024]).ToArray());
            string output = rc.Run("PDP RK05\nAttach RK0 disk.rk05\nBoot RK0\nRegs\nQ\n");

            Assert.Contains("Initialized machine DEC PDP-11 Emulator - RK05", output);
            Assert.Contains("Attached 'disk.rk05' to RK0", output);
            Assert.Contains("BOOTED", output);
            Assert.Contains("PC    [000026 ]", output);
        }

        [Fact]
        public void PapertapeLoadsAtItsAddressAndGivesTheEntry()
        {
            using var rc = new RetroCoreRunner();
            byte[] tape = new byte[4].Concat(TapeBlock(0x200, PrintProgram(0x200, "TAPE"))).Concat(TapeBlock(0x200, new byte[0])).ToArray();
            rc.WriteFile("prog.ptap", tape);
            string output = rc.Run("PDP\nptap prog.ptap\nRun\nQ\n");

            Assert.Contains("Block end with correct checksum", output);
            Assert.Contains("entry_address=1000", output);
            Assert.Contains("TAPE", output);
        }

        [Fact]
        public void EmuMenuBuildsAMachineWithAScreenThatStartsAtTheResetVector()
        {
            MachineBase m = MachineFactory.CreateMachine(RetroMachine.PDP11, MachineEnvironment.GRAPHICS, "");
            byte[] p = PrintProgram(0xC000, "WINDOW");
            for (int i = 0; i < p.Length; i++)
                m.cpu.Memory.WriteMemory(0xC000 + (uint)i, p[i]);

            Assert.True(m.ScreenWidth > 0 && m.ScreenHeight > 0);
            Assert.Equal(0xC016u, m.ResetRun(19656, -1));
        }

        [Fact]
        public void MmuMapsKernelAndUserAddressesThroughTheirPages()
        {
            var m = new PDP11Machine(MachineEnvironment.Console, "");
            var cpu = (CpuPDP11)m.cpu;
            cpu.Memory.WriteMemoryW(0x10000, 0x1111);
            cpu.Memory.WriteMemoryW(0x20002, 0x2222);
            cpu.WriteWordByVirtualAddress(0xF4C0, 0x7F06);  // KIPDR0: 8 KB, read/write
            cpu.WriteWordByVirtualAddress(0xF4E0, 0x0400);  // KIPAR0 -> 0x10000
            cpu.WriteWordByVirtualAddress(0xF4CE, 0x7F06);  // KIPDR7
            cpu.WriteWordByVirtualAddress(0xF4EE, 0xFF80);  // KIPAR7 -> I/O page
            cpu.WriteWordByVirtualAddress(0xFF80, 0x7F06);  // UIPDR0
            cpu.WriteWordByVirtualAddress(0xFFA0, 0x0800);  // UIPAR0 -> 0x20000
            cpu.WriteWordByVirtualAddress(0xFF7A, 1);       // MMR0: relocation on

            Assert.Equal(0x1111, cpu.ReadWordByVirtualAddress(0));
            cpu.regs.setPSW(0xC000);                        // current mode user
            Assert.Equal(0x2222, cpu.ReadWordByVirtualAddress(2));
        }

        [Fact]
        public void OddWordAddressTrapsThroughVectorFour()
        {
            var m = new PDP11Machine(MachineEnvironment.Console, "");
            // 001000: MOV #1001,R0; TST (R0); HALT     vector 4 -> 002000: HALT
            byte[] p = Words(0x15C0, 0x0201, 0x0BC8, 0);
            for (int i = 0; i < p.Length; i++)
                m.cpu.Memory.WriteMemory(0x200 + (uint)i, p[i]);
            m.cpu.Memory.WriteMemoryW(4, 0x400);
            m.cpu.Memory.WriteMemoryW(6, 0x00E0);
            var regs = ((CpuPDP11)m.cpu).regs;
            regs.R[6] = 0x1000;

            uint pc = m.Run(0x200);

            Assert.Equal(0x402u, pc);
            Assert.Equal(0x0FFC, regs.R[6]);
            Assert.Equal(0x206, m.cpu.Memory.ReadMemoryW(0x0FFC));
            Assert.Equal(0x40, regs.CPUError & 0x40);
        }

        [Fact]
        public void Rk11ReadCommandMovesABlockAndReportsReady()
        {
            string image = Path.Combine(Path.GetTempPath(), "rk11-" + Guid.NewGuid() + ".rk05");
            byte[] disk = new byte[512 * 3];
            for (int i = 512; i < 1024; i++)
                disk[i] = (byte)(i * 7);
            File.WriteAllBytes(image, disk);
            try
            {
                var m = new PDP11Machine(MachineEnvironment.Console, "RK05");
                m.AttachDeviceFile("RK0", image);
                // RKDA = block 1, RKBA = 010000, RKWC = -256, RKCS = READ+GO; TSTB RKCS; BPL .-4; HALT
                byte[] p = Words(0x15DF, 0x0001, 0xFF0A, 0x15DF, 0x1000, 0xFF08, 0x15DF, 0xFF00, 0xFF06,
                                 0x15DF, 0x0005, 0xFF04, 0x8BDF, 0xFF04, 0x80FD, 0);
                for (int i = 0; i < p.Length; i++)
                    m.cpu.Memory.WriteMemory(0x200 + (uint)i, p[i]);

                m.Run(0x200);

                for (int i = 0; i < 512; i++)
                    Assert.Equal(disk[512 + i], m.cpu.Memory.ReadMemory(0x1000 + (uint)i));
                Assert.Equal(0x1200, m.cpu.Memory.ReadMemoryW(0x3FFF08));      // RKBA moved on
                Assert.Equal(0, m.cpu.Memory.ReadMemoryW(0x3FFF06));           // RKWC done
                Assert.Equal(0x80, m.cpu.Memory.ReadMemoryW(0x3FFF04) & 0x8080); // RDY, no ERR
            }
            finally
            {
                File.Delete(image);
            }
        }

        [Fact]
        public void Rk11ErrorsReachRkcsWriteCheckComparesAndShortReadLeavesItsWords()
        {
            using var rc = new RetroCoreRunner();
            byte[] disk = new byte[512 * 3];
            for (int i = 1024; i < 1536; i++)
                disk[i] = (byte)(i * 7);
            rc.WriteFile("disk.rk05", disk);
            // RKDA, RKBA = 010000, RKWC, RKCS = function + GO; TSTB RKCS; BPL .-4
            string Go(string da, string wc, string f) => $"12737 {da} 177412 12737 10000 177410 12737 {wc} 177406 12737 {f} 177404 105737 177404 100375 ";
            // Read sector 14 (none); RESET; read 512 words from block 2 of 3; RESET; write check
            // block 2 (as read), then block 0 (differs); RKCS, RKER and RKWC go to 002000 up.
            rc.WriteFile("prog.bin", Octal(Go("16", "177400", "5") + "13737 177404 2000 13737 177402 2002 5 " + Go("2", "177000", "5") +
                "13737 177406 2004 5 " + Go("2", "177400", "7") + "13737 177404 2006 " + Go("0", "177400", "7") + "13737 177404 2010 13737 177402 2012 0"));

            string output = rc.Run("PDP RK05\nAttach RK0 disk.rk05\nLOAD prog.bin 1000\nRun 1000\n!Deposit 2000 2012\nQ\n");

            Assert.Contains("DEPOSIT 002000 140204", output);  // RKCS: ERR, HE, RDY, read
            Assert.Contains("DEPOSIT 002002 100040", output);  // RKER: DRE, NXS
            Assert.Contains("DEPOSIT 002004 177400", output);  // 256 words not moved
            Assert.Contains("DEPOSIT 002006 020206", output);  // write check matches
            Assert.Contains("DEPOSIT 002010 160206", output);  // mismatch: ERR, HE
            Assert.Contains("DEPOSIT 002012 100001", output);  // RKER: DRE, WCE
        }

        [Fact]
        public void Rk11ReadOnAnEmptyDriveEndsOnceSoTheNextReadWaitsForItsData()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("disk.rk05", new byte[512].Concat(Words(Enumerable.Repeat(0x2553, 256).ToArray())).ToArray());
            string Go(string da) => $"12737 {da} 177412 12737 10000 177410 12737 177400 177406 12737 5 177404 105737 177404 100375 ";
            // Read on drive 1 (no file), RKCS to 002004; RESET; read block 1 of drive 0 to 010000,
            // its first word to 002000 and RKCS to 002002 once RDY is back.
            rc.WriteFile("prog.bin", Octal(Go("20000") + "13737 177404 2004 5 " + Go("1") + "13737 10000 2000 13737 177404 2002 0"));

            string output = rc.Run("PDP RK05\nAttach RK0 disk.rk05\nLOAD prog.bin 1000\nRun 1000\n!Deposit 2000 2004\nQ\n");

            Assert.Contains("DEPOSIT 002000 022523", output);  // the block is in
            Assert.Contains("DEPOSIT 002002 020204", output);  // RDY, SCP, no ERR
            Assert.Contains("DEPOSIT 002004 140204", output);  // the empty drive: ERR, HE
        }

        [Fact]
        public void Rl11WithInterruptsOnComesBackReadyAndShortReadLeavesItsWords()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("disk.rl01", new byte[512]);
            // Priority 7; DAR = 3, CSR = IE + Get Status twice, CSR to 002000 and 002002; then read
            // 256 words from sector 1 of 2 with IE to 010000, wait for CRDY, MPR to 002004.
            rc.WriteFile("prog.bin", Octal("12737 340 177776 12737 3 174404 12737 104 174400 13737 174400 2000 12737 104 174400 13737 174400 2002 " +
                "12737 1 174404 12737 10000 174402 12737 177400 174406 12737 114 174400 105737 174400 100375 13737 174406 2004 0"));

            string output = rc.Run("PDP RL01\nAttach RL0 disk.rl01\nLOAD prog.bin 1000\nRun 1000\n!Deposit 2000 2004\nQ\n");

            Assert.Contains("DEPOSIT 002000 000305", output);
            Assert.Contains("DEPOSIT 002002 000305", output);
            Assert.Contains("DEPOSIT 002004 177600", output);  // 128 words not moved
        }

        [Fact]
        public void Tm11SpacesBackOverAnOddRecordAndATapeMarkAndReadsTheOddByte()
        {
            using var rc = new RetroCoreRunner();
            byte[] Record(string text) => BitConverter.GetBytes(text.Length).Concat(System.Text.Encoding.ASCII.GetBytes(text))
                .Concat(new byte[text.Length % 2]).Concat(BitConverter.GetBytes(text.Length)).ToArray();
            rc.WriteFile("tape.tap", Record("HELLO WORLD").Concat(new byte[4]).Concat(Record("NEXT")).Concat(new byte[4]).ToArray());
            // MTBRC, MTC = function + GO; TSTB MTC; BPL .-4
            string Go(string count, string f) => $"12737 {count} 172524 12737 {f} 172522 105737 172522 100375 ";
            // RESET; space reverse 1 at BOT; space forward 1, space reverse 1, MTS to 002000; read to
            // 010000; read (tape mark); space reverse 1; read to 020000, MTS to 002002.
            rc.WriteFile("prog.bin", Octal("5 " + Go("177777", "13") + Go("177777", "11") + Go("177777", "13") + "13737 172520 2000 12737 10000 172526 " +
                Go("177764", "3") + Go("177764", "3") + Go("177777", "13") + "12737 20000 172526 " + Go("177764", "3") + "13737 172520 2002 0"));

            string output = rc.Run("PDP TM11\nAttach TM0 tape.tap\nLOAD prog.bin 1000\nRun 1000\n!Deposit 2000 2002\n!Deposit 10012 10012\nQ\n");

            Assert.Contains("DEPOSIT 002000 000145", output);  // at BOT
            Assert.Contains("DEPOSIT 010012 000104", output);  // 'D', the eleventh byte
            Assert.Contains("DEPOSIT 002002 040105", output);  // the tape mark again: EOF
        }

        [Fact]
        public void Tm11TakesACommandStraightAfterTheMachineIsBuilt()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("tape.tap", BitConverter.GetBytes(2).Concat(new byte[] { 1, 2 }).Concat(BitConverter.GetBytes(2)).ToArray());
            // No RESET: space forward 1; TSTB MTC; BPL .-4; MTS to 002000
            rc.WriteFile("prog.bin", Octal("12737 177777 172524 12737 11 172522 105737 172522 100375 13737 172520 2000 0"));

            string output = rc.Run("PDP TM11\nAttach TM0 tape.tap\nLOAD prog.bin 1000\nRun 1000\n!Deposit 2000 2000\nQ\n");

            Assert.Contains("DEPOSIT 002000 000105", output);  // ready, past BOT
        }
    }
}
