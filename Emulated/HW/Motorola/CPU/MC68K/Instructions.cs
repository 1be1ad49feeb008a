using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    /// <summary>
    /// Table of 68000 instruction patterns, used to recognise opcodes and to list what is known.
    /// Each entry pairs a value with a mask, and lookup returns the first entry whose masked opcode
    /// equals that value, so the order in which entries are added decides which pattern wins.
    /// </summary>
    public class Instructions
    {
        /// <summary>
        /// Kept for instruction handlers. Every handler registered here is the empty NOP method, so
        /// nothing reads these fields yet.
        /// </summary>
        private Registers regs;
        private MachineMemory Memory;
        private IOPorts iOPort;
        private CpuDebugger debugger;
        /// <summary>
        /// Insertion order matters: LookupInstruction scans it front to back, and broad patterns
        /// are added after the narrower ones they overlap.
        /// </summary>
        private System.Collections.ObjectModel.Collection<Instruction> InstructionCollection = new System.Collections.ObjectModel.Collection<Instruction>();

        /// <summary>
        /// The table is filled once, here, so a lookup is possible as soon as the object exists.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem)
        {
            regs = registers;
            Memory = mem;
            initializeInstructions();
        }

        /// <summary>
        /// Chains to the two-argument constructor, so the table is already built before the port
        /// and debugger are stored.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem, IOPorts iOPort, CpuDebugger debugger) : this(registers, mem)
        {
            this.iOPort = iOPort;
            this.debugger = debugger;
        }

        /// <summary>
        /// Any failure from Add is rethrown unchanged. Duplicate patterns are accepted, and only
        /// the first one added can ever match.
        /// </summary>
        private void AddToDictionary(Instruction instr)
        {
            try
            {
                InstructionCollection.Add(instr);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Linear first-match search against the masked opcode. Example: opcode 0x4E71 &amp; mask
        /// 0xFFFF gives 0x4E71, which matches the NOP entry. Returns null when no entry matches.
        /// Instruction adds bits 12 to 15 to every mask and the group to every value, so the group
        /// is always checked.
        /// </summary>
        public Instruction LookupInstruction(UInt16 opcode)
        {
            foreach (Instruction I in InstructionCollection)
            {
                // An entry given mask 0x0000 matches every opcode of its group. Any entry of that
                // group placed after it is unreachable.
                if ((opcode & I.OpCodeMask) == I.OpCode) return I;
            }

            return null;
        }

        /// <summary>
        /// Lists one line per table entry plus a final total line. With an empty table the result
        /// holds only the total, which reads 0.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            List<string> strings = new List<string>();
            // Counts entries as they are listed, so the total equals the collection size,
            // duplicates included.
            int I = 0;

            foreach (Instruction i in InstructionCollection)
            {
                string s = i.ToString();
                strings.Add(s);
                I++;
            }

            strings.Add($"Total number of implemented opcodes {I.ToString()}");
            return strings;
        }

        /// <summary>
        /// Placeholder handler shared by every table entry. It changes no state, so a matched
        /// instruction does nothing when run.
        /// </summary>
        private void NOP()
        {
            
        }

        // Fonction qui initialise le tableau du handler d'instructions
        internal void initializeInstructions()
        {
            // === Gestion des bits ===
            // ORI to CCR - ORI with the condition codes (CCR) register as destination
            AddToDictionary(new Instruction(0, 0x003C, 0x0FFF, "ORI to CCR", NOP, EAFlag.R_IMM | EAFlag.OpSizeByte));
            // ORI to SR - ORI with the status register as destination
            AddToDictionary(new Instruction(0, 0x007C, 0x0FFF, "ORI to SR", NOP, EAFlag.R_IMM));
            // ORI - Inclusive OR the specified bits of the operand with the specified variables - Subset of Immediate 	G
            AddToDictionary(new Instruction(0, 0x0000, 0x0F00, "ORI", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ModeBit4));
            // ANDI to CCR - AND the operand with the CCR register (rien)
            AddToDictionary(new Instruction(0, 0x023C, 0x0FFF, "ANDI to CCR", NOP, EAFlag.R_IMM | EAFlag.OpSizeByte));
            // ANDI to SR - AND the operand with the status register (rien)
            AddToDictionary(new Instruction(0, 0x027C, 0x0FFF, "ANDI to SR", NOP, EAFlag.R_IMM));
            // ANDI - AND immediate data to destination (rien)
            AddToDictionary(new Instruction(0, 0x0200, 0x0F00, "ANDI", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ModeBit4));
            // SUBI - Subtract immediate from the destination (rien)
            AddToDictionary(new Instruction(0, 0x0400, 0x0F00, "SUBI", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ModeBit4));
            // ADDI - Add the destination and immediate (rien)
            AddToDictionary(new Instruction(0, 0x0600, 0x0F00, "ADDI", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ModeBit4));
            // EORI to CCR - Exclusive OR immediate data with the CCR (rien)
            AddToDictionary(new Instruction(0, 0x0A3C, 0x0FFF, "EORI to CCR", NOP, EAFlag.R_IMM | EAFlag.OpSizeByte));
            // EORI to SR - Exclusive OR the CCR with the status register (rien)
            AddToDictionary(new Instruction(0, 0x0A7C, 0x0FFF, "EORI to SR", NOP, EAFlag.R_IMM));
            // EORI - Exclusive OR the destination with the specified variable (rien)
            AddToDictionary(new Instruction(0, 0x0A00, 0x0F00, "EORI", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ModeBit4));
            // CMPI - Compare memory with immediate memory or dataregister with immediate data (rien)
            AddToDictionary(new Instruction(0, 0x0C00, 0x0F00, "CMPI", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ModeBit4));
            // MOVEP - Transfer data between data register data memory alternate bytes (rien)
            AddToDictionary(new Instruction(0, 0x0108, 0x0138, "MOVEP", NOP, EAFlag.ReadDisplacementWord));
            // BTST - Test a specified bit (rien)
            AddToDictionary(new Instruction(0, 0x0800, 0x0FC0, "BTST", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BCHG - Test a specified bit and invert
            AddToDictionary(new Instruction(0, 0x0840, 0x0FC0, "BCHG", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BCLR - Test a specified bit and clear (rien)
            AddToDictionary(new Instruction(0, 0x0880, 0x0FC0, "BCLR", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BSET - Test a specified bit and set (rien)
            AddToDictionary(new Instruction(0, 0x08C0, 0x0FC0, "BSET", NOP, EAFlag.R_IMM | EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BTST - Test a specified bit (rien)
            AddToDictionary(new Instruction(0, 0x0100, 0x01C0, "BTST", NOP, EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BCHG - Test a specified bit and invert (rien)
            AddToDictionary(new Instruction(0, 0x0140, 0x01C0, "BCHG", NOP, EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BCLR - Test a specified bit and clear (rien)
            AddToDictionary(new Instruction(0, 0x0180, 0x01C0, "BCLR", NOP, EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // BSET - Test a specified bit and set (rien)
            AddToDictionary(new Instruction(0, 0x01C0, 0x01C0, "BSET", NOP, EAFlag.DestEA_D | EAFlag.ReadExtensionWordBit8));
            // === Gestion des octets ===
            // MOVE - Move the data of the source operand to the destination 
            AddToDictionary(new Instruction(1, 0x0000, 0x0000, "MOVE", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_XR | EAFlag.OpSizeBits12_13));
            // === Gestion des mots ===
            // MOVEA - Move the address of the EA to the address register
            AddToDictionary(new Instruction(2, 0x0040, 0x01C0, "MOVEA", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_A | EAFlag.OpSizeBits12_13));
            // MOVE - Move the data of the source operand to the destination
            AddToDictionary(new Instruction(2, 0x0000, 0x0000, "MOVE", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_XR | EAFlag.OpSizeBits12_13));
            // === Gestion des Long Mots ===
            // MOVEA - Move the address of the EA to the destination
            AddToDictionary(new Instruction(3, 0x0040, 0x01C0, "MOVEA", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_XR | EAFlag.OpSizeBits12_13));
            // MOVE - Move the data of the source operand to the destination
            AddToDictionary(new Instruction(3, 0x0000, 0x0000, "MOVE", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_XR | EAFlag.OpSizeBits12_13));


            // === Miscelaneous ===
            // MOVEfromSR - Move data from the SR to the specified destination
            AddToDictionary(new Instruction(4, 0x00C0, 0x0FC0, "MOVEfromSR", NOP, EAFlag.DestEA_D));
            // MOVEtoCCR - Move data from the source to the condition code register
            AddToDictionary(new Instruction(4, 0x04C0, 0x0FC0, "MOVEtoCCR", NOP, EAFlag.HasSourceEA | EAFlag.OpSizeByte));
            // MOVEtoSR - Move data from the source to the status register
            AddToDictionary(new Instruction(4, 0x06C0, 0x0FC0, "MOVEtoSR", NOP, EAFlag.HasSourceEA));
            // NEGX - Negate with extend
            AddToDictionary(new Instruction(4, 0x0000, 0x0F00, "NEGX", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // CLR
            AddToDictionary(new Instruction(4, 0x0200, 0x0F00, "CLR", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // NEG
            AddToDictionary(new Instruction(4, 0x0400, 0x0F00, "NEG", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // NOT - Logical complement ($FF - dd) [rien]
            AddToDictionary(new Instruction(4, 0x0600, 0x0F00, "NOT", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // EXT - Sign extend
            AddToDictionary(new Instruction(4, 0x0880, 0x0FB8, "EXT", NOP, EAFlag.None));
            // NBCD - Negate decimal with extend
            AddToDictionary(new Instruction(4, 0x0800, 0x0FC0, "NBCD", NOP, EAFlag.DestEA_D | EAFlag.OpSizeByte));
            // SWAP - Swap register words
            AddToDictionary(new Instruction(4, 0x0840, 0x0FF8, "SWAP", NOP, EAFlag.None));
            // PEA - Push effective address on the stack
            AddToDictionary(new Instruction(4, 0x0840, 0x0FC0, "PEA", NOP, EAFlag.HasSourceEA | EAFlag.OpSizeLong));
            // ILLEGAL - Take illegal instruction trap [rien]
            AddToDictionary(new Instruction(4, 0x0AFC, 0x0FFF, "ILLEGAL", NOP, EAFlag.None));
            // TAS - Test and set an operand
            AddToDictionary(new Instruction(4, 0x0AC0, 0x0FC0, "TAS", NOP, EAFlag.DestEA_D | EAFlag.OpSizeByte));
            // TST - Test an operand
            AddToDictionary(new Instruction(4, 0x0A00, 0x0F00, "TST", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // TRAP - Take trap #n
            AddToDictionary(new Instruction(4, 0x0E40, 0x0FF0, "TRAP", NOP, EAFlag.None));
            // LINK - Build stack frame
            AddToDictionary(new Instruction(4, 0x0E50, 0x0FF8, "LINK", NOP, EAFlag.R_IMM | EAFlag.ReadExtensionWordBit8));
            // UNLK - Destroy stack frame (rien)
            AddToDictionary(new Instruction(4, 0x0E58, 0x0FF8, "UNLK", NOP, EAFlag.None));
            // MOVEUSP - Move the USP (rien)
            AddToDictionary(new Instruction(4, 0x0E60, 0x0FF0, "MOVEUSP", NOP, EAFlag.None));
            // RESET - Reset external devices
            AddToDictionary(new Instruction(4, 0x0E70, 0x0FFF, "RESET", NOP, EAFlag.None));
            // NOP - No Operation (rien)
            AddToDictionary(new Instruction(4, 0x0E71, 0x0FFF, "NOP", NOP, EAFlag.None));
            // STOP - Load the status register and stop
            AddToDictionary(new Instruction(4, 0x0E72, 0x0FFF, "STOP", NOP, EAFlag.R_IMM | EAFlag.ReadExtensionWordBit8));
            // RTE - Return from exception (rien)
            AddToDictionary(new Instruction(4, 0x0E73, 0x0FFF, "RTE", NOP, EAFlag.None));
            // RTS - Return fron subroutine (rien)
            AddToDictionary(new Instruction(4, 0x0E75, 0x0FFF, "RTS", NOP, EAFlag.None));
            // TRAPV - Trap on overflow (rien)
            AddToDictionary(new Instruction(4, 0x0E76, 0x0FFF, "TRAPV", NOP, EAFlag.None));
            // RTR - Return and restore CC (rien)
            AddToDictionary(new Instruction(4, 0x0E77, 0x0FFF, "RTR", NOP, EAFlag.None));
            // JSR - Jump to subroutine (rien)
            AddToDictionary(new Instruction(4, 0x0E80, 0x0FC0, "JSR", NOP, EAFlag.HasSourceEA));
            // JMP - Jump to effective address
            AddToDictionary(new Instruction(4, 0x0EC0, 0x0FC0, "JMP", NOP, EAFlag.HasSourceEA));
            // MOVEM - Move to Multiple registers
            AddToDictionary(new Instruction(4, 0x0880, 0x0B80, "MOVEM", NOP, EAFlag.R_IMM | EAFlag.DestEA_D));
            // CHK - Check register against bounds (rien)
            AddToDictionary(new Instruction(4, 0x0180, 0x01C0, "CHK", NOP, EAFlag.HasSourceEA));
            // LEA - Load effective address
            AddToDictionary(new Instruction(4, 0x01C0, 0x01C0, "LEA", NOP, EAFlag.HasSourceEA));

            // === Quick === 
            // Dbcc -  Test condition, decrement and branch
            AddToDictionary(new Instruction(5, 0x00C8, 0x00F8, "DBcc", NOP, EAFlag.ReadExtensionWordBit8));
            // Scc - Set according to condition (rien)
            AddToDictionary(new Instruction(5, 0x00C0, 0x00C0, "Scc", NOP, EAFlag.DestEA_D | EAFlag.OpSizeByte));
            // ADDQ - Add a 'quick' integer to the destination
            AddToDictionary(new Instruction(5, 0x0000, 0x0100, "ADDQ", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // SUBQ - Subtract a 'quick' integer from the destination
            AddToDictionary(new Instruction(5, 0x0100, 0x0100, "SUBQ", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // === cc === 
            // BRA - PC plus displacement
            AddToDictionary(new Instruction(6, 0x0000, 0x0F00, "BRA", NOP, EAFlag.ReadDisplacementWordIf0));
            // BSR - Branch to subroutine (rien)
            AddToDictionary(new Instruction(6, 0x0100, 0x0F00, "BSR", NOP, EAFlag.ReadDisplacementWordIf0));
            // Bcc - Conditional branch (rien)
            AddToDictionary(new Instruction(6, 0x0000, 0x0000, "Bcc", NOP, EAFlag.ReadDisplacementWordIf0));
            // === Moveq === 
            // MOVEQ - Move quick
            AddToDictionary(new Instruction(7, 0x0000, 0x0100, "MOVEQ", NOP, EAFlag.DestEA_D));
            // === Unsigned arithmetic === 
            // DIVU - Unsigned divide (rien)
            AddToDictionary(new Instruction(8, 0x00C0, 0x01C0, "DIVU", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_D));
            // DIVS - Signed divide (rien)
            AddToDictionary(new Instruction(8, 0x01C0, 0x01C0, "DIVS", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_D));
            // SBCD - Subtract decimal with extend (rien)
            AddToDictionary(new Instruction(8, 0x0100, 0x01F0, "SBCD", NOP, EAFlag.DestEA_X));
            // OR - Logical inclusive OR (rien)
            AddToDictionary(new Instruction(8, 0x0000, 0x0000, "OR", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // === Subtract === 
            // SUBA - Subtract address (rien)
            AddToDictionary(new Instruction(9, 0x00C0, 0x00C0, "SUBA", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_A | EAFlag.OpSizeBit_8));
            // SUBX - Subtract with extend (rien)
            AddToDictionary(new Instruction(9, 0x0100, 0x0130, "SUBX", NOP, EAFlag.DestEA_X | EAFlag.ModeBit4));
            // SUB - Subtract (rien)
            AddToDictionary(new Instruction(9, 0x0000, 0x0000, "SUB", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // === Compare === 
            // CMPA - Compare address (rien)
            AddToDictionary(new Instruction(11, 0x00C0, 0x00C0, "CMPA", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_A | EAFlag.OpSizeBit_8));
            // CMPM - Compare memory to memory (rien)
            AddToDictionary(new Instruction(11, 0x0108, 0x0138, "CMPM", NOP, EAFlag.DestEA_A | EAFlag.ModeBit4));
            // EOR - Exclusive OR - Subset of CMP
            AddToDictionary(new Instruction(11, 0x0100, 0x0100, "EOR", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // CMP - Compare (rien)
            AddToDictionary(new Instruction(11, 0x0000, 0x0100, "CMP", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // === Multiply === 
            // MULU - Unsigned multiply (rien)
            AddToDictionary(new Instruction(12, 0x00C0, 0x01C0, "MULU", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_D));
            // MULS - Signed multiply (rien)
            AddToDictionary(new Instruction(12, 0x01C0, 0x01C0, "MULS", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_D));
            // ABCD - Add decimal with extend (rien)
            AddToDictionary(new Instruction(12, 0x0100, 0x01F0, "ABCD", NOP, EAFlag.DestEA_X));
            // EXG - Exchange registers (rien)
            AddToDictionary(new Instruction(12, 0x0100, 0x0130, "EXG", NOP, EAFlag.DestEA_X));
            // AND - Logical AND (rien)
            AddToDictionary(new Instruction(12, 0x0000, 0x0000, "AND", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // === Add === (rien)
            // ADDA - Add address
            AddToDictionary(new Instruction(13, 0x00C0, 0x00C0, "ADDA", NOP, EAFlag.HasSourceEA | EAFlag.DestEA_A | EAFlag.OpSizeBit_8));
            // ADDX - Add with extend
            AddToDictionary(new Instruction(13, 0x0100, 0x0130, "ADDX", NOP, EAFlag.DestEA_X | EAFlag.ModeBit4));
            // ADD - Add binary
            AddToDictionary(new Instruction(13, 0x0000, 0x0000, "ADD", NOP, EAFlag.DestEA_D | EAFlag.ModeBit4));
            // === Shifts === 
            // ASR - Arithmetic shift right one bit (rien)
            AddToDictionary(new Instruction(14, 0x00C0, 0x0FC0, "ASR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ASL - Arithmetic shift left one bit (rien)
            AddToDictionary(new Instruction(14, 0x01C0, 0x0FC0, "ASL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // LSR - Logical shift right one bit (rien)
            AddToDictionary(new Instruction(14, 0x02C0, 0x0FC0, "LSR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // LSL - Logical shift left one bit (rien)
            AddToDictionary(new Instruction(14, 0x03C0, 0x0FC0, "LSL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROXR - Rotate with extend right one bit (rien)
            AddToDictionary(new Instruction(14, 0x04C0, 0x0FC0, "ROXR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROXL - Rotate with extend leftone bit (rien)
            AddToDictionary(new Instruction(14, 0x05C0, 0x0FC0, "ROXL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROR - Rotate right one bit (rien)
            AddToDictionary(new Instruction(14, 0x06C0, 0x0FC0, "ROR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROL - Rotate left one bit (rien)
            AddToDictionary(new Instruction(14, 0x07C0, 0x0FC0, "ROL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ASR - Arithmetic shift right (rien)
            AddToDictionary(new Instruction(14, 0x0000, 0x0118, "ASR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ASL - Arithmetic shift left (rien)
            AddToDictionary(new Instruction(14, 0x0100, 0x0118, "ASL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // LSR - Logical shift right (rien)
            AddToDictionary(new Instruction(14, 0x0008, 0x0118, "LSR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // LSL - Logical shift left (rien)
            AddToDictionary(new Instruction(14, 0x0108, 0x0118, "LSL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROXR - Rotate with extend right (rien)
            AddToDictionary(new Instruction(14, 0x0010, 0x0118, "ROXR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROXL - Rotate with extend left (rien)
            AddToDictionary(new Instruction(14, 0x0110, 0x0118, "ROXL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROR - Rotate right (rien)
            AddToDictionary(new Instruction(14, 0x0018, 0x0118, "ROR", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
            // ROL - Rotate left (rien)
            AddToDictionary(new Instruction(14, 0x0118, 0x0118, "ROL", NOP, EAFlag.ModeBit4 | EAFlag.Rotation));
        }
    }
}   
