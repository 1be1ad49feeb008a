/*
 * Formats 68K instructions as assembler text. Each public entry point asks Cpu68K.FetchInstruction
 * to decode the bytes at an address and uses the returned size to read the raw bytes and step on.
 * DecodeAdressingMode prints the source operand and, when destAddressMode is set, the destination.
 * Disassemble over a range builds full listing lines through DissasmLine, while Disassemble of one
 * address fills a DissasmInfo with separate fields. Unrecognised opcodes count as two-byte
 * entries, so a scan always advances.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Motorola.CPU.MC68K;
using Emulated.Lib;
using System.Collections.Generic;
using static Emulated.Lib.Logger;
using static Emulated.Lib.Numeric;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    class DisAssembler
    {
        private Registers regs;
        private MachineMemory Memory;
        private Instructions instructions;
        /// <summary>
        /// Held as CpuBase for breakpoint queries, and cast to Cpu68K wherever decoding is needed,
        /// so the cpu passed in must be a Cpu68K.
        /// </summary>
        private CpuBase cpu;
        // Condition names by bits 11..8 of the opcode, which the table's Bcc, DBcc and Scc stand
        // for with "cc".
        private static readonly string[] Conditions = { "T", "F", "HI", "LS", "CC", "CS", "NE", "EQ", "VC", "VS", "PL", "MI", "GE", "LT", "GT", "LE" };


        public DisAssembler(CpuBase cpuBase, Registers regs, MachineMemory mem, Instructions instructions )
        {
            this.cpu = cpuBase;
            this.regs = regs;
            this.Memory = mem;
            this.instructions = instructions;
        }


        /// <summary>
        /// Disassembles code between given addresses trying to align on 
        /// "next instruction" opcode alignment
        /// </summary>
        /// <param name="address"></param>
        /// <param name="endAddress"></param>
        /// <returns></returns>
        public Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            Dictionary<uint, string> result = new Dictionary<uint, string>();
            // Only each start address is checked against endAddress, so the last instruction may
            // run past it.
            while (address < endAddress)
            {
                uint operationLength = 2; // Opcode, requires stepping at least by two always, non-valid assume 1 word-size
                FetchedInstruction i = ((Cpu68K)cpu).FetchInstruction(address);
                if (i != null)
                {
                    // A decoded instruction always includes its two-byte opcode word, so each pass
                    // advances by at least two and the dictionary keys never repeat.
                    operationLength = i.InstructionSize;
                }

                // Disassembly Line
                string line = DissasmLine(i, address);


                result.Add(address,line);
                address += operationLength; // Step forward in cpu-address-space
            }

            return result;
        }


        public string DissasmLine(FetchedInstruction  di, uint address)
        {

            string result = string.Empty;
            string opcodename = "UNKNOWN";
            string operandString = string.Empty;
            string opcode = "";
            string line;
            string bytesize = "";
            string comment = "";
            // Only execution breakpoints mark a line.
            string breakpointMarker = cpu.IsBreakpoint(address, BreakpointType.Execution) ? " * " : "";

            // The marker is padded to four columns and the address printed as eight hex digits
            // padded to ten, keeping the columns aligned for marked and unmarked lines.
            line = breakpointMarker.PadRight(4) + Num2Str(address, (byte)8, false).PadRight(10);

            uint opcodeLength = 2; // Non-valid addresses are 2 bytes
            if (di != null )
            {
                opcodeLength = di.InstructionSize;
            }
            
            // Shows every byte of the instruction, or two bytes for an unknown word, each as two
            // hex digits and a space.
            for (int i = 0; i < opcodeLength; i++)
            {
                byte cc = Memory.ReadMemory((uint)(address + i));
                opcode = opcode + string.Format("{0,2:X2}", cc) + " ";
               
            }
            // Padding to 36 leaves room for twelve three-character bytes before the mnemonic.
            opcode = opcode.PadRight(36, ' ');


            if (di != null )
            {
                if (di.instruction != null)
                {
                    switch (di.OperationSize)
                    {
                        case OperationSize.Byte:
                            bytesize = ".b";
                            break;
                        
                        case OperationSize.Long:
                            bytesize = ".l";
                            break;
                        case OperationSize.Word:
                            bytesize = ".w";
                            break;
                    }
                    // The first byte at address holds opcode bits 15..8, so its low nibble is bits
                    // 11..8. For example, 0x67 gives index 7, and "Bcc" becomes "BEQ". Names
                    // without "cc" stay unchanged.
                    opcodename = di.instruction.OpCodeName.Replace("cc", Conditions[Memory.ReadMemory(address) & 0x0F]) +bytesize;

                    string temp = DecodeAdressingMode(di, address,false);
                    if (di.Instruction.EAFlags.HasFlag(EAFlag.R_IMM))
                    {
                       
                        // The immediate gets OperationBits / 4 hex digits (2, 4 or 8), and the
                        // size suffix is added after the source operand as well.
                        operandString = "#" + Num2Str(di.immediateValue, (byte)(di.OperationBits/4), false) + "," + temp+bytesize;
                       
                    }
                    else
                    {
                        operandString = temp;
                    }

                    // FetchInstruction sets destAddressMode for instructions with a second operand.
                    if (di.destAddressMode != AdressingMode.NOT_USED )
                    {
                        string destExpression = DecodeAdressingMode(di, address, true);
                        operandString = operandString + ", " + destExpression;
                    }
                    
                }
            }
            // Line layout: marker and address, raw bytes, mnemonic with size suffix, then
            // operands.
            result = line + " " + opcode + " " + opcodename + " " + operandString;

            if (!string.IsNullOrEmpty(comment))
            {
                result = result + "    ; " + comment;
            }

            return result;

        }

        /// <summary>
        /// Decodes the instruction once and returns its parts separately: length, raw bytes,
        /// breakpoint flag and text without address or byte columns.
        /// </summary>
        public DissasmInfo Disassemble(uint address)
        {
            DissasmInfo result = new DissasmInfo(address);
            result.OpcodeLength = 2; // Opcode, requires stepping at least by two always, non-valid assume 1 word-size
            FetchedInstruction di = ((Cpu68K)cpu).FetchInstruction(address);
            if (di != null)
            {
                result.OpcodeLength = di.InstructionSize;
            }

            // Kept when the bytes do not decode, so callers always get text.
            result.AssemblyText = "unknown";

            result.HasBreakpoint = cpu.IsBreakpoint(address, BreakpointType.Execution);


            uint opcodeLength = 2;
            if (di != null)
            {
                opcodeLength = di.InstructionSize;
            }

            // The raw byte array is exactly OpcodeLength long, two for an unknown word.
            result.opcode = new byte[opcodeLength];
            for (ushort i = 0; i < opcodeLength; i++)
            {
                result.opcode[i] = Memory.ReadMemory((uint)(address + i));


            }

            // Disassemble Operation name and operand
            if (di != null)
            {
                string bytesize = "";
                string opcodename = "";
                string operandString = "";
                if (di.Instruction != null)
                {
                    switch (di.OperationSize)
                    {
                        case OperationSize.Byte:
                            bytesize = ".b";
                            break;

                        case OperationSize.Long:
                            bytesize = ".l";
                            break;
                        case OperationSize.Word:
                            bytesize = ".w";
                            break;
                    }
                    opcodename = di.Instruction.OpCodeName.Replace("cc", Conditions[Memory.ReadMemory(address) & 0x0F]) + bytesize;

                    string temp = DecodeAdressingMode(di, address, false);
                    if (di.Instruction.EAFlags.HasFlag(EAFlag.R_IMM))
                    {

                        operandString = "#" + Num2Str(di.immediateValue, (byte)(di.OperationBits / 4), false) + "," + temp + bytesize;

                    }
                    else
                    {
                        operandString = temp;
                    }

                    if (di.destAddressMode != AdressingMode.NOT_USED)
                    {
                        string destExpression = DecodeAdressingMode(di, address, true);
                        operandString = operandString + ", " + destExpression;
                    }

                }
                // Unlike DissasmLine, the text holds only mnemonic and operands.
                result.AssemblyText = opcodename + " " + operandString;

            }



            return result;

        }

       
        /// <summary>
        /// Turns the source EA field into assembler syntax, or with isDestination the destination:
        /// destAddressMode, the register in bits 11..9 and destinationExtended.
        /// </summary>
        private string DecodeAdressingMode(FetchedInstruction di, uint addresse, bool isDestination)
        {
            // We got whole EA field, can decode address mode here.
            // Read addiitonal, like immediate operands in case they are needed.
            string result = "";
            // Branches are handled first because their operand is a computed target, not an EA.
            ulong opValue = 0;
            // Branches show their target address; DBcc names its counter register first.
            if (!isDestination && (di.Instruction.EAFlags.HasFlag(EAFlag.ReadDisplacementWordIf0) || di.Instruction.OpCodeName == "DBcc"))
                return (di.Instruction.OpCodeName == "DBcc" ? $"D{di.Register}, " : "") + Num2Str(di.immediateValue, (byte)8, false);
            // The destination register comes from bits 11..9 via ReversedEAModeBits. For example,
            // 0b000001 gives register 1.
            int register = isDestination ? di.ReversedEAModeBits & 0b111 : di.Register;
            // An EA that FetchInstruction read as the only, destination operand (ORI #,<ea>, CLR
            // <ea>) keeps its extension in destinationExtended, apart from any immediate.
            ulong value = isDestination || (di.Instruction.EAFlags.HasFlag(EAFlag.DestEA_D) && di.destAddressMode == AdressingMode.NOT_USED) ? di.destinationExtended : di.immediateValue;
            switch (isDestination ? di.destAddressMode : di.AddressingMode)
            {
                case AdressingMode.DataRegisterDirect:
                    result = $"D{register}";
                    break;
                case AdressingMode.AddressRegisterDirect:
                    result = $"A{register}";
                    break;
                case AdressingMode.AddressIndirect:
                    result = $"(A{register})";
                    break;
                case AdressingMode.AddressIndirectPostIncrement:
                    result = $"(A{register})+";
                    break;
                case AdressingMode.AddressIndirectPostDecrement:
                    result = $"-(A{register})";
                    break;

                case AdressingMode.AddressRegisterIndirectwithDisplacement:
                    // The displacement is a signed word.
                    result = $"({Num2SignedString(value, 16)},A{register})";
                    break;
                case AdressingMode.AbsoluteShort:
                    result = Num2Str(value, di.OperationBits, false) + ".w";
                    break;
                case AdressingMode.AbsLong:
                    result = Num2Str(value, di.OperationBits, false) + ".l";
                    break;
                case AdressingMode.PCRelativewithDisplacement:
                    opValue = value;
                    result = "(" + Num2SignedString(opValue, 16) + ",PC)";
                    break;

                case AdressingMode.AddressRegisterIndirectwithIndex:
                case AdressingMode.PCRelativewithIndex:
                    // The "0" stays in the text only when no extension word was decoded.
                    result = "0";

                    if (di.iext != null)
                    {
                        // The full format can carry base and outer displacements and memory
                        // indirection, printed in bracketed form.
                        if (di.iext.IsFullExtension)
                        {
                            // D8 has nothing
                            // BD . base displacement if one
                            // base register if one
                            //index register if one
                            // od extention if one

                            string sep = "";
                            string baseregister = "";
                            string indexregister = "";
                            if (di.iext.HasRegisterValue)
                            {
                                baseregister = $"A{di.iext.Register}";
                            }
                            if (di.iext.HasIndexValue)
                            {
                                indexregister = di.iext.AddressingModeAsText;
                                if (di.iext.Scale > 0 )
                                {
                                    // Scale is a power of two; for example, Scale 2 prints "*4".
                                    indexregister = $"{indexregister} *{1u << di.iext.Scale}";
                                }
                            }

                            // Brackets appear only when one of the memory-indirect selections is
                            // set.
                            if (di.iext.PreIndex || di.iext.PostIndex)
                            {
                                result = "([";
                            } else
                            {
                                result = "(";
                            }

                            //Add base displacement
                            if (di.iext.HasBaseExtenstion)
                            {
                                if (di.iext.BaseSize == OperationSize.Long)
                                {
                                    result = result + sep + Num2SignedString(di.iext.BaseValue, (byte)32);;
                                } else
                                {
                                    result = result + sep + Num2SignedString(di.iext.BaseValue, (byte)16);;
                                }
                                sep = ",";
                            }
                            if (!string.IsNullOrEmpty(baseregister))
                            {
                                result = result + sep + "base_register";
                                sep = ",";
                            }

                           
                            // For post-indexed forms the bracket closes before the index part. For
                            // pre-indexed forms it closes after the index part, below.
                            if (di.iext.PostIndex)
                            {
                                result = result + sep + "]";
                                sep = ",";
                            }
                           

                            if (!string.IsNullOrEmpty(indexregister))
                            {
                                result = result + sep + "index_register";
                                sep = ",";
                            }

                            if (di.iext.PreIndex)
                            {
                                result = result + sep + "]";
                                sep = ",";
                            }

                            if (di.iext.HasOuterExtenstion)
                            {
                                if (di.iext.OuterSize == OperationSize.Long)
                                {
                                    result = result + sep + Num2SignedString(di.iext.OuterValue, (byte)32); ;
                                }
                                else
                                {
                                    result = result + sep + Num2SignedString(di.iext.OuterValue, (byte)16); ;
                                }
                                sep = ",";
                            }


                            result += ")";

                        } else
                        {
                            // The brief format has an 8-bit signed displacement that is left out
                            // of the text when zero.
                            if (di.AddressingMode == AdressingMode.PCRelativewithIndex)
                            {
                                if (di.iext.Displacement == 0)
                                {
                                    result ="(PC, " + di.iext.AddressingModeAsText;
                                } else
                                {
                                    result = "(" +  Num2SignedString(di.iext.Displacement,8) + ",PC," + di.iext.AddressingModeAsText;
                                }
                            } else
                            if (di.iext.Displacement == 0)
                            {
                                result = $"(A{register}, {di.iext.AddressingModeAsText}";
                            } else
                            {
                                result = $"({Num2SignedString(di.iext.Displacement, 8)},A{register},{di.iext.AddressingModeAsText}";
                            }

                            // Example: Scale 3 adds " *8" after the index register text.
                            if (di.iext.Scale > 0)
                            {
                                result = $"{ result} *{1u << di.iext.Scale}";

                            }
                            result += ")";
                        }

                    }
                    
                    break;
                case AdressingMode.Immediate:
                    // Prints the immediate with OperationBits / 4 hex digits.
                    result = "#" + Num2Str(value, (byte)(di.OperationBits / 4), false);
                   
                    break;
     
                case AdressingMode.NOT_USED:
                default:
                    break;
            }

            return result;

        }



       
    }
}
