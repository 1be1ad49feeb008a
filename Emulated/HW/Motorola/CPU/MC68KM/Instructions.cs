/*
 * Ties the MC68KM register set and memory together; it keeps both references and defines no
 * operations.
 */
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Motorola.CPU.MC68KM
{
    public class Instructions
    {
        private Registers regs;
        private MachineMemory mem;

        public Instructions(Registers regs, MachineMemory mem)
        {
            this.regs = regs;
            this.mem = mem;
        }
    }
}
