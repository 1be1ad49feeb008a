using System.Diagnostics;
using System.Text;
using Emulated.HW.Intel.CPU.i8080;
using Emulated.Machines.Intel.Generic8080;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The 8080 and 8085 machines at the prompt and in the EMU window, and the flag rules of the
    /// 8080 instruction set.
    /// </summary>
    public class I8080Tests
    {
        // MVI C,9; LXI D,0112; CALL 5; MVI C,2; MVI E,'!'; CALL 5; JMP 0; "HELLO 8080$"
        static readonly byte[] Hello = [0x0E, 0x09, 0x11, 0x12, 0x01, 0xCD, 0x05, 0x00, 0x0E, 0x02, 0x1E, 0x21,
            0xCD, 0x05, 0x00, 0xC3, 0x00, 0x00, .. Encoding.ASCII.GetBytes("HELLO 8080$")];

        [Fact]
        public void Machine8080PrintsThroughBdosStepsAndStopsAtBreakpointAndExit()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("hello.bin", Hello);
            string output = rc.Run("8080\nLOAD hello.bin 100\nD 100 3\nS\nRegs\nBP 10A\nRun 100\n!BP 10A\nRun\nQ\n");

            Assert.Contains("Initialized machine Generic 8080 Emulator", output);
            Assert.Contains("0x0102 11 12 01           LXI D,#$0112", output);
            Assert.Contains("C     [0x09]", output);
            Assert.Contains("HELLO 8080Execution Time", output);
            Assert.Contains("#[0x010A] Removed breakpoint", output);
            Assert.Contains("!Stopping after", output);
        }

        [Fact]
        public void BdosTailCallThatReturnsToZeroEndsTheProgram()
        {
            using var rc = new RetroCoreRunner();
            // MVI C,9; LXI D,0116; CALL 5; LXI H,0; PUSH H; MVI C,9; LXI D,0116; JMP 5; "HI$" at 0116
            byte[] tail = [0x0E, 0x09, 0x11, 0x16, 0x01, 0xCD, 0x05, 0x00, 0x21, 0x00, 0x00, 0xE5, 0x0E, 0x09,
                0x11, 0x16, 0x01, 0xC3, 0x05, 0x00, 0x00, 0x00, .. Encoding.ASCII.GetBytes("HI$")];
            rc.WriteFile("tail.bin", tail);
            string output = rc.Run("8080\nLOAD tail.bin 100\nRun 100\nRegs\nQ\n");

            Assert.Contains("] HIHIStopping after", output);
            Assert.Contains("PC    [0x00000000]", output);
        }

        [Fact]
        public void Machine8085RunsSimAndRim()
        {
            using var rc = new RetroCoreRunner();
            // MVI A,0D (mask RST 5.5 and 7.5); SIM; RIM; ADI '0'; MOV E,A; MVI C,2; CALL 5; JMP 0
            rc.WriteFile("rim.bin", new byte[] { 0x3E, 0x0D, 0x30, 0x20, 0xC6, 0x30, 0x5F, 0x0E, 0x02, 0xCD, 0x05, 0x00, 0xC3, 0x00, 0x00 });
            string output = rc.Run("8085\nLOAD rim.bin 100\nRun 100\nQ\n");

            Assert.Contains("Initialized machine Generic 8085 Emulator", output);
            Assert.Contains("5Stopping after", output);
        }

        [Fact]
        public void EmuMenuOpensTheGeneric8080Window()
        {
            using var rc = new RetroCoreRunner();
            // The blank RAM runs from 0x100 to the exit hook at 0 once the window is up.
            var (text, _) = rc.RunWindow("EMU\n8\n", "Stopping after 65280 instructions", 20000);
            Assert.Contains("Stopping after 65280 instructions", text);
        }

        /// <summary>
        /// Loads the program at 0x100 of a fresh machine and steps through it.
        /// </summary>
        static Registers Run(string config, int steps, params byte[] program)
        {
            var machine = new Generic8080Machine(MachineEnvironment.Console, config);
            for (int i = 0; i < program.Length; i++)
                machine.cpu.Memory.WriteMemory((uint)(0x100 + i), program[i]);
            machine.Run(0x100, steps, false, false, -1, true);
            return (Registers)machine.cpu.CpuRegisters;
        }

        [Fact]
        public void AddAndSubtractSetCarryAndAuxCarry()
        {
            // MVI A,FF; ADI 01: both carries out, zero result
            var r = Run("", 2, 0x3E, 0xFF, 0xC6, 0x01);
            Assert.Equal((0, true, true, true), (r.A, r.CF, r.AC, r.ZF));

            // MVI A,10; SUI 01: no borrow out of bit 7, but one out of bit 4, so AC is clear
            r = Run("", 2, 0x3E, 0x10, 0xD6, 0x01);
            Assert.Equal((0x0F, false, false), (r.A, r.CF, r.AC));

            // MVI A,05; STC; SBI 06: the carry is a borrow in and out; the low nibble 5-6-1 borrows
            r = Run("", 3, 0x3E, 0x05, 0x37, 0xDE, 0x06);
            Assert.Equal((0xFE, true, false, true), (r.A, r.CF, r.AC, r.SF));

            // MVI A,05; CPI 03: A stays, no borrow at all sets AC
            r = Run("", 2, 0x3E, 0x05, 0xFE, 0x03);
            Assert.Equal((5, false, true), (r.A, r.CF, r.AC));
        }

        [Fact]
        public void DaaCorrectsBothDigitsAfterAnAdd()
        {
            // MVI A,19; ADI 28; DAA: 19+28 = 41 with an aux carry, corrected to 47
            var r = Run("", 3, 0x3E, 0x19, 0xC6, 0x28, 0x27);
            Assert.Equal((0x47, false), (r.A, r.CF));

            // MVI A,99; ADI 01; DAA: 9A needs both corrections and gives 00 with carry
            r = Run("", 3, 0x3E, 0x99, 0xC6, 0x01, 0x27);
            Assert.Equal((0, true, true), (r.A, r.CF, r.ZF));
        }

        [Fact]
        public void ParityIsSetForAnEvenNumberOfOnesAndPushPswPacksTheFlags()
        {
            // MVI A,03; ORA A; PUSH PSW; POP B: PF set, B=A, C = P(04) | bit 1 (02)
            var r = Run("", 4, 0x3E, 0x03, 0xB7, 0xF5, 0xC1);
            Assert.Equal((true, 0x03, 0x06), (r.PF, r.B, r.C));

            // MVI A,07; ANA A: three ones, odd parity
            r = Run("", 2, 0x3E, 0x07, 0xA7);
            Assert.False(r.PF);
        }

        [Fact]
        public void AnInterruptEndsAHaltAndReturnsPastIt()
        {
            var machine = new Generic8080Machine(MachineEnvironment.Console, "8085");
            // 0100: EI; HLT   003C: RET
            machine.cpu.Memory.WriteMemory(0x100, 0xFB);
            machine.cpu.Memory.WriteMemory(0x101, 0x76);
            machine.cpu.Memory.WriteMemory(0x3C, 0xC9);
            var regs = (Registers)machine.cpu.CpuRegisters;
            regs.SP = 0x8000;
            machine.Run(0x100, 3, false, false, -1, true);
            Assert.True(regs.IsHalted);

            ((Cpu8080)machine.cpu).SetInterruptPending(Registers.InterruptPin.RST7_5);
            machine.Run(regs.PC, 1, false, false, -1, true);
            Assert.Equal((0x3Cu, false), (regs.PC, regs.IsHalted));
            machine.Run(regs.PC, 1, false, false, -1, true);
            Assert.Equal(0x102u, regs.PC);
        }
    }
}
