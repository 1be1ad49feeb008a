using System.Diagnostics;
using Emulated.HW.RISC.CPU.RISC_V;
using Emulated.Machines.RiscV.RV32I;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The RISCV jobs at the prompt and in the EMU window, and the decode and arithmetic rules of
    /// the RV32I/RV32M CPU they rest on.
    /// </summary>
    public class RiscVTests
    {
        // At 0x400: x1 = 10; x2 = 0; loop: x2 += x1; x1--; bne loop; lui x3,1; sw x2,4(x3);
        // lw x4,4(x3); sub x5,x0,x4; jal x6,sub; auipc x7,1; addi x0,x0,5; end: jal x0,end; nop;
        // sub: addi x8,x0,7; mul x9,x5,x8; div x10,x9,x8; jalr x0,0(x6)
        static readonly uint[] Program =
        {
            0x00A00093, 0x00000113, 0x00110133, 0xFFF08093, 0xFE009CE3, 0x000011B7, 0x0021A223, 0x0041A203, 0x404002B3,
            0x0140036F, 0x00001397, 0x00500013, 0x0000006F, 0x00000013, 0x00700413, 0x028284B3, 0x0284C533, 0x00030067,
        };

        static byte[] Bytes(uint[] words) => words.SelectMany(w => new[] { (byte)w, (byte)(w >> 8), (byte)(w >> 16), (byte)(w >> 24) }).ToArray();

        static uint R(int f7, int rs2, int rs1, int f3, int rd) => (uint)(f7 << 25 | rs2 << 20 | rs1 << 15 | f3 << 12 | rd << 7 | 0x33);
        static uint I(int imm, int rs1, int f3, int rd, int op = 0x13) => (uint)((imm & 0xFFF) << 20 | rs1 << 15 | f3 << 12 | rd << 7 | op);

        /// <summary>
        /// Steps the words placed at 0 and returns the register file.
        /// </summary>
        static Registers Execute(params uint[] words)
        {
            var machine = new GenericRiscV(MachineEnvironment.Console);
            byte[] bytes = Bytes(words);
            for (uint i = 0; i < bytes.Length; i++)
                machine.cpu.Memory.WriteMemory(i, bytes[i]);
            machine.Run(0, words.Length, false, false, -1, true);
            return ((CpuRiscV)machine.cpu).regs;
        }

        [Fact]
        public void RiscvStepsRunsToBreakpointListsAndDumpsOpcodes()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Bytes(Program));
            string output = rc.Run("RISCV\nLOAD prog.bin\nPC 400\nS\nS 4\nRegs\nBP 430\nRun\nRegs\nM 1004 4\nD 400 48\nOpcodes\nQ\n");

            Assert.Contains("Initialized machine Generic RISC-V RV32I Emulator", output);
            Assert.Contains("#[0x0404] #[0x0408] Register info", output);
            Assert.Contains("X1    [0x00000009]", output);
            Assert.Contains("X2    [0x0000000A]", output);
            Assert.Contains("#[0x0430] Register info", output);
            string end = output.Substring(output.LastIndexOf("Register info"));
            Assert.Contains("X0    [0x00000000]", end);
            Assert.Contains("X2    [0x00000037]", end);
            Assert.Contains("X5    [0xFFFFFFC9]", end);
            Assert.Contains("X6    [0x00000428]", end);
            Assert.Contains("X7    [0x00001428]", end);
            Assert.Contains("X9    [0xFFFFFE7F]", end);
            Assert.Contains("X10   [0xFFFFFFC9]", end);
            Assert.Contains("[1004] 37 00 00 00", output);
            Assert.Contains("00000410  FE009CE3  bne     x1, x0, 0x00000408", output);
            Assert.Contains("00000418  0021A223  sw      x2, 4(x3)", output);
            Assert.Contains("00000424  0140036F  jal     x6, 0x00000438", output);
            Assert.Contains("00000444  00030067  jalr    x0, 0(x6)", output);
            Assert.Contains("OpCode: 40000033 sub", output);
            Assert.Contains("Total number of implemented opcodes 61", output);
        }

        [Fact]
        public void EmuMenuMachineStartsOnBlankRamWithAScreen()
        {
            var machine = EmulatedMachines.Machine.MachineFactory.CreateMachine(Emulated.Machines.RetroMachine.GenericRiscV, EmulatedMachines.Machine.MachineEnvironment.GRAPHICS, "");
            machine.ResetRun(1000, -1);

            Assert.True(machine.ScreenWidth > 0 && machine.ScreenHeight > 0);
            Assert.Equal(0u, machine.cpu.CpuRegisters.PC);
        }

        [Theory]
        [InlineData(0x80110093u, "addi", -0x7FF)]       // I: addi x1,x2,-0x7FF
        [InlineData(0x80512FA3u, "sw", -0x7E1)]         // S: sw x5,-0x7E1(x2)
        [InlineData(0xAA2085E3u, "beq", -0x556)]        // B: beq x1,x2,-0x556
        [InlineData(0xABCDE1B7u, "lui", unchecked((int)0xABCDE000))]
        [InlineData(0xAABAA0EFu, "jal", -0x55556)]      // J: jal x1,-0x55556
        [InlineData(0x41F15093u, "srai", 0x41F)]        // srai x1,x2,31: the upper field picks srai
        public void DecodeSignExtendsTheImmediateOfEachForm(uint word, string name, int imm)
        {
            var machine = new GenericRiscV(MachineEnvironment.Console);
            byte[] bytes = Bytes(new[] { word });
            for (uint i = 0; i < 4; i++)
                machine.cpu.Memory.WriteMemory(0x100 + i, bytes[i]);

            FetchedInstruction fi = ((CpuRiscV)machine.cpu).FetchInstruction(0x100);

            Assert.Equal(name, fi.Instruction.OpCodeName);
            Assert.Equal(imm, fi.Imm);
        }

        [Fact]
        public void X0StaysZeroWhateverWritesIt()
        {
            // addi x0,x0,5; lui x0,0x12345; jal x0,+8; addi x1,x0,1 (skipped); add x2,x0,x0
            Registers regs = Execute(I(5, 0, 0, 0), 0x12345037, 0x0080006F, I(1, 0, 0, 1), R(0, 0, 0, 0, 2));

            Assert.Equal(0u, regs.X[0]);
            Assert.Equal(0u, regs.X[1]);
            Assert.Equal(0x14u, regs.PC);
        }

        [Fact]
        public void DivideAndMultiplyKeepTheMExtensionRules()
        {
            Registers regs = Execute(
                I(-7, 0, 0, 1), I(2, 0, 0, 2), I(-1, 0, 0, 8), 0x800003B7,    // x1=-7 x2=2 x8=-1 x7=0x80000000
                R(1, 2, 1, 4, 3), R(1, 2, 1, 6, 4),                           // div, rem: -3, -1 (toward zero)
                R(1, 0, 1, 5, 5), R(1, 0, 1, 6, 6),                           // divu, rem by 0: all ones, dividend
                R(1, 8, 7, 4, 9), R(1, 8, 7, 6, 10),                          // div, rem overflow: 0x80000000, 0
                R(1, 7, 7, 1, 11), R(1, 8, 8, 3, 12), R(1, 8, 8, 2, 13));     // mulh, mulhu, mulhsu

            Assert.Equal(new uint[] { 0xFFFFFFFD, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFF9, 0x80000000, 0, 0x40000000, 0xFFFFFFFE, 0xFFFFFFFF },
                new[] { regs.X[3], regs.X[4], regs.X[5], regs.X[6], regs.X[9], regs.X[10], regs.X[11], regs.X[12], regs.X[13] });
        }

        [Fact]
        public void SignedAndUnsignedFormsDiffer()
        {
            Registers regs = Execute(
                I(-7, 0, 0, 1), I(2, 0, 0, 2),                                // x1=-7 x2=2
                R(0, 2, 1, 2, 3), R(0, 2, 1, 3, 4),                           // slt, sltu
                R(0x20, 2, 1, 5, 5), R(0, 2, 1, 5, 6),                        // sra, srl
                0x10102023, I(0x100, 0, 0, 7, 0x03), I(0x100, 0, 4, 8, 0x03), // sw x1,0x100(x0); lb; lbu
                I(0x100, 0, 1, 9, 0x03), I(0x100, 0, 5, 10, 0x03));           // lh; lhu

            Assert.Equal(new uint[] { 1, 0, 0xFFFFFFFE, 0x3FFFFFFE, 0xFFFFFFF9, 0xF9, 0xFFFFFFF9, 0xFFF9 },
                new[] { regs.X[3], regs.X[4], regs.X[5], regs.X[6], regs.X[7], regs.X[8], regs.X[9], regs.X[10] });
        }
    }
}
