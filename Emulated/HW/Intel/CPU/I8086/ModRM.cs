namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// Splits the byte as mm rrr bbb. For example, 0xC8 gives MOD 3, REG 1, RM 0.
    /// </summary>
    public class ModRM
    {
        // 2-bit MOD, 3-bit REG, 3-bit RM 
        public ModMode MOD;
        public int REG;
        public int RM;

        public ModRM(byte b2)
        {
            MOD = (ModMode)((b2 >> 6) & 0x03);
            REG = (b2 >> 3) & 0x07;
            RM = (b2 & 0x07);
        }

        public RegisterField getRegister(DataSize dataSize)
        {
            RegisterField r;
            if (dataSize == DataSize.Bits8)
            {
                r = (RegisterField)REG;
            }
            else
            {
                // Word registers come 8 entries after their byte counterparts in RegisterField, so
                // REG 0 maps to AX and not AL.
                r = (RegisterField)(REG + 8);
            }

            return r;
        }

        /// <summary>
        /// The register named by the RM field when MOD is RegisterOnly.
        /// </summary>
        public RegisterField getRMRegister(DataSize dataSize)
        {
            return (RegisterField)(dataSize == DataSize.Bits8 ? RM : RM + 8);
        }
    }
}
