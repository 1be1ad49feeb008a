/*
 * Holds the 68K processor state and turns big-endian machine code into FetchedInstruction records.
 * The constructor builds a CpuMetaInformation for the chosen model. It also builds a Registers
 * set, an Instructions table and a DisAssembler, which all share the same MachineMemory.
 * FetchInstruction reads the opcode word and looks it up in the table. It then derives the
 * addressing mode, operand size, any immediate and any branch target. After that it calls
 * ReadAdressingModeData for the source and destination extension words, in the order they sit in
 * memory. The DisAssembler calls back into FetchInstruction, so every listing depends on the byte
 * count it records in InstructionSize.
 */
using Emulated;
using Emulated.HW;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Motorola.CPU.MC68K;
using System.Collections.Generic;
using static Emulated.Lib.Logger;
using static Emulated.Lib.Numeric;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    public class Cpu68K : CpuBase
    {
        /// <summary>
        /// The same Registers object is passed to Instructions and DisAssembler and attached to the
        /// base class, so all of them see one register state.
        /// </summary>
        public Registers regs;
        public Instructions instructions;
        private DisAssembler disassembler;
        public long TotalClockCycles;   // Amount of cycles since machine turn on
        public bool InstructionClockDone;
        public CpuMetaInformation meta { get; internal set; }
        public enum CpuType { MC68000, MC68010, MC68020, MC68030, MC68040, MC68060 }
        private CpuType _cpuType;
        /// <summary>
        /// Static facts per CPU model: bus widths and whether the MMU and FPU are absent, off chip
        /// or on chip.
        /// </summary>
        public class CpuMetaInformation
        {
            public enum UnitType { None, OffChip, OnChip }
            public int DataBusBits { get; internal set; }    // Width of the data bus in this CPU type
            public int AddressBusBits { get; internal set; } // How many address bits used by default. reading 32 bits from bus can see more address space, like on 68020, 68030, 68040
            public UnitType MemoryManagementUnit { get; set; }
            public UnitType FloatingPointUnit { get; set; }

            public CpuMetaInformation(CpuType cpuType)
            {
               // A CpuType outside the listed cases falls to default and keeps zero bus widths and
               // UnitType.None, the enum's first value, for both units.
               switch (cpuType)
                {
                    case CpuType.MC68000:
                        DataBusBits = 16;
                        AddressBusBits = 24;
                        MemoryManagementUnit = UnitType.None;
                        FloatingPointUnit = UnitType.None;
                        break;
                    case CpuType.MC68010:
                        DataBusBits = 16;
                        AddressBusBits = 24;
                        MemoryManagementUnit = UnitType.None;
                        FloatingPointUnit = UnitType.None;
                        break;
                    case CpuType.MC68020:
                        DataBusBits = 32;
                        AddressBusBits = 32;
                        MemoryManagementUnit = UnitType.None;
                        FloatingPointUnit = UnitType.OffChip;
                        break;
                    case CpuType.MC68030:
                        DataBusBits = 32;
                        AddressBusBits = 32;
                        MemoryManagementUnit = UnitType.OnChip;
                        FloatingPointUnit = UnitType.OffChip;
                        break;
                    case CpuType.MC68040:
                        DataBusBits = 32;
                        AddressBusBits = 32;
                        MemoryManagementUnit = UnitType.OnChip;
                        FloatingPointUnit = UnitType.OnChip;
                        break;
                    case CpuType.MC68060:
                        DataBusBits = 32;
                        AddressBusBits = 32;
                        MemoryManagementUnit = UnitType.OnChip;
                        FloatingPointUnit = UnitType.OnChip;
                        break;
                    default:
                        break;
                }

            }

        }

        /// <summary>
        /// dont use this
        /// </summary>
        /// <exception cref="Exception"></exception>
        public Cpu68K() {     
            // A CPU without a MachineMemory cannot be built, so this constructor throws every
            // time.
            throw new Exception("Cannot be initialized without Memory");
        }

        public Cpu68K(MachineMemory mem, CpuType cpuType = CpuType.MC68000)
        {
            
            // The 68K keeps the high byte first. The shared memory is switched to that order
            // before anything reads it through this CPU.
            mem.SetEndian(Endian.BigEndian);
            // This is a static setting, so it holds for all code that reads it afterwards, not
            // just for this instance.
            Emulated.Lib.Numeric.currentNumericPresentation = Emulated.Lib.Numeric.NumericPresentation.Motorola68K;
            _cpuType = cpuType;
            this.meta = new CpuMetaInformation(cpuType);
            Memory = mem;
            this.regs = new Registers();
            // Instructions must exist before the DisAssembler, which takes the table along with
            // the same registers and memory.
            this.instructions = new Instructions(regs, mem);
            this.disassembler = new DisAssembler(this, regs, mem, this.instructions);
            this.ResetVector = 0x04;
            this.AttachCpuRegisters(this.regs);
        }


        /// <summary>
        /// Keys of the returned dictionary are instruction start addresses and values are formatted
        /// listing lines.
        /// </summary>
        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            return this.disassembler.Disassemble(address, endAddress);
        }

        public override DissasmInfo Disassemble(uint address)
        {
            return this.disassembler.Disassemble(address);
        }

        public override List<string> DumpCode(uint startAddress)
        {   
            return null;
        }

        public override List<string> DumpOpCodes()
        {
            return this.instructions.DumpOpCodes();
        }


        public override uint ExecuteOneClockCycle(bool IsStepping)
        {  
            return 0;
        }

        public override void SetIrqFlag(IrqType type)
        {
        }

        private void DumpTrace(FetchedInstruction di, ushort address, bool afterExecution)
        {
            if (!IsLogEnabled(LogLevel.Debug))
                return;

            if (!afterExecution)
            {
                Log(string.Empty, LogLevel.Debug );
            }
        }

        private string GetRegValues() 
        {
            return "not yet";
        }

        /// <summary>
        /// Builds a word from two single-byte reads, high byte first. For example, bytes 0x4E then
        /// 0x71 give 0x4E71, whatever endian setting the memory has.
        /// </summary>
        private ushort readNextWord(uint address)
        {
            byte a, b;
            a = Memory.ReadMemory(address);
            b = Memory.ReadMemory(address + 1); 
            ushort c = (ushort)((a << 8) | b);
            return c;
        }

        /// <summary>
        /// Joins two words, the first as the high half. For example, 0x0001 then 0x2345 give
        /// 0x00012345. Only the low 32 bits of the ulong are ever set.
        /// </summary>
        private ulong readNextLong(uint address)
        {
            ulong u1;
            ushort a,b;
            a = readNextWord(address);
            b = readNextWord(address+2);
            u1 = (ulong)(((uint)a << 16) | b);
            return u1;
        }

        private byte readNextByte(uint address)
        {
            byte b = Memory.ReadMemory(address);
            return b;
        }

       
        /// <summary>
        /// Returns null when the opcode word has no table entry. Otherwise StartAddress is the
        /// given address and InstructionSize is the byte count of the opcode plus every extension
        /// word read below.
        /// </summary>
        public FetchedInstruction FetchInstruction(uint address)
        {
            FetchedInstruction result = new FetchedInstruction(address);

            ushort w = readNextWord(address);
            // The local address is used as a cursor: each later read advances it, and its final
            // distance from StartAddress becomes InstructionSize.
            address += 2;  // Read a word, advance by two
            // Look up in instruction dictionary the code
            Instruction i;
            
            i = instructions.LookupInstruction(w);
            // Callers treat null as an unknown two-byte word and step past it.
            if (i == null)
            {
                return null;
            }
           
            result.instruction = i;

            // Bits 5..3 hold the mode and bits 2..0 the register. For example, low bits 0b010011
            // mean mode 2, register 3.
            result.EAModeBits = (byte)(w & 0b00111111);
            // Modes 0-6 are named by the mode bits alone; mode 7 needs the register bits too. The
            // low bits are no EA where the table gives no EA flag and in LINK/STOP; a register
            // shift names its data register there.
            bool noEA = i.EAFlags == EAFlag.None || (i.EAFlags.HasFlag(EAFlag.ReadExtensionWordBit8) && !i.EAFlags.HasFlag(EAFlag.DestEA_D));
            // Bits 7..6 equal to 0b11 mark the memory form. Any other size field means the shift
            // acts on a data register.
            bool registerShift = i.EAFlags.HasFlag(EAFlag.Rotation) && (w & 0b11000000) != 0b11000000;
            // Example: low bits 0b010011 are cast as 0b010000 (16). Low bits 0b111100 (mode 7,
            // register 4) are cast whole as 60.
            result.AddressingMode = registerShift ? AdressingMode.DataRegisterDirect : noEA ? AdressingMode.NOT_USED
                : (AdressingMode)(result.EAModeBits >= 0b111000 ? result.EAModeBits : result.EAModeBits & 0b111000);
            // Swaps the second EA field into source order. Bits 8..6 (mode) move to 5..3 and bits
            // 11..9 (register) move to 2..0. For example, w = 0x3200 gives 0b000001.
            result.ReversedEAModeBits = (byte)(((w >> 3) & 0b00111000)|((w >> 9) & 0b00000111));
            result.Register = w & 0b00000111;

            // Word is kept whenever no flag below picks a size, including a size field of 0 in the
            // two-bit cases.
            result.OperationSize = OperationSize.Word;
            if (i.EAFlags.HasFlag(EAFlag.OpSizeByte))
            {
                result.OperationSize = OperationSize.Byte;
            } else 
            if (i.EAFlags.HasFlag(EAFlag.OpSizeLong))
            {
                result.OperationSize = OperationSize.Long;
            } else 
            if (i.EAFlags.HasFlag(EAFlag.ModeBit4))
            {  // This bit is set in all SHIFTS etc.
                // Bits 7..6 hold the size; the value that maps to MemoryShift means a memory
                // operand, whose EA words are read with the source EA and whose size is Word.
                result.OperationSize = (OperationSize)(byte)((w & 0b11000000) >> 6);
                // Because of this mapping, later code sees only Byte, Word or Long from this
                // branch unless the field holds some other enum value.
                if (result.OperationSize == OperationSize.MemoryShift)
                {
                    result.OperationSize = OperationSize.Word ;
                }
            } else
            if ((i.EAFlags.HasFlag(EAFlag.OpSizeBits7_8) || (i.EAFlags.HasFlag(EAFlag.OpSizeBits12_13))))
            {
               
                // The two size bits read are shiftBits and shiftBits + 1. For example, with
                // OpSizeBits12_13, 0x1200 gives 1 (Byte), 0x3200 gives 3 (Word) and 0x2200 gives 2
                // (Long).
                byte shiftBits = 7;
                if (i.EAFlags.HasFlag(EAFlag.OpSizeBits12_13))
                {
                    shiftBits = 12;
                }


                switch ((byte)((w >> shiftBits) & 0b11))
                {
                    case 0:
                        break;
                    case 1:
                        result.OperationSize = OperationSize.Byte ;
                        break;
                    case 3:
                        result.OperationSize = OperationSize.Word ;
                        break;
                    case 2:
                        result.OperationSize = OperationSize.Long ;
                        break;
                }
            } else if (i.EAFlags.HasFlag(EAFlag.OpSizeBit_8))
            {
                // Bit 8 alone picks the size: 0x0100 set gives Long, clear gives Word.
                result.OperationSize = ((w & 0b00000001_00000000) != 0 ) ? OperationSize.Long : OperationSize.Word ;
            }
            
// OperationBits drives how many hex digits the disassembler prints. Any size other than Byte or
// Long counts as 16 bits.
switch (result.OperationSize)
            {
                case OperationSize.Byte:
                    result.OperationBits = 8;
                    break;                   
                case OperationSize.Long:
                    result.OperationBits = 32;
                    break;
                case OperationSize.Word:
                default:
                    result.OperationBits = 16;
                    break;

            }

            // An R_IMM immediate follows the opcode word directly, so it is read before any EA
            // extension words.
            if (i.EAFlags.HasFlag(EAFlag.R_IMM))
            {
                switch (result.OperationSize)
                {
                    case OperationSize.Byte:
                        // A byte immediate still takes a full word; for example, 0x12AB keeps
                        // 0xAB.
                        result.immediateValue = readNextWord(address);
                        result.immediateValue = result.immediateValue & 255;
                        address += 2;
                        break;
                    case OperationSize.Word:
                        result.immediateValue = readNextWord(address);
                        address += 2;
                        break;
                    case OperationSize.Long:
                        result.immediateValue = readNextWord(address);
                        address += 2;
                        // The first word becomes the high half; for example, 0x0001 then 0x0002
                        // give 0x00010002.
                        result.immediateValue = (result.immediateValue << 16) | readNextWord(address);
                        address += 2;

                        break;
                    default:
                        break;
                }
            }

            // With HasSourceEA, and in lines 8-D (ADD, SUB, AND, OR, CMP) with bit 8 clear, the EA
            // is the source and Dn (bits 11..9) the destination.
            bool destIsDn = i.EAFlags.HasFlag(EAFlag.DestEA_D) && (i.EAFlags.HasFlag(EAFlag.HasSourceEA) || ((w >> 12) >= 8 && (w & 0x0100) == 0));
            // Bcc/BRA/BSR take an 8-bit displacement from the opcode, or a displacement word when
            // that byte is 0; DBcc always has the word. immediateValue holds the target: the
            // opcode address + 2 plus the displacement.
            if (i.EAFlags.HasFlag(EAFlag.ReadDisplacementWordIf0) || i.OpCodeName == "DBcc")
            {
                // The cast sign-extends the opcode's low byte, so 0xFE becomes -2.
                int displacement = (sbyte)w;
                if (displacement == 0 || i.OpCodeName == "DBcc")
                {
                    displacement = (short)readNextWord(address);
                    address += 2;
                }
                // Example: a branch at 0x1000 with low byte 0xFE targets 0x1000. With a zero byte
                // and a following word of 0x0010, it targets 0x1012.
                result.immediateValue = (uint)(result.StartAddress + 2 + displacement);
            }
            // The source EA words come after any immediate, so this order matches their order in
            // memory. Any other DestEA_D instruction's only EA is its destination, read once below,
            // and an immediate to CCR or SR is itself the source.
            else if ((!i.EAFlags.HasFlag(EAFlag.DestEA_D) || destIsDn) && !i.EAFlags.HasFlag(EAFlag.R_IMM))
                address = ReadAdressingModeData(result, address, EAFlag.HasSourceEA);
            // Here Dn is implied by bits 11..9, so no extension words are read for the
            // destination.
            if (destIsDn)
            {
                result.destAddressMode = AdressingMode.DataRegisterDirect;
            } else if (i.EAFlags.HasFlag(EAFlag.DestEA_D))
            {
                // The low six bits are read as this instruction's destination. destAddressMode
                // stays NOT_USED, which DecodeAdressingMode uses to fetch the value from
                // destinationExtended.
                address = ReadAdressingModeData(result, address, EAFlag.DestEA_D);
            } else if (i.EAFlags.HasFlag(EAFlag.DestEA_XR))
            {
                // Uses the swapped destination bits yet stores into destinationExtended, like a
                // DestEA_D operand. Modes 0-6 keep only their mode bits; mode 7 keeps all six.
                result.destAddressMode = (AdressingMode)(result.ReversedEAModeBits >= 0b111000 ? result.ReversedEAModeBits : result.ReversedEAModeBits & 0b111000);
                address = ReadAdressingModeData(result, address, EAFlag.DestEA_D, true);
            } else if (i.EAFlags.HasFlag(EAFlag.DestEA_A))
            {
                // An address register destination has no extension words, so the cursor does not
                // move.
                result.destAddressMode = AdressingMode.AddressRegisterDirect;
            }
            // Example: an opcode word plus a word immediate plus a 16-bit displacement gives 6.
            result.InstructionSize = (byte)(address - result.StartAddress);

            return result;
        }


        /// <summary>
        /// Reads the extension words that the addressing mode needs, starting at address, and
        /// returns the address just past them. The value lands in immediateValue for HasSourceEA or
        /// in destinationExtended for DestEA_D. useReverseEA switches from the source mode to
        /// destAddressMode.
        /// </summary>
        private uint ReadAdressingModeData(FetchedInstruction di, uint address, EAFlag whichEA, bool useReverseEA = false )
        {
            // We got whole EA field, can decode address mode here.
            // Read addiitonal, like immediate operands in case they are needed.
            ulong opValue = 0;
            switch ((useReverseEA  == false)? di.AddressingMode : di.destAddressMode)
            {
                case AdressingMode.DataRegisterDirect: 
                case AdressingMode.AddressRegisterDirect:
                case AdressingMode.AddressIndirect:
                case AdressingMode.AddressIndirectPostIncrement:
                case AdressingMode.AddressIndirectPostDecrement:
                      // Register modes carry no extension words. They return before the store
                      // below, so immediateValue and destinationExtended keep whatever they held.
                      return address;

                case AdressingMode.AddressRegisterIndirectwithDisplacement:
                    opValue = readNextWord(address);
                    address += 2;
                    break;
                case AdressingMode.AbsoluteShort:
                    opValue = readNextWord(address);
                    address += 2;
                    break;
                case AdressingMode.AbsLong:                    
                    opValue = readNextLong(address);
                    address += 4;
                    break;
                case AdressingMode.PCRelativewithDisplacement:                    
                    opValue = readNextWord(address);
                    address += 2;
                    break;   
                case AdressingMode.Immediate:
                    // A size other than Byte, Word or Long leaves opValue at 0 and the cursor
                    // unchanged.
                    switch (di.OperationSize)
                    {
                        // A byte immediate takes a whole word and keeps its low 8 bits, as in
                        // the R_IMM path.
                        case OperationSize.Byte:
                            opValue = readNextWord(address) & 255u;
                            address += 2;
                            break;
                        case OperationSize.Word:
                            opValue = readNextWord(address);
                            address += 2;
                            break;
                        case OperationSize.Long:
                            opValue = readNextLong(address);
                            address += 4;
                            break;
                    }                        
                    break;
                // Both indexed modes start with an extension word. For the full format, a base
                // displacement and then an outer displacement may follow it, in that order.
                case AdressingMode.AddressRegisterIndirectwithIndex:
                case AdressingMode.PCRelativewithIndex:
                    opValue = readNextWord(address);
                    address += 2;
                    // decode extension bits too
                    di.iext = new InstructionExtension((ushort)opValue);

                    // if extension had some extra stuff, read them as well
                    if (di.iext.HasBaseExtenstion)
                    {
                        if (di.iext.BaseSize == OperationSize.Long)
                        {
                            di.iext.BaseValue = readNextLong(address);
                            address += 4;
                        } else
                        {
                            di.iext.BaseValue = readNextWord(address);
                            address += 2;
                        }
                    }
                    if (di.iext.HasOuterExtenstion)
                    {
                        if (di.iext.OuterSize == OperationSize.Long)
                        {
                            di.iext.OuterValue = readNextLong(address);
                            address += 4;
                        } else
                        {
                            di.iext.OuterValue = readNextWord(address);
                            address += 2;
                        }
                    }


                    break;
                // Modes with no data are only logged. opValue stays 0 and is still stored below.
                case AdressingMode.NOT_USED:
                    Log($"Mode not set in opcode ${di.instruction.OpCode:X4} at ${address:X8}", LogLevel.Debug);
                    break;
                default:
                    Log($"Invalid mode in opcode ${di.instruction.OpCode:X4} at ${address:X8}", LogLevel.Debug);
                    break;
            }
            // The two checks are exclusive, so each call writes at most one field.
            if (whichEA == EAFlag.HasSourceEA)
            {
                di.immediateValue = opValue;
            }
            if (whichEA == EAFlag.DestEA_D)
            {
                di.destinationExtended = opValue;
            }
            return address;

        }
    }
}
