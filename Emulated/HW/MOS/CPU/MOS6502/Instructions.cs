/*
 * Decodes and executes 6502 machine instructions, including the undocumented opcodes, against a
 * register set and a memory object shared with the caller. The constructor fills a dictionary that
 * maps every byte value to an Instruction entry naming its handler, base cycle count and
 * addressing mode. Executing an opcode follows a fixed order. First CalculateAbsoluteAddress
 * consumes the operand bytes at PC and sets AddressAbsolute or AddressRelative, then fetch loads
 * FetchedValue from there, and then the handler computes with FetchedValue and writes back through
 * store or the register setters. fetch and store both branch on regs.CurrentInstruction, so it
 * must hold the entry being executed, while stack helpers, interrupt entry and reset work on the
 * same state.
 */
using Emulated.HW.Common;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using System.ComponentModel.DataAnnotations;
using System.Runtime.ExceptionServices;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace Emulated.HW.MOS.CPU.MOS6502
{
    /// <summary>
    /// Keeps no CPU state of its own beyond the opcode table; registers, flags, cycle count and
    /// scratch values such as FetchedValue all live in the Registers object.
    /// </summary>
    public class Instructions
    {

        /// <summary>
        /// Register state read and written by every handler, addressing-mode calculation and stack
        /// operation.
        /// </summary>
        Registers regs;
        /// <summary>
        /// Target of every operand read, stack push or pop, and interrupt or reset vector read.
        /// </summary>
        MachineMemory Memory;
        /// <summary>
        /// Opcode table keyed by opcode byte, filled once by the constructor with all 256 byte
        /// values. Being a public field, its entries can be removed or replaced by other code,
        /// which is the only way LookupInstruction can come back empty.
        /// </summary>
        public Dictionary<byte, Instruction> InstructionDictionary = [];

        /// <summary>
        /// Builds the opcode table at once, so the object is ready for LookupInstruction; the
        /// handlers bound in the table are methods of this instance and act on the registers and
        /// memory given here.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem)
        {
            regs = registers;
            Memory = mem;
            initializeInstructions();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when an opcode is registered twice, so a
        /// duplicate row in the table aborts construction; the catch rethrows it unchanged.
        /// </summary>
        void AddToDictionary(Instruction instr)
        {
            try
            {
                InstructionDictionary.Add(instr.OpCode, instr);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uses TryGetValue so a missing key returns null instead of throwing.
        /// </summary>
        public Instruction? LookupInstruction(byte opcode)
        {
            if (InstructionDictionary.TryGetValue(opcode, out Instruction? instruction))
            {
                return instruction;
            }

            return null;
        }

        /// <summary>
        /// Produces one text line per table entry in the dictionary's enumeration order: opcode as
        /// two hex digits, mnemonic padded to five characters, addressing mode padded to thirteen,
        /// the cycle count, and an ILLEGAL marker when flagged. A closing line gives the number of
        /// entries listed, which is 256 after construction.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            List<string> output = [];
            int opcodes = 0;
            foreach (Instruction instr in InstructionDictionary.Values)
            {
                string s = $"OpCode: {instr.OpCode:X2} {instr.OpCodeName.PadRight(5, ' ')}  AdressingMode:{instr.Adressingmode.ToString().PadRight(13, ' ')}  Cycles:{instr.Cycles}";
                if (instr.IllegalOpcode == true) s += " ILLEGAL";
                output.Add(s);
                opcodes++;
            }

            output.Add($"Total number of implemented opcodes {opcodes}");
            return output;
        }

        /// <summary>
        /// Registers every opcode from 0x00 to 0xFF. Each row pairs the opcode byte with its
        /// mnemonic, handler, base cycle count, addressing mode and an illegal-opcode flag. One
        /// handler serves all addressing modes of a mnemonic because the operand is resolved
        /// beforehand by CalculateAbsoluteAddress and fetch. Counts here are base values;
        /// page-crossing and taken-branch cycles are added to regs.Cycles later. Calling this
        /// method a second time throws, since every key is already present.
        /// </summary>
        internal void initializeInstructions()
        {
            AddToDictionary(new Instruction(0x00, "BRK", new ReturnByteDelegateVoid(BRK), 7, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x01, "ORA", new ReturnByteDelegateVoid(ORA), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0x02, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x03, "SLO", new ReturnByteDelegateVoid(SLO), 8, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0x04, "NOP", new ReturnByteDelegateVoid(NOP), 3, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x05, "ORA", new ReturnByteDelegateVoid(ORA), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x06, "ASL", new ReturnByteDelegateVoid(ASL), 5, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x07, "SLO", new ReturnByteDelegateVoid(SLO), 5, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x08, "PHP", new ReturnByteDelegateVoid(PHP), 3, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x09, "ORA", new ReturnByteDelegateVoid(ORA), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0x0A, "ASL", new ReturnByteDelegateVoid(ASL), 2, AdressingMode.Accumulator, false));
            AddToDictionary(new Instruction(0x0B, "ANC", new ReturnByteDelegateVoid(ANC), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x0C, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0x0D, "ORA", new ReturnByteDelegateVoid(ORA), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x0E, "ASL", new ReturnByteDelegateVoid(ASL), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x0F, "SLO", new ReturnByteDelegateVoid(SLO), 6, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0x10, "BPL", new ReturnByteDelegateVoid(BPL), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0x11, "ORA", new ReturnByteDelegateVoid(ORA), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0x12, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x13, "SLO", new ReturnByteDelegateVoid(SLO), 8, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0x14, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x15, "ORA", new ReturnByteDelegateVoid(ORA), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x16, "ASL", new ReturnByteDelegateVoid(ASL), 6, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x17, "SLO", new ReturnByteDelegateVoid(SLO), 6, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x18, "CLC", new ReturnByteDelegateVoid(CLC), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x19, "ORA", new ReturnByteDelegateVoid(ORA), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0x1A, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x1B, "SLO", new ReturnByteDelegateVoid(SLO), 7, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0x1C, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x1D, "ORA", new ReturnByteDelegateVoid(ORA), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x1E, "ASL", new ReturnByteDelegateVoid(ASL), 7, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x1F, "SLO", new ReturnByteDelegateVoid(SLO), 7, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x20, "JSR", new ReturnByteDelegateVoid(JSR), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x21, "AND", new ReturnByteDelegateVoid(AND), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0x22, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x23, "RLA", new ReturnByteDelegateVoid(RLA), 8, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0x24, "BIT", new ReturnByteDelegateVoid(BIT), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x25, "AND", new ReturnByteDelegateVoid(AND), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x26, "ROL", new ReturnByteDelegateVoid(ROL), 5, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x27, "RLA", new ReturnByteDelegateVoid(RLA), 5, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x28, "PLP", new ReturnByteDelegateVoid(PLP), 4, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x29, "AND", new ReturnByteDelegateVoid(AND), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0x2A, "ROL", new ReturnByteDelegateVoid(ROL), 2, AdressingMode.Accumulator, false));
            AddToDictionary(new Instruction(0x2B, "ANC", new ReturnByteDelegateVoid(ANC), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x2C, "BIT", new ReturnByteDelegateVoid(BIT), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x2D, "AND", new ReturnByteDelegateVoid(AND), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x2E, "ROL", new ReturnByteDelegateVoid(ROL), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x2F, "RLA", new ReturnByteDelegateVoid(RLA), 6, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0x30, "BMI", new ReturnByteDelegateVoid(BMI), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0x31, "AND", new ReturnByteDelegateVoid(AND), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0x32, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x33, "RLA", new ReturnByteDelegateVoid(RLA), 8, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0x34, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x35, "AND", new ReturnByteDelegateVoid(AND), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x36, "ROL", new ReturnByteDelegateVoid(ROL), 6, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x37, "RLA", new ReturnByteDelegateVoid(RLA), 6, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x38, "SEC", new ReturnByteDelegateVoid(SEC), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x39, "AND", new ReturnByteDelegateVoid(AND), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0x3A, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x3B, "RLA", new ReturnByteDelegateVoid(RLA), 7, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0x3C, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x3D, "AND", new ReturnByteDelegateVoid(AND), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x3E, "ROL", new ReturnByteDelegateVoid(ROL), 7, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x3F, "RLA", new ReturnByteDelegateVoid(RLA), 7, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x40, "RTI", new ReturnByteDelegateVoid(RTI), 6, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x41, "EOR", new ReturnByteDelegateVoid(EOR), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0x42, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x43, "SRE", new ReturnByteDelegateVoid(SRE), 8, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0x44, "NOP", new ReturnByteDelegateVoid(NOP), 3, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x45, "EOR", new ReturnByteDelegateVoid(EOR), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x46, "LSR", new ReturnByteDelegateVoid(LSR), 5, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x47, "SRE", new ReturnByteDelegateVoid(SRE), 5, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x48, "PHA", new ReturnByteDelegateVoid(PHA), 3, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x49, "EOR", new ReturnByteDelegateVoid(EOR), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0x4A, "LSR", new ReturnByteDelegateVoid(LSR), 2, AdressingMode.Accumulator, false));
            AddToDictionary(new Instruction(0x4B, "ALR", new ReturnByteDelegateVoid(ALR), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x4C, "JMP", new ReturnByteDelegateVoid(JMP), 3, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x4D, "EOR", new ReturnByteDelegateVoid(EOR), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x4E, "LSR", new ReturnByteDelegateVoid(LSR), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x4F, "SRE", new ReturnByteDelegateVoid(SRE), 6, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0x50, "BVC", new ReturnByteDelegateVoid(BVC), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0x51, "EOR", new ReturnByteDelegateVoid(EOR), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0x52, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x53, "SRE", new ReturnByteDelegateVoid(SRE), 8, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0x54, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x55, "EOR", new ReturnByteDelegateVoid(EOR), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x56, "LSR", new ReturnByteDelegateVoid(LSR), 6, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x57, "SRE", new ReturnByteDelegateVoid(SRE), 6, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x58, "CLI", new ReturnByteDelegateVoid(CLI), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x59, "EOR", new ReturnByteDelegateVoid(EOR), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0x5A, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x5B, "SRE", new ReturnByteDelegateVoid(SRE), 7, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0x5C, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x5D, "EOR", new ReturnByteDelegateVoid(EOR), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x5E, "LSR", new ReturnByteDelegateVoid(LSR), 7, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x5F, "SRE", new ReturnByteDelegateVoid(SRE), 7, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x60, "RTS", new ReturnByteDelegateVoid(RTS), 6, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x61, "ADC", new ReturnByteDelegateVoid(ADC), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0x62, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x63, "RRA", new ReturnByteDelegateVoid(RRA), 8, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0x64, "NOP", new ReturnByteDelegateVoid(NOP), 3, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x65, "ADC", new ReturnByteDelegateVoid(ADC), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x66, "ROR", new ReturnByteDelegateVoid(ROR), 5, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x67, "RRA", new ReturnByteDelegateVoid(RRA), 5, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x68, "PLA", new ReturnByteDelegateVoid(PLA), 4, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x69, "ADC", new ReturnByteDelegateVoid(ADC), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0x6A, "ROR", new ReturnByteDelegateVoid(ROR), 2, AdressingMode.Accumulator, false));
            AddToDictionary(new Instruction(0x6B, "ARR", new ReturnByteDelegateVoid(ARR), 2, AdressingMode.Immediate, true));
            // The only Indirect-mode entry in the table; CalculateAbsoluteAddress resolves its
            // pointer, including the case where the pointer ends a page.
            AddToDictionary(new Instruction(0x6C, "JMP", new ReturnByteDelegateVoid(JMP), 5, AdressingMode.Indirect, false));
            AddToDictionary(new Instruction(0x6D, "ADC", new ReturnByteDelegateVoid(ADC), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x6E, "ROR", new ReturnByteDelegateVoid(ROR), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x6F, "RRA", new ReturnByteDelegateVoid(RRA), 6, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0x70, "BVS", new ReturnByteDelegateVoid(BVS), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0x71, "ADC", new ReturnByteDelegateVoid(ADC), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0x72, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x73, "RRA", new ReturnByteDelegateVoid(RRA), 8, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0x74, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x75, "ADC", new ReturnByteDelegateVoid(ADC), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x76, "ROR", new ReturnByteDelegateVoid(ROR), 6, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x77, "RRA", new ReturnByteDelegateVoid(RRA), 6, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0x78, "SEI", new ReturnByteDelegateVoid(SEI), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x79, "ADC", new ReturnByteDelegateVoid(ADC), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0x7A, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x7B, "RRA", new ReturnByteDelegateVoid(RRA), 7, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0x7C, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x7D, "ADC", new ReturnByteDelegateVoid(ADC), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x7E, "ROR", new ReturnByteDelegateVoid(ROR), 7, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x7F, "RRA", new ReturnByteDelegateVoid(RRA), 7, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x80, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x81, "STA", new ReturnByteDelegateVoid(STA), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0x82, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x83, "SAX", new ReturnByteDelegateVoid(SAX), 6, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0x84, "STY", new ReturnByteDelegateVoid(STY), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x85, "STA", new ReturnByteDelegateVoid(STA), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x86, "STX", new ReturnByteDelegateVoid(STX), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0x87, "SAX", new ReturnByteDelegateVoid(SAX), 3, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0x88, "DEY", new ReturnByteDelegateVoid(DEY), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x89, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x8A, "TXA", new ReturnByteDelegateVoid(TXA), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x8B, "ANE", new ReturnByteDelegateVoid(ANE), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0x8C, "STY", new ReturnByteDelegateVoid(STY), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x8D, "STA", new ReturnByteDelegateVoid(STA), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x8E, "STX", new ReturnByteDelegateVoid(STX), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0x8F, "SAX", new ReturnByteDelegateVoid(SAX), 4, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0x90, "BCC", new ReturnByteDelegateVoid(BCC), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0x91, "STA", new ReturnByteDelegateVoid(STA), 6, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0x92, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0x93, "SHA", new ReturnByteDelegateVoid(SHA), 6, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0x94, "STY", new ReturnByteDelegateVoid(STY), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x95, "STA", new ReturnByteDelegateVoid(STA), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0x96, "STX", new ReturnByteDelegateVoid(STX), 4, AdressingMode.ZeroPageY, false));
            AddToDictionary(new Instruction(0x97, "SAX", new ReturnByteDelegateVoid(SAX), 4, AdressingMode.ZeroPageY, true));
            AddToDictionary(new Instruction(0x98, "TYA", new ReturnByteDelegateVoid(TYA), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x99, "STA", new ReturnByteDelegateVoid(STA), 5, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0x9A, "TXS", new ReturnByteDelegateVoid(TXS), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0x9B, "TAS", new ReturnByteDelegateVoid(TAS), 5, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0x9C, "SHY", new ReturnByteDelegateVoid(SHY), 5, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0x9D, "STA", new ReturnByteDelegateVoid(STA), 5, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0x9E, "SHX", new ReturnByteDelegateVoid(SHX), 5, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0x9F, "SHA", new ReturnByteDelegateVoid(SHA), 5, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0xA0, "LDY", new ReturnByteDelegateVoid(LDY), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0xA1, "LDA", new ReturnByteDelegateVoid(LDA), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0xA2, "LDX", new ReturnByteDelegateVoid(LDX), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0xA3, "LAX", new ReturnByteDelegateVoid(LAX), 6, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0xA4, "LDY", new ReturnByteDelegateVoid(LDY), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xA5, "LDA", new ReturnByteDelegateVoid(LDA), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xA6, "LDX", new ReturnByteDelegateVoid(LDX), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xA7, "LAX", new ReturnByteDelegateVoid(LAX), 3, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0xA8, "TAY", new ReturnByteDelegateVoid(TAY), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xA9, "LDA", new ReturnByteDelegateVoid(LDA), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0xAA, "TAX", new ReturnByteDelegateVoid(TAX), 2, AdressingMode.Implicit, false));
            // Keeps the mnemonic LAX but is bound to LAX_unstable, which mixes A and a fixed
            // constant into the result instead of loading the operand plainly.
            AddToDictionary(new Instruction(0xAB, "LAX", new ReturnByteDelegateVoid(LAX_unstable), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0xAC, "LDY", new ReturnByteDelegateVoid(LDY), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xAD, "LDA", new ReturnByteDelegateVoid(LDA), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xAE, "LDX", new ReturnByteDelegateVoid(LDX), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xAF, "LAX", new ReturnByteDelegateVoid(LAX), 4, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0xB0, "BCS", new ReturnByteDelegateVoid(BCS), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0xB1, "LDA", new ReturnByteDelegateVoid(LDA), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0xB2, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0xB3, "LAX", new ReturnByteDelegateVoid(LAX), 5, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0xB4, "LDY", new ReturnByteDelegateVoid(LDY), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0xB5, "LDA", new ReturnByteDelegateVoid(LDA), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0xB6, "LDX", new ReturnByteDelegateVoid(LDX), 4, AdressingMode.ZeroPageY, false));
            AddToDictionary(new Instruction(0xB7, "LAX", new ReturnByteDelegateVoid(LAX), 4, AdressingMode.ZeroPageY, true));
            AddToDictionary(new Instruction(0xB8, "CLV", new ReturnByteDelegateVoid(CLV), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xB9, "LDA", new ReturnByteDelegateVoid(LDA), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0xBA, "TSX", new ReturnByteDelegateVoid(TSX), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xBB, "LAS", new ReturnByteDelegateVoid(LAS), 4, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0xBC, "LDY", new ReturnByteDelegateVoid(LDY), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0xBD, "LDA", new ReturnByteDelegateVoid(LDA), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0xBE, "LDX", new ReturnByteDelegateVoid(LDX), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0xBF, "LAX", new ReturnByteDelegateVoid(LAX), 4, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0xC0, "CPY", new ReturnByteDelegateVoid(CPY), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0xC1, "CMP", new ReturnByteDelegateVoid(CMP), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0xC2, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0xC3, "DCP", new ReturnByteDelegateVoid(DCP), 8, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0xC4, "CPY", new ReturnByteDelegateVoid(CPY), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xC5, "CMP", new ReturnByteDelegateVoid(CMP), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xC6, "DEC", new ReturnByteDelegateVoid(DEC), 5, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xC7, "DCP", new ReturnByteDelegateVoid(DCP), 5, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0xC8, "INY", new ReturnByteDelegateVoid(INY), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xC9, "CMP", new ReturnByteDelegateVoid(CMP), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0xCA, "DEX", new ReturnByteDelegateVoid(DEX), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xCB, "SBX", new ReturnByteDelegateVoid(SBX), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0xCC, "CPY", new ReturnByteDelegateVoid(CPY), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xCD, "CMP", new ReturnByteDelegateVoid(CMP), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xCE, "DEC", new ReturnByteDelegateVoid(DEC), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xCF, "DCP", new ReturnByteDelegateVoid(DCP), 6, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0xD0, "BNE", new ReturnByteDelegateVoid(BNE), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0xD1, "CMP", new ReturnByteDelegateVoid(CMP), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0xD2, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0xD3, "DCP", new ReturnByteDelegateVoid(DCP), 8, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0xD4, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0xD5, "CMP", new ReturnByteDelegateVoid(CMP), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0xD6, "DEC", new ReturnByteDelegateVoid(DEC), 6, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0xD7, "DCP", new ReturnByteDelegateVoid(DCP), 6, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0xD8, "CLD", new ReturnByteDelegateVoid(CLD), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xD9, "CMP", new ReturnByteDelegateVoid(CMP), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0xDA, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0xDB, "DCP", new ReturnByteDelegateVoid(DCP), 7, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0xDC, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0xDD, "CMP", new ReturnByteDelegateVoid(CMP), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0xDE, "DEC", new ReturnByteDelegateVoid(DEC), 7, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0xDF, "DCP", new ReturnByteDelegateVoid(DCP), 7, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0xE0, "CPX", new ReturnByteDelegateVoid(CPX), 2, AdressingMode.Immediate, false));
            AddToDictionary(new Instruction(0xE1, "SBC", new ReturnByteDelegateVoid(SBC), 6, AdressingMode.IndirectX, false));
            AddToDictionary(new Instruction(0xE2, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0xE3, "ISC", new ReturnByteDelegateVoid(ISC), 8, AdressingMode.IndirectX, true));
            AddToDictionary(new Instruction(0xE4, "CPX", new ReturnByteDelegateVoid(CPX), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xE5, "SBC", new ReturnByteDelegateVoid(SBC), 3, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xE6, "INC", new ReturnByteDelegateVoid(INC), 5, AdressingMode.ZeroPage, false));
            AddToDictionary(new Instruction(0xE7, "ISC", new ReturnByteDelegateVoid(ISC), 5, AdressingMode.ZeroPage, true));
            AddToDictionary(new Instruction(0xE8, "INX", new ReturnByteDelegateVoid(INX), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xE9, "SBC", new ReturnByteDelegateVoid(SBC), 2, AdressingMode.Immediate, false));
            // The only NOP row flagged as legal; the other NOP rows are undocumented forms that
            // still consume operand bytes through their addressing modes.
            AddToDictionary(new Instruction(0xEA, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, false));
            // Listed as USBC but bound to the same SBC handler as 0xE9, so it behaves exactly like
            // that opcode while DumpOpCodes shows a different name.
            AddToDictionary(new Instruction(0xEB, "USBC", new ReturnByteDelegateVoid(SBC), 2, AdressingMode.Immediate, true));
            AddToDictionary(new Instruction(0xEC, "CPX", new ReturnByteDelegateVoid(CPX), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xED, "SBC", new ReturnByteDelegateVoid(SBC), 4, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xEE, "INC", new ReturnByteDelegateVoid(INC), 6, AdressingMode.Absolute, false));
            AddToDictionary(new Instruction(0xEF, "ISC", new ReturnByteDelegateVoid(ISC), 6, AdressingMode.Absolute, true));
            AddToDictionary(new Instruction(0xF0, "BEQ", new ReturnByteDelegateVoid(BEQ), 2, AdressingMode.Relative, false));
            AddToDictionary(new Instruction(0xF1, "SBC", new ReturnByteDelegateVoid(SBC), 5, AdressingMode.IndirectY, false));
            AddToDictionary(new Instruction(0xF2, "JAM", new ReturnByteDelegateVoid(JAM), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0xF3, "ISC", new ReturnByteDelegateVoid(ISC), 8, AdressingMode.IndirectY, true));
            AddToDictionary(new Instruction(0xF4, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0xF5, "SBC", new ReturnByteDelegateVoid(SBC), 4, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0xF6, "INC", new ReturnByteDelegateVoid(INC), 6, AdressingMode.ZeroPageX, false));
            AddToDictionary(new Instruction(0xF7, "ISC", new ReturnByteDelegateVoid(ISC), 6, AdressingMode.ZeroPageX, true));
            AddToDictionary(new Instruction(0xF8, "SED", new ReturnByteDelegateVoid(SED), 2, AdressingMode.Implicit, false));
            AddToDictionary(new Instruction(0xF9, "SBC", new ReturnByteDelegateVoid(SBC), 4, AdressingMode.AbsoluteY, false));
            AddToDictionary(new Instruction(0xFA, "NOP", new ReturnByteDelegateVoid(NOP), 2, AdressingMode.Implicit, true));
            AddToDictionary(new Instruction(0xFB, "ISC", new ReturnByteDelegateVoid(ISC), 7, AdressingMode.AbsoluteY, true));
            AddToDictionary(new Instruction(0xFC, "NOP", new ReturnByteDelegateVoid(NOP), 4, AdressingMode.AbsoluteX, true));
            AddToDictionary(new Instruction(0xFD, "SBC", new ReturnByteDelegateVoid(SBC), 4, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0xFE, "INC", new ReturnByteDelegateVoid(INC), 7, AdressingMode.AbsoluteX, false));
            AddToDictionary(new Instruction(0xFF, "ISC", new ReturnByteDelegateVoid(ISC), 7, AdressingMode.AbsoluteX, true));
        }



        /// <summary>
        /// Writes into page one at 0x0100 + SP and then decrements SP, so SP names the next free
        /// slot and the stack grows downward. Example: SP = 0xFD stores at 0x01FD and leaves SP =
        /// 0xFC.
        /// </summary>
        internal void Push(byte value)
        {
            Memory.WriteMemory((ushort)(0x100 + regs.SP--), value);
        }

        /// <summary>
        /// Pushes the high byte first so the low byte lands at the lower address. With SP = 0xFD,
        /// pushing 0x1234 puts 0x12 at 0x01FD and 0x34 at 0x01FC, leaving SP = 0xFB.
        /// </summary>
        internal void Push16(ushort value)
        {
            Push(MemoryHelpers.HI(value));
            Push(MemoryHelpers.LO(value));
        }

        /// <summary>
        /// Increments SP before reading, the mirror of Push, so each Pop returns the byte most
        /// recently pushed.
        /// </summary>
        internal byte Pop()
        {
            return Memory.ReadMemory((ushort)(0x100 + ++regs.SP));
        }

        /// <summary>
        /// Pops the low byte and then the high byte, undoing Push16: from SP = 0xFB it reads 0x34
        /// then 0x12, returns 0x1234 and leaves SP at 0xFD. Holding the low byte in a local fixes
        /// the order of the two Pop calls.
        /// </summary>
        protected ushort Pop16()
        {
            byte Low = Pop();
            return (ushort)((Pop() << 8) | Low);
        }




        /// <summary>
        /// Resolves the operand of the instruction at PC, which must already be past the opcode
        /// byte, and advances PC over the operand. Implicit and Accumulator consume no bytes;
        /// Immediate, the zero-page modes, IndirectX, IndirectY and Relative consume one; Absolute,
        /// the indexed absolute modes and Indirect consume two. The effective address goes to
        /// AddressAbsolute, a branch offset to AddressRelative, and page-crossing penalties are
        /// added straight to regs.Cycles.
        /// </summary>
        internal void CalculateAbsoluteAddress(AdressingMode adressingMode)
        {
            // Cleared first so the modes that produce no address (Implicit, Accumulator, Relative)
            // leave 0 rather than the previous instruction's address.
            regs.AddressAbsolute = 0;
            regs.FetchedName = string.Empty;

            switch (adressingMode)
            {
                case AdressingMode.Implicit:
                    // FetchedValue is zeroed so operand-less handlers do not see a leftover
                    // operand; the early return also skips the StoredValue copy at the end.
                    regs.FetchedValue = 0;
                    return;

                case AdressingMode.Immediate:
                    // The operand is the byte at PC itself, so AddressAbsolute points at it and
                    // fetch reads it like any other memory operand.
                    regs.AddressAbsolute = (ushort)regs.PC++;
                    return;

                case AdressingMode.Accumulator:
                    // The accumulator is the operand; fetch copies A again later, and store sends
                    // results back to A.
                    regs.FetchedValue = regs.A;
                    return;

                case AdressingMode.ZeroPage:
                    // A single operand byte is the whole address, so it can only reach 0x0000 to
                    // 0x00FF.
                    regs.AddressAbsolute = Memory.ReadMemory(regs.PC++);
                    return;

                case AdressingMode.ZeroPageX:
                    regs.AddressAbsolute = (ushort)(Memory.ReadMemory(regs.PC++) + (ushort)regs.X);
                    // The mask keeps indexed zero-page addresses inside page zero: operand 0xF0
                    // with X = 0x20 sums to 0x0110 and becomes 0x0010.
                    regs.AddressAbsolute &= 0xFF;
                    return;

                case AdressingMode.ZeroPageY:
                    // Same wrap with Y; in the table only the STX, LDX, SAX and LAX forms use this
                    // mode.
                    regs.AddressAbsolute = (ushort)(Memory.ReadMemory(regs.PC++) + (ushort)regs.Y);
                    regs.AddressAbsolute &= 0xFF;
                    return;

                case AdressingMode.Absolute:
                    // Reads the two-byte operand with ReadMemoryW and then steps PC past both
                    // bytes. Unlike the one-byte modes it breaks rather than returns, so it
                    // reaches the StoredValue copy at the end.
                    regs.AddressAbsolute = Memory.ReadMemoryW(regs.PC);
                    regs.PC += 2;
                    break;

                case AdressingMode.AbsoluteX:
                    regs.AddressAbsolute = Memory.ReadMemoryW(regs.PC);
                    // The high byte is captured before X is added so a page crossing can be
                    // detected. Base 0x12F0 with X = 0x20 gives 0x1310; the high byte moves from
                    // 0x12 to 0x13 and one cycle is added. The check is made for every AbsoluteX
                    // instruction, stores and read-modify-write ones included.
                    ushort hi = (ushort)(regs.AddressAbsolute & 0xFF00);
                    regs.AddressAbsolute += (ushort)regs.X;
                    if (hi != (regs.AddressAbsolute & 0xFF00))
                    {
                        regs.Cycles += 1;
                    }
                    regs.PC += 2;
                    break;

                case AdressingMode.AbsoluteY:
                    // Same as AbsoluteX with Y as the index, including the one-cycle page-crossing
                    // charge.
                    regs.AddressAbsolute = Memory.ReadMemoryW(regs.PC);
                    ushort hi2 = (ushort)(regs.AddressAbsolute & 0xFF00);
                    regs.AddressAbsolute += (ushort)regs.Y;
                    if (hi2 != (regs.AddressAbsolute & 0xFF00))
                    {
                        regs.Cycles += 1;
                    }
                    regs.PC += 2;
                    break;

                case AdressingMode.Indirect:
                    // Reads a two-byte pointer and then the target address stored at that pointer.
                    byte lo = Memory.ReadMemory(regs.PC++);
                    byte hi3 = Memory.ReadMemory(regs.PC++);
                    ushort ptr = (ushort)((hi3 << 8) | lo);
                    // When the pointer's low byte is 0xFF, the target's high byte is read from the
                    // start of the same page, not the next one. Pointer 0x30FF takes its low byte
                    // from 0x30FF and its high byte from 0x3000, matching the page wrap of the
                    // NMOS 6502's indirect JMP.
                    if (lo == 0xFF)
                    {

                        lo = Memory.ReadMemory(ptr);
                        hi3 = Memory.ReadMemory((ushort)(ptr & 0xFF00));
                        regs.AddressAbsolute = (ushort)((hi3 << 8) | lo);
                    }
                    else
                    {
                        // A pointer that does not end a page is read as an ordinary word.
                        regs.AddressAbsolute = Memory.ReadMemoryW(ptr);
                    }

                    break;

                case AdressingMode.IndirectX:
                    // Operand plus X, modulo 256, is a zero-page pointer, and its high byte comes
                    // from the next zero-page slot, also wrapped, so pointer 0xFF reads 0x00FF and
                    // 0x0000. Example: operand 0x80 with X = 0x05 reads the target from 0x85 (low)
                    // and 0x86 (high). No page-crossing cycle is charged in this mode.
                    byte ll = (byte)((Memory.ReadMemory(regs.PC++) + regs.X) % 256);
                    byte hh = (byte)((ll + 1) % 256);
                    regs.AddressAbsolute = (ushort)(Memory.ReadMemory((ushort)ll) + (Memory.ReadMemory((ushort)hh) << 8));

                    break;

                case AdressingMode.IndirectY:
                    // The operand names a zero-page pointer whose high byte is read from (byte)(t
                    // + 1), wrapping 0xFF to 0x00; Y is then added to the address found there.
                    byte t = Memory.ReadMemory(regs.PC++);
                    ushort lo4 = (ushort)(Memory.ReadMemory(t) | (Memory.ReadMemory((byte)(t + 1)) << 8));
                    regs.AddressAbsolute = (ushort)(lo4 + (ushort)regs.Y);
                    // Example: a pointer at 0x40 holding 0x20FF with Y = 0x01 yields 0x2100, whose
                    // high byte differs from 0x20, so one cycle is added.
                    if (MemoryHelpers.HI(regs.AddressAbsolute) != MemoryHelpers.HI(lo4))
                    {
                        regs.Cycles += 1;
                    }
                    break;

                case AdressingMode.Relative:
                    // The offset byte is sign-extended to 16 bits: 0xFE has bit 7 set and becomes
                    // 0xFFFE, which Branch adds to PC so that 16-bit wrap-around gives PC - 2.
                    // Offsets 0x00 to 0x7F stay as they are.
                    regs.AddressRelative = Memory.ReadMemory(regs.PC++);
                    if ((regs.AddressRelative & 0x80) > 0)
                        regs.AddressRelative |= 0xFF00;
                    break;
            }
            // Reached only by the modes that break out of the switch (Absolute, AbsoluteX,
            // AbsoluteY, Indirect, IndirectX, IndirectY, Relative). It copies whatever
            // FetchedValue holds at this point, since this method reads no operand value for those
            // modes.
            regs.StoredValue = regs.FetchedValue;
        }

        /// <summary>
        /// Loads the operand value for the current instruction into FetchedValue and returns it. It
        /// must run after CalculateAbsoluteAddress, whose AddressAbsolute it reads. It chooses the
        /// case from regs.CurrentInstruction, not from a parameter.
        /// </summary>
        internal byte fetch()
        {
            switch (regs.CurrentInstruction.Adressingmode)
            {
                // Implicit and Relative leave FetchedValue as it is, which for Implicit is the
                // zero set during address calculation.
                case AdressingMode.Implicit:
                    break;

                case AdressingMode.Relative:
                    break;

                case AdressingMode.Accumulator:
                    regs.FetchedValue = regs.A;
                    break;

                case AdressingMode.AbsoluteX:
                    // The first read, at the base address before indexing, is overwritten by the
                    // second. Its only effect is an extra memory access at the unindexed address
                    // before the real operand read.
                    regs.FetchedValue = Memory.ReadMemory((ushort)(regs.AddressAbsolute - (ushort)regs.X));
                    regs.FetchedValue = Memory.ReadMemory(regs.AddressAbsolute);
                    break;

                case AdressingMode.AbsoluteY:
                    regs.FetchedValue = Memory.ReadMemory((ushort)(regs.AddressAbsolute - (ushort)regs.Y));
                    regs.FetchedValue = Memory.ReadMemory(regs.AddressAbsolute);
                    break;

                default:
                    // Every other mode, Immediate included, reads the byte at AddressAbsolute.
                    regs.FetchedValue = Memory.ReadMemory(regs.AddressAbsolute);
                    break;
            }

            return regs.FetchedValue;
        }

        /// <summary>
        /// Writes a handler's result to the operand location of the current instruction, chosen by
        /// the addressing mode of regs.CurrentInstruction. StoredValue is zeroed first and set only
        /// when memory is written, so afterwards it holds the byte written to memory, or 0.
        /// </summary>
        internal void store(byte value)
        {
            regs.StoredValue = 0;

            switch (regs.CurrentInstruction.Adressingmode)
            {
                case AdressingMode.Immediate:
                case AdressingMode.Accumulator:
                    // Immediate and Accumulator results go into A by plain assignment, not through
                    // SetA.
                    regs.A = value;
                    break;

                // Implicit and Relative instructions have no operand location, so the value is
                // dropped.
                case AdressingMode.Implicit:
                    break;

                case AdressingMode.Relative:
                    break;

                default:
                    // Any other mode writes to the address from CalculateAbsoluteAddress and
                    // records the byte in StoredValue.
                    Memory.WriteMemory(regs.AddressAbsolute, value);
                    regs.StoredValue = value;
                    break;
            }
        }
        /// <summary>
        /// Does nothing beyond the operand decoding already done. It returns 1 only when the
        /// current opcode is one of the six AbsoluteX forms listed, and 0 for every other NOP, 0xEA
        /// included; LAS also relies on this result.
        /// </summary>
        byte NOP()
        {
            byte[] opcodes = { 0x1C, 0x3C, 0x5C, 0x7C, 0xDC, 0xFC };
            return (byte)(opcodes.Contains(regs.CurrentInstruction.OpCode) ? 1 : 0);
        }

        /// <summary>
        /// Pushes the flag byte with B forced on and then restores B, so only the stacked copy
        /// carries the set bit.
        /// </summary>
        byte PHP()
        {
            var oldB = regs.B;

            regs.B = true;
            Push(regs.CalculateFlags());

            regs.B = oldB;
            return 0;
        }

        /// <summary>
        /// Decodes the popped byte as N V - B D I Z C from bit 7 down, ignoring bit 5. Unlike PHP's
        /// temporary change, the B bit read here does overwrite regs.B.
        /// </summary>
        byte PLP()
        {
            var flags = Pop();
            regs.N = (flags & 0B10000000) > 0;
            regs.V = (flags & 0B01000000) > 0;
            regs.B = (flags & 0B00010000) > 0;
            regs.D = (flags & 0B00001000) > 0;
            regs.I = (flags & 0B00000100) > 0;
            regs.Z = (flags & 0B00000010) > 0;
            regs.C = (flags & 0B00000001) > 0;
            return 0;
        }

        byte BRK()
        {


            regs.PC++;

            Push16((ushort)regs.PC);

            bool oldB = regs.B;
            regs.B = true;
            Push(regs.CalculateFlags());
            regs.B = oldB;
            regs.I = true;

            regs.PC = Memory.ReadMemoryW(0xFFFE);

            return 0;
        }

        /// <summary>
        /// AND, ORA and EOR share one pattern: combine A with FetchedValue, pass the result to SetA
        /// and return 1.
        /// </summary>
        byte AND()
        {
            regs.SetA((byte)(regs.A & regs.FetchedValue));
            return 1;
        }

        byte ORA()
        {
            regs.SetA((byte)(regs.A | regs.FetchedValue));
            return 1;
        }
        byte EOR()
        {
            regs.SetA((byte)(regs.A ^ regs.FetchedValue));
            return 1;
        }

        /// <summary>
        /// C takes bit 7 of the operand before the shift, and Z and N are set here from the shifted
        /// byte. The unchanged value is written back before the result, so a memory operand is
        /// written twice, as 6502 read-modify-write instructions do; in Accumulator mode both
        /// writes go to A and the second wins. Example: 0x81 becomes 0x02 with C = 1, Z = 0, N = 0.
        /// </summary>
        byte ASL()
        {
            regs.C = (regs.FetchedValue & 0x80) > 0;
            this.store(regs.FetchedValue);
            byte result = (byte)(regs.FetchedValue << 1);
            regs.Z = result == 0x00;
            regs.N = (result & 0x80) > 0;
            this.store(result);
            return 0;
        }

        /// <summary>
        /// Mirror of ASL: C takes bit 0, and N always ends up 0 because the right shift clears bit
        /// 7. Example: 0x01 becomes 0x00 with C = 1 and Z = 1.
        /// </summary>
        byte LSR()
        {

            regs.C = (regs.FetchedValue & 0x1) > 0;
            this.store(regs.FetchedValue);
            byte result = (byte)(regs.FetchedValue >> 1);
            regs.Z = result == 0x00;
            regs.N = (result & 0x80) > 0;
            this.store(result);
            return 0;
        }

        byte ROL()
        {
            // The rotated byte is built with the old carry before C is overwritten from bit 7, so
            // the order of these lines matters: 0x80 with C = 1 gives 0x01 and leaves C = 1.
            byte temp1 = (byte)((regs.FetchedValue << 1) | (regs.C ? 1 : 0));
            this.store(regs.FetchedValue);
            regs.C = (regs.FetchedValue & 0x80) > 0;
            regs.Z = ((temp1 & 0x00FF) == 0x0000);
            regs.N = ((temp1 & 0x80) > 0);
            this.store(temp1);
            return 0;
        }

        byte ROR()
        {
            // The old C enters at bit 7 before C is replaced by bit 0 of the operand. Example:
            // 0x01 with C = 1 gives 0x80, C = 1, N = 1.
            byte temp = (byte)((regs.FetchedValue >> 1) | (regs.C ? 0x80 : 0));
            this.store(regs.FetchedValue);
            regs.C = (regs.FetchedValue & 0x01) > 0;
            regs.Z = (temp == 0x00);
            regs.N = ((temp & 0x80) > 0);
            this.store(temp);
            return 0;
        }

        /// <summary>
        /// The set and clear handlers write one flag directly and return 0.
        /// </summary>
        byte SEC()
        {
            regs.C = true;
            return 0;
        }

        byte CLC()
        {
            regs.C = false;
            return 0;
        }

        byte SED()
        {
            regs.D = true;
            return 0;
        }

        byte CLD()
        {
            regs.D = false;
            return 0;
        }

        byte SEI()
        {
            regs.I = true;
            return 0;
        }
        byte CLI()
        {
            regs.I = false;
            return 0;
        }

        byte CLV()
        {
            regs.V = false;
            return 0;
        }

        /// <summary>
        /// Loads go through SetA, SetX or SetY and return 1; the matching stores pass the register
        /// to store and return 0 without touching any flag.
        /// </summary>
        byte LDA()
        {
            regs.SetA(regs.FetchedValue);
            return 1;
        }

        byte STA()
        {
            this.store(regs.A);
            return 0;
        }

        byte LDX()
        {
            regs.SetX(regs.FetchedValue);
            return 1;
        }

        byte STX()
        {
            this.store(regs.X);
            return 0;
        }

        byte LDY()
        {
            regs.SetY(regs.FetchedValue);
            return 1;
        }

        byte STY()
        {
            this.store(regs.Y);
            return 0;
        }

        /// <summary>
        /// Register transfers pass the destination by reference to SetReg together with the source
        /// value.
        /// </summary>
        byte TAX()
        {
            regs.SetReg(ref regs.X, regs.A);
            return 0;
        }

        byte TAY()
        {
            regs.SetReg(ref regs.Y, regs.A);
            return 0;
        }

        byte TSX()
        {
            regs.SetReg(ref regs.X, regs.SP);
            return 0;
        }

        byte TXA()
        {
            regs.SetReg(ref regs.A, regs.X);
            return 0;
        }

        /// <summary>
        /// SP is assigned directly, not through SetReg as in the other transfers.
        /// </summary>
        byte TXS()
        {
            regs.SP = regs.X;
            return 0;
        }

        byte TYA()
        {
            regs.SetReg(ref regs.A, regs.Y);
            return 0;
        }

        /// <summary>
        /// Called after CalculateAbsoluteAddress has left PC on the next instruction and
        /// AddressRelative holding the sign-extended offset. A taken branch costs one cycle, plus
        /// one more if the target lies on a different page from that next instruction. Example: PC
        /// = 0x1000 with offset 0xFFFE gives 0x0FFE, a page change, so two cycles are added. A
        /// branch that is not taken changes nothing.
        /// </summary>
        void Branch(bool branch)
        {
            if (branch)
            {
                int address = regs.AddressRelative;
                regs.Cycles++;
                regs.AddressAbsolute = (ushort)(regs.PC + address);

                if ((regs.AddressAbsolute & 0xFF00) != (regs.PC & 0xFF00)) regs.Cycles++;
                regs.PC = regs.AddressAbsolute;
            }
        }

        /// <summary>
        /// Each branch handler passes its flag test to Branch and returns 0; all cycle accounting
        /// for branches happens in Branch.
        /// </summary>
        byte BPL()
        {
            this.Branch(!regs.N);
            return 0;
        }

        byte BMI()
        {
            this.Branch(regs.N);
            return 0;
        }

        byte BCC()
        {
            this.Branch(!regs.C);
            return 0;
        }

        byte BCS()
        {
            this.Branch(regs.C);
            return 0;
        }

        byte BVC()
        {
            this.Branch(!regs.V);
            return 0;
        }

        byte BVS()
        {
            this.Branch(regs.V);
            return 0;
        }

        byte BNE()
        {
            this.Branch(!regs.Z);
            return 0;
        }

        byte BEQ()
        {
            this.Branch(regs.Z);
            return 0;
        }

        /// <summary>
        /// Adds FetchedValue and the carry to A. Z comes from the low byte of the binary sum in
        /// both modes. The return value is 2 in decimal mode and 1 otherwise.
        /// </summary>
        byte ADC()
        {
            uint temp = (uint)(regs.FetchedValue + regs.A + (regs.C ? 1 : 0));
            regs.Z = ((temp & 0xFF) == 0x00);
            byte res = 0;
            if (regs.D)
            {
                byte lo;
                byte hi;

                // Decimal mode works per digit: the low digits plus carry are summed, and a sum
                // above 9 is reduced by 10 with a carry into the high digit. Example A = 0x58, M =
                // 0x46, C = 0: the low sum 8 + 6 = 14 becomes 4, and the high sum 5 + 4 = 9
                // becomes 10.
                lo = (byte)((regs.A & 0x0F) + (regs.FetchedValue & 0x0F) + (regs.C ? 1 : 0));
                hi = (byte)((regs.A >> 4) + (regs.FetchedValue >> 4));

                //BCD adjust
                if (lo > 9)
                {
                    lo -= 10;
                    lo &= 0x0F;
                    hi++;   //add 0x10 to high BCD
                }

                // N and V are taken from the high digit before its correction. In the example hi =
                // 10 has bit 3 set, which is bit 7 of the result, so N = 1; V = 1 because 0x58 and
                // 0x46 share a sign while 0xA0 does not.
                regs.N = (hi & 0x08) > 0;
                regs.V = ((regs.A ^ regs.FetchedValue) & 0x80) == 0 && ((regs.A ^ (hi << 4)) & 0x80) > 0;
                regs.C = false;

                // A high digit above 9 sets C and is reduced by 10, so the example ends with A =
                // 0x04 and C = 1, that is 58 + 46 = 104.
                if (hi > 9)
                {
                    regs.C = true;
                    hi -= 10;
                    hi &= 0x0f;
                }

                regs.A = (byte)((hi << 4) | (lo & 0x0F));
                res = 1;
            }
            else
            {

                // V is set when both operands share a sign and the sum's sign differs from A: 0x50
                // + 0x50 = 0xA0 gives V = 1, N = 1, C = 0. C is set when the sum exceeds 255: 0xFF
                // + 0x01 leaves A = 0x00 with C = 1.
                regs.V = ((regs.A ^ regs.FetchedValue) & 0x80) == 0 && ((regs.A ^ temp) & 0x80) > 0;
                regs.C = temp > 255;
                regs.N = (temp & 0x80) > 0;
                regs.A = (byte)(temp);

            }
            return (byte)(1 + res);
        }

        /// <summary>
        /// Subtracts FetchedValue and the inverted carry from A. The difference is computed in int
        /// and kept as uint, so a negative result has bit 8 and every higher bit set. C, Z and N
        /// always come from this binary difference, even in decimal mode, and the handler always
        /// returns 1. Example A = 0x05, M = 0x06, C = 1: temp is -1, giving A = 0xFF, C = 0, N = 1,
        /// Z = 0.
        /// </summary>
        byte SBC()
        {
            uint temp = (uint)(regs.A - regs.FetchedValue - (regs.C ? 0 : 1));

            if (regs.D)
            {
                byte lo;
                byte hi;

                // Decimal mode subtracts digit by digit.
                lo = (byte)((regs.A & 0X0F) - (regs.FetchedValue & 0x0F) - (regs.C ? 0 : 1));
                hi = (byte)((regs.A >> 4) - (regs.FetchedValue >> 4));

                // A digit that went negative shows bit 4 set and is corrected by subtracting 6 and
                // masking, with a borrow from the high digit. Example A = 0x32, M = 0x15, C = 1:
                // the low digit 2 - 5 gives 0xFD, corrects to 7 and borrows, and the high digit 3
                // - 1 - 1 gives 1, so A = 0x17.
                if ((lo & 0x10) > 0)
                {
                    lo = (byte)((lo - 6) & 0x0F);
                    hi--;
                }
                if ((hi & 0x10) > 0)
                {
                    hi = (byte)((hi - 6) & 0x0F);
                }
                // V is set when A and the operand differ in sign and the result's sign differs
                // from A. For instance 0x80 - 0x01 with C = 1 gives 0x7F and V = 1.
                regs.V = ((regs.A ^ temp) & 0x80) > 0 && ((regs.A ^ regs.FetchedValue) & 0x80) > 0;
                regs.A = (byte)((hi << 4) | (lo & 0x0F));
            }
            else
            {
                regs.V = ((regs.A ^ temp) & 0x80) > 0 && ((regs.A ^ regs.FetchedValue) & 0x80) > 0;
                regs.A = (byte)(temp);
            }
            // C is set when bit 8 of the difference is clear, that is when no borrow occurred.
            regs.C = (temp & 0x100) == 0;
            regs.Z = ((temp & 0xFF) == 0);
            regs.N = (temp & 0x80) > 0;
            return 1;
        }

        /// <summary>
        /// Compares A with the operand without changing A: C means A &gt;= operand unsigned, Z
        /// means equal, and N is bit 7 of the wrapped difference. Example A = 0x10, M = 0x20: the
        /// difference is 0xF0, so C = 0, Z = 0, N = 1. CMP returns 1 while CPX and CPY return 0.
        /// </summary>
        byte CMP()
        {
            byte temp = (byte)((regs.A) - (regs.FetchedValue));
            regs.C = regs.A >= regs.FetchedValue;
            regs.Z = ((temp & 0x00FF) == 0x0000);
            regs.N = ((temp & 0x080) > 0);

            return 1;
        }

        byte CPX()
        {
            byte temp = (byte)((regs.X) - (regs.FetchedValue));
            regs.C = (regs.X >= regs.FetchedValue);
            regs.Z = ((temp & 0x00FF) == 0x0000);
            regs.N = ((temp & 0x080) > 0);
            return 0;
        }

        byte CPY()
        {
            byte temp = (byte)((regs.Y) - (regs.FetchedValue));
            regs.C = regs.Y >= regs.FetchedValue;
            regs.Z = ((temp & 0x00FF) == 0x0000);
            regs.N = ((temp & 0x080) > 0);

            return 0;
        }

        /// <summary>
        /// Decrements with byte wrap-around, so 0x00 becomes 0xFF with N = 1. Like ASL it writes
        /// the old value and then the new one, and it sets Z and N directly after the writes.
        /// </summary>
        byte DEC()
        {
            byte temp = (byte)(regs.FetchedValue - 1);
            this.store(regs.FetchedValue);
            this.store(temp);
            regs.Z = ((temp & 0x00FF) == 0x0000);
            regs.N = ((temp & 0x080) > 0);
            return 0;
        }

        /// <summary>
        /// Increment counterpart of DEC: 0xFF becomes 0x00 and sets Z.
        /// </summary>
        byte INC()
        {
            byte temp = (byte)(regs.FetchedValue + 1);
            this.store(regs.FetchedValue);
            this.store(temp);
            regs.Z = ((temp & 0x00FF) == 0x0000);
            regs.N = ((temp & 0x080) > 0);
            return 0;
        }

        byte INX()
        {
            // X + 1 here, like the other register steps, is an int expression passed to SetX or
            // SetY as computed, so 0xFF + 1 arrives as 256.
            regs.SetX(regs.X + 1);
            return 0;
        }

        byte DEX()
        {
            regs.SetX(regs.X - 1);
            return 0;
        }

        byte INY()
        {
            regs.SetY(regs.Y + 1);
            return 0;
        }

        byte DEY()
        {
            regs.SetY(regs.Y - 1);
            return 0;
        }

        /// <summary>
        /// Tests A against memory without changing A: Z comes from A &amp; operand, while N and V
        /// are copied from bits 7 and 6 of the operand itself. Example A = 0x01, M = 0xC0: Z = 1, N
        /// = 1, V = 1.
        /// </summary>
        byte BIT()
        {
            regs.Z = (regs.A & regs.FetchedValue) == 0;
            regs.N = (regs.FetchedValue & 0x80) != 0;
            regs.V = (regs.FetchedValue & 0x40) != 0;

            return 0;

        }

        /// <summary>
        /// Jumps to the address from CalculateAbsoluteAddress, which for 0x6C is the target read
        /// through the pointer.
        /// </summary>
        byte JMP()
        {
            regs.PC = regs.AddressAbsolute;
            return 0;
        }

        byte JSR()
        {
            // PC has already passed both operand bytes, so the decrement makes the stacked value
            // the address of the last operand byte, and RTS adds the 1 back. Example: a JSR at
            // 0x1000 leaves PC = 0x1003, pushes 0x1002, and RTS resumes at 0x1003.
            regs.PC--;
            Push16((ushort)regs.PC);
            regs.PC = regs.AddressAbsolute;

            return 0;
        }

        /// <summary>
        /// Does JSR's push-and-jump to a given address without decoding an operand. PC is still
        /// decremented before the push, so a later RTS resumes at the PC current at the call.
        /// </summary>
        public byte JSR_address(ushort address)
        {
            regs.PC--;
            Push16((ushort)regs.PC);
            regs.PC = address;

            return 0;
        }

        /// <summary>
        /// Pops the address pushed by JSR and adds one, landing on the byte after the JSR operand.
        /// </summary>
        public byte RTS()
        {
            regs.PC = Pop16();
            regs.PC++;

            return 0;
        }

        /// <summary>
        /// Pops the flags first and then PC, the reverse of the push order in BRK, IRQ and NMI. PC
        /// is used as popped, without RTS's increment.
        /// </summary>
        byte RTI()
        {
            this.PLP();
            regs.PC = Pop16();
            return 0;
        }

        byte PHA()
        {
            this.Push(regs.A);
            return 0;
        }

        byte PLA()
        {
			// Pops the top stack byte into A through SetA.
			regs.SetA(Pop());
            return 0;
        }

        public byte IRQ()
		{
			if (regs.I == false)
			{
				this.Push16((ushort)regs.PC);
				regs.B = false;
				this.Push(regs.CalculateFlags());
				regs.I = true;
				regs.AddressAbsolute = 0xFFFE;
				regs.PC = Memory.ReadMemoryW(regs.AddressAbsolute);
				regs.Cycles = 7;
			}
			return 0;
		}

		/// <summary>
		/// Same sequence as IRQ but with no check of I, the vector at 0xFFFA, and Cycles set to 8.
		/// </summary>
		public byte NMI()
		{
			this.Push16((ushort)regs.PC);
			regs.B = false;
			this.Push(regs.CalculateFlags());
			regs.I = true;
			regs.AddressAbsolute = 0xFFFA;
			regs.PC = Memory.ReadMemoryW(regs.AddressAbsolute);
			regs.Cycles = 8;
			return 0;
		}

		public void Reset()
        {
            regs.AddressAbsolute = 0xFFFC;
            regs.PC = Memory.ReadMemoryW(regs.AddressAbsolute);

            regs.A = 0x00;
            regs.X = 0x00;
            regs.Y = 0x00;
            regs.SP = 0xFD;
            regs.N = false;
            regs.V = false;
            regs.B = false;
            regs.D = false;
            regs.I = true;
            regs.Z = false;
            regs.C = false;
            regs.AddressRelative = 0x0000;
            regs.AddressAbsolute = 0x0000;
            regs.FetchedValue = 0;
            regs.Cycles = 8;
        }

        /// <summary>
        /// Undocumented SLO: shifts the operand left as ASL does, ORs the result into A through
        /// SetA, and writes the shifted byte back once. Example M = 0x41, A = 0x10: C = 0, memory
        /// becomes 0x82 and A becomes 0x92.
        /// </summary>
        byte SLO()
        {
            byte result = regs.FetchedValue;
            regs.C = (result & 0x80)>0;
            result <<= 1;
            regs.SetA((byte)(regs.A | result));
            this.store(result);
            return 0;
        }

        byte RLA()
        {
            // The rotate is done in a ushort so the old bit 7 lands in bit 8, where C is taken
            // from after the AND. Example M = 0x80, C = 0: temp = 0x100, A becomes 0x00, C = 1 and
            // memory gets 0x00.
            ushort temp = (ushort)(regs.FetchedValue << 1 | (regs.C ? 1 : 0));
            regs.SetA((byte)(regs.A & temp));
            regs.C = (temp & 0x100)>0;
            this.store((byte)temp);
            return 0;
        }

        /// <summary>
        /// Undocumented SRE: LSR on the operand, then EOR of the shifted byte into A; C takes the
        /// old bit 0.
        /// </summary>
        byte SRE()
        {
            regs.C= (regs.FetchedValue & 0x01) > 0;
            byte result = (byte)(regs.FetchedValue >> 1);
            regs.SetA((byte)(regs.A ^ result));
            this.store(result);
            return 0;
        }
        /// <summary>
        /// Undocumented RRA: rotates the operand right through carry, then adds the rotated byte to
        /// A with ADC. C is replaced by the old bit 0 before ADC runs, so that bit becomes ADC's
        /// carry-in, and FetchedValue is overwritten so ADC sees the rotated byte. ADC's return
        /// value is discarded and RRA returns 0.
        /// </summary>
        byte RRA()
        {
            byte result = (byte)(regs.FetchedValue >> 1);
            if (regs.C) result |= 0x80;
            regs.C = (regs.FetchedValue & 1) > 0;
            regs.FetchedValue = result;
            this.ADC();
            this.store(result);
            return 0;
        }

        /// <summary>
        /// Undocumented DCP: decrements the operand, compares A with the new value through CMP,
        /// then writes it back. Example A = 0x10, M = 0x11: memory becomes 0x10, Z = 1 and C = 1.
        /// </summary>
        byte DCP()
        {
            byte x = (byte)(regs.FetchedValue - 1);
            regs.FetchedValue = x;
            this.CMP();
            this.store(x);
            return 0;
        }

        /// <summary>
        /// Undocumented ISC: increments the operand and subtracts the new value from A through SBC,
        /// so decimal mode applies just as in SBC.
        /// </summary>
        byte ISC()
        {
            byte result = (byte)(regs.FetchedValue + 1);
            regs.FetchedValue = result;
            this.SBC();
            this.store(result);
            return 0;
        }

        /// <summary>
        /// Undocumented ANC: ANDs the operand into A through SetA and then copies N into C, taking
        /// N as it stands after SetA.
        /// </summary>
        byte ANC()
        {
            byte result = (byte)(regs.FetchedValue & regs.A);
            regs.SetA(result);
            regs.C = regs.N;
            return 0;
        }

        /// <summary>
        /// Undocumented ALR: AND with the operand, then a logical shift right; C is bit 0 of the
        /// AND result before the shift. Example A = 0xFF, M = 0x03: C = 1 and A = 0x01.
        /// </summary>
        byte ALR()
        {
            byte result = (byte)(regs.FetchedValue & regs.A);
            regs.C = (result & 0x01) > 0;
            result >>= 1;
            regs.SetA(result);
            return 0;
        }

        /// <summary>
        /// Undocumented ARR: AND with the operand, then rotate right through carry.
        /// </summary>
        byte ARR()
        {
            byte a = (byte)(regs.A & regs.FetchedValue);
            byte newValue = (byte)((a >> 1) | (regs.C ? 0x80 : 0));
            if (regs.D)
            {
                // Decimal mode takes N from the old carry, which became bit 7, and sets V when bit
                // 6 changed during the rotate and Z from the rotated value. It then corrects each
                // nibble of the rotated value using the nibbles of the unrotated AND result.
                regs.N = regs.C;
                regs.V = ((newValue ^ a) & 64) > 0;
                regs.Z = newValue == 0;
                int lowNibble = (a & 0xf) + (a & 0x1);
                int highNibble = (a & 0xf0) + (a & 0x10);
                // Nibble corrections: a low value above 5 adds 6 to the low nibble, and a high
                // value above 80 (0x50) adds 0x60 to the high nibble and sets C. Example A & M =
                // 0x66, C = 0: the rotate gives 0x33, the low nibble becomes 9 and the high one 9,
                // so A = 0x99 with C = 1.
                if (lowNibble > 5)
                    newValue = (byte)((newValue & 0xf0) | ((newValue + 6) & 0xf));
                if(highNibble > 80) 
                {
                    newValue = (byte)((newValue & 0xf) | ((newValue + 0x60) & 0xf0));
                    regs.C = true;
                }
                else
                    regs.C=false;

                // A is assigned directly here, not through SetA, so the N, V and Z values set
                // above are the ones that remain.
                regs.A = newValue;
            }

            else
            {
                // In binary mode, after SetA, C is bit 6 of the result and V is bit 6 XOR bit 5.
                // For instance A & M = 0x60 with C = 0 gives 0x30, C = 0, V = 1.
                regs.SetA(newValue);
                regs.C = (newValue & 0x40) > 0;
                regs.V = (((newValue & 0x40) ^ ((newValue & 0x20) << 1)) != 0);

            }
            return 0;
        }

        /// <summary>
        /// Undocumented ANE: A becomes (A | 0xEE) &amp; X &amp; operand through SetA; with A = 0x00
        /// and X and the operand both 0xFF, A ends as 0xEE.
        /// </summary>
        byte ANE()
        {
            byte magic = 0xEE;
            regs.SetA((byte)(((regs.A | magic) & regs.X) & regs.FetchedValue));
            return 0;
        }

        /// <summary>
        /// Undocumented LAX: loads the operand into both A and X; X is assigned directly and only A
        /// goes through SetA.
        /// </summary>
        byte LAX()
        {
            regs.X = regs.FetchedValue;
			regs.SetA(regs.FetchedValue);
            return 0;
        }

        /// <summary>
        /// The immediate form gives X and A the value (A | 0xEE) &amp; operand, assigning X first
        /// and then A through SetA from X.
        /// </summary>
        byte LAX_unstable()
        {
            byte magicNumber = 0xEE;
            regs.X = (byte)((regs.A | magicNumber) & regs.FetchedValue);
            regs.SetA(regs.X);
            return 0;
        }

        /// <summary>
        /// Undocumented SAX: stores A &amp; X without changing any flag.
        /// </summary>
        byte SAX()
        {
            this.store((byte)(regs.A & regs.X));
            return 0;
        }

        /// <summary>
        /// Undocumented SBX: X becomes (A &amp; X) minus the operand in ushort arithmetic, where a
        /// borrow wraps temp to 0xFF00 or above and so leaves C clear. Example A &amp; X = 0x10, M
        /// = 0x20: temp = 0xFFF0, C = 0, X = 0xF0.
        /// </summary>
        byte SBX()
        {
            ushort temp = (ushort)(regs.A & regs.X);
            temp -= regs.FetchedValue;
            regs.C = (temp < 0x100);
            regs.SetX((byte)(temp & 0xFF));
            return 0;
        }

        /// <summary>
        /// SHA, SHY, SHX and TAS store a register combination ANDed with the high byte of the
        /// target address plus one, wrapping in a byte. Target 0x12F0 ANDs with 0x13, and any
        /// target in page 0xFF ANDs with 0x00.
        /// </summary>
        byte SHA()
        {
            byte suggestedValue = (byte)((MemoryHelpers.HI(regs.AddressAbsolute))+1);
            this.store((byte)(regs.A & regs.X & suggestedValue));
            return 0;
        }

        byte SHY()
        {
            byte suggestedValue = (byte)((MemoryHelpers.HI(regs.AddressAbsolute))+1);
            this.store((byte)(regs.Y & suggestedValue));
            return 0;
        }

        byte SHX()
        {
            byte suggestedValue = (byte)((MemoryHelpers.HI(regs.AddressAbsolute)) + 1);
            this.store((byte)(regs.X & suggestedValue));
            return 0;
        }

        /// <summary>
        /// SP is set to A &amp; X before that same value is masked and stored.
        /// </summary>
        byte TAS()
        {
            byte stackValue = (byte)(regs.A & regs.X);
            regs.SP = stackValue;
            byte suggestedValue = (byte)((MemoryHelpers.HI(regs.AddressAbsolute))+1);
            stackValue &= suggestedValue;
            this.store(stackValue);
            return 0;
        }

        /// <summary>
        /// Undocumented LAS: operand &amp; SP goes into A, X and SP. The return comes from NOP,
        /// which gives 1 only for its six listed opcodes, so it is 0 while CurrentInstruction is
        /// the 0xBB entry.
        /// </summary>
        byte LAS()
        {
            byte fetchedValue = (byte)(regs.FetchedValue & regs.SP);
            regs.SetA( fetchedValue);
            regs.SetX( fetchedValue);
            regs.SP =  fetchedValue;
            return this.NOP();
        }

        /// <summary>
        /// Sets CpuStopped and changes nothing else, PC included.
        /// </summary>
        byte JAM()
        {
            regs.CpuStopped = true;
            return 0;
        }

    }
}
