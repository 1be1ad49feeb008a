/*
 * Holds the CPU registers, machine memory, instruction set and disassembler it is given, and
 * exposes DumpCode, which returns a listing as a list of text lines. Each DumpCode call builds a
 * new list, so a caller never shares a list with an earlier call.
 */
using System;
using System.Collections.Generic;

using Emulated.HW.DEC.UniBus;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.DEC.CPU.PDP11 {

    public class CodeDumper
    {

        private List<string> _code;

        private Registers _regs;
        private MachineMemory _memory;
        private Instructions _instructions;
        private DisAssembler _disassembler;

        /// <summary>
        /// This is one slot per address of a 16-bit space (2^16 = 65536). Clear sizes both
        /// per-address arrays with it.
        /// </summary>
        private const int maxMemory = 65536;

        private System.Collections.ObjectModel.Collection<UInt16> jmps;
        private System.Collections.ObjectModel.Collection<UInt16> branches;
        private object[] memoryCode;
        private object[] memoryData;

        public CodeDumper(Registers r, MachineMemory mem, Instructions ins, DisAssembler dis)
        {

            _regs = r;
            _memory = mem;
            _instructions = ins;
            _disassembler = dis;
        }

        /// <summary>
        /// Replaces both per-address tables and the jump and branch address lists with new empty
        /// ones, which drops anything recorded before.
        /// </summary>
        private void Clear()
        {
            memoryCode = new Object[maxMemory];
            memoryData = new Object[maxMemory];
            jmps = new System.Collections.ObjectModel.Collection<UInt16>();
            branches = new System.Collections.ObjectModel.Collection<UInt16>();
        }



        public List<string> DumpCode(uint startAddress)
        {

            _code = new List<string>();

            _code.Add("NOT YET IMPLEMENTED FOR PDP II");
            return _code;

        }

    }

}
