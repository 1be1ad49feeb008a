/*
 * Holds the MC68KM register state and turns it into a RegisterInfo for display. GetRegisterInfo
 * builds the list on the first call: PC, USP, SSP, a blank entry, D0–D7, another blank, then
 * A0–A7. Later calls only refresh values by looking up each register by name, so the list and its
 * order are fixed after the first call. AddressRegister and DataRegister each wrap eight 32-bit
 * slots indexed 0 to 7.
 */
using System;
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Motorola.CPU.MC68KM
{
    /// <summary>
    /// Register set for the 32-bit core. The status register is held as a 16-bit value.
    /// </summary>
    public class Registers : RegistersBase
    {
        public AddressRegister A = new AddressRegister();
        public DataRegister D = new DataRegister();
        unsafe private void* context;
        public override uint PC { get; set; }
        public uint USP { get; set; }
        public uint SSP { get; set; }
        public ushort StatusRegister { get; set; }
        private RegisterInfo registerInfo;

        public unsafe override RegisterInfo GetRegisterInfo()
        {
            RegisterDetail reg = null;
            if (registerInfo == null)
            {
                // The flags text is the decimal form of StatusRegister; for example, 0x2700
                // becomes "9984". On the first build it is attached to every D and A entry while
                // registerInfo.Flags stays empty; later calls set only registerInfo.Flags.
                string flags = StatusRegister.ToString();
                registerInfo = new RegisterInfo();
                registerInfo.Flags = "";

                registerInfo.AddRegister(new RegisterDetail("PC", PC, ""));
                registerInfo.AddRegister(new RegisterDetail("USP", USP, ""));
                registerInfo.AddRegister(new RegisterDetail("SSP", SSP, ""));
                // Unnamed separator entries; the refresh branch looks registers up only by name,
                // so it never updates them.
                registerInfo.AddRegister(new RegisterDetail());

                for (int i = 0; i < 8; i++)
                {
                    registerInfo.AddRegister(new RegisterDetail($"D{i}", D[i], flags));
                }

                registerInfo.AddRegister(new RegisterDetail());

                for (int i = 0; i < 8; i++)
                {
                    registerInfo.AddRegister(new RegisterDetail($"A{i}", A[i], flags));
                }
            }
            else
            {
                // System registers
                registerInfo.Flags = StatusRegister.ToString();

                reg = registerInfo.GetRegisterByName("PC");
                // A name that is not found is skipped instead of throwing.
                if (reg != null)
                {
                    reg.registerValue = PC;
                }
                reg = registerInfo.GetRegisterByName("USP");
                if (reg != null)
                {
                    reg.registerValue = USP;
                }
                reg = registerInfo.GetRegisterByName("SSP");
                if (reg != null)
                {
                    reg.registerValue = SSP;
                }

                // Data registers

                for (int i = 0; i < 8; i++)
                {
                    reg = registerInfo.GetRegisterByName($"D{i}");
                    if (reg != null)
                    {
                        reg.registerValue = D[i];
                    }
                }

                // Address registers
                for (int i = 0; i < 8; i++)
                {
                    reg = registerInfo.GetRegisterByName($"A{i}");
                    if (reg != null)
                    {
                        reg.registerValue = A[i];
                    }
                }
            }

            return registerInfo;
        }
    }

    public class AddressRegister
    {
        unsafe void* context; // For any external data

        /// <summary>
        /// Exactly eight slots; an index outside 0 to 7 throws IndexOutOfRangeException from the
        /// array.
        /// </summary>
        private uint[] values = new uint[8];

        /// <summary>
        /// The values the core last reported.
        /// </summary>
        public uint this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }

    public class DataRegister
    {
        unsafe void* context; // For any external data

        /// <summary>
        /// Same layout as AddressRegister: eight 32-bit slots, each starting at zero.
        /// </summary>
        private uint[] values = new uint[8];

        /// <summary>
        /// The values the core last reported.
        /// </summary>
        public uint this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }
}
