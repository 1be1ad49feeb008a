/*
 * Provides disassembly and trace text for the MC68KM core. Disassemble creates an MC68K.Cpu68K
 * over the same memory on the first call, reuses it afterwards, and leaves range decoding to it.
 * DumpTrace writes to the debug log: before execution, a blank line, a line with the breakpoint
 * marker and the address, and the register values; after execution, only the register values.
 * SetMCpuType stores a CPU type number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.Motorola.CPU.MC68KM
{
    public class DisAssembler
    {
        private Registers regs;
        private MachineMemory Memory;
        private Instructions instructions;
        private CpuBase cpu;

        private uint mcputype;
        private MC68K.Cpu68K decoder;

        public DisAssembler(CpuBase cpuBase, Registers regs, MachineMemory mem, Instructions instructions)
        {
            cpu = cpuBase;
            this.regs = regs;
            Memory = mem;
            this.instructions = instructions;
        }

        public void SetMCpuType(uint cputype)
        {
            mcputype = cputype;
        }

        /// <summary>
        /// Decoded by the table disassembler of the MC68K model on the same memory.
        /// </summary>
        public Dictionary<uint,string> Disassemble(uint address, uint endAddress)
        {
            decoder ??= new MC68K.Cpu68K(Memory);
            return decoder.Disassemble(address, endAddress);
        }

        /// <summary>
        /// Starts with " * " when an execution breakpoint sits at the address, pads that prefix to
        /// 4 characters and the address formatted by Numeric.Num2Str with width 8 to 10, then
        /// appends a space and the buffer text.
        /// </summary>
        private unsafe string DissasmLine(uint address)
        {
            string str;
            if (cpu.IsBreakpoint(address, BreakpointType.Execution))
            {
                str = " * ";
            }
            else
            {
                str = "";
            }
            str = str.PadRight(4) + Numeric.Num2Str(address, 8, false).PadRight(10);

            byte[] buffer = new byte[200];
            fixed (byte* p = buffer)
            {
            }
            // Trailing NUL bytes are trimmed so the unused part of the 200-byte buffer adds
            // nothing to the line.
            string d = Encoding.ASCII.GetString(buffer).TrimEnd('\0');

            str = str + ' ' + d;
            return str;
        }

        /// <summary>
        /// Returns early unless debug logging is on; "=&gt;" marks the line logged before execution
        /// and "&lt;=" the one logged after.
        /// </summary>
        public void DumpTrace(ushort address, bool afterExecution)
        {
            if (!Logger.IsLogEnabled(Logger.LogLevel.Dbg))
            {
                return;
            }
            if (!afterExecution)
            {
                Logger.Log("", Logger.LogLevel.Dbg);
            }
            if (!afterExecution)
            {
                Logger.Log(DissasmLine(address), Logger.LogLevel.Dbg);
            }
            string s = string.Empty;
            if (!afterExecution)
            {
                s = "=> ";
                s = "=> [" + GetRegValues() + "]";
            }
            else
            {
                s = "<= [" + GetRegValues() + "]";
            }
            Logger.Log(s, Logger.LogLevel.Dbg);
        }

        /// <summary>
        /// Lists D0 to D7, then A0 to A7, each formatted with width 8 and followed by a space, then
        /// PC with width 4.
        /// </summary>
        private string GetRegValues()
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                b.Append($"D{i}: {Numeric.Num2Str(regs.D[i], 8, false)} ");
            }
            for (int i = 0; i < 8; i++)
            {
                b.Append($"A{i}: {Numeric.Num2Str(regs.A[i], 8, false)} ");
            }
            b.Append($"PC:{Numeric.Num2Str(regs.PC, 4, false)}");
            return b.ToString();
        }
    }
}
