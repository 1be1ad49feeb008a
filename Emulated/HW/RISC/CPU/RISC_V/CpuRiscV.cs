/*
 * Emulates an RV32I processor with the M extension on a shared MachineMemory. ExecuteOneClockCycle
 * decodes through FetchInstruction, hands the result to the register set, advances PC and calls
 * regs.ExecuteFetchedInstruction. Decoding only splits the word into register fields, a table key
 * and a sign-extended immediate. Disassemble and the trace both go through FetchInstruction and
 * DisassembleLine, so they use the same decoding as execution.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.RISC.CPU.RISC_V
{
    /// <summary>
    /// RV32I with the M extension. Each clock fetches the little-endian word at PC, looks its
    /// (opcode, funct3, funct7) key up in the table, decodes the fields of the entry's format and
    /// executes it: one instruction per clock. An encoding missing from the table stops the CPU
    /// with PC on it.
    /// </summary>
    public class CpuRiscV : CpuBase
    {
        public Registers regs;
        public Instructions instructions;

        public CpuRiscV(MachineMemory mem)
        {
            mem.SetEndian(Endian.Little);
            Memory = mem;
            regs = new Registers();
            instructions = new Instructions(regs, mem);
            AttachCpuRegisters(regs);
        }

        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
            FetchedInstruction fi = FetchInstruction(regs.PC);
            // On an unknown encoding, PC is left on the bad word and Crashed is set, so the
            // returned value is that word's address.
            if (fi.instruction == null)
            {
                Logger.Log($"[CPU RISC-V] Invalid opcode {fi.StartAddress:X8} {fi.Word:X8}", Logger.LogLevel.Error, 0, false);
                regs.Crashed = true;
                return regs.PC;
            }
            if (CpuTraceEnabled)
            {
                CpuTrace(new ExecutionTrace { PC = fi.StartAddress, OpCodeName = fi.instruction.OpCodeName, Text = DisassembleLine(fi) });
            }
            // ExecuteFetchedInstruction takes no argument, so the decoded instruction is handed
            // over through regs first.
            regs.fetchedInstructionRef = fi;
            regs.TotalInstructionsExecuted++;
            // Jumps and taken branches replace this with their target.
            regs.PC = fi.StartAddress + 4;
            regs.ExecuteFetchedInstruction();
            ExecuteClockOut();
            return regs.PC;
        }

        /// <summary>
        /// Only RESET exists here: it clears the registers and starts at ResetVector.
        /// </summary>
        public override void SetIrqFlag(IrqType type)
        {
            if (type == IrqType.RESET)
            {
                regs.Clear();
                regs.PC = ResetVector;
            }
        }

        /// <summary>
        /// Decodes the word at address. Which of funct3 and funct7 belong to the key depends on the
        /// major opcode; the shift immediates carry their upper field in bits 31-26. Instruction
        /// is null when the key is not in the table.
        /// </summary>
        public FetchedInstruction FetchInstruction(uint address)
        {
            FetchedInstruction fi = new FetchedInstruction(address);
            uint w = 0;
            // The byte at address+3 ends up in bits 31-24: bytes 13 05 00 00 from address upward
            // give 0x00000513, addi x10, x0, 0.
            for (int i = 3; i >= 0; i--)
                w = w << 8 | Memory.ReadMemory(address + (uint)i);
            fi.Word = w;
            fi.Rd = (int)(w >> 7) & 0x1F;
            fi.Rs1 = (int)(w >> 15) & 0x1F;
            fi.Rs2 = (int)(w >> 20) & 0x1F;
            // Words whose low two bits are not 11 are 16-bit compressed encodings; they come back
            // with register fields but no instruction, so execution stops on them.
            if ((w & 0b11) != 0b11)
                return fi;

            // Bits 6-2 select the major opcode; for example, 0x13 gives 4, the OP-IMM opcode of
            // the RISC-V encoding.
            Rv32IOpcode opcode = (Rv32IOpcode)((w >> 2) & 0x1F);
            int funct3 = (int)(w >> 12) & 0x7;
            int funct7 = 0;
            switch (opcode)
            {
                case Rv32IOpcode.LUI:
                case Rv32IOpcode.AUIPC:
                case Rv32IOpcode.JAL:
                    // These formats have no funct3, and bits 14-12 hold immediate bits here, so
                    // zeroing them gives every such word one key.
                    funct3 = 0;
                    break;
                case Rv32IOpcode.OP:
                case Rv32IOpcode.OP_32:
                    // All seven bits 31-25 take part, so ADD (0), SUB (0x20) and the M-extension
                    // ops (0x01) get separate keys.
                    funct7 = (int)(w >> 25);
                    break;
                case Rv32IOpcode.OP_IMM:
                case Rv32IOpcode.OP_IMM_32:
                    // For SRAI, bits 31-26 are 0x10, and for SRLI they are 0, which splits funct3
                    // 5. Other immediate ops keep funct7 0 because their upper bits are immediate.
                    if (funct3 == 1 || funct3 == 5)
                        funct7 = (int)(w >> 26);
                    break;
            }
            fi.instruction = instructions.LookupInstruction(Instruction.Key(opcode, funct3, funct7));

            // A signed copy makes >> arithmetic, which sign-extends each immediate; a key not in
            // the table matches no case and leaves Imm as the new object has it.
            int s = (int)w;
            switch (fi.Instruction?.Type)
            {
                case InstructionType.I_Type:
                    // Bits 31-20, sign-extended: 0xFFF00093 gives -1.
                    fi.Imm = s >> 20;
                    break;
                case InstructionType.S_Type:
                    fi.Imm = (s >> 25) << 5 | (int)(w >> 7) & 0x1F;
                    break;
                case InstructionType.B_Type:
                    // The scattered bits are reassembled with bit 0 always zero, giving even
                    // offsets from -4096 to 4094.
                    fi.Imm = (s >> 31) << 12 | (int)((w >> 7) & 1) << 11 | (int)((w >> 25) & 0x3F) << 5 | (int)((w >> 8) & 0xF) << 1;
                    break;
                case InstructionType.U_Type:
                    // The upper 20 bits stay in place with the low 12 cleared.
                    fi.Imm = (int)(w & 0xFFFFF000);
                    break;
                case InstructionType.J_Type:
                    // Same scheme as B-type but 21 bits wide: even offsets from -1,048,576 to
                    // 1,048,574.
                    fi.Imm = (s >> 31) << 20 | (int)((w >> 12) & 0xFF) << 12 | (int)((w >> 20) & 1) << 11 | (int)((w >> 21) & 0x3FF) << 1;
                    break;
            }
            return fi;
        }

        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            Dictionary<uint, string> lines = new Dictionary<uint, string>();
            // endAddress is exclusive, and each step is one 4-byte word, even over compressed
            // halfwords.
            for (; address < endAddress; address += 4)
            {
                lines.Add(address, DisassembleLine(FetchInstruction(address)));
            }
            return lines;
        }

        /// <summary>
        /// "address  word  mnemonic operands"; branch and jal targets are shown as addresses.
        /// </summary>
        private string DisassembleLine(FetchedInstruction fi)
        {
            string text;
            Instruction ins = fi.Instruction;
            Rv32IOpcode opcode = (Rv32IOpcode)((fi.Word >> 2) & 0x1F);
            string rd = "x" + fi.Rd, rs1 = "x" + fi.Rs1, rs2 = "x" + fi.Rs2;
            if (ins == null)
            {
                text = "INVALID OPCODE";
            }
            else
            {
                string args;
                switch (ins.Type)
                {
                    case InstructionType.I_Type when opcode == Rv32IOpcode.LOAD || opcode == Rv32IOpcode.JALR:
                        args = $"{rd}, {fi.Imm}({rs1})";
                        break;
                    // Shift immediates print only the 5-bit shift amount: SRAI's Imm carries 0x400
                    // from bit 30, so an Imm of 0x405 prints as 5. The test reads bits 14-12 of
                    // the entry's OpCode, the funct3 of the shifts.
                    case InstructionType.I_Type when (ins.OpCode >> 12 & 7) is 1 or 5:
                        args = $"{rd}, {rs1}, {fi.Imm & 0x1F}";
                        break;
                    case InstructionType.I_Type:
                        args = $"{rd}, {rs1}, {fi.Imm}";
                        break;
                    case InstructionType.S_Type:
                        args = $"{rs2}, {fi.Imm}({rs1})";
                        break;
                    case InstructionType.B_Type:
                        // The target is the instruction's address plus Imm with unsigned wrap, so
                        // at 0x00000100 an Imm of -8 shows 0x000000F8.
                        args = $"{rs1}, {rs2}, 0x{fi.StartAddress + (uint)fi.Imm:X8}";
                        break;
                    case InstructionType.U_Type:
                        // Prints the 20-bit field, not the shifted value: an Imm of 0x12345000
                        // shows 0x12345.
                        args = $"{rd}, 0x{(uint)fi.Imm >> 12:X5}";
                        break;
                    case InstructionType.J_Type:
                        args = $"{rd}, 0x{fi.StartAddress + (uint)fi.Imm:X8}";
                        break;
                    case InstructionType.R_Type:
                    // OP and OP_32 entries whose type is Unknown are still shown as three
                    // registers.
                    case InstructionType.Unknown when opcode == Rv32IOpcode.OP || opcode == Rv32IOpcode.OP_32:
                        args = $"{rd}, {rs1}, {rs2}";
                        break;
                    default:
                        args = "";
                        break;
                }
                // The mnemonic is left-aligned in seven characters so the operands line up.
                text = $"{ins.OpCodeName,-7} {args}";
            }
            return $"{fi.StartAddress:X8}  {fi.Word:X8}  {text}";
        }

        public override List<string> DumpCode(uint startAddress)
        {
            return null;
        }

        public override List<string> DumpOpCodes()
        {
            return instructions.DumpOpCodes();
        }
    }
}
