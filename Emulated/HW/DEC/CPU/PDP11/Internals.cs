/*
 * Holds the PDP-11 types for decoding instructions and showing them as text, plus small records
 * for I/O mapping, queued interrupts and CPU exceptions. Each Instruction turns a short opcode and
 * an instruction type into a Mask/Signature pair. A FetchedInstruction takes a full 16-bit opcode
 * with its matching Instruction and splits out the operand modes, register numbers, branch offsets
 * and condition bits. DisAssembler reads words from MachineMemory and has
 * Instructions.DecodeOpCode decode them. It then formats each operand through DecodeAdressingMode,
 * so one source line is built per instruction, and it moves past any extension words the
 * instruction uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Emulated.HW.Common.Memory;
using Emulated.HW.Common.CPU;
using Emulated.Lib;

namespace Emulated.HW.DEC.CPU.PDP11
{
	/// <summary>
	/// Stores one entry of the I/O map: a start address, a length, a register name and the
	/// delegates that do the access. The index property is never set by either constructor, so it
	/// stays 0 unless assigned later.
	/// </summary>
	internal class iomapper
  {
		// direct access to memory or internal registers. contains lambdas for read and write.
		public uint Address { get; set; }
    public uint Len { get; set; }
    public string RegName { get; set; }
    public ReadDelegate ReadWord { get; set; }
    public WriteDelegate WriteWord { get; set; }
    public string Pdpmodel { get; set; }
    public bool IsMMURegister { get; set; }
    public uint index { get; set; }
    /// <summary>
    /// The model string and the MMU flag are optional and default when left out.
    /// </summary>
    public iomapper(uint address, uint len, string regName, ReadDelegate readWord, WriteDelegate writeWord, string pdpmodel = "", bool isMMUReg = false)
    {
      Address = address;
      Len = len;
      RegName = regName;
      ReadWord = readWord;
      WriteWord = writeWord;
      Pdpmodel = pdpmodel;
      IsMMURegister = isMMUReg;
    }
    /// <summary>
    /// Copies each field except index, so the new entry has index 0. The delegate references are
    /// shared, so both entries call the same read and write code.
    /// </summary>
    public iomapper(iomapper sourceMap)
    {
      Address = sourceMap.Address;
      Len = sourceMap.Len;
      RegName = sourceMap.RegName;
      ReadWord = sourceMap.ReadWord;
      WriteWord = sourceMap.WriteWord;
      Pdpmodel = sourceMap.Pdpmodel;
      IsMMURegister = sourceMap.IsMMURegister;
    }
  }

	/// <summary>
	/// Stores one pending interrupt: its vector, priority, delay and a source label. The priority
	/// is passed in as a byte but stored widened into a ushort.
	/// </summary>
	public class InterruptQueueElement
	{
		
		internal ushort Vector;
		internal ushort Priority;
		internal short Delay;
		internal string Source;

		public InterruptQueueElement(ushort vector, byte priority, short delay, string src)
		{
			Vector = vector;
			Priority = priority;
			Delay = delay;
			Source = src;
		}
	}

	/// <summary>
	/// Carries the trap vector and the memory address involved. The text goes into Description, and
	/// no message is passed to the base Exception.
	/// </summary>
	internal class CPUException : Exception
	{
    public string Description { get; set; }
    public uint VectorAddress;
		public uint MemoryAddress;
		public CPUException(string description, uint vectorAddress, uint memoryAddress)
		{
			Description = description;
			VectorAddress = vectorAddress;
      MemoryAddress = memoryAddress;
		}
	}

	public class DisAssembler
	{
		private	MachineMemory Memory; // machine memory instance
		private Instructions instructions;
		private Registers regs;
    private CpuBase cpu;
		public DisAssembler(CpuBase cpuBase, Registers r, MachineMemory mem, Instructions ins)
		{
			cpu = cpuBase;
			regs = r;
			instructions = ins;
			Memory = mem;
		}
		/// <summary>
		/// Walks from address up to, but not including, endAddress and keys each line by the
		/// instruction's start address. The next address comes from DissasmLine, so extension words
		/// are skipped and never shown as opcodes. If endAddress is not above address, the result
		/// is empty. Passing null for fetched makes DissasmLine decode each word itself.
		/// </summary>
		public Dictionary<uint, string> Disassemble(uint address, uint endAddress)
		{
			Dictionary<uint, string> disassembly = new();
			while (address < endAddress)
			{
				string disline = string.Empty;
				uint ad = address;
				FetchedInstruction fetched = null;
				address = DissasmLine(fetched, address, out disline);
				disassembly.Add(ad, disline);
			}
			return disassembly;
		}
		/// <summary>
		/// Builds assembler syntax for one operand. offset is the running byte count into the
		/// instruction, and each mode that uses an extension word adds 2 before use. Relative
		/// targets are therefore taken from the PC after that word: at address 0x1000 with offset 2
		/// and word 0x20, offset becomes 4 and the target is 0x1024.
		/// </summary>
		public string DecodeAdressingMode(InstructionOperand opr, uint address, uint memory_address, ref ushort offset, bool isSource = false, bool isFPP = false)
		{
			string j = Registers.registerName[opr.register_addr];
			string fpp = Registers.fppName[opr.register_addr];
			string res = "";
			switch (opr.mode)
			{
				// The FPP register names are used only in plain register mode. Every other mode
				// shows the general register name.
				case AdressingMode.Register:
					if (isFPP)
						res = fpp ?? "";
					else
						res = j ?? "";
					break;
				case AdressingMode.RegisterDeferred:
					res = "(" + j + ")";
					break;
				case AdressingMode.Autoincrement:
					res = "(" + j + ")+";
					break;
				case AdressingMode.AutoincrementDeferred:
					res = "@(" + j + ")+";
					break;
				case AdressingMode.Autodecrement:
					res = "-(" + j + ")";
					break;
				case AdressingMode.AutodecrementDeferred:
					res = "@-(" + j + ")";
					break;
				case AdressingMode.Index:
					res = $"{Emulated.Lib.Numeric.Num2Str(memory_address, 4, true)}({j})";
					offset += 2;
					break;
				case AdressingMode.IndexDeferred:
					res = $"@{Emulated.Lib.Numeric.Num2Str(memory_address, 4, true)}({j})";
					offset += 2;
					break;
				case AdressingMode.Immediate:
					offset += 2;
					res = $"#{Emulated.Lib.Numeric.Num2Str(memory_address, 4, true)}";
					break;
				case AdressingMode.Absolute:
					offset += 2;
					res = $"@#{Emulated.Lib.Numeric.Num2Str(memory_address, 4, true)}";
					break;
				case AdressingMode.Relative:
					offset += 2;
					// The cast to ushort keeps the computed target inside the 16-bit address
					// space, wrapping past 0xFFFF.
					res = Emulated.Lib.Numeric.Num2Str((ushort)(address + offset + memory_address), 4, true) ?? "";
					break;
				case AdressingMode.RelativeDeferred:
					offset += 2;
					ushort abs_address = (ushort)(address + offset + memory_address);
					res = $"@{Emulated.Lib.Numeric.Num2Str(abs_address, 4, true)}";
					break;
			}
			return res;
		}
		/// <summary>
		/// Returns the address just past the instruction and its extension words, cut to 16 bits. o
		/// counts the bytes read from memory, while bo counts the bytes used during formatting so
		/// that relative operands get the right PC. The line holds a breakpoint marker, the
		/// address, the raw words and then the mnemonic with its operands.
		/// </summary>
		internal ushort DissasmLine(FetchedInstruction fetched, uint address, out string line)
		{
			ushort o = 0;
			ushort bo = 0;
			line = "";
			string bp = cpu.IsBreakpoint((ushort)address, BreakpointType.Execution) ? " * " : "";
			string po =  bp.PadRight(4) + Emulated.Lib.Numeric.Num2Str(address).PadRight(10);
			string d = "";

			ushort op = Memory.ReadMemory32W(address);
			o += 2;
			bo += 2;
			d += Emulated.Lib.Numeric.Num2Str(op) + " ";
			string m = "";
			if (fetched == null)
				fetched = instructions.DecodeOpCode(op);

			if (fetched == null)
				m = $"INVALID OPCODE ${op:X4}";
			uint sourceWord = 0, destinationWord = 0;
			if (fetched != null)
			{
				string n = fetched.Instruction.OpCodeName;
				// A condition-code instruction with no flag bits set changes nothing, so it is
				// shown as NOP.
				if (fetched.Instruction.instrType == InstrType.ConditionCode && fetched.CCOvalue == 0)
					n = "NOP";

				m = n + " ";
				// Extension words are read in source-then-destination order, each one 2 bytes
				// further on. This order matches where they sit after the opcode.
				if (fetched.Instruction.HasSource && fetched.SourceOperand.address_follows_opcode)
				{
					sourceWord = Memory.ReadMemory32W(address + o);
					o += 2;
					d += Emulated.Lib.Numeric.Num2Str(sourceWord) + " ";
					Emulated.Lib.Numeric.Num2Str(sourceWord);
				}

				if (fetched.Instruction.HasDestination && fetched.DestinationOperand.address_follows_opcode)
				{
					destinationWord = Memory.ReadMemory32W(address + o);
					o += 2;
					d += Emulated.Lib.Numeric.Num2Str(destinationWord) + " ";
				}

				switch (fetched.Instruction.instrType)
				{
					case InstrType.SingleOperand:
						if (fetched.Instruction.HasDestination)
							m += DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo);
						break;
					case InstrType.DoubleOperand:
						if (fetched.Instruction.HasSource)
							m += DecodeAdressingMode(fetched.SourceOperand, address, sourceWord, ref bo);
						if (fetched.Instruction.HasDestination)
						{
							if (fetched.Instruction.HasSource)
								m += ", ";
							m += DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo);
						}
						break;
					case InstrType.DoubleOperandMultiRegs:
						if (fetched.Instruction.HasDestination)
						{
							string l = DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo);
							// Shows the operand first and then the register named by bits 8-6.
							m += l + ", " + Registers.registerName[fetched.register_index];
						}
						break;
					case InstrType.RegisterOnly:
						// For SPL the low three bits are a priority level, so the number is
						// printed instead of a register name.
						if (fetched.Instruction.OpCodeName == "SPL")
              m += fetched.register_index;
            else
							m += Registers.registerName[fetched.register_index];
            break;
					case InstrType.JumpSubroutine:
						if (fetched.DestinationOperand != null)
						{
							m += Registers.registerName[fetched.register_index] + ", ";
							m += DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo);
						}
						break;
					case InstrType.ConditionCode:
						if (fetched.CCOvalue != 0)
						{
							m += " ";
							// Bits 8, 4, 2 and 1 stand for N, Z, V and C. For example, a value of
							// 5 gives "ZC".
							if ((fetched.CCOvalue & 8) != 0)
								m += "N";
							if ((fetched.CCOvalue & 4) != 0)
								m += "Z";
							if ((fetched.CCOvalue & 2) != 0)
								m += "V";
							if ((fetched.CCOvalue & 1) != 0)
								m += $"C";
						}
						break;
					case InstrType.Branching:
						// branch_offset is already signed and in bytes. Branches have no extension
						// words, so o is 2 here and the target is taken from the PC after the
						// opcode.
						m += Emulated.Lib.Numeric.Num2Str((uint)(address + o + fetched.branch_offset));
						break;
					case InstrType.Trap:
						// Shows the low byte of the opcode as the trap code, unsigned.
						m += Emulated.Lib.Numeric.Num2Str(fetched.branch_offset, 4, true);
						break;
					case InstrType.BranchingSOB:
						// SOB only branches backward. At 0x1000 a 6-bit offset of 3 becomes 6
						// bytes, so the target is 0x1000 + 2 - 6 = 0x0FFC.
						m += Registers.registerName[fetched.register_index] + ", " + Emulated.Lib.Numeric.Num2Str((uint)(address + 2 - fetched.branch_offset));
						break;
					case InstrType.FloatingPointOneOperand:
						if (fetched.DestinationOperand != null)
							m += DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo, false, fetched.Instruction.RegIsFPP);
						break;
					case InstrType.FloatingPointRegisterOperand:
						if (fetched.DestinationOperand != null)
						{
							m += DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo, false, fetched.Instruction.RegIsFPP);
							m += ",";
						}
						// The floating accumulator number from bits 7-6 comes after the optional
						// operand.
						m += Registers.fppName[fetched.fac];
						break;
					case InstrType.MemorySpaces:
						// used for MTPS, MFPD, MTPD, MFPS
						if (fetched.Instruction.HasDestination)
							m += DecodeAdressingMode(fetched.DestinationOperand, address, destinationWord, ref bo);

						break;
				}
			}
			// Wider numbers in octal or hex would push the mnemonic column out, so the raw-words
			// field is padded 9 characters more.
			int padlen = 18;
			if (Emulated.Lib.Numeric.currentNumericPresentation == Emulated.Lib.Numeric.NumericPresentation.Octal || Emulated.Lib.Numeric.currentNumericPresentation == Emulated.Lib.Numeric.NumericPresentation.Hexadecimal)
				padlen += 9;
			d = d.PadRight(padlen,' ');
			line = $"{po} {d} {m}";
			return (ushort)(address + o);
		}
  }

  /// <summary>
  /// Stores every field the disassembler needs, all computed once from the opcode and its matching
  /// Instruction.
  /// </summary>
  public class FetchedInstruction : FetchedInstructionBase
	{
		public byte srcspec;
		public byte dstspec;
		public byte srcreg;
		public byte dstreg;
		public short branch_offset;
		public byte register_index;
		public byte CCOvalue;
		public byte fac;
		public Instruction Instruction	{ get { return instruction as Instruction; } }
		public InstructionOperand SourceOperand;
		public InstructionOperand DestinationOperand;

		public FetchedInstruction(ushort opcode, Instruction instruction)
		{
			OpCode = opcode;
			this.instruction = instruction;
			// srcspec is bits 11-6 and dstspec is bits 5-0. Each holds a 3-bit mode and a 3-bit
			// register, and the low three bits of each become srcreg and dstreg.
			srcspec = (byte)((OpCode >> 6) & 0x3f);
			dstspec = (byte)(OpCode & 0x3f);
			srcreg = (byte)(srcspec & 0x7);
			dstreg = (byte)(dstspec & 0x7);
			register_index = 0;
			branch_offset = 0;
			CCOvalue = 0;
			fac = 0;
			// An operand object is only made when the Instruction says it has one. Otherwise it
			// stays null, which the disassembler tests for some instruction types.
			if (instruction.HasSource)
				SourceOperand = DecodeOperand();
			if (instruction.HasDestination)
				DestinationOperand = DecodeOperand(false);
			switch (instruction.instrType)
			{
				case InstrType.DoubleOperandMultiRegs:
					register_index = (byte)((OpCode >> 6) & 0x7);
					break;
				case InstrType.RegisterOnly:
					register_index = (byte)(OpCode & 0x7);
					break;
				case InstrType.JumpSubroutine:
					register_index = (byte)((OpCode >> 6) & 0x7);
					break;
				case InstrType.ConditionCode:
					CCOvalue = (byte)(OpCode & 0xf);
					break;
				case InstrType.Trap:
					// Trap codes use the low byte as it stands, with no sign extension and no
					// doubling.
					branch_offset = (byte)(OpCode & 0xff);
					break;
				case InstrType.Branching:
					// Ordinary branches hold a signed 8-bit word offset.
					branch_offset = CalculateRealOffset((byte)(OpCode & 0xff));
					break;
				case InstrType.BranchingSOB:
					// SOB keeps its register in bits 8-6 and an unsigned 6-bit word offset, which
					// is doubled here into bytes.
					register_index = (byte)((OpCode & 0x1C0) >> 6);
					branch_offset = (short)(OpCode & 0x3f);
					branch_offset += branch_offset;
					break;
				case InstrType.FloatingPointRegisterOperand:
					// Bits 7-6 pick one of four floating accumulators (0-3).
					fac = (byte)((OpCode >> 6) & 3);
					break;
				case InstrType.MemorySpaces:
					register_index = (byte)(OpCode & 7);
					break;
			}

		}
		/// <summary>
		/// Sign-extends an 8-bit word offset to 16 bits and doubles it into bytes. For example,
		/// 0xFE becomes -2 and then -4, and 0x05 becomes 10.
		/// </summary>
		private short CalculateRealOffset(byte offset)
		{
			short o = offset;
			if ((o & 0x80) > 0)
				o = (short)(o | 0xFF00);
			o *= 2;
			return o;
		}
		/// <summary>
		/// Source operands take their mode from bits 11-9 and their register from bits 8-6 (mask
		/// 448). Destination operands use bits 5-3 and 2-0. With the PC as register, the general
		/// modes are renamed to their PC forms and marked as having an extension word.
		/// </summary>
		internal InstructionOperand DecodeOperand(bool isSource = true)
		{
			InstructionOperand opr = new InstructionOperand();
			byte moder = 0;
			if (isSource)
			{
				moder = (byte)((OpCode & 0xE00) >> 9);
				opr.register_addr = (byte)((OpCode & 448) >> 6);
			}
			else
			{
				moder = (byte)((OpCode & 0x38) >> 3);
				opr.register_addr = (byte)(OpCode & 7);
			}
			opr.mode = (AdressingMode)moder;
			_ = ((Instruction)instruction).instrType;
			// Autoincrement and index modes on the PC read the word after the opcode, which gives
			// immediate, absolute and relative addressing. Autodecrement on the PC is only logged
			// and keeps its mode.
			if (opr.register_addr == 7)
			{
				switch (opr.mode)
				{
					case AdressingMode.Autoincrement:
						opr.mode = AdressingMode.Immediate;
						opr.address_follows_opcode = true;
						break;
					case AdressingMode.AutoincrementDeferred:
						opr.mode = AdressingMode.Absolute;
						opr.address_follows_opcode = true;
						break;
					case AdressingMode.Autodecrement:
					case AdressingMode.AutodecrementDeferred:
						Emulated.Lib.Logger.Log($"Invalid Adressingmode {opr.mode} for R7/PC");
						break;
					case AdressingMode.Index:
						opr.mode = AdressingMode.Relative;
						opr.address_follows_opcode = true;
						break;
					case AdressingMode.IndexDeferred:
						opr.mode = AdressingMode.RelativeDeferred;
						opr.address_follows_opcode = true;
						break;
					default:
						break;
				}
			}
			else
			{
				// For any other register, only the index modes take an extension word.
				if (opr.mode == AdressingMode.Index || opr.mode == AdressingMode.IndexDeferred)
					opr.address_follows_opcode = true;
			}
			// index_offset is the distance from the opcode to this operand's extension word. The
			// source word always comes first at 2. A destination word sits at 4 when the source
			// also uses one: index modes 6/7 in a double-operand opcode (bits 14-12 nonzero), or
			// modes 2/3 with register field 7. For example, MOV @#a,b(R1) gives 4.
			if (isSource)
			{
				opr.index_offset = 2;
			}
			else
			{
				byte source = (byte)(((OpCode & 0xE00) >> 9) & 0x7);
				bool hassec = ((OpCode & 0x7000) != 0);
				if (hassec && source < 6)
					hassec = false;
				bool destd7 = (OpCode & 0x1c0) == 0x1c0;
				if (destd7 && (source == 2 || source == 3))
					hassec = true;
				opr.index_offset = (ushort)(hassec ? 4 : 2);
			}
			return opr;
		}
	}

	/// <summary>
	/// Describes one decoded operand. A new one starts as mode 0, register 0 and no extension word.
	/// </summary>
	public class InstructionOperand
	{
		public AdressingMode mode;// address mode
		public byte register_addr;// register to use (as pointer or data)
		public bool address_follows_opcode;// true if address pointer or data follows the opcode
		public ushort index_offset;// offset from PC to operand
		public InstructionOperand()
		{
			mode = 0;
			register_addr = 0;
			address_follows_opcode = false;
			index_offset= 0;
		}
	}
	/// <summary>
	/// Describes one instruction for opcode matching and execution, including which operands it has
	/// and whether results are written back.
	/// </summary>
	public class Instruction : InstructionBase
	{
		public InstrType instrType;
		public bool RegIsFPP { get; private set; }
		public bool HasSource { get; internal set; }
		public bool HasDestination { get; internal set; }
		public bool PreloadDestinationValue { get; internal set; }
		public bool WritesResult { get; internal set; }
		public bool ByteWide { get; internal set; }
		public ushort Mask;
		public ushort Signature;
		public AdressingMode Adressingmode;

		/// <summary>
		/// Mask marks the opcode bits that identify the instruction, and Signature is the short
		/// opcode moved into those bits. For example, Branching opcode 0x01 gives Mask 0xFF00 and
		/// Signature 0x0100. Floating-point types add the 0xF000 prefix. HasSource is only true for
		/// DoubleOperand. JSR and SOB never write a result, and hasDest is forced for the
		/// floating-point types.
		/// </summary>
		public Instruction(string opcodeName, InstrType type, ushort opcode, VoidDelegate operationsLogic, byte cycles = 1, bool hasDest = false, bool writeResult = true, bool preloadDestValue = true, bool byteWide = false, bool regIsFPP = true)
		{
			cycles = 1; // since this is a 16 bit microcoded CPU, its difficult to tell how long an instruction takes, so just 1 cycle
			OpCodeName = opcodeName;
			OpCode = opcode;
			instrType = type;
			RegIsFPP = regIsFPP;
			HasSource = false;
			PreloadDestinationValue = preloadDestValue;
			switch (instrType)
			{
				case InstrType.NoOperands:
					Mask = 0xffff;
					Signature = opcode;
					break;
				case InstrType.RegisterOnly:
					Mask = 0xfff8;
					Signature = (ushort)(opcode << 3);
					break;
				case InstrType.ConditionCode:
					Mask = 0xfff0;
					Signature = (ushort)(opcode << 4);
					break;
				case InstrType.SingleOperand:
				case InstrType.MemorySpaces:
					Mask = 0xffc0;
					Signature = (ushort)(opcode << 6);
					break;
				case InstrType.Branching:
				case InstrType.Trap:
					Mask = 0xff00;
					Signature = (ushort)(opcode << 8);
					break;
				case InstrType.JumpSubroutine:
				case InstrType.BranchingSOB:
					Mask = 0xfe00;
					Signature = (ushort)(opcode << 9);
					writeResult = false;
					break;
				case InstrType.DoubleOperandMultiRegs:
					Mask = 0xfe00;
					Signature = (ushort)(opcode << 9);
					break;
				case InstrType.DoubleOperand:
					Mask = 0xf000;
					Signature = (ushort)(opcode << 12);
					HasSource = true;
					break;
				case InstrType.FloatingPointNoOperand:
					Mask = 0xffff;
					// Requires an exact 16-bit match, using only the low 6 bits of the opcode
					// under the 0xF000 prefix.
					Signature = (ushort)(0xf000 | (opcode & 0x3f));
					hasDest = false;
					PreloadDestinationValue = false;
					break;
				case InstrType.FloatingPointOneOperand:
					Mask = 0xffc0;
					Signature = (ushort)(0xf000 | ((opcode & 0x7) << 6));
					hasDest = true;
					break;
				case InstrType.FloatingPointRegisterOperand:
					Mask = 0xff00;
					Signature = (ushort)(0xf000 | ((opcode & 0xf) << 8));
					hasDest = true;
					PreloadDestinationValue = false;
					break;
			}
			HasDestination = hasDest;
			WritesResult = writeResult;
			Execute = operationsLogic;
			ByteWide = byteWide;
			Cycles = cycles;
		}
	}

}
