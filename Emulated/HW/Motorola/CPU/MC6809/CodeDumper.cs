/*
 * Returns the listing asked for by a 6809 code dump: DumpCode builds a fresh list on each call
 * that holds one fixed message, whatever start address it is given. The constructor keeps the
 * register, memory, instruction and disassembler objects it is handed, and Clear sets up
 * per-address code and data maps plus jump and branch address lists.
 */
using System.Collections.Generic;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Motorola.CPU.MC6809
{
    public class CodeDumper
    {
        private List<string> _code;
        private Registers _regs;
        private MachineMemory _memory;
        private Instructions _instructions;

        private DisAssembler _disassembler;
        /// <summary>
        /// 65536 is two to the sixteenth, one slot for each address a 16-bit CPU can reach, from
        /// 0x0000 to 0xFFFF.
        /// </summary>
        private const int maxMemory = 65536;

        private System.Collections.ObjectModel.Collection<ushort> jmps;
        private System.Collections.ObjectModel.Collection<ushort> branches;
        private object[] memoryCode;
        private object[] memoryData;

        public CodeDumper(Registers r, MachineMemory mem, Instructions ins, DisAssembler dis)
        {
            _regs = r;
            _memory = mem;
            _instructions = ins;
            _disassembler = dis;
        }

        private void Clear()
        {
            // Both maps are indexed directly by address, so any 16-bit address is a valid index.
            memoryCode = new object[maxMemory];
            memoryData = new object[maxMemory];
            jmps = new System.Collections.ObjectModel.Collection<ushort>();
            branches = new System.Collections.ObjectModel.Collection<ushort>();
        }

        public List<string> DumpCode(uint startAddress)
        {
            _code = new List<string>();
            _code.Add("NOT YET IMPLEMENTED FOR 6809");
            return _code;
        }
    }
}
