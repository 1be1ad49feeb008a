/*
 * Turns memory into listing lines. Disassemble walks a range, decoding each instruction with the
 * CPU's own FetchInstruction and stepping by its size. DissasmLine formats one decoded instruction
 * with a breakpoint marker, address, raw bytes, mnemonic and operand.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.Lib;

namespace Emulated.HW.Intel.CPU.i8080
{
    public class DisAssembler
    {
        private Common.Memory.MachineMemory Memory;
        private Instructions instructions;
        private Registers regs;
        private CpuBase cpu;

        public DisAssembler(CpuBase cpuBase, Registers r, Common.Memory.MachineMemory mem, Instructions ins)
        {
            cpu = cpuBase;
            regs = r;
            instructions = ins;
            this.Memory = mem;
        }

        public Dictionary<UInt32, string> Disassemble(uint address, uint endAddress)
        {
            Dictionary<UInt32, string> items = new Dictionary<uint, string>();
            while (address < endAddress)
            {
                // The cast requires the cpu given to the constructor to be a Cpu8080. Only each
                // instruction's start is checked against endAddress, so the last one may extend
                // past it, and an unknown opcode still has size 1, so the walk always advances.
                FetchedInstruction i = ((Cpu8080)cpu).FetchInstruction(address);
                string SIns = DissasmLine(i, address);
                items.Add(address, SIns);

                address += i.InstructionSize;
            }
            return items;
        }

        public string DissasmLine(FetchedInstruction di, uint address)
        {
            string SIns = string.Empty;
            if (di == null)
                return SIns;

            string SOpCode = "UNKNOWN";
            string SOpParam = string.Empty;
            string bytes = "";

            string breakpoint = cpu.IsBreakpoint(address, BreakpointType.Execution) == true ? " * " : "";

            if (di.instruction != null)
            {
                SOpCode = di.instruction.OpCodeName;
            }
                 
            // The raw bytes are read again from memory at StartAddress, and the column is padded
            // to 18 characters, room for six "XX " entries.
            for (uint i = 0; i < di.InstructionSize; i++)
            {
                byte val = Memory.ReadMemory(di.StartAddress + i);
                bytes += $"{val:X2} ";
            }
            bytes = bytes.PadRight(18, ' ');

            // Immediate operands get a # prefix and addresses do not. A null instruction, or one
            // without operands, leaves the parameter empty.
            switch (di.Instruction?.OpcodeData){
                case OpcodeDataType.ByteData:
                    SOpParam = $"#${di.OpcodeArgument:X2}";
                    break;
                case OpcodeDataType.WordData:
                    SOpParam = $"#${di.OpcodeArgument:X4}";
                    break;
                case OpcodeDataType.WordAddress:
                    SOpParam = $"${di.OpcodeArgument:X4}";
                    break;
            }
          
            SIns = $"{breakpoint.PadRight(4)}{Numeric.Num2Str(address, 4)} {bytes} {SOpCode}{SOpParam}";
            return SIns;
        }

    }
}
