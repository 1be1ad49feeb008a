/*
 * Defines the descriptor for each emulated instruction and the record of fields decoded from one
 * instruction word. Each Instruction derives two values from its octal opcode and its type: a Mask
 * of the bits that identify it, and a Signature, which is the opcode restricted to that mask. A
 * word matches an instruction when the word ANDed with Mask equals Signature. FetchedInstruction
 * carries the per-word fields that execution routines and the disassembler read. The static string
 * tables turn those fields into assembler text, and CPUException bundles a description with vector
 * and memory addresses.
 */
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.ND100
{
    class CPUException : Exception
    {
        public string Description { get; set; }
        public uint VectorAddress;
        public uint MemoryAddress;
        public string SourceDescription;

        public CPUException(string description, uint vectorAddress, uint memoryAddress, string source = "")
        {
            Description = description;
            VectorAddress = vectorAddress;
            MemoryAddress = memoryAddress;
            SourceDescription = source;
        }
    }

    /// <summary>
    /// Holds the fields decoded from one instruction word at StartAddress. Which fields are
    /// meaningful depends on the matched instruction's InstrType; the others keep their defaults.
    /// </summary>
    public class FetchedInstruction : Common.CPU.FetchedInstructionBase
    {
        public AdressingMode Adressingmode; //Memory Reference Instructions
        public CpuND100.PageTable pageTable;

        public bool mriX;
        public bool mriI;
        public bool mriB;

        /// <summary>
        /// Signed 8-bit field, -128 to 127. Besides being the memory-reference displacement, it is
        /// the immediate value of the argument instructions, the offset added by conditional jumps,
        /// and the mode number read by MOVEW.
        /// </summary>
        public sbyte mriDisplacement { get; set; }

        //Floating-Point Conversion Instructions
        public sbyte riScaling; //5 bits signed, range -16 to +15. Bit 11
        //Shift Instruction
        public ShiftType siType; //Bits 9:10
        public bool siIsNegative; //Bit 8
        public byte siRegister; //Bits 7:5
        public byte siNumber; //Bits 5-0

        //Register-Operation Instruction
        public byte roRAD; //Bit 11
        public byte roC; //Bit 10
        public byte roI; //Bit 9
        public byte roCM1; //Bit 8
        public byte roCLD; //Bit 7
        /// <summary>
        /// The same two selectors serve register-operation, skip, bit-operation, interlevel and EXR
        /// instructions, so what they select depends on the instruction type.
        /// </summary>
        public ROPRegister roSrc { get; set; }
        public ROPRegister roDst { get; set; }

        /// <summary>
        /// Returns the base-class instruction typed as Instruction, or null when nothing matched or
        /// the instruction is of another type.
        /// </summary>
        public Instruction? Instruction => instruction as Instruction ?? null;

        //Skip Instruction
        public SkipCondition skpCondition; //Bits 11-9

        //Bit-Operation Instructions
        public byte bopBN; //Bits 11-9
        public BOPStatusRegister bopStatusRegister; //Bits 11-9

        //Interlevel Register Instruction
        public byte rLevel;

        //IO Instruction
        internal ushort IOAddress;

        //Accumulator Transfer Instruction
        internal byte atiRegister;

        /// <summary>
        /// The defaults mean a word reads through the standard page table, with an Undefined
        /// addressing mode, until decoding sets them. The disassembler relies on Undefined to leave
        /// out the EA column.
        /// </summary>
        public FetchedInstruction(uint address)
        {
            StartAddress = address;

            pageTable = CpuND100.PageTable.StandardPageTable;
            Adressingmode = AdressingMode.Undefined;
        }
    }

    public class Instruction : Common.CPU.InstructionBase
    {
        /// <summary>
        /// Both register-name tables are indexed by a 3-bit selector, so indices 0 to 7 are valid;
        /// index 0 prints as "0".
        /// </summary>
        public static readonly string[] SourceRegText = new string[]
        {
            "0", "SD", "SP", "SB", "SL", "SA", "ST", "SX",
        };

        public static readonly string[] DestinationRegText = new string[]
        {
            "0", "DD", "DP", "DB", "DL", "DA", "DT", "DX"
        };

        /// <summary>
        /// Indexed by the AdressingMode value. Each "###" is later replaced with the displacement
        /// text.
        /// </summary>
        public static readonly string[] AdressingModeText = new string[]
        {
            "*###", "###,B ", "I *### ", "I ###,B ", "###,X ", "###,B ,X ", ",X I *### ", ",X I ,B *###"
        };

        public static readonly string[] ShiftTypeText = new string[]
        {
            "", "ROT ", "ZIN ", "LIN "
        };

        public static readonly string[] SkipConditionText = new string[]
        {
            "EQL", "GEQ", "GRE", "MGRE", "UEQ", "LSS", "LST", "MLST"
        };

        public static readonly string[] BOPStatusRegText = new string[]
        {
            "SSPTM", "SSTG", "SSK", "SSZ", "SSQ", "SSO", "SSC", "SSM"
        };

        /// <summary>
        /// Sixteen names, one for each value of the 4-bit register field that the transfer
        /// instructions' 0xFFF0 mask leaves free.
        /// </summary>
        public static readonly string[] AccumulatorTransferToA = new string[]
        {
            "PANS",  "STS",  "OPR",  "PGS", "PVL","IIC",  "PID",  "PIE", "CSR", "ACTL", "ALD", "PES", "PGC", "PEA", "(16)", "CS"
        };

        public static readonly string[] AccumulatorTransferFromA = new string[]
        {
            "PANC", "STS", "LMP", "PCR", "(4)",  "IIE",  "PID",  "PIE", "CCL", "LCIL", "UCIL", "CILP", "(14)", "ECCR", "(16)", "CS"
        };

        public static readonly string[] regn_w = new string[]
        {
            "DS", "DD", "DP", "DB", "DL", "DA", "DT", "DX"
        };

        public static readonly string[] regn = new string[]
        {
            "S", "D", "P", "B", "L", "A", "T", "X", "U0", "U1"
        };

        public InstrType instrType;
        public ushort Mask;
        public ushort Signature;
        public bool Priv;

        /// <summary>
        /// The opcode text is parsed in base 8 through a signed 16-bit conversion and then cast, so
        /// values with the top bit set still work: "0146000" gives -13312, stored as 0xCC00. Cycles
        /// defaults to 1 and Priv to false.
        /// </summary>
        public Instruction(string opcodeName, Common.CPU.VoidDelegate operationsLogic, string octalOpCode, InstrType type, byte cycles = 1, bool priv = false)
        {
            OpCodeName = opcodeName;
            Execute = operationsLogic;
            OpCode = (ushort)Convert.ToInt16(octalOpCode, 8);
            instrType = type;
            Cycles = cycles;
            Priv = priv;

            // Mask has a 1 for every bit that identifies the instruction and a 0 for every operand
            // bit. For example, 0xF800 for memory references leaves the eleven low bits free. A
            // type with no case here keeps Mask at 0, which makes Signature 0.
            switch (instrType)
            {
                case InstrType.MemoryReferenceInstruction:
                    Mask = 0xF800;
                    break;
                case InstrType.PhysicalMemoryReferenceInstruction:
                    Mask = 0xFFC7;
                    break;
                case InstrType.ConditionalJump:
                    Mask = 0xFF00;
                    break;
                case InstrType.ByteInstruction:
                    Mask = 0xFFC0;
                    break;
                case InstrType.ExtendedByteInstruction:
                    Mask = 0xFFFF;
                    break;
                case InstrType.ExtendedByteInstruction6:
                    Mask = 0xFFC0;
                    break;
                case InstrType.FloatingPointConversion:
                    Mask = 0xFF00;
                    break;
                case InstrType.ShiftInstruction:
                    Mask = 0xF980;
                    break;
                case InstrType.RegisterOperationInstruction:
                    Mask = 0xFC00;
                    break;
                case InstrType.RegisterOperationInstructionBinary:
                    Mask = 0xFF00;
                    break;
                case InstrType.RegisterOperationInstructionExt:
                    Mask = 0xFFC0;
                    // 0xC680 is octal 0143200, the MIX3 opcode. A full mask makes it match that
                    // one word only, instead of claiming the whole 64-word block a 0xFFC0 mask
                    // would give it.
                    if (OpCode == (uint)0xC680)
                        Mask = 0xFFFF;
                    break;
                case InstrType.SkipInstruction:
                    Mask = 0xF8C0;
                    break;
                case InstrType.ArgumentInstruction:
                    Mask = 0xFF00;
                    break;
                case InstrType.BitOperationInstruction:
                    Mask = 0xFF80;
                    break;
                case InstrType.SystemControlInstruction:
                    Mask = 0xFF00;
                    break;
                case InstrType.SystemControlInstruction16:
                    Mask = 0xFFFF;
                    break;
                case InstrType.RegisterBlockInstruction:
                    Mask = 0xFF07;
                    break;
                case InstrType.InterlevelRegisterInstruction:
                    Mask = 0xFF80;
                    break;
                case InstrType.IOInstruction:
                    Mask = 0xF800;
                    break;
                case InstrType.IOInstruction16:
                    Mask = 0xFFFF;
                    break;
                case InstrType.AccumulatorTransferInstruction:
                    Mask = 0xFFF0;
                    break;
                case InstrType.DecimalInstructions:
                    Mask = 0xFFFF;
                    break;
                case InstrType.SintranIIIControlInstructionDisplacement:
                    Mask = 0xFFC7;
                    break;
            }

            // A word belongs to this instruction when the word ANDed with Mask equals Signature.
            // For STA, 0004000 octal is 0x0800, so with mask 0xF800 every word from 0x0800 to
            // 0x0FFF matches.
            Signature = (ushort)(OpCode & Mask);
        }
    }
}
