/*
 * Holds one decoded instruction: the bytes it spans, its opcode and table entry, ModRM,
 * displacement, immediates, direct pointers and prefix effects. FetchInstruction fills it in byte
 * order; operand fetch, execution and the disassembler read it back. DataSegment starts as the DS
 * value given to the constructor and is replaced whenever a segment prefix or the SS default
 * applies.
 */
using Emulated.HW.Common.CPU;

namespace Emulated.HW.Intel.CPU.I8086
{
    public class DecodedInstruction : FetchedInstructionBase
    {
        public int Displacement { get; internal set; }
        public byte immediate8;
        public ushort immediate16;

        public SegmentOverride SegmentOverride;
        public ushort DataSegment;
        public RepeatMode RepeatMode;
        public ushort Pointer1;
        public ushort Pointer2;
        public ModRM? modRM;

        public Instruction? CpuInstruction { get { return instruction as Instruction; } }

        public DecodedInstruction(ushort ds, uint address)
        {
            DataSegment = ds;
            SegmentOverride = SegmentOverride.NONE;
            StartAddress = address;
        }

        public RegisterField getRegisterField()
        {
            if (CpuInstruction == null)
            {
                return RegisterField.AL;
            }

            // 1011wreg [B0..BF]
            if ((OpCode & 0xF0) == 0xB0)
            {
                // Bit 3 of these opcodes is the width and bits 0-2 the register, so B3 gives BL
                // (3) and B8 gives AX (8).
                return (RegisterField)(OpCode & 0x0F);
            }

            if (modRM == null)
            {
                return RegisterField.AL;
            }

            return modRM.getRegister(CpuInstruction.DataSize);
        }

        public void SetSegmentOverride(ushort newDS, SegmentOverride segment)
        {
            DataSegment = newDS;
            SegmentOverride = segment;
        }

        /// <summary>
        /// Declared with new, so it runs only when called through a DecodedInstruction reference;
        /// it resets every decode field to an empty instruction.
        /// </summary>
        public new void Clear()
        {
            StartAddress = 0;
            instruction = null;
            modRM = null;
            Displacement = 0;
            InstructionSize = 0;
            immediate8 = 0;
            immediate16 = 0;
            Pointer1 = 0;
            Pointer2 = 0;
            DataSegment = 0;
            SegmentOverride = SegmentOverride.NONE;
            RepeatMode = RepeatMode.NONE;
        }
    }
}
