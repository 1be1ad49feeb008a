using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.Lib;

namespace Emulated.HW.DEC.CPU.PDP11
{

	/// <summary>
	/// Register file for one emulated CPU. Construct it only with a CpuType; the parameterless
	/// constructor always throws.
	/// </summary>
	public class Registers : RegistersBase
	{
		/// <summary>
		/// Mode numbers index MMU.StackPointer and the first dimension of the page registers, so
		/// they must stay within 0..3.
		/// </summary>
		public const byte MODE_KERNEL = 0;
		public const byte MODE_SUPER = 1;
		public const byte MODE_UNUSED = 2;
		public const byte MODE_USER = 3;
		public const byte Kernel = MODE_KERNEL;
		public const byte Supervisor = MODE_SUPER;
		public const byte User = MODE_USER;

		// Internal states of the Register set.

		// Register set within different modes
		public enum STATE
		{
			RUN , RESET , WAIT , HALT
		}

		public STATE runState { get; set; }= STATE.HALT;

		/// <summary>
		/// Stack length limit of 11/35/40
		/// 
		/// If overflow, trap to 4/0
		/// </summary>
		public ushort StackLimit { get; set; } = 0xFF;


		/// <summary>
		/// Starts at -1, which no real PSW value would be confused with.
		/// </summary>
		public int trapPSW { get; set; }= -1;
		public ushort[] R = new ushort[8];

		public CpuTrapFlags TrapFlags = new CpuTrapFlags();

		// MMU
		public RegistersMMU MMU = new RegistersMMU();

		// FPP
		public RegistersFPP FPP = new RegistersFPP();

		// Note: 16bit CPUs can't access address range > 16 bit.
		// The 18bit CPUs can access the 11/70 style unibus map
		// All that within a 22 bit address range.
        public override uint PC { get
			{
				return R[7];
			}
			set
			{
				// If we are in a odd address, no go.
				if ((value&1) != 0)
				{
					// Odd values are dropped silently and the PC keeps its old value. writePC does
					// not perform this check.
					return;
				}
				// Only the low 16 bits are kept, so a value such as 0x1_0002 ends up as 0x0002.
				R[7] = (ushort)value;
			}
        }
		public ushort SP
		{
			get
			{
				return R[6];
			}
            set
			{
				R[6] = value;
			}
        }


		/// <summary>
		/// If a BUS is being displayed, the data will be displayed here
		/// </summary>
		public ushort displayAddress { get; set; } = 0;

		/// <summary>
		/// If a BUS is being displayed, the data will be displayed here
		/// </summary>
		public ushort displayDataPaths{ get; set; } = 0;

		/// <summary>
		/// If a BUS is being displayed, the data will be displayed here
		/// </summary>
		public ushort displayPhysical { get; set; } = 0;

		/// <summary>
		/// If a BUS is being displayed, the data will be displayed here
		/// </summary>
		public ushort displayRegister { get; set; } = 0;

		public ushort switchRegister { get; set; } = 0;

		public CpuType cpuType { get; set; }
		/// <summary>
		/// Resets the I/O-page registers only; the general registers and PSW are left unchanged.
		/// </summary>
		internal void ResetIoPage()
		{
			this.PIR = 0;
			this.StackLimit = 0xFF;
			this.MicroprogramBreak = 0;
			this.CPUError = 0;

			this.TrapFlags.Clear();

			// Reset the MMU registers
			this.MMU.MMR0 = 0;
			this.MMU.MMR3 = 0;

			// MMR0 has just been cleared, so kernel mode is forced so that later accesses do not
			// use a stale user or supervisor mode.
			this.SetActiveMMUMode(Registers.MODE_KERNEL);

			this.MMU.LastPage = 0;
		}

		#region PSW aka CPU flags

		public bool CC_T { get; set; }
		public bool CC_N { get; set; }
		public bool CC_Z { get; set; }
		public bool CC_V { get; set; }
		public bool CC_C { get; set; }

		// Processor Status Word. PSW is memory mapped.
		public ushort PSW { get; set; }

		/// <summary>
		/// The current process priority, based on the PSW 
		/// </summary>
		public byte PSW_priority { get
			{
				return (byte)((PSW >> 5) & 7);
			}
		}
		/// <summary>
		/// Access mode based on the PSW, context switch
		/// </summary>
		public byte PSW_cm {
			get
			{
				return (byte)((PSW >> 14) & 3);
			}
		}

		public void SetPSW_cm( byte mode)
		{
			// Clears bits 15..14 and keeps the rest. The mode is not masked, so it must be 0..3 or
			// it will spill into other PSW bits.
			PSW = (ushort) (PSW & 0b0011_1111_1111_1111);
			PSW = (ushort) (PSW | ((ushort)mode << 14));
		}
		/// <summary>
		/// _PSW Access mode based on PSW, previous mode
		/// </summary>
		public byte PSW_pm
		{
			get{ return (byte)((PSW >> 12) & 3); }
		}

		/// <summary>
		/// _PSW current REG set
		/// </summary>
		public byte PSW_rs {
			// Bit 11 selects which bank of R0..R5 is live. setPSW swaps the banks when this bit
			// changes.
			get{ return (byte)((PSW >> 11) & 1); }
		}

		/// <summary>
		/// Previous mode flag for instructions decoding 
		/// </summary>
		public byte PSW_fpd
		{
			get { return (byte)((PSW >> 8) & 1); }
		}

		public bool PSW_TraceTrapEnabled
		{
			get { return (((PSW>>4) & 1)!=0); }
		}

		public bool PSW_RegsetEnabled
		{
			get { return ((PSW & 0b0000_1000_0000_0000) != 0); }
		}

		#endregion

		#region CPU_MODE or ActiveMMUMode...
		byte _activeMMUMode = 0;

		public void SetActiveMMUMode(byte mode)
		{
            _activeMMUMode = mode;
        }
		/// <summary>
		/// active MMU mode.
		/// </summary>
		public byte ActiveMMUMode{ get { return _activeMMUMode; } }
		/// <summary>
		/// Used for the previous-mode access instructions. PSW_RestoreCurrentMode must follow, or
		/// later accesses stay in the previous mode.
		/// </summary>
		public void PSW_UsePreviousMode()
		{
			_activeMMUMode = this.PSW_pm;
        }

		public void PSW_RestoreCurrentMode()
		{
			_activeMMUMode = this.PSW_cm;
		}

		byte saveCM;

		#endregion


		#region IO mapped registers. Note that CPU, MMU (and other handlers), need access.

		/// <summary>
		/// 177572 - Used for automated timing
		/// </summary>
		public ushort MicroprogramBreak { get; set; }
		public ushort PIR { get; set; }

		// If bit 15,14,7,6 is set, we have crashed.
		public const byte CPUError_IllegalHalt = 0x80;
		public const byte CPUError_OddAddress = 0x40;
		public const byte CPUError_NoneExistentMemory = 0x20;
		public const byte CPUError_UNIBUSTimeout = 0x10;
		public const byte CPUError_YellowZone = 0x08;
		public const byte CPUError_RedZone = 0x04;
		/// <summary>
		/// 177766 - Mostly a bug-check register. 
		/// </summary>
		public ushort CPUError { get; set; }

		public byte PIR_PIA_high
		{
			get
			{
				return (byte)((PIR >> 5) & 7);
			}
		}

		public byte PIR_PIA_lo
		{
			get
			{
				return (byte)((PIR >> 1) & 7);
			}
		}

		public void setPIR(ushort newPIR)
		{
			// Only bits 15..9 are request bits. Everything the caller passes in the lower byte is
			// discarded before the PIA field is rebuilt.
			newPIR = (ushort) (newPIR & 0xFE00);
			
			if (newPIR != 0)
			{
				// Adds 34 (0x22) once for each bit position up to the highest request. Example:
				// request bit 9 only gives a=1, one pass, 0x0200+0x22 = 0x0222.
				int a = newPIR >> 9;
				do
				{
					newPIR += 34;
					a = a >> 1;
				} while (a != 0);
				// Any pending request raises the IRQ flag at once. Writing zero does not clear an
				// IRQ that is already pending.
				TrapFlags.IRQ = true;
			}
			PIR = newPIR;
		}

		#endregion

		#region FLAGS for the current op-code. The MMU sets these, and once memory has been read, or before memory will be written, the CPU will pick these up.

		public int SourceValue; // getSourceValue will fetch data (possibly MMU.readMemory)
        public int DestinationValue; // setDestinationValue will set after write (possibly MMU.writeMemory)

        public int DestinationFetchedValue;

        // Required because we are dealing with 16bit words in an 8bit byte machine.
        public bool DestinationStoredFlag;
        public bool SourceReadFlag;
        public bool DestinationReadFlag;

		// Note that we can only see 2^16 address space. MMU translation can load into other locations.

        /// <summary>
        /// 16 bit mode offset address after translation.
        /// </summary>
        public int AddressRelative;

        /// <summary>
        /// Pending interrupts, keyed by ushort. setPSW uses a non-empty queue to decide between
        /// immediate and delayed IRQ.
        /// </summary>
        public System.Collections.Generic.Dictionary<ushort, InterruptQueueElement> interruptQueue = new System.Collections.Generic.Dictionary<ushort, InterruptQueueElement>();

        public ushort[] controlReg = new ushort[15];

        public string SourceMemoryName = string.Empty;
        public string DestinationMemoryName = string.Empty;

        public int SourceAddressAbsolute = -1;
        public int DestinationAddressAbsolute = -1;

        public FetchedInstruction? fetched;
		public byte cycles;
        #endregion

		/// <summary>
		/// Must run before each opcode. Otherwise the read/stored flags from the last instruction
		/// would be taken as already done.
		/// </summary>
		internal void ClearRegsBeforeNextOpcode()
		{
			DestinationValue = 0;
			DestinationFetchedValue = 0;
			DestinationStoredFlag = false;
			DestinationReadFlag = false;
			DestinationMemoryName = string.Empty;
			SourceValue = 0;
			SourceReadFlag = false;
			SourceMemoryName = string.Empty;
		}

        public Registers()
		{
			// Guards the CPU-specific defaults, which need a type.
			throw new Exception("Cannot be initialized without CpuType");
		}

		public Registers( CpuType cpuType)
		{
			// ResetRegs runs before cpuType is assigned, so it must not depend on the model.
			ResetRegs();
			this.cpuType = cpuType;
            this.SetCpuDefaults();
        }
		
		public void ResetRegs()
		{
			for (int i=0; i<8; i++)
			{ 
				R[i] = 0;
				MMU.R_alt[i] = 0;
			}

			this.CPUError=0;

			// SP and PC both start at 0xC000 after a reset.
			R[6] = 0xC000;
			R[7] = 0xC000;

			CC_N = CC_Z = CC_V = CC_C = false;

			// CPU STAT
			PIR = 0;

			// A mode change here swaps in a saved stack pointer, so SP is set again afterwards.
			setPSW( 0);
			R[6] = 0xC000;
			
			StackLimit = 0xff;

            fetched = null;
            Cycles = 0;
			TotalInstructionsExecuted = 0;
			Crashed = false;
            runState = STATE.RUN;

			ClearAllIrqFlags();
			SetActiveMMUMode(Registers.MODE_KERNEL);

			// Clears R_alt and the per-mode stack pointers a second time. That is harmless here
			// because the PSW is now in kernel mode with register set 0.
			MMU.Reset();

			TrapFlags.Clear();

			displayAddress = 0;
			displayDataPaths = 0;
			displayPhysical = 0;
			displayRegister = 0;
		}

		public static readonly string[] registerName = new string[] { "R0", "R1", "R2", "R3", "R4", "R5", "SP", "PC" };
		public static readonly string[] fppName = new string[] { "F0", "F1", "F2", "F3", "F4", "F5","?6","?7" };

		/// <summary>
		/// See <see cref="ReadPSW"/>
		/// </summary>
		/// <param name="priority">0-7</param>
		public void setPSWPriority(byte priority)
		{
            // Keeps the mode, register-set and condition bits and clears the priority field before
            // the new priority is inserted.
            int newPSW = ReadPSW() & 0b1111_1000_0001_1111;
			newPSW = newPSW | ((priority & 7) << 5);
			this.setPSW( (ushort) newPSW);
			// Priority changes only deliver interrupts after one more instruction, through
			// IRQ_DELAY.
			TrapFlags.SetDelayedIRQ();
		}

		/// <summary>
		/// PSW , the flags of the CPU status. <seealso cref="ReadPSW"/>
		/// </summary>
		/// <param name="newPSW"></param>
		public void setPSW(ushort newPSW)
		{
			// Bits 8..10 are not kept
			newPSW = (ushort) (newPSW & (0b1111_1000_1111_1111));

			// The register banks are switched.
			if (((newPSW ^ PSW) & 0b0000_1000_0000_0000) != 0)
			{
				byte i;
				ushort t;

				// Only R0..R5 are banked. SP is handled per mode below, and PC is shared.
				for (i = 0; i <= 5; i++)
				{
					t = R[i];
					R[i] = MMU.R_alt[i];
					MMU.R_alt[i] = t;
				}
			}

			byte oldMode = this.PSW_cm;
			byte newMode = (byte) ( (newPSW >> 14) & 0b0011);
			this.SetActiveMMUMode( newMode);

			// This must compare against the old PSW before it is overwritten. Each mode keeps its
			// own SP in MMU.StackPointer.
			if (oldMode != newMode)
			{
				MMU.StackPointer[oldMode] = R[6];	// save old mode's stack
				R[6] = MMU.StackPointer[newMode];	// restore new mode's stack
			}

			PSW = newPSW;
			// All MMU contexts will use the same PS
			CC_T = ((PSW & 0b0000_0000_0001_0000) != 0);
			CC_N = ((PSW & 0b0000_0000_0000_1000)!=0);
			CC_Z = ((PSW & 0b0000_0000_0000_0100)!=0);
			CC_V = ((PSW & 0b0000_0000_0000_0010)!=0);
			CC_C = ((PSW & 0b0000_0000_0000_0001)!=0);

            // If interrupts are already queued, they fire at once. Otherwise IRQ_DELAY is armed
            // for the next instruction.
            TrapFlags.IRQ_DELAY = TrapFlags.IRQ = false;
			if (interruptQueue.Count > 0)
			{
                TrapFlags.IRQ =  true;
            }
			else
			{
                TrapFlags.IRQ_DELAY = true;
            }
        }

		public override void ClearHalt()
		{
            this.Crashed = false;
            this.runState = STATE.RUN;
        }

		/// <summary>
		/// Sets the PC, in the current mode.
		/// </summary>
		/// <param name="address"></param>
		public void writePC(ushort address)
		{
			// The odd-address check in the PC setter is bypassed here.
			this.R[7] = (ushort) (address & 0xFFFF);
		}

        /// <summary>
        /// PSW = Program Status Word. It contains the flags+FP and other modes for the state of the CPU. 
        /// 
        /// This will return the current state of the CPU CC flags.
        /// </summary>
        /// <returns></returns>
        public ushort ReadPSW()
        {
            ushort a = 0;
            if (CC_T)
                a |= 0b0000_0000_0001_0000;
            if (CC_N)
                a |= 0b0000_0000_0000_1000;
            if (CC_Z)
                a |= 0b0000_0000_0000_0100;
            if (CC_V)
                a |= 0b0000_0000_0000_0010;
            if (CC_C)
                a |= 0b0000_0000_0000_0001;
            // Writes the live flag values back into PSW. The mask keeps bits 15..11 and 7..5 and
            // clears the stale flag bits and bits 8..10.
            this.PSW = (ushort)((PSW & 0b1111_1000_1110_0000) | a);
			return PSW;
        }

        /// <summary>
        /// A compact way to look at the mode, priority and condition codes.
        /// </summary>
        /// <returns>String like "M0 P7 tnZvc", upper case letters are set flags.</returns>
        public string CalculateFlagsAsString()
        {
			return $"M{this.ActiveMMUMode} " + // mode
				$"P{this.PSW_priority} " + // setPSWPriority
				((this.CC_T == true) ? "T" : "t") +
				((this.CC_N == true) ? "N" : "n") +
				((this.CC_Z == true) ? "Z" : "z") +
                ((this.CC_V == true) ? "V" : "v") +
                ((this.CC_C == true) ? "C" : "c");
        }

        /// <summary>
        /// Byte write that sets Z and N from bit 7 only. V and C are left for the caller.
        /// </summary>
        internal void SetReg(ref byte reg, int value)
		{
            reg = (byte) value;
            CC_Z = (reg == 0);
            CC_N = ((reg & 0b1000_0000) != 0);
        }

        internal void SetRegW(ref ushort reg, int value)
        {
            reg = (ushort)value;
            CC_Z = (reg == 0);
            CC_N = ((reg & 0b1000_0000_0000_0000) != 0);
        }

        RegisterInfo? registerInfo = null;

		/// <summary>
		/// The RegisterInfo is built once and then only its values are updated. Register names must
		/// match registerName for the lookups to succeed.
		/// </summary>
		public override RegisterInfo GetRegisterInfo()
		{
			RegisterDetail reg;
			string name;

			if (registerInfo == null)
			{
				name = "";
				registerInfo = new RegisterInfo();
                registerInfo.Flags = CalculateFlagsAsString() ;
                for (int i =0; i<8; i++)
				{
					name = "";
					// Example: CalculateFlagsAsString gives "M0 P7 tnZvc" when in kernel mode, at
					// priority 7, with only Z set.
					registerInfo.AddRegister( new RegisterDetail(registerName[i]??"", this.R[i], name));
                }

                registerInfo.AddRegister(new RegisterDetail("PSW", this.PSW, name));
                registerInfo.AddRegister(new RegisterDetail("Mode", this.ActiveMMUMode, name));

				registerInfo.AddRegister(new RegisterDetail("MMR0", this.MMU.MMR0, name));
                registerInfo.AddRegister(new RegisterDetail("MMR1", this.MMU.MMR1, name));
                registerInfo.AddRegister(new RegisterDetail("MMR2", this.MMU.MMR2, name));
                registerInfo.AddRegister(new RegisterDetail("MMR3", this.MMU.MMR3, name));
            }
			else
			{
                registerInfo.Flags = CalculateFlagsAsString();
                for (int i = 0; i < 8; i++)
                {
					reg = registerInfo.GetRegisterByName(registerName[i] ?? "");
					if (reg != null)
					{
						reg.registerValue = R[i];
					}
                }
				reg = registerInfo.GetRegisterByName("PSW");
				if (reg != null)
				{
					reg.registerValue = PSW;
				}
                reg = registerInfo.GetRegisterByName("Mode");
                if (reg != null)
                {
                    reg.registerValue = ActiveMMUMode;
                }

                reg = registerInfo.GetRegisterByName("MMR0");
                if (reg != null)
                {
                    reg.registerValue = MMU.MMR0;
                }
                reg = registerInfo.GetRegisterByName("MMR1");
                if (reg != null)
                {
                    reg.registerValue = MMU.MMR1;
                }
                reg = registerInfo.GetRegisterByName("MMR2");
                if (reg != null)
                {
                    reg.registerValue = MMU.MMR2;
                }
                reg = registerInfo.GetRegisterByName("MMR3");
                if (reg != null)
                {
                    reg.registerValue = MMU.MMR3;
                }
            }

			return registerInfo;
        }

		/// <summary>
		/// Models not listed keep the RegistersCPUConfig defaults, with HasMFPT left false.
		/// </summary>
		private void SetCpuDefaults()
		{
            this.cpuConfig = new RegistersCPUConfig();
            this.cpuConfig.CpuName = this.cpuType.ToString();

            switch (this.cpuType)
            {
                case CpuType.PDP_1170:
                    cpuConfig.HasMFPT = false;
                    cpuConfig.HasUnibusMap = true;
                    break;
                case CpuType.PDP_1145:
                    cpuConfig.HasUnibusMap = false;
                    break;
            }
        }

		public RegistersCPUConfig cpuConfig { get; internal set; } 
    }
	//--------
	/// <summary>
	/// FP11 number, stored in 4 consecutive words.
	/// Every numeric value is split in 3 components:
	///    SIGN COMPONENT - 1 bit
	///    EXPONENT COMPONENT - 8 bits
	///    FRACTION COMPONENT - 55 bits
	/// </summary>
	public class FPPNumber
	{

		public int[] fnum;

		public FPPNumber()
		{
			this.fnum = new int[4];
		}

		/// <summary>
		/// Clears words [0..precisionLength-1], so precisionLength must be between 0 and 4.
		/// </summary>
		public void fppZero(int precisionLength)
		{
			for (int i = precisionLength - 1; i >= 0; i--)
			{
				fnum[i] = 0;
			}
		}

		public override string ToString()
		{
			return $"{Numeric.Num2Str(fnum[0],4)} {Numeric.Num2Str(fnum[1],4)} {Numeric.Num2Str(fnum[2],4)} {Numeric.Num2Str(fnum[3],4)}";
		}
	}

	public class RegistersFPP
	{
		public static int FPPsignMask = 0x8000;
		public static int FPPexpBias = 128;
		public static int FPPexpMask = 0x7F80; // with 8 bits
		public static int FPPexpShift = 7;
		public static int FPPhiddenMask = 0x0080;
		public static int FPPfractionMask = 0x007F;
		public static int FPPwordCount = 4;
		public static int FPPwordBase = 65536;
		public static int FPPwordMask = 65535;
		public static int FPPwordBits = 16;


        public ushort FPS { get; set; }
        public ushort FEA { get; set; }
        public ushort FEC { get; set; }

        public uint fppInstructionPC;
		public int precisionLength = FPPwordCount;


		//FPP Atrributes
		public int modeLength;
		public FPPNumber scratch;
		public FPPNumber[] AC;
		// other attributes
		public int[]? result;

        public RegistersFPP()
		{
			this.fppInstructionPC = 0 ;
			// Seven entries: six working words plus one for the sign.
			this.result = new int [7]; // 6 + sn 
			scratch = new FPPNumber();
			AC = new FPPNumber[6];
			for(int i =0; i<6; i++)
			{
				this.AC[i] = new FPPNumber();
			}
		}

		
	}
	public class RegistersMMU
	{

		/// <summary>
		/// R_alt holds whichever R0..R5 bank is not live. Indices 6 and 7 are never swapped.
		/// </summary>
		public ushort[] R_alt = new ushort[8];
		/// <summary>
		/// One saved SP per mode, indexed by the MODE_ constants.
		/// </summary>
		public ushort[] StackPointer = new ushort[4];

		// Paging
		public uint[,] PageAddressRegister = new uint[4,16];
		public uint[,] PageDescriptorRegister = new uint[4,16];
        // If the model has the UNIBUS MMU extension, 
        // this gets formatted and handled by the MMU class.
        public uint[] UnibusMap = new uint[32];

        /// <summary>
        /// IO address for 16bit mode
        /// </summary>
        public const int IOBASE_16BIT = 0xE000;
        /// <summary>
        /// IO address for 18bit mode
        /// </summary>
        public const int IOBASE_18BIT = 0x3E000;
        /// <summary>
        /// IO address for 22bit mode
        /// </summary>
        public const int IOBASE_22BIT = 0x3FE000;
        /// <summary>
        /// IO address for Unibus.
        /// </summary>
        public const int IOBASE_UNIBUS = 0x3C0000;
		/// <summary>
		/// Maximum memory size
		/// </summary>
		public const int MAX_MEMORY = 3915776;

		/// <summary>
		/// Access codes: the low nibble is the size in bytes, and bits 4..5 mark read and write.
		/// </summary>
		public const ushort MMU_READ = 0x10;
        public const ushort MMU_WRITE = 0x20;
        public const ushort MMU_LENGTH_MASK = 0x000F;
        public const ushort MMU_LENGTH_EVEN = 0x000E;
        public const ushort MMU_BYTE = 1;
        public const ushort MMU_WORD = 2;
        public const ushort MMU_BYTE_READ = (MMU_BYTE | MMU_READ);
        public const ushort MMU_WORD_READ = (MMU_WORD | MMU_READ);
        public const ushort MMU_BYTE_WRITE = (MMU_BYTE | MMU_WRITE);
        public const ushort MMU_WORD_WRITE = (MMU_WORD | MMU_WRITE);
        public const ushort MMU_BYTE_MODIFY = (MMU_BYTE | MMU_WRITE | MMU_READ);
        public const ushort MMU_WORD_MODIFY = (MMU_WORD | MMU_WRITE | MMU_READ);

		public const ushort MMR0_FREEZE = 0xE000;
        public const ushort MMR0_UPDATE_MASK = 0xF0FE;
        public const ushort MMR0_UNUSED = 0x0C00;
        public const ushort MMR0_FLAG_TRAP = 0x1000;
        public const ushort MMR0_FLAG_INSTRUCTION_COMPLETE = 0x80;

		public const int MMR3_ENABLE_UNIBUS_MAP = 1 << 5;
        public const int MMR3_ENABLE_22_BIT = 1 << 4;
        public const int MMR3_KERNEL = 1 << 2;
        public const int MMR3_SUPERVISOR = 1 << 1;
        public const int MMR3_USER = 1 << 0;

        public ushort MMR0 { get; set; }

        public bool MMR0_RelocationEnabled
        {
            get
            {
                return (MMR0 & 1) != 0;
            }
        }
        public bool MMR0_DestinationModeEnabled
        {
            get
            {
                return (MMR0 & 0b1_0000_0000) != 0;
            }
        }
        public bool MMR0_MemoryManagemenEnabled
        {
            get
            {
                return (MMR0 & 0b10_0000_0000) != 0;
            }

        }
        public byte MMR0_Page
        {
            get
            {
                return (byte)((MMR0 >> 1) & 0b111 );
            }
        }

        public bool MMR0_UpdateAllowed
        {
            get
            {
                return (MMR0 & MMR0_FREEZE) == 0;
            }
        }

        public void setMMR0(ushort newMMR0)
        {
            newMMR0 = (ushort)(newMMR0 & ~MMR0_UNUSED);
            if (newMMR0 != MMR0)
            {
                ushort frozenPage = 0;
                // On the transition into a frozen state, the live page number is captured once.
                // Later writes while frozen do not capture it again.
                if ((newMMR0 & MMR0_FREEZE) != 0 && MMR0_UpdateAllowed)
                {
                    frozenPage = (ushort)(LastPage << 1);
                }
                MMR0 = newMMR0;
                // Masking with 0xF381 drops the written page bits, so LastPage is 0 after a write.
                // Unless the write froze MMR0, getMMR0 rebuilds the page field on read; a freezing
                // write keeps the captured page in MMR0.
                newMMR0 = (ushort)(newMMR0 & 0xF381);
                MMR0 = (ushort)(newMMR0 | frozenPage);
                LastPage = (ushort)((newMMR0 >> 1) & 0b11_1111);
            }
        }

        internal ushort getMMR0()
        {
            ushort value = MMR0;
            if (MMR0_UpdateAllowed)
            {
                // While not frozen, reads report LastPage in bits 1..6. When frozen, the captured
                // value is returned.
                value = (ushort)((MMR0 & 0xF381) | (LastPage << 1));
            }
            return value;
        }

        public ushort MMR1 { get; set; }
		public ushort MMR2 { get; set; }
		public ushort MMR3 { get; set; }

		public ushort LastPage { get; set; }


        public bool MMR3_UnibusMapEnabled
        {
            get
            {
                return (MMR3 & MMR3_ENABLE_UNIBUS_MAP) != 0;
            }
        }
        public bool MMR3_22BitModeEnabled
        {
            get
            {
                return (MMR3 & MMR3_ENABLE_22_BIT) != 0;
            }
        }

        internal ushort getMMR2()
        {
            return MMR2;
        }

        public void setMMR3(ushort newMMR3)
        {
            if (MMR3 != newMMR3)
            {
                MMR3 = newMMR3;
            }
        }

        public ushort getMMR3()
        {
            return MMR3;
        }

        public RegistersMMU()
		{
			Reset();
		}

        /// <summary>
        /// If we have a unibus map.
        /// </summary>
        /// <param name="addr"></param>
        public void writeUnibusMapping(uint addr, ushort data)
        {
            // Each map entry covers two word addresses: an even word for the low half and an odd
            // word for the high half. Example: addr 6 gives pageAddr 3, which is index 1, high
            // half.
            uint pageAddr = (addr >> 1) & 0b111111;
            uint pageIdx = pageAddr >> 1;

            if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
            {
                Logger.Log($"UnibusMap Write: idx={pageIdx}, data={Numeric.Num2Str(data, 4)}", Logger.LogLevel.Debug);
            }

            // High bits of the 22bit physical address
            if ((pageAddr & 1) != 0)
            {
				// MMR3_ENABLE_22_BIT (16) is used here as the shift, which moves the six data bits
				// into bits 16..21.
				UnibusMap[pageIdx] = (UnibusMap[pageIdx] & 0xFFFF) | ( (uint)(data & 0b0011_1111) << MMR3_ENABLE_22_BIT);

            }
            else
            {
                // Bit 0 of the low half is always cleared, so mapped addresses are word aligned.
                UnibusMap[pageIdx] = (uint)((UnibusMap[pageIdx] & 0xFFFFFFFF_FFFF0000) | ((uint)(data& 0b1111_1111_1111_1110))) ; // low 16 bit of the 22bit physical address
            }
        }
		public ushort readUnibusMapping(uint addr)
		{
            ushort retval = 0;
            uint pageAddr = (addr >> 1) & 0b111111;
            uint pageIdx = pageAddr >> 1;
			uint raw = UnibusMap[pageIdx];

            // High bits of the 22bit physical address
            if ((pageAddr & 1) != 0)
            {
				retval = (ushort) (raw >> MMR3_ENABLE_22_BIT);

            }
            else
            {
                retval = (ushort) (raw & 0xFFFF); // low 16 bit of the 22bit physical address
            }
			return retval;

        }
        internal void Reset()
		{

			// Special variables
			for (int i=0 ; i <8 ; i++)
			{
				R_alt[i] = 0;
			}
			for (int i = 0; i < 4; i++)
			{
				StackPointer[i] = 0;
			}


			 // Paging
			
            for (int mode=0; mode<4; mode++)
                for (int page=0; page<16; page++)
                {
                PageAddressRegister[mode,page] = 0;
                // Descriptors for the unused mode 2 are filled with 0xFFFF. All other modes start
                // at 0.
                PageDescriptorRegister[mode, page] = (mode == Registers.MODE_UNUSED) ? 0xFFFF : (uint) 0;
                }

            for (int i = 0; i < 32; i++)
            {
                this.UnibusMap[i] = 0;
            }

			this.MMR0 = 0;
			this.MMR1 = 0;
			this.MMR2 = 0;
			this.MMR3 = 0;

			this.LastPage = 0;
        }

		internal void SetMMR0(ushort newMMR0)
		{
			newMMR0 = (ushort)(newMMR0 & ~(0b00001100_00000000));
			if (MMR0 != newMMR0)
			{
                MMR0 = newMMR0;
			}
		}

        public void updateMMR1(ushort val)
        {
			if (!MMR0_UpdateAllowed)
			{
				return;
			}
            // MMR1 holds two register-change bytes. A second update shifts the first one into the
            // high byte, so only the last two updates are kept.
            if ((MMR1 & 0xFF) != 0)
            {
                MMR1 = (ushort)(MMR1 << 8);
            }
            MMR1 = (ushort)((MMR1) | (val & 0xFF));
        }

        public void updateMMR1(ushort reg, int changevalue)
        {
			//  Bits 07..03 = change value
			//  Bits 02..00 = register
			ushort value = (ushort)(reg & 0b111);
			if (!MMR0_UpdateAllowed)
			{
				return;
			}

			// A negative change is turned into two's complement in 5 bits. Example: -2 gives 2,
			// then 1, then ~1 & 31 = 30.
			if (changevalue < 0)
			{
				changevalue *= -1;
				changevalue--;
				changevalue = ~changevalue;
				// Only 5 bits for register offset
				changevalue &= 31;
			}

			value |= (ushort)((changevalue & 31) << 3) ;

			updateMMR1(value);
        }

        internal ushort getMMR1()
        {
            ushort value = MMR1;
            if ((value & 0xFF00) != 0)
            {
                // Swaps the bytes so the most recent update appears in the high byte.
                value = (ushort)(((value << 8) | (value >> 8)) & 0xFFFF);
            }
            return value;
        }
    }

}
