/*
 * Turns decoded 8086 instructions into text lines showing address, raw bytes, mnemonic and
 * operands. Disassemble walks a range by calling the CPU's FetchInstruction, so listings use the
 * same decoding as execution, and DissasmLine formats each result; the CPU's trace calls
 * DissasmLine too. Group opcodes are named by their ModRM REG field, relative branches show their
 * computed target, and far calls show segment:offset.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.Intel.CPU.I8086
{
    public class DisAssembler
    {
        MachineMemory? Memory;
        Instructions? instructions;
        Registers regs;
        CpuBase cpu;
        public DisAssembler(CpuBase cpuBase, Registers r, MachineMemory? mem, Instructions? ins)
        {
            cpu = cpuBase;
            regs = r;
            instructions = ins;
            this.Memory = mem;
        }

        /// <summary>
        /// Keys are instruction offsets. The loop advances by each InstructionSize, so the last
        /// instruction is listed whole even if it runs past endAddress.
        /// </summary>
        public Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            var codeList = new Dictionary<uint, string>();

            while (address < endAddress)
            {
                // The CPU passed to the constructor must be a Cpu8086, otherwise this cast throws.
                var di = ((Cpu8086)cpu).FetchInstruction(address);

                string line = DissasmLine(di,address);

                codeList.Add(address, line);

                address += di.InstructionSize;
            }

            return codeList;
        }

        /// <summary>
        /// oprId 1 formats Opr1 and 2 formats Opr2; operand kinds without a case print their enum
        /// name.
        /// </summary>
        string getOperatorValue(DecodedInstruction di, int oprId)
        {
            OperatorType fieldOprType;

            if (di.CpuInstruction == null)
            {
                // error condition, ignore line
                return "(null)";
            }

            fieldOprType = di.CpuInstruction.Opr1;
            if (oprId == 2)
                fieldOprType = di.CpuInstruction.Opr2;

            switch (fieldOprType)
            {
                case OperatorType.NONE: return "";
                case OperatorType.M8:
                case OperatorType.M16:
                case OperatorType.RM8:
                case OperatorType.RM16: return getMemoryOperand(di, fieldOprType, oprId);
                // Branches show their target: the offset after the instruction plus the displacement.
                case OperatorType.I8 when isRelative(di): return $"0x{(ushort)(di.StartAddress + di.InstructionSize + (sbyte)di.immediate8):X4}";
                // For example, a 2-byte JMP short at 0x0100 with immediate 0xFE shows 0x0100
                // (0x0102 - 2). The ushort cast wraps the target to 16 bits, so start 0xFFF0, size
                // 3 and displacement 0x0020 give 0x0013.
                case OperatorType.I16 when isRelative(di): return $"0x{(ushort)(di.StartAddress + di.InstructionSize + di.immediate16):X4}";
                case OperatorType.I8: return $"0x{di.immediate8:X2}";
                case OperatorType.I16: return $"0x{di.immediate16:X4}";
                case OperatorType.R8: return di.getRegisterField().ToString();
                case OperatorType.R16: return di.getRegisterField().ToString();
                // Only the low two REG bits are used, so REG 4 to 7 repeat ES, CS, SS and DS.
                case OperatorType.SEG: return di.modRM == null ? "SEG" : SegmentNames[di.modRM.REG & 3];
                case OperatorType.N1: return "1";
            }

            return fieldOprType.ToString();
        }

        static readonly string[] SegmentNames = { "ES", "CS", "SS", "DS" };
        static readonly string[] BaseIndexNames = { "BX+SI", "BX+DI", "BP+SI", "BP+DI", "SI", "DI", "BP", "BX" };

        // Group opcodes are named by the REG field of their ModRM byte.
        static readonly Dictionary<string, string[]> GroupNames = new Dictionary<string, string[]>
        {
            ["GRP1"] = new[] { "ADD", "OR", "ADC", "SBB", "AND", "SUB", "XOR", "CMP" },
            ["GRP2"] = new[] { "ROL", "ROR", "RCL", "RCR", "SHL", "SHR", "SAL", "SAR" },
            ["GRP3"] = new[] { "TEST", "TEST", "NOT", "NEG", "MUL", "IMUL", "DIV", "IDIV" },
            ["GRP4"] = new[] { "INC", "DEC", "GRP4", "GRP4", "GRP4", "GRP4", "GRP4", "GRP4" },
            ["GRP5"] = new[] { "INC", "DEC", "CALL", "CALL FAR", "JMP", "JMP FAR", "PUSH", "GRP5" },
        };

        // Jcc, JMP/CALL near and short (not the far EA) and LOOP/LOOPZ/LOOPNZ/JCXZ (E0-E3).
        static bool isRelative(DecodedInstruction di)
        {
            // E0 to E3 count as relative by opcode alone, whatever their Type.
            return (di.CpuInstruction?.Type == InstructionType.Branch && di.OpCode != 0xEA) || (di.OpCode >= 0xE0 && di.OpCode <= 0xE3);
        }

        /// <summary>
        /// A register for mod 3, otherwise [base+index+disp], or [addr] for a direct address (mod 0
        /// rm 6, or the A0-A3 forms with no ModRM byte).
        /// </summary>
        string getMemoryOperand(DecodedInstruction di, OperatorType oprType, int oprId)
        {
            // Without a ModRM byte, the operand is the direct offset in Pointer1 or Pointer2.
            if (di.modRM == null)
                return $"[{(oprId == 1 ? di.Pointer1 : di.Pointer2):X4}]";

            if (di.modRM.MOD == ModMode.RegisterOnly)
                return di.modRM.getRMRegister(oprType == OperatorType.RM8 || oprType == OperatorType.M8 ? DataSize.Bits8 : DataSize.Bits16).ToString();

            if (di.modRM.MOD == ModMode.MemoryMode0 && di.modRM.RM == 6)
                return $"[{(ushort)di.Displacement:X4}]";

            string disp = "";
            // Mod 1 shows a signed byte, so -3 prints as [BP-03]; mod 2 shows the word unsigned,
            // for example +FFFD.
            if (di.modRM.MOD == ModMode.MemoryMode8)
                disp = (di.Displacement < 0 ? "-" : "+") + $"{Math.Abs(di.Displacement):X2}";
            else if (di.modRM.MOD == ModMode.MemodyMode16)
                disp = $"+{(ushort)di.Displacement:X4}";

            return $"[{BaseIndexNames[di.modRM.RM]}{disp}]";
        }

        public string DissasmLine(DecodedInstruction di, uint address)
        {
            string line = String.Empty;

            if (di == null)
                return line;

            string name = "UNKNOWN";
            string oper = string.Empty;
            string bytes = "";
            // An execution breakpoint at this address is marked with ' * ' in the first four
            // columns.
            string pref = ((cpu).IsBreakpoint(address, BreakpointType.Execution) ? " * " : "");

            if (di.instruction != null)
            {
                name = di.instruction.OpCodeName;
                // For example, GRP1 with REG 5 becomes SUB.
                if (di.modRM != null && GroupNames.TryGetValue(name, out var members))
                    name = members[di.modRM.REG];
                // The repeat prefix is prepended by its enum name, such as 'REP '.
                if (di.RepeatMode != RepeatMode.NONE)
                    name = di.RepeatMode + " " + name;
            }

            // Raw bytes of the instruction
            for (int i = 0; i < di.InstructionSize; i++)
            {
                var b = Memory.ReadMemory((uint)((long)di.StartAddress + i));
                bytes += $"{b:X2} ";
            }
            // Each byte takes three characters, so six bytes fill the 18 columns exactly and
            // longer instructions push the mnemonic right.
            bytes = bytes.PadRight(18, ' ');

            string value1, value2;
            value1 = string.Empty;
            value2 = string.Empty;

            // For an undecoded opcode CpuInstruction is null, so both tests pass and the operand
            // text becomes '(null), (null)'.
            if (di.CpuInstruction?.Opr1 != OperatorType.NONE)
            {
                value1 = getOperatorValue(di, 1);

                if (di.CpuInstruction?.Opr2 != OperatorType.NONE)
                {
                    value2 = getOperatorValue(di, 2);

                    oper = value1 + ", " + value2;
                }
                else
                {
                    oper = value1 + "";
                }
            }

            // Group 3 has an immediate for TEST (reg 0/1) alone, as FetchInstruction reads it.
            if ((di.OpCode == 0xF6 || di.OpCode == 0xF7) && di.modRM != null)
                oper = value1 + (di.modRM.REG > 1 ? "" : di.OpCode == 0xF6 ? $", 0x{di.immediate8:X2}" : $", 0x{di.immediate16:X4}");

            // The far CALL/JMP (9A, EA) show segment:offset; FetchInstruction reads the segment word into Pointer2.
            if (di.OpCode == 0x9A || di.OpCode == 0xEA)
                oper = $"0x{di.Pointer2:X4}:0x{di.immediate16:X4}";

            // The segment shown is the current CS, not a segment stored with the instruction.
            line = $"{pref.PadRight(4)}{Numeric.Num2Str(regs.CS, 4)}:{Numeric.Num2Str(address, 4)} {bytes} {name} {oper}";

            return line;
        }
    }
}
