/*
 * Holds the MC68K register state (eight data and eight address registers, user and supervisor
 * stack pointers, status register) and presents it as a RegisterInfo snapshot. GetRegisterInfo
 * builds that snapshot on its first call and afterwards refreshes the same object's values in
 * place by looking up each register by name.
 */
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    public class Registers : RegistersBase
    {
        /// <summary>
        /// Null until the first GetRegisterInfo call, then reused, so every caller receives the
        /// same object.
        /// </summary>
        private RegisterInfo registerInfo;

        public Registers32 D = new Registers32(8, false);
        /// <summary>
        /// Private, so outside this class the address registers are only visible through
        /// GetRegisterInfo.
        /// </summary>
        private Registers32 A = new Registers32(8, false);



        public FetchedInstruction fetchedInstruction {
            get
            {
                return fetchedInstructionRef as FetchedInstruction;
            }
        }

        public StatusRegister StatusRegister = new StatusRegister();

        /// <summary>
        /// Held as 32-bit values, as the address registers are.
        /// </summary>
        public uint USP { get; set; }
        public uint SSP { get; set; }
 

        /// <summary>
        /// Because of the new modifier, a call made through a RegistersBase reference runs the base
        /// Clear, not this one.
        /// </summary>
        private new void Clear()
        {
            this.D.Clear();
            this.A.Clear();
            this.USP = 0;
            this.SSP = 0;
            this.PC = 0;
            this.StatusRegister.Clear();
        }



        public FetchedInstruction CurrentInstruction { get; internal set; }

        public override RegisterInfo GetRegisterInfo()
        {
            RegisterDetail reg = null;

            // First call lays out 21 entries in a fixed order: PC, USP, SSP, blank separator,
            // D0–D7, blank separator, A0–A7.
            if (registerInfo == null)
            {
                string MyString = "";

                registerInfo = new RegisterInfo();

                registerInfo.Flags = this.StatusRegister.ToString();

                registerInfo.AddRegister(new RegisterDetail("PC", PC, ""));
                registerInfo.AddRegister(new RegisterDetail("USP", USP, ""));
                registerInfo.AddRegister(new RegisterDetail("SSP", SSP, ""));                
                registerInfo.AddRegister(new RegisterDetail());

                for (int i = 0; i < 8; i++) { registerInfo.AddRegister(new RegisterDetail($"D{i}", D[i], MyString)); }

                registerInfo.AddRegister(new RegisterDetail());
                for (int i = 0; i < 8; i++) { registerInfo.AddRegister(new RegisterDetail($"A{i}", A[i], MyString)); }
            }
            else
            {
                // Later calls update only the flags text and values; a name not found is skipped.
                registerInfo.Flags = this.StatusRegister.ToString();

                reg = registerInfo.GetRegisterByName("PC");
                if (reg != null) { reg.registerValue = this.PC; }
                reg = registerInfo.GetRegisterByName("USP");
                if (reg != null) { reg.registerValue = this.USP; }
                reg = registerInfo.GetRegisterByName("SSP");
                if (reg != null) { reg.registerValue = this.SSP; }
                
                for (int i = 0; i < 8; i++)
                {
                    // These names must match the ones created above, or that register silently
                    // stops refreshing.
                    reg = registerInfo.GetRegisterByName($"D{i}");
                    if (reg != null) { reg.registerValue = this.D[i]; }
                }
                for (int i = 0; i < 8; i++)
                {
                    reg = registerInfo.GetRegisterByName($"A{i}");
                    if (reg != null) { reg.registerValue = this.A[i]; }
                }
            }

            return registerInfo;
        }
    }

}
