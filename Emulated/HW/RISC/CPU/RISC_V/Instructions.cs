/*
 * Builds a table of RISC-V instruction descriptors at construction and supplies the handlers that
 * run them against the shared register set and memory. Each descriptor pairs a mnemonic and
 * handler with its major opcode and two further values; entries sharing a major opcode, such as
 * add, sub and mul, differ only in those values. The CPU finds descriptors through
 * LookupInstruction. The chosen handler reads every operand from regs.fetchedInstruction, so the
 * instruction must be decoded and stored in the registers before the handler runs. Loads and
 * stores are assembled little endian from single-byte memory calls.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.RISC.CPU.RISC_V
{
    /// <summary>
    /// Opcode table for the RV32I/RV64I base and M extension instructions, keyed by
    /// Instruction.OpCode. It serves lookup and listing. The RV32I and RV32M entries carry their
    /// handlers; fence, fence.i and the RV64 W forms carry the empty NOP.
    /// </summary>
    public class Instructions
    {
        /// <summary>
        /// Handlers take every operand from this object, including the fetched instruction, so it
        /// must be the register set the CPU decodes into.
        /// </summary>
        private Registers regs;
        /// <summary>
        /// Byte-addressed memory; the private Read and Write build multi-byte values from
        /// single-byte accesses.
        /// </summary>
        MachineMemory Memory;
        IOPorts iOPort;
        CpuDebugger debugger;

        /// <summary>
        /// Keyed by each descriptor's OpCode, and each key may appear only once.
        /// </summary>
        public Dictionary<uint,Instruction> InstructionDictionary = new Dictionary<uint,Instruction>();

        public Instructions(Registers registers, MachineMemory mem)
        {

            this.regs = registers;
            this.Memory = mem;
            initializeInstructions();
        }

        /// <summary>
        /// Chains to the two-argument constructor, so the table is built exactly once.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem,IOPorts iOPort, CpuDebugger debugger): this(registers, mem) 
        {
            this.regs = registers;
            this.Memory = mem;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when an OpCode is already present, and the catch
        /// rethrows it unchanged. Two descriptors with equal OpCode therefore make construction
        /// fail.
        /// </summary>
        private void AddToDictionary(Instruction instr)
        {
            try
            {
            InstructionDictionary.Add(instr.OpCode, instr);
            } catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Returns null for an opcode with no entry, so callers must handle encodings that have no
        /// descriptor.
        /// </summary>
        public Instruction? LookupInstruction(uint opcode)
        {
            Instruction InstructionValue;
            if (InstructionDictionary.TryGetValue(opcode, out InstructionValue))
            {
                return InstructionValue;
            } else
                return null;
        }

        /// <summary>
        /// Emits one line per entry in the dictionary's enumeration order, with OpCode in hex of at
        /// least two digits and the mnemonic padded to five characters. A closing line gives the
        /// count, so an empty table yields only that line, reading 0.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            List<string> result = new List<string>();

            int totiops = 0;
            foreach (Instruction instr in InstructionDictionary.Values)
            {
                string op = $"OpCode: {instr.OpCode:X2} {instr.OpCodeName.PadRight(5,' ')} ";
                result.Add(op);
                totiops++;
            }
            result.Add($"Total number of implemented opcodes {totiops}");

            return result;
        }

        /// <summary>
        /// The two trailing arguments tell apart instructions that share a major opcode. Their
        /// values follow the RISC-V funct3 and funct7 fields: beq 0, bne 1, blt 4, and sub is set
        /// apart from add by 0x20 in the last one.
        /// </summary>
        internal void initializeInstructions()
        {
            // limm
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "lui",
                                LUI,
                                Rv32IOpcode.LUI,
                                InstructionType.U_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "auipc",
                                AUIPC,
                                Rv32IOpcode.AUIPC,
                                InstructionType.U_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "jal",
                                JAL,
                                Rv32IOpcode.JAL,
                                InstructionType.J_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "jalr",
                                JALR,
                                Rv32IOpcode.JALR,
                                InstructionType.I_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "beq",
                                BEQ,
                                Rv32IOpcode.BRANCH,
                                InstructionType.B_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "bne",
                                BNE,
                                Rv32IOpcode.BRANCH,
                                InstructionType.B_Type,
                                1,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "blt",
                                BLT,
                                Rv32IOpcode.BRANCH,
                                InstructionType.B_Type,
                                4,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "bge",
                                BGE,
                                Rv32IOpcode.BRANCH,
                                InstructionType.B_Type,
                                5,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "bltu",
                                BLTU,
                                Rv32IOpcode.BRANCH,
                                InstructionType.B_Type,
                                6,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "bgeu",
                                BGEU,
                                Rv32IOpcode.BRANCH,
                                InstructionType.B_Type,
                                7,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "lb",
                                LB,
                                Rv32IOpcode.LOAD,
                                InstructionType.I_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "lh",
                                LH,
                                Rv32IOpcode.LOAD,
                                InstructionType.I_Type,
                                1,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "lw",
                                LW,
                                Rv32IOpcode.LOAD,
                                InstructionType.I_Type,
                                2,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "lbu",
                                LBU,
                                Rv32IOpcode.LOAD,
                                InstructionType.I_Type,
                                4,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "lhu",
                                LHU,
                                Rv32IOpcode.LOAD,
                                InstructionType.I_Type,
                                5,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sb",
                                SB,
                                Rv32IOpcode.STORE,
                                InstructionType.S_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sh",
                                SH,
                                Rv32IOpcode.STORE,
                                InstructionType.S_Type,
                                1,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sw",
                                SW,
                                Rv32IOpcode.STORE,
                                InstructionType.S_Type,
                                2,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "addi",
                                ADDI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "slli",
                                SLLI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                1,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "slti",
                                SLTI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                2,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sltiu",
                                SLTIU,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                3,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "xori",
                                XORI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                4,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "srli",
                                SRLI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                5,
                                0
                                ));
            // srai shares major opcode and middle value 5 with srli and is set apart only by 0x10
            // in the last argument. Its handler still takes the shift amount from the low five
            // bits of the immediate.
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "srai",
                                SRAI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                5,
                                0x10
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "ori",
                                ORI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                6,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "andi",
                                ANDI,
                                Rv32IOpcode.OP_IMM,
                                InstructionType.I_Type,
                                7,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "add",
                                ADD,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                0,
                                0
                                ));
            // sub and add share opcode OP and value 0, and 0x20 in the last argument distinguishes
            // them, just as it does for sra and srl.
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sub",
                                SUB,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                0,
                                0x20
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sll",
                                SLL,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                1,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "slt",
                                SLT,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                2,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sltu",
                                SLTU,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                3,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "xor",
                                XOR,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                4,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "srl",
                                SRL,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                5,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sra",
                                SRA,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                5,
                                0x20
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "or",
                                OR,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                6,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "and",
                                AND,
                                Rv32IOpcode.OP,
                                InstructionType.R_Type,
                                7,
                                0
                                ));
            // These reuse the middle and last values of addi and the shifts; only the major opcode
            // OP_IMM_32 sets them apart.
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "addiw",
                                NOP,
                                Rv32IOpcode.OP_IMM_32,
                                InstructionType.I_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "slliw",
                                NOP,
                                Rv32IOpcode.OP_IMM_32,
                                InstructionType.I_Type,
                                1,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "srliw",
                                NOP,
                                Rv32IOpcode.OP_IMM_32,
                                InstructionType.I_Type,
                                5,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sraiw",
                                NOP,
                                Rv32IOpcode.OP_IMM_32,
                                InstructionType.I_Type,
                                5,
                                0x10
                                ));
           AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "addw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.R_Type,
                                0,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "subw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.R_Type,
                                0,
                                0x20
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sllw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.R_Type,
                                1,
                                0
                                ));

            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "srlw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.R_Type,
                                5,
                                0
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "sraw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.R_Type,
                                5,
                                0x20
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "fence",
                                NOP,
                                Rv32IOpcode.MISC_MEM,
                                InstructionType.Unknown,
                                0,
                                0
                                ));
            // fence and fence.i share MISC_MEM and differ only by middle value 0 or 1.
            AddToDictionary(new Instruction(
                                InstructionSet.RV32I,
                                "fence.i",
                                NOP,
                                Rv32IOpcode.MISC_MEM,
                                InstructionType.Unknown,
                                1,
                                0
                                ));

            // Start of M instructions
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "mul",
                                MUL,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                0,
                                1
                                ));
            // The M entries share major opcode OP with add and sub and are set apart by a last
            // value of 1. Their middle value runs 0 to 7 through mul, mulh, mulhsu, mulhu, div,
            // divu, rem and remu.
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "mulh",
                                MULH,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                1,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "mulhsu",
                                MULHSU,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                2,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "mulhu",
                                MULHU,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                3,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "div",
                                DIV,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                4,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "divu",
                                DIVU,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                5,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "rem",
                                REM,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                6,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV32M,
                                "remu",
                                REMU,
                                Rv32IOpcode.OP,
                                InstructionType.Unknown,
                                7,
                                1
                                ));
            // The W forms of M mirror the RV32M middle values under major opcode OP_32.
            AddToDictionary(new Instruction(
                                InstructionSet.RV64M,
                                "mulw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.Unknown,
                                0,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV64M,
                                "divw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.Unknown,
                                4,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV64M,
                                "divuw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.Unknown,
                                5,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV64M,
                                "remw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.Unknown,
                                6,
                                1
                                ));
            AddToDictionary(new Instruction(
                                InstructionSet.RV64M,
                                "remuw",
                                NOP,
                                Rv32IOpcode.OP_32,
                                InstructionType.Unknown,
                                7,
                                1
                                ));
        }

        /// <summary>
        /// Handler of fence and fence.i (one hart, no caches: nothing to order) and of the RV64 W
        /// forms, which this 32-bit machine leaves alone. It has no effect on registers or memory.
        /// </summary>
        public void NOP()
        {

        }

        // The RV32I and RV32M handlers. The CPU has decoded rd, rs1, rs2 and the immediate into the
        // fetched instruction and moved PC to the next word; jumps and taken branches replace it.
        // Writes to x0 are dropped by the register file.
        private FetchedInstruction Fetched => regs.fetchedInstruction;
        /// <summary>
        /// These are operand values, not register numbers. Each read indexes X afresh, so two reads
        /// of Rs1 in one handler agree unless Rd wrote that register in between.
        /// </summary>
        private uint Rs1 => regs.X[Fetched.Rs1];
        private uint Rs2 => regs.X[Fetched.Rs2];
        /// <summary>
        /// Wrapping uint addition with the immediate's bits equals signed addition: Rs1 0x1000 with
        /// Imm 0xFFFFFFFC gives Address 0x0FFC, an offset of -4.
        /// </summary>
        private uint Imm => (uint)Fetched.Imm;
        /// <summary>
        /// Only the low five bits count, so an immediate of 0x403 shifts by 3; higher immediate
        /// bits, such as those setting srai apart, are dropped.
        /// </summary>
        private uint Shamt => Imm & 0x1F;
        private uint Address => Rs1 + Imm;
        private void Rd(uint value) { regs.X[Fetched.Rd] = value; }
        /// <summary>
        /// Comparison results become 1 or 0.
        /// </summary>
        private void Rd(bool value) { Rd(value ? 1u : 0u); }
        /// <summary>
        /// The target is relative to the branch's own address, not to the already advanced PC: a
        /// branch at 0x100 with Imm 0xFFFFFFF8 goes to 0x0F8. A branch not taken leaves PC at the
        /// next word.
        /// </summary>
        private void Branch(bool taken) { if (taken) regs.PC = Fetched.StartAddress + Imm; }

        /// <summary>
        /// Little endian: the byte at address is the lowest.
        /// </summary>
        private uint Read(uint address, int bytes)
        {
            // The loop starts at the highest byte and shifts earlier ones up: bytes 0x78, 0x56,
            // 0x34, 0x12 at address to address+3 give 0x12345678. With bytes 1 or 2, the value
            // comes back zero-extended.
            uint value = 0;
            for (int i = bytes - 1; i >= 0; i--)
                value = value << 8 | Memory.ReadMemory(address + (uint)i);
            return value;
        }

        /// <summary>
        /// Stores the low bytes of value, lowest first: writing 0x12345678 with bytes 2 puts 0x78
        /// at address and 0x56 at address+1. Higher bytes are ignored.
        /// </summary>
        private void Write(uint address, uint value, int bytes)
        {
            for (int i = 0; i < bytes; i++)
                Memory.WriteMemory(address + (uint)i, (byte)(value >> (8 * i)));
        }

        /// <summary>
        /// The immediate goes to rd as is, with no shift applied here, and AUIPC likewise adds it
        /// unshifted to the instruction's own address.
        /// </summary>
        private void LUI() { Rd(Imm); }
        private void AUIPC() { Rd(Fetched.StartAddress + Imm); }
        /// <summary>
        /// regs.PC already holds the next instruction's address, so rd receives the return address
        /// before PC is replaced by a target relative to the instruction's start.
        /// </summary>
        private void JAL() { Rd(regs.PC); regs.PC = Fetched.StartAddress + Imm; }
        /// <summary>
        /// The target is computed before rd is written, so jalr with rd equal to rs1 still jumps
        /// through the old value. Clearing bit 0 turns Rs1 0x1001 with Imm 0 into 0x1000.
        /// </summary>
        private void JALR() { uint target = Address & ~1u; Rd(regs.PC); regs.PC = target; }

        private void BEQ() { Branch(Rs1 == Rs2); }
        private void BNE() { Branch(Rs1 != Rs2); }
        /// <summary>
        /// The int casts make the comparison signed: 0xFFFFFFFF against 1 is -1 &lt; 1 here, so the
        /// branch is taken, but BLTU does not take it.
        /// </summary>
        private void BLT() { Branch((int)Rs1 < (int)Rs2); }
        private void BGE() { Branch((int)Rs1 >= (int)Rs2); }
        private void BLTU() { Branch(Rs1 < Rs2); }
        private void BGEU() { Branch(Rs1 >= Rs2); }

        /// <summary>
        /// The sbyte or short cast sign-extends: byte 0x80 loads as 0xFFFFFF80 and half 0x8000 as
        /// 0xFFFF8000. LBU and LHU give 0x00000080 and 0x00008000 instead.
        /// </summary>
        private void LB() { Rd((uint)(sbyte)Read(Address, 1)); }
        private void LH() { Rd((uint)(short)Read(Address, 2)); }
        private void LW() { Rd(Read(Address, 4)); }
        private void LBU() { Rd(Read(Address, 1)); }
        private void LHU() { Rd(Read(Address, 2)); }
        /// <summary>
        /// Stores take only the low byte or half of Rs2. No alignment is demanded here, since Read
        /// and Write work byte by byte.
        /// </summary>
        private void SB() { Write(Address, Rs2, 1); }
        private void SH() { Write(Address, Rs2, 2); }
        private void SW() { Write(Address, Rs2, 4); }

        private void ADDI() { Rd(Rs1 + Imm); }
        /// <summary>
        /// SLTI compares signed, while SLTIU compares the same immediate bits unsigned. With Imm
        /// 0xFFFFFFFF (-1), SLTIU gives 1 for every Rs1 except 0xFFFFFFFF.
        /// </summary>
        private void SLTI() { Rd((int)Rs1 < (int)Imm); }
        private void SLTIU() { Rd(Rs1 < Imm); }
        /// <summary>
        /// With Imm 0xFFFFFFFF, XORI inverts every bit of Rs1.
        /// </summary>
        private void XORI() { Rd(Rs1 ^ Imm); }
        private void ORI() { Rd(Rs1 | Imm); }
        private void ANDI() { Rd(Rs1 & Imm); }
        private void SLLI() { Rd(Rs1 << (int)Shamt); }
        private void SRLI() { Rd(Rs1 >> (int)Shamt); }
        /// <summary>
        /// The int cast makes the shift arithmetic: 0x80000000 shifted by 4 gives 0xF8000000 here,
        /// but 0x08000000 from SRLI.
        /// </summary>
        private void SRAI() { Rd((uint)((int)Rs1 >> (int)Shamt)); }

        private void ADD() { Rd(Rs1 + Rs2); }
        /// <summary>
        /// uint arithmetic wraps, so 0 - 1 gives 0xFFFFFFFF, the same bits as signed subtraction.
        /// </summary>
        private void SUB() { Rd(Rs1 - Rs2); }
        /// <summary>
        /// Only the low five bits of Rs2 count: Rs2 33 shifts by 1.
        /// </summary>
        private void SLL() { Rd(Rs1 << (int)(Rs2 & 0x1F)); }
        private void SLT() { Rd((int)Rs1 < (int)Rs2); }
        private void SLTU() { Rd(Rs1 < Rs2); }
        private void XOR() { Rd(Rs1 ^ Rs2); }
        private void SRL() { Rd(Rs1 >> (int)(Rs2 & 0x1F)); }
        private void SRA() { Rd((uint)((int)Rs1 >> (int)(Rs2 & 0x1F))); }
        private void OR() { Rd(Rs1 | Rs2); }
        private void AND() { Rd(Rs1 & Rs2); }

        /// <summary>
        /// The low 32 bits of a product are the same for signed and unsigned operands, so one uint
        /// multiply serves both.
        /// </summary>
        private void MUL() { Rd(Rs1 * Rs2); }
        /// <summary>
        /// Both operands sign-extend to 64 bits and the high word is kept: -1 times 1 is
        /// 0xFFFFFFFFFFFFFFFF, giving 0xFFFFFFFF, while -1 times -1 gives 0.
        /// </summary>
        private void MULH() { Rd((uint)((long)(int)Rs1 * (int)Rs2 >> 32)); }
        /// <summary>
        /// Rs1 sign-extends and Rs2 zero-extends, and the product always fits in a long. Rs1 -1
        /// with Rs2 0xFFFFFFFF is 0xFFFFFFFF00000001, giving 0xFFFFFFFF.
        /// </summary>
        private void MULHSU() { Rd((uint)((long)(int)Rs1 * (long)Rs2 >> 32)); }
        /// <summary>
        /// 0xFFFFFFFF squared is 0xFFFFFFFE00000001, so rd gets 0xFFFFFFFE.
        /// </summary>
        private void MULHU() { Rd((uint)((ulong)Rs1 * Rs2 >> 32)); }

        // Division by zero gives all ones (quotient) or the dividend (remainder), and the one
        // overflowing case, the most negative value divided by -1, gives itself and remainder 0.
        private void DIV()
        {
            // C# division truncates toward zero, so -7 / 2 gives -3. The b == -1 case uses
            // negation instead of division, because int.MinValue / -1 can throw in C#, and
            // unchecked negation returns int.MinValue unchanged.
            int a = (int)Rs1, b = (int)Rs2;
            Rd(b == 0 ? uint.MaxValue : b == -1 ? (uint)-a : (uint)(a / b));
        }
        private void DIVU() { Rd(Rs2 == 0 ? uint.MaxValue : Rs1 / Rs2); }
        private void REM()
        {
            int a = (int)Rs1, b = (int)Rs2;
            // The remainder takes the dividend's sign: -7 % 2 gives -1, stored as 0xFFFFFFFF. b ==
            // -1 yields 0 directly, which keeps the int.MinValue case out of the % operator.
            Rd(b == 0 ? (uint)a : b == -1 ? 0u : (uint)(a % b));
        }
        private void REMU() { Rd(Rs2 == 0 ? Rs1 : Rs1 % Rs2); }

    }
}
