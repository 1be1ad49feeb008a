/*
 * Describes one 6502 opcode as a record that the CPU and disassembler read: its byte value,
 * mnemonic, base cycle count, addressing mode, the delegate that performs it, and whether it is
 * marked illegal. The CPU looks an Instruction up by opcode, copies Cycles into the register
 * counter, resolves the operand address from Adressingmode and then calls Execute. The
 * disassembler uses OpCodeName and Adressingmode to format operands. FindAdressingMode works out
 * an addressing mode from the opcode bits alone, using the regular aaabbbcc layout of the 6502
 * instruction set.
 */
using Emulated.HW.Common.CPU;
using static Emulated.HW.MOS.CPU.MOS6502.Instructions;

namespace Emulated.HW.MOS.CPU.MOS6502
{
    public class Instruction
    {
        public byte OpCode;
        public string OpCodeName;
        /// <summary>
        /// Base cycle count; the CPU loads it into regs.Cycles when the instruction starts, and
        /// page-crossing or taken-branch cycles are added on top of it.
        /// </summary>
        public byte Cycles;
        public AdressingMode Adressingmode;
        /// <summary>
        /// Performs the operation; the CPU calls it after address resolution and, except for
        /// stores, after the operand fetch.
        /// </summary>
        public ReturnByteDelegateVoid Execute;
        public bool IllegalOpcode;

        /// <summary>
        /// mode defaults to Implicit, so entries with no operand can leave it out; illegal sets
        /// IllegalOpcode and defaults to false.
        /// </summary>
        public Instruction(byte opcode, string opcodeName, ReturnByteDelegateVoid operationsLogic, byte cycles,
                           AdressingMode mode = AdressingMode.Implicit, bool illegal = false)
        {
            OpCode = opcode;
            OpCodeName = opcodeName;
            Cycles = cycles;
            Execute = operationsLogic;
            Adressingmode = mode;
            IllegalOpcode = illegal;
        }
        /// <summary>
        /// Maps an opcode to its addressing mode. A fixed list handles implicit opcodes and four
        /// that break the pattern. Everything else is split into aaabbbcc, where cc picks the group
        /// and bbb the mode within it. Any bbb or cc value with no case keeps the starting
        /// Implicit, including every opcode whose cc is 3.
        /// </summary>
        private AdressingMode FindAdressingMode(byte opcode)
        {
            AdressingMode mode = AdressingMode.Implicit;
            // Each listed opcode takes no operand and is answered before the bit pattern, which
            // would give another mode for some of them, such as Accumulator for $8A.
            switch (opcode)
            {
                
                case 0x00: return AdressingMode.Implicit;
                case 0x08: return AdressingMode.Implicit;
                case 0x18: return AdressingMode.Implicit;
                case 0x28: return AdressingMode.Implicit;
                case 0x38: return AdressingMode.Implicit;
                case 0x48: return AdressingMode.Implicit;
                case 0x58: return AdressingMode.Implicit;
                case 0x68: return AdressingMode.Implicit;
                case 0x78: return AdressingMode.Implicit;
                case 0x88: return AdressingMode.Implicit;
                case 0x8a: return AdressingMode.Implicit;
                case 0x98: return AdressingMode.Implicit;
                case 0x9a: return AdressingMode.Implicit;
                case 0xa8: return AdressingMode.Implicit;
                case 0xaa: return AdressingMode.Implicit;
                case 0xb8: return AdressingMode.Implicit;
                case 0xba: return AdressingMode.Implicit;
                case 0xc8: return AdressingMode.Implicit;
                case 0xca: return AdressingMode.Implicit;
                case 0xd8: return AdressingMode.Implicit;
                case 0xe8: return AdressingMode.Implicit;
                case 0xea: return AdressingMode.Implicit;
                case 0xf8: return AdressingMode.Implicit;

                // These instructions do not follow the general pattern
                case 0x20: return AdressingMode.Absolute;
                // The pattern would read $20 and $40 (bbb 0) as Immediate, and $60 the same way.
                // It would read $6C (bbb 3) as Absolute instead of Indirect.
                case 0x40: return AdressingMode.Implicit;
                case 0x60: return AdressingMode.Implicit;
                case 0x6C: return AdressingMode.Indirect;

                default:
                    {
                        // The majority of instructions (although not all) follow a templated pattern, 
                        // defined by bit masking certain sections.


                        //
                        // aaabbbcc - opcode general pattern
                        //

                        // CC
                        byte cc = (byte)(opcode & 0x3);
                        // Example: $AD is 101 011 01, so cc is 1, bbb is 3, and the result is
                        // Absolute.
                        switch (cc)
                        {
                            //
                            // END WITH 00
                            //
                            case 0:
                                {
                                    byte bbb = (byte)((opcode >> 2) & 0x7);
                                    byte aaa = (byte)((opcode >> 5) & 0x7);

                                    // In group 00, bbb 2 and 6 have no case and stay Implicit; bbb
                                    // 4 is caught just below.
                                    switch (bbb)
                                    {
                                        case 0:
                                            mode = AdressingMode.Immediate;
                                            break;
                                        case 1:
                                            mode = AdressingMode.ZeroPage;
                                            break;
                                        case 3:
                                            mode = AdressingMode.Absolute;
                                            break;
                                        case 5:
                                            mode = AdressingMode.ZeroPageX;
                                            break;
                                        case 7:
                                            mode = AdressingMode.AbsoluteX;
                                            break;
                                    }

                                    // ** SPECIAL CASE
                                    if ((opcode & 0x1f) == 0x10)
                                    {
                                        //
                                        // branching or relative operations?
                                        // only branching seems to have 0x10
                                        mode = AdressingMode.Relative;
                                        return mode;
                                    }
                                    break;
                                }
                            //
                            // END WITH 01
                            //
                            case 1:
                                {
                                    byte bbb = (byte)((opcode >> 2) & 0x7);
                                    byte aaa = (byte)((opcode >> 5) & 0x7);

                                    // Group 01 covers every bbb value, so each opcode here gets an
                                    // operand mode; Immediate is bbb 2 here rather than bbb 0 as
                                    // in the other groups.
                                    switch (bbb)
                                    {
                                        case 0:
                                            mode = AdressingMode.IndirectX;
                                            break;
                                        case 1:
                                            mode = AdressingMode.ZeroPage;
                                            break;
                                        case 2:
                                            mode = AdressingMode.Immediate;
                                            break;
                                        case 3:
                                            mode = AdressingMode.Absolute;
                                            break;
                                        case 4:
                                            mode = AdressingMode.IndirectY;
                                            break;
                                        case 5:
                                            mode = AdressingMode.ZeroPageX;
                                            break;
                                        case 6:
                                            mode = AdressingMode.AbsoluteY;
                                            break;
                                        case 7:
                                            mode = AdressingMode.AbsoluteX;
                                            break;
                                    }
                                }
                                break;

                            //
                            // END WITH 10
                            //
                            case 2:
                                {
                                    byte bbb = (byte)((opcode >> 2) & 0x7);
                                    byte aaa = (byte)((opcode >> 5) & 0x7);


                                    // bbb 4 and 6 have no case and stay Implicit.
                                    switch (bbb)
                                    {
                                        case 0: mode = AdressingMode.Immediate; break;
                                        case 1: mode = AdressingMode.ZeroPage; break;
                                        case 2: mode = AdressingMode.Accumulator; break;
                                        case 3: mode = AdressingMode.Absolute; break;
                                        case 5: mode = AdressingMode.ZeroPageX; break;
                                        case 7: mode = AdressingMode.AbsoluteX; break;
                                    }

                                    // When aaa is 4 or 5, the indexed modes use Y instead of X.
                                    // Example: $B6 is 101 101 10, so bbb 5 first gives ZeroPageX,
                                    // then aaa 5 turns it into ZeroPageY.
                                    switch (aaa)
                                    {
                                        case 4:
                                            if (mode == AdressingMode.ZeroPageX)
                                                mode = AdressingMode.ZeroPageY;
                                            else if (mode == AdressingMode.AbsoluteX)
                                                mode = AdressingMode.AbsoluteY;
                                            break;
                                        case 5:
                                            if (mode == AdressingMode.ZeroPageX)
                                                mode = AdressingMode.ZeroPageY;
                                            if (mode == AdressingMode.AbsoluteX)
                                                mode = AdressingMode.AbsoluteY;
                                            break;
                                    }
                                }
                                break;
                        }

                    }
                    break;
            }
            // Reached by groups 01 and 10, by group 00 when bbb is not 4, and by cc 3, which has
            // no case.
            return mode;
        }



    }
}
