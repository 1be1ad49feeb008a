using Emulated.HW.Common.CPU;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    /// <summary>
    /// CPU Instructions
    /// </summary>
    public class Instruction : InstructionBase
    {
        
        /// <summary>
        /// Prepare a valid instruction
        /// </summary>
        /// <param name="group">Groups of 4bits in 68K cpu opcodes</param>
        /// <param name="opcode">fixed opcode bits</param>
        /// <param name="mask">bits not writted ie. have to be 0 or omitted in second mask test</param>
        /// <param name="name">Name of instruction</param>
        /// <param name="exec">function delegate to real executer</param>
        /// <param name="eaflags">Flags to decode instruction</param>
        public Instruction(ushort group,ushort opcode, ushort mask, string name, VoidDelegate exec, EAFlag eaflags = EAFlag.None)
        {
            // The group goes into the top nibble, e.g. group 4 with opcode 0x0E75 gives 0x4E75.
            OpCode = (ushort)(opcode | (group << 12));
            // Top four bits are always part of the mask, so the group is always compared.
            OpCodeMask = (ushort)(mask | (0b1111 << 12));
            OpCodeName = name;
            Execute = exec;            
            EAFlags = eaflags;
        }

       
        public ushort OpCodeMask; // Mask of bits that do not get fixed to OpCode during execution.
        public ushort OpCodeEAValue; //fixed 3 bit EA bits of instruction, or default result for EA bits (111 bits when Dreg/Ar used)
        public EAFlag EAFlags; // analyzing this instruction opcode gives these flags

        public override string ToString()
        {
            // X2 is a minimum width, so a 16-bit opcode prints as four hex digits.
            return $"OpCode: {OpCode:X2} {OpCodeName.PadRight(10,' ')} ";
        }

    }
}
