/*
 * Holds the RISC-V register state: integer registers X, floating registers F, and typed access to
 * the fetched instruction that the handlers read. GetRegisterInfo builds a named listing once and
 * on later calls only refreshes its values, so the cached listing keeps its first shape.
 * RegisterArray32 is a separate 32-entry store whose index 0 reads as zero and ignores writes.
 */
using System;
using Emulated.HW.Common.CPU;


namespace Emulated.HW.RISC.CPU.RISC_V
{
    public class RegisterArray32
    {
        /// <summary>
        /// Indexes outside 0 to 31, including negatives, throw IndexOutOfRangeException; index 0 is
        /// handled before the range check.
        /// </summary>
        public ushort this[int index]
        {
            get
            {
                if (index == 0)
                    return 0;
                if (index > 0 && index < 32)
                    return values[index];
                else
                    throw new IndexOutOfRangeException("Index is out of range (0-31)");
            }
            set
            {
                if (index == 0)
                    return;
                if (index >= 0 && index < 32)
                {
                    values[index] = value;
                }
                else
                    throw new IndexOutOfRangeException("Index is out of range (0-31)");
            }
        }

        private ushort[] values = new ushort[32];

        public RegisterArray32()
        {

        }
    }

    public class Registers : RegistersBase
    {
        // integer (fixed-point) registers
        public Registers32 X = new Registers32(32, is_int_reg: true); // int 32
        public Registers32 F = new Registers32(32); // float 32, 64 128

        private RegisterInfo? registerInfo;

        /// <summary>
        /// The as cast yields null instead of throwing when the stored reference is not a
        /// FetchedInstruction.
        /// </summary>
        public new FetchedInstruction? fetchedInstruction // override the fetchedinstruction in registers to include the 
                                                         // loaded command for debugging
        {
            get
            {
                return fetchedInstructionRef as FetchedInstruction;
            }
        }

        public Registers()
        {

        }

        internal void Clear()
        {
            // Zero out all the registers
            X.Clear();
            F.Clear();
        }
        /// <summary>
        /// The first call adds X0 to X31, an empty RegisterDetail as a separator, then F0 to F7.
        /// Later calls look up X0 to X31 and F0 to F31 by name and update the stored value. The
        /// null check skips names the lookup does not find, and since nothing is added after the
        /// first call, the listing still ends at F7.
        /// </summary>
        public override RegisterInfo GetRegisterInfo()
        {
            RegisterDetail? reg = null;

            if (registerInfo == null)
            {
                string spaceFormat = "";
                registerInfo = new RegisterInfo();
                registerInfo.Flags = "";

                for (int i = 0; i < 32; i++)
                {
                    registerInfo.AddRegister(new RegisterDetail("X" + i.ToString(), X[i], spaceFormat));
                }
                registerInfo.AddRegister(new RegisterDetail());
                for (int i = 0; i < 8; i++)
                {
                    registerInfo.AddRegister(new RegisterDetail("F" + i.ToString(), F[i], spaceFormat));
                }
            }
            else
            {
                registerInfo.Flags = "";
                for (int i = 0; i < 32; i++)
                {
                    reg = registerInfo.GetRegisterByName("X" + i.ToString());
                    if (reg != null)
                        reg.registerValue = X[i];
                }
                for (int i = 0; i < 32; i++)
                {
                    reg = registerInfo.GetRegisterByName("F" + i.ToString());
                    if (reg != null)
                        reg.registerValue = F[i];
                }
            }

            return registerInfo;
        }

    }

}
