/*
 * Holds the 6809 CPU state: accumulators A and B (also read together as D), index, stack and
 * direct-page registers, the eight condition-code flags as separate bools, SYNC and CWAI wait
 * states, and scratch fields for the instruction being executed. The flags convert to and from a
 * packed byte, with E in bit 7 down to C in bit 0, and to a letter string where uppercase means
 * set. The Set helpers store a value and update Z and N from it.
 */
using Emulated.HW.Common.CPU;
using Emulated.Lib;

namespace Emulated.HW.Motorola.CPU.MC6809
{
	public class Registers : RegistersBase
	{
		public byte A;
		public byte B;
		public ushort X;
		public ushort Y;
		public ushort S;
		public ushort U;
		public byte DP;
		public ushort D
		{
			// A is the high byte and B the low byte; A 0x12 with B 0x34 reads as 0x1234.
			get => (ushort)((A << 8) | B);
			set
			{
				B = (byte)(value & 0xFF);
				A = (byte)(value >> 8 & 0xFF);
			}
		}
		public bool WaitingForSync;
		public bool WaitingForCWAI;
		public bool NMIWasPrevious;

		public FetchedInstruction fetchedInstruction => fetchedInstructionRef as FetchedInstruction;
		public bool CC_E;
		public bool CC_F;
		public bool CC_H;
		public bool CC_I;
		public bool CC_N;
		public bool CC_Z;
		public bool CC_V;
		public bool CC_C;

		public ushort FetchedValue;
		public ushort StoredValue;
		public bool StoredFlag;
		public bool FetchedFlag;

		public string FetchedName = string.Empty;
		public uint AddressAbsolute = 0xFFFF;
		public ushort AddressRelative;
		public byte post;
		public byte cycles { get => Cycles; set => Cycles = value; }


		public Registers() : base()
		{
			ResetRegs();
		}

		public void ResetRegs()
		{
			A = B = 0;
			X = Y = S = U = 0;
			DP = 0;
			PC = 0;
			CC_E = CC_F = CC_H = CC_I = CC_N = CC_Z = CC_V = CC_C = false;
			CC_I = CC_F = true;
			fetchedInstructionRef = null;
			Cycles = 0;
			TotalInstructionsExecuted = 0;
			Crashed = false;
			CpuStopped = false;
			ClearAllIrqFlags();
			WaitingForSync = false;
			WaitingForCWAI = false;
			NMIWasPrevious = false;
		}

		public override RegisterInfo GetRegisterInfo()
		{
			RegisterInfo ri = new RegisterInfo();
			ri.Flags = CalculateFlagsAsString();
			ri.AddRegister(new RegisterDetail("PC", (ushort)PC));
			ri.AddRegister(new RegisterDetail("A", A));
			ri.AddRegister(new RegisterDetail("B", B));
			ri.AddRegister(new RegisterDetail("X", X));
			ri.AddRegister(new RegisterDetail("Y", Y));
			ri.AddRegister(new RegisterDetail("U", U));
			ri.AddRegister(new RegisterDetail("S", S));
			ri.AddRegister(new RegisterDetail("DP", DP));
			return ri;
		}

		public string CalculateFlagsAsString()
		{
			return (CC_E ? "E" : "e") + (CC_F ? "F" : "f") + (CC_H ? "H" : "h") + (CC_I ? "I" : "i") + (CC_N ? "N" : "n") + (CC_Z ? "Z" : "z") + (CC_V ? "V" : "v") + (CC_C ? "C" : "c");
		}

		internal byte CalculateFlagsToByte()
		{
			return (byte)((CC_E ? 0x80 : 0) | (CC_F ? 0x40 : 0) | (CC_H ? 0x20 : 0) | (CC_I ? 0x10 : 0) | (CC_N ? 0x08 : 0) | (CC_Z ? 0x04 : 0) | (CC_V ? 0x02 : 0) | (CC_C ? 0x01 : 0));
		}

		internal void SetFlagsFromByte(byte flags)
		{
			CC_E = ((flags & 0x80) != 0);
			CC_F = ((flags & 0x40) != 0);
			CC_H = ((flags & 0x20) != 0);
			CC_I = ((flags & 0x10) != 0);
			CC_N = ((flags & 0x08) != 0);
			CC_Z = ((flags & 0x04) != 0);
			CC_V = ((flags & 0x02) != 0);
			CC_C = ((flags & 0x01) != 0);
		}


		public void SetA(byte value)
		{
			SetReg(ref A, value);
		}

		public void SetB(byte value)
		{
			SetReg(ref B, value);
		}

		public void SetX(ushort value)
		{
			SetRegW(ref X, value);
		}

		public void SetY(ushort value)
		{
			SetRegW(ref Y, value);
		}

		internal void SetReg(ref byte reg, int value)
		{
			// The int is cut to 8 bits before the tests, so 0x100 stores 0 and sets Z.
			reg = (byte)value;
			CC_Z = reg == 0;
			CC_N = (reg & 0x80) != 0;
		}

		internal void SetRegW(ref ushort reg, int value)
		{
			// The int is cut to 16 bits first; 0x18000 stores 0x8000, leaving Z clear and N set.
			reg = (ushort)value;
			CC_Z = reg == 0;
			CC_N = (reg & 0x8000) != 0;
		}



	}
}
