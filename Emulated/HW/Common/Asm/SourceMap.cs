/*
 * Pairs the per-instruction records (line number, address and raw text) with the label table
 * collected while assembling.
 */
using System.Collections.Generic;

namespace Emulated.HW.Common.Asm
{
    public class InstructionInfo
    {
        public ushort lineNumber;
        public ushort address;
        public string raw;
    }

    public class SourceMap
    {
        public List<InstructionInfo> instructions = new List<InstructionInfo>();
        public Labels labels = new Labels();
    }
}
