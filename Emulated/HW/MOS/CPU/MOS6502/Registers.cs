/*
 * Holds the 6502 registers, each status flag as its own boolean, and scratch values for the
 * instruction being run. CalculateFlags packs the flags into a status byte and
 * CalculateFlagsAsString into display text. SetA, SetX and SetY update Z and N from the stored
 * value, as load instructions do.
 */
namespace Emulated.HW.MOS.CPU.MOS6502
{
    public class Registers : Common.CPU.RegistersBase
    {
        public byte A = 0;
        public byte X = 0;
        public byte Y = 0;
        public byte SP = 0;

        public bool N = false;
        public bool V = false;
        public bool B = false;
        public bool D = false;
        public bool I = false;
        public bool Z = false;
        public bool C = false;

        public byte FetchedValue;
        public byte StoredValue;
        public ushort AddressAbsolute;
        public ushort AddressRelative;
        public Instruction? CurrentInstruction = null;

        public string FetchedName = string.Empty;
        public Registers() : base()
        {
            ResetRegs();
        }

        public void ResetRegs()
        {
            A = 0;
            X = 0;
            Y = 0;
            // The stack pointer starts at 0xFD rather than 0.
            SP = 0xFD;

            N = false;
            V = false;
            B = false;
            D = false;
            I = false;
            Z = false;
            C = false;

            PC = 0x00;
            ClearAllIrqFlags();

            Cycles = 0;
            Crashed = false;
            CpuStopped = false;
        }

        /// <summary>
        /// Uppercase means set and lowercase clear, with '-' for the unused bit 5; N and C set give
        /// "Nv-bdizC".
        /// </summary>
        public string CalculateFlagsAsString()
        {
            return (N ? "N" : "n") +
                (V ? "V" : "v") +
                "-" +
                (B ? "B" : "b") +
                (D ? "D" : "d") +
                (I ? "I" : "i") +
                (Z ? "Z" : "z") +
                (C ? "C" : "c");

        }

        public override Common.CPU.RegisterInfo GetRegisterInfo()
        {
            Common.CPU.RegisterInfo ri = new Common.CPU.RegisterInfo();
            ri.Flags = CalculateFlagsAsString();
            ri.AddRegister(new Common.CPU.RegisterDetail("PC", (ushort)PC));
            ri.AddRegister(new Common.CPU.RegisterDetail("A", A));
            ri.AddRegister(new Common.CPU.RegisterDetail("X", X));
            ri.AddRegister(new Common.CPU.RegisterDetail("Y", Y));
            ri.AddRegister(new Common.CPU.RegisterDetail("SP", SP));
            return ri;
        }

        internal byte CalculateFlags()
        {
            // Bit 5 is always 1 and bit 4 follows B; N and Z set with the rest clear give 0xA2.
            return (byte)((N ? 0b10000000 : 0) |
                (V ? 0b01000000 : 0) |
                (1 << 5) |
                (B ? 0b00010000 : 0) |
                (D ? 0b00001000 : 0) |
                (I ? 0b00000100 : 0) |
                (Z ? 0b00000010 : 0) |
                (C ? 0b00000001 : 0));
        }

        public void SetA(int value)
        {
            SetReg(ref A, value);

        }
        public void SetX(int value)
        {
            SetReg(ref X, value);
        }

        public void SetY(int value)
        {
            SetReg(ref Y, value);
        }

        /// <summary>
        /// Only the low 8 bits are kept before the flags are set: 0x100 stores 0 and sets Z, and -1
        /// stores 0xFF and sets N.
        /// </summary>
        internal void SetReg(ref byte reg, int value)
        {
            reg = (byte)value;
            Z = (reg == 0);
            N = (reg & 0x80) != 0;

        }

    }
}
