/*
 * Plain data holders for the assembler. AssemblyInstruction keeps a source line's number, opcode
 * text and arguments, and CompiledResult keeps what compiling that line produced, including its
 * length and memory address.
 */
using System.Collections.Generic;

namespace Emulated.HW.Common.Asm
{
    public class AssemblyInstruction
    {
        public int LineNo;
        public string opCode;
        public CompiledResult compiledResult;
        public List<string> args = new List<string>();
    }

    public class CompiledResult
    {
        public object instr;
        public byte opCode;
        public ushort opCode_value;
        public string opCode_label;
        public byte instructionLength;
        public ushort memoryAddress;
    }
}
