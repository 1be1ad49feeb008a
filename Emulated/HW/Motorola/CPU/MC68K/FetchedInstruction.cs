using Emulated.HW.Common.CPU;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    /// <summary>
    /// Decode result for one instruction: EA fields, size, operand values read from the extension
    /// words, and total length.
    /// </summary>
    public class FetchedInstruction : FetchedInstructionBase
    {
        public byte EAModeBits { get; internal set; }
        public byte ReversedEAModeBits { get; internal set; }

        
    
        public OperationSize OperationSize { get; internal set; } // Result of read 1-word pattern and EA flags
        public byte OperationBits { get; internal set; } = 16;
        /// <summary>
        /// Holds the immediate, or the source EA's extension value; an EA read as the destination
        /// keeps its extension in destinationExtended.
        /// </summary>
        public ulong immediateValue { get; internal set; }   // first immediate value in opcode, if valid
        public ulong destinationExtended { get; internal set; }   // First value of new properties for destination EA
        /// Decoder can set these addressing modes. 
        public AdressingMode AddressingMode { get; internal set; } = AdressingMode.NOT_USED; // input (Address of who to read)
        public AdressingMode destAddressMode { get; internal set; } = AdressingMode.NOT_USED; //output (address to write)
        public int Register { get; internal set; } //  last 3 bits readed which adr register to use
        public InstructionExtension iext { get; internal set; }

        /// <summary>
        /// Cast instruction base to this type
        /// </summary>
        public Instruction Instruction
        {
            get
            {
                // Null when the stored instruction is not a 68K Instruction.
                if (instruction is Instruction)
                    return (Instruction)instruction;
                else
                    return null;
            }
        }

        /// <summary>
        /// Size begins at 0 and is set once decoding has finished.
        /// </summary>
        public FetchedInstruction(uint address )
        {
            this.StartAddress = address;
            this.InstructionSize = 0;
        }
    }
}
