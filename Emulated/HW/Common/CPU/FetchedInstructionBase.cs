/*
 * Holds the instruction currently fetched: its start address, opcode, size, the decoded
 * InstructionBase, and an effective address that stays -1 until marked as calculated.
 * RegistersBase.ExecuteFetchedInstruction runs the decoded instruction's delegate through this
 * object. Clear returns every field to its initial value so the object can be reused for the next
 * fetch.
 */
using System.Reflection.Metadata;

namespace Emulated.HW.Common.CPU
{
    public class FetchedInstructionBase
    {

        public uint StartAddress { get; internal set; } = 0;

        public int EffectiveAddress { get; internal set; } = -1; // only valid when IsEffectiveAddressCalculated = true;
        public bool IsEffectiveAddressCalculated { get; internal set; } = false; // relevant for relative/indexed modes. before clocks (indirect) or execution (direct)

        public ushort OpCode { get; internal set; }
        public byte InstructionSize { get; internal set; }
        public InstructionBase instruction { get; internal set; }

        public virtual void Clear()
        {
            StartAddress = 0;
            EffectiveAddress = -1;
            IsEffectiveAddressCalculated = false;
            OpCode = 0;
            InstructionSize = 0;
            instruction = null;
        }

    }

}
