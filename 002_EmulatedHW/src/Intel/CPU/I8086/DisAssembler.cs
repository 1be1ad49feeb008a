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

        public Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            var codeList = new Dictionary<uint, string>();

            while (address < endAddress)
            {
                // Decoding uses the live CS and DS and the CPU's invalid-opcode logging, so
                // disassembly follows the same decode path as execution.
                var di = ((Cpu8086)cpu).FetchInstruction(address);

                string line = DissasmLine(di,address);

                // Dictionary.Add throws on a duplicate key. Addresses only ever increase here, so
                // the keys stay unique.
                codeList.Add(address, line);

                // InstructionSize is at least 1, so the loop always moves forward.
                address += di.InstructionSize;
            }

            return codeList;
        }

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
                case OperatorType.M8: return $"0x{di.immediate16:X4} //M8";
                case OperatorType.M16: return $"0x{di.immediate16:X4} //M16";
                case OperatorType.I8: return $"0x{di.immediate8:X2}";
                case OperatorType.I16: return $"0x{di.immediate16:X4} //I16";
                case OperatorType.R8: return (di.getRegisterField().ToString() + "  //R8");
                case OperatorType.R16: return (di.getRegisterField().ToString() + "  //R16");
                // The RM forms show immediate16 and not the decoded ModRM address, so the
                // bracketed value is not an effective address.
                case OperatorType.RM8: return $"[{di.immediate16:X2}] //RM8";
                case OperatorType.RM16: return $"[{di.immediate16:X4}] //RM16";
                case OperatorType.SEG: return "SEG";
            }

            return fieldOprType.ToString();
        }

        public string DissasmLine(DecodedInstruction di, uint address)
        {
            string line = String.Empty;

            if (di == null)
                return line;

            string name = "UNKNOWN";
            string oper = string.Empty;
            string bytes = "";
            // The marker is padded to four columns, so lines with and without a breakpoint stay
            // aligned.
            string pref = ((cpu).IsBreakpoint(address, BreakpointType.Execution) ? " * " : "");

            if (di.instruction != null)
            {
                name = di.instruction.OpCodeName;
            }

            // Raw bytes of the instruction
            for (int i = 0; i < di.InstructionSize; i++)
            {
                // Raw bytes are read from StartAddress as a flat address, with no CS base added.
                var b = Memory.ReadMemory((uint)((long)di.StartAddress + i));
                bytes += $"{b:X2} ";
            }
            bytes = bytes.PadRight(18, ' ');

            string value1, value2;
            value1 = string.Empty;
            value2 = string.Empty;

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

            // The segment shown is the current CS, not a segment stored with the instruction.
            line = $"{pref.PadRight(4)}{Numeric.Num2Str(regs.CS, 4)}:{Numeric.Num2Str(address, 4)} {bytes} {name} {oper}";

            return line;
        }
    }
}
