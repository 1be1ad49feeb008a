/*
 * Builds a table from start address to text line by calling DissasmLine repeatedly, each call
 * returning the address where the next line begins.
 */
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Zilog.CPU.Z80
{
    public class DisAssembler
    {
        private MachineMemory Memory;
        private Instructions instructions;
        private Registers regs;
        public DisAssembler(Registers r, MachineMemory mem, Instructions ins)
        {
            regs = r;
            instructions = ins;
            Memory = mem;
        }
        public Dictionary<ushort, string> Disassemble(ushort address, ushort endAddress)
        {
            Dictionary<ushort, string> dAssembly = new Dictionary<ushort, string>();
            // The end address is exclusive, and each key is the address where a line starts, so a
            // repeated start would throw from Dictionary.Add.
            while (address < endAddress)
            {
                string line = String.Empty;
                ushort start = address;
                address = DissasmLine(address, out line);
                dAssembly.Add(start, line);
            }
            return dAssembly;
        }

        internal ushort DissasmLine(ushort address, out string line)
        {
            line = "NOT IMPLEMENTED";
            return address;
        }
    }
}
