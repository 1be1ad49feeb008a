namespace Emulated.HW.Zilog.CPU.Z80
{
    /// <summary>
    /// How the operand bytes after the opcode are shown by CpuZ80.DisassembleInstruction.
    /// </summary>
    public enum AddressingMode
    {
        None,
        IMM,    // n: one byte
        REL,    // e: relative jump, or +d: index displacement after the opcode
        RELS,   // +d: index displacement before the opcode (DD CB d op, FD CB d op)
        IMX,    // nn: two bytes, little-endian
    }

    /// <summary>
    /// One entry of an instruction table. Op gets the opcode byte after any prefix and returns
    /// the extra T-states it took (a taken jump, a repeated block instruction).
    /// </summary>
    public class Instruction
    {
        public int TStates;
        public Func<byte, byte> Op;
        public string Mnemonic;
        public AddressingMode AddressingMode1;

        public Instruction(int tStates, string mnemonic, Func<byte, byte> op, AddressingMode mode)
        {
            TStates = tStates;
            Mnemonic = mnemonic;
            Op = op;
            AddressingMode1 = mode;
        }
    }
}
