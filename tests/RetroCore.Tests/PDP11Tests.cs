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
    }
}
