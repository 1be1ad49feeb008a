/*
 * Builds and serves the 8086 decode table, which maps each opcode byte to an Instruction entry.
 * Each entry pairs a mnemonic, a handler method of this class, a decode category and up to two
 * operand kinds. The constructor stores the registers and memory, then fills the table once
 * through initializeInstructions. Every entry passes through AddToDictionary, so an opcode listed
 * twice throws. Callers map a fetched byte to its entry with LookupInstruction, which yields null
 * for bytes left out of the table, such as 0x26 and 0xF0 to 0xF3. DumpOpCodes lists the table, and
 * the small handlers at the end forward to shared routines like Binary, PushOperand and
 * PopOperand.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Intel.CPU.I8086
{
    public partial class Instructions
    {
         /// <summary>
         /// Set from the constructor's registers argument. Both constructors assign it before
         /// initializeInstructions runs.
         /// </summary>
         Registers regs;
         /// <summary>
         /// Set from the constructor's mem argument, together with regs and before the table is
         /// built.
         /// </summary>
         Emulated.HW.Common.Memory.MachineMemory Memory;
         /// <summary>
         /// Only the four-argument constructor sets this field. An instance made with the
         /// two-argument constructor keeps it null. It is assigned only after the table already
         /// exists.
         /// </summary>
         Emulated.HW.Common.CPU.IOPorts iOPort;
         /// <summary>
         /// Like iOPort, this is set only by the four-argument constructor and is null otherwise.
         /// </summary>
         Emulated.HW.Common.CPU.CpuDebugger debugger;

        /// <summary>
        /// Creates a dictionary look-up table with all valid 8086 op-codes
        /// </summary>
        public Dictionary<byte, Instruction> InstructionDictionary = new Dictionary<byte, Instruction>();

        /// <summary>
        /// Assigns the two fields first and builds the table last, so regs and Memory already hold
        /// their values when initializeInstructions runs. InstructionDictionary is created by its
        /// field initializer before this body starts, so the table is empty but not null here.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem)
        {
            regs = registers;
            Memory = mem;

            // The table must be filled once per instance. Every later call re-adds keys that are
            // already present, and AddToDictionary throws on the first of them.
            initializeInstructions();
        }

        /// <summary>
        /// Chains to the two-argument constructor. The whole table is therefore built, and regs and
        /// Memory set, before this body assigns iOPort and debugger.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem, IOPorts iOPort, CpuDebugger debugger) : this(registers, mem)
        {
            // The this qualifier is needed because the parameter has the same name as the field.
            // Without it the parameter would be assigned to itself and the field would stay null.
            this.iOPort = iOPort;
            // The same name clash as iOPort applies here, so the qualifier keeps the field from
            // staying null.
            this.debugger = debugger;
        }

        /// <summary>
        /// Registers one entry under its opcode, cast to byte. Dictionary.Add throws
        /// ArgumentException when the key is already present. The catch rethrows that same
        /// exception with its stack trace intact, so an opcode listed twice stops
        /// initializeInstructions and, with it, the constructor.
        /// </summary>
        private void AddToDictionary(Instruction instr)
        {
            try {
                // The key is always a single byte, the same type LookupInstruction receives. For
                // example, the entry built with (byte)0x8D is found by LookupInstruction(0x8D).
                InstructionDictionary.Add((byte)instr.OpCode, instr);
            } catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Maps one fetched opcode byte to its entry with a single hash lookup. It never throws for
        /// an unknown byte. Bytes with no entry give null: with the table as built, these are 0x26,
        /// 0x2E, 0x36, 0x3E, 0x63 to 0x67, 0xF0, 0xF2 and 0xF3. A caller must check for null before
        /// using the result.
        /// </summary>
        public Instruction LookupInstruction(byte opcode)
        {
            if(InstructionDictionary.TryGetValue(opcode, out Instruction instr))
            {
                return instr;
            }
            // Reached for every unregistered byte. For example, LookupInstruction(0xF3) lands here
            // because initializeInstructions adds nothing for 0xF3.
            return null;
        }

        /// <summary>
        /// Produces one text line per registered entry, followed by a single total line. Entries
        /// appear in the dictionary's enumeration order, not sorted by opcode.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            List<string> Data = new List<string>();
            // Counts the entries as they are written, so it ends equal to
            // InstructionDictionary.Count. After construction that is 244: the 256 byte values
            // less the twelve left out.
            int count = 0; ;
            foreach (var x in InstructionDictionary.Values)
            {
                // Formats the opcode as at least two upper-case hex digits, pads the mnemonic with
                // spaces to five characters, then adds one more space. For 0x8D this gives
                // "OpCode: 8D LEA   ". Longer names such as "#2 Eb lb" are not cut, so they run
                // past the padding.
                string str = $"OpCode: {x.OpCode:X2} {x.OpCodeName.PadRight(5,' ')} ";
                Data.Add(str);
                count++;
            }
            // The total is appended after the entries, so the list always has one more line than
            // the table. An empty table yields only this line, with a count of 0.
            Data.Add($"Total number of implemented opcodes {count}");
            return Data;
        }

        #region Opcode initialisation routine
        /// <summary>
        /// Fills the table with one Instruction per supported opcode. Each entry gives the opcode,
        /// the mnemonic shown by DumpOpCodes, a handler of this class passed as a delegate, a
        /// decode category, and zero, one or two operand kinds. Many opcodes share one handler, so
        /// entries for the same operation differ only in category and operand kinds. Opcodes with
        /// no entry here make LookupInstruction return null.
        /// </summary>
        internal void initializeInstructions()
        {
            // OpCode name, delegate function, Instruction Type, AddressType, Operand, AddressType, operator

            AddToDictionary(new Instruction((byte)0x00, "ADD", ADD, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // 78
            // The eight ALU blocks (ADD, OR, ADC, SBB, AND, SUB, XOR, CMP) share one layout at
            // offsets 0 to 5 from their base. An even opcode takes 8-bit operands and an odd one
            // 16-bit. Offsets 0 and 1 put r/m first and the register second, offsets 2 and 3 swap
            // them, and offsets 4 and 5 pair AL or AX with an immediate. For example, 0x2B is SUB
            // base 0x28 plus 3, so it is R16 then RM16.
            AddToDictionary(new Instruction((byte)0x01, "ADD", ADD, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 79
            AddToDictionary(new Instruction((byte)0x02, "ADD", ADD, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // 80
            AddToDictionary(new Instruction((byte)0x03, "ADD", ADD, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // 81
            // The accumulator forms use Immediate8 or Immediate16 instead of HasMod, with AL or AX
            // first and the immediate second.
            AddToDictionary(new Instruction((byte)0x04, "ADD", ADD, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 82
            AddToDictionary(new Instruction((byte)0x05, "ADD", ADD, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // 83

            // The segment register pushes and pops sit at the end of the first four ALU blocks: ES
            // at 0x06/0x07, CS at 0x0E/0x0F, SS at 0x16/0x17 and DS at 0x1E/0x1F. Each is a
            // one-byte form whose only operand is the segment register.
            AddToDictionary(new Instruction((byte)0x06, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.ES)); // 84

            AddToDictionary(new Instruction((byte)0x07, "POP", POP, InstructionType.OneByteInstruction, OperatorType.ES)); // 85

            AddToDictionary(new Instruction((byte)0x08, "OR", OR, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // 86
            AddToDictionary(new Instruction((byte)0x09, "OR", OR, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 87
            AddToDictionary(new Instruction((byte)0x0A, "OR", OR, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // 88
            AddToDictionary(new Instruction((byte)0x0B, "OR", OR, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // 89
            AddToDictionary(new Instruction((byte)0x0C, "OR", OR, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 8A
            AddToDictionary(new Instruction((byte)0x0D, "OR", OR, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // 8B
            AddToDictionary(new Instruction((byte)0x0E, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.CS)); // 8C
            AddToDictionary(new Instruction((byte)0x0F, "POP", POP, InstructionType.OneByteInstruction, OperatorType.CS)); // 8D

            AddToDictionary(new Instruction((byte)0x10, "ADC", ADC, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // 8E
            AddToDictionary(new Instruction((byte)0x11, "ADC", ADC, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 8F
            AddToDictionary(new Instruction((byte)0x12, "ADC", ADC, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // 90
            AddToDictionary(new Instruction((byte)0x13, "ADC", ADC, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // 91
            AddToDictionary(new Instruction((byte)0x14, "ADC", ADC, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 92
            AddToDictionary(new Instruction((byte)0x15, "ADC", ADC, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // 93

            AddToDictionary(new Instruction((byte)0x16, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.SS)); // 94

            AddToDictionary(new Instruction((byte)0x17, "POP", POP, InstructionType.OneByteInstruction, OperatorType.SS)); // 95

            AddToDictionary(new Instruction((byte)0x18, "SBB", SBB, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // 96
            AddToDictionary(new Instruction((byte)0x19, "SBB", SBB, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 97
            AddToDictionary(new Instruction((byte)0x1A, "SBB", SBB, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // 98
            AddToDictionary(new Instruction((byte)0x1B, "SBB", SBB, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // 99
            AddToDictionary(new Instruction((byte)0x1C, "SBB", SBB, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 9A,
            AddToDictionary(new Instruction((byte)0x1D, "SBB", SBB, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // 9B

            AddToDictionary(new Instruction((byte)0x1E, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.DS)); // 9c

            AddToDictionary(new Instruction((byte)0x1F, "POP", POP, InstructionType.OneByteInstruction, OperatorType.DS)); // 9D

            AddToDictionary(new Instruction((byte)0x20, "AND", AND, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // 9E
            AddToDictionary(new Instruction((byte)0x21, "AND", AND, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 9F
            AddToDictionary(new Instruction((byte)0x22, "AND", AND, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // A0
            AddToDictionary(new Instruction((byte)0x23, "AND", AND, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // A1
            AddToDictionary(new Instruction((byte)0x24, "AND", AND, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // A2
            // The unused bytes 0x26, 0x2E, 0x36 and 0x3E between these blocks get no entry, so
            // LookupInstruction returns null for each of them.
            AddToDictionary(new Instruction((byte)0x25, "AND", AND, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // A3
                                                                                                                                     // 0x26 Not Used
            AddToDictionary(new Instruction((byte)0x27, "DAA", DAA, InstructionType.Other, OperatorType.NONE)); // A5

            AddToDictionary(new Instruction((byte)0x28, "SUB", SUB, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // A6,
            AddToDictionary(new Instruction((byte)0x29, "SUB", SUB, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // A7,
            AddToDictionary(new Instruction((byte)0x2A, "SUB", SUB, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // A8,
            AddToDictionary(new Instruction((byte)0x2B, "SUB", SUB, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // A9,
            AddToDictionary(new Instruction((byte)0x2C, "SUB", SUB, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // AA
            AddToDictionary(new Instruction((byte)0x2D, "SUB", SUB, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // AB
                                                                                                                                     // 0x2E Not Used

            AddToDictionary(new Instruction((byte)0x2F, "DAS", DAS, InstructionType.OneByteInstruction)); // AD

            AddToDictionary(new Instruction((byte)0x30, "XOR", XOR, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // AE
            AddToDictionary(new Instruction((byte)0x31, "XOR", XOR, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // AF
            AddToDictionary(new Instruction((byte)0x32, "XOR", XOR, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // B0
            AddToDictionary(new Instruction((byte)0x33, "XOR", XOR, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // B1
            AddToDictionary(new Instruction((byte)0x34, "XOR", XOR, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // B2
            AddToDictionary(new Instruction((byte)0x35, "XOR", XOR, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // B3
                                                                                                                                     // 0x36 Not Used
            AddToDictionary(new Instruction((byte)0x37, "AAA", AAA, InstructionType.OneByteInstruction)); // B5

            AddToDictionary(new Instruction((byte)0x38, "CMP", CMP, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // B6,
            AddToDictionary(new Instruction((byte)0x39, "CMP", CMP, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // B7,
            AddToDictionary(new Instruction((byte)0x3A, "CMP", CMP, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // B8,
            AddToDictionary(new Instruction((byte)0x3B, "CMP", CMP, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // B9,
            AddToDictionary(new Instruction((byte)0x3C, "CMP", CMP, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // BA
            AddToDictionary(new Instruction((byte)0x3D, "CMP", CMP, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // BB
                                                                                                                                     // 0x3E Not Used

            AddToDictionary(new Instruction((byte)0x3F, "AAS", AAS, InstructionType.OneByteInstruction)); // BD

            // From 0x40 to 0x5F, the low three bits of the opcode select the register in the order
            // AX, CX, DX, BX, SP, BP, SI, DI. INC uses 0x40 to 0x47, DEC 0x48 to 0x4F, PUSH 0x50
            // to 0x57 and POP 0x58 to 0x5F. Example: 0x4B & 7 = 3, so 0x4B is DEC BX.
            AddToDictionary(new Instruction((byte)0x40, "INC", INC, InstructionType.OneByteInstruction, OperatorType.AX)); // BE
            AddToDictionary(new Instruction((byte)0x41, "INC", INC, InstructionType.OneByteInstruction, OperatorType.CX)); // BF
            AddToDictionary(new Instruction((byte)0x42, "INC", INC, InstructionType.OneByteInstruction, OperatorType.DX)); // C0
            AddToDictionary(new Instruction((byte)0x43, "INC", INC, InstructionType.OneByteInstruction, OperatorType.BX)); // C1
            AddToDictionary(new Instruction((byte)0x44, "INC", INC, InstructionType.OneByteInstruction, OperatorType.SP)); // C2
            AddToDictionary(new Instruction((byte)0x45, "INC", INC, InstructionType.OneByteInstruction, OperatorType.BP)); // C3
            AddToDictionary(new Instruction((byte)0x46, "INC", INC, InstructionType.OneByteInstruction, OperatorType.SI)); // C4
            AddToDictionary(new Instruction((byte)0x47, "INC", INC, InstructionType.OneByteInstruction, OperatorType.DI)); // C5
            AddToDictionary(new Instruction((byte)0x48, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.AX)); // C6
            AddToDictionary(new Instruction((byte)0x49, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.CX)); // C7
            AddToDictionary(new Instruction((byte)0x4A, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.DX)); // C8
            AddToDictionary(new Instruction((byte)0x4B, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.BX)); // C9
            AddToDictionary(new Instruction((byte)0x4C, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.SP)); // CA
            AddToDictionary(new Instruction((byte)0x4D, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.BP)); // CB
            AddToDictionary(new Instruction((byte)0x4E, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.SI)); // CC
            AddToDictionary(new Instruction((byte)0x4F, "DEC", DEC, InstructionType.OneByteInstruction, OperatorType.DI)); // CD

            // These go to the same PUSH and POP handlers as the segment register forms, so the
            // operand kind stored in each entry is what separates them.
            AddToDictionary(new Instruction((byte)0x50, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.AX)); // CE
            AddToDictionary(new Instruction((byte)0x51, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.CX)); // CF
            AddToDictionary(new Instruction((byte)0x52, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.DX)); // D0
            AddToDictionary(new Instruction((byte)0x53, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.BX)); // D1
            AddToDictionary(new Instruction((byte)0x54, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.SP)); // D2
            AddToDictionary(new Instruction((byte)0x55, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.BP)); // D3
            AddToDictionary(new Instruction((byte)0x56, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.SI)); // D4
            AddToDictionary(new Instruction((byte)0x57, "PUSH", PUSH, InstructionType.OneByteInstruction, OperatorType.DI)); // D5

            AddToDictionary(new Instruction((byte)0x58, "POP", POP, InstructionType.OneByteInstruction, OperatorType.AX)); // D6
            AddToDictionary(new Instruction((byte)0x59, "POP", POP, InstructionType.OneByteInstruction, OperatorType.CX)); // D7
            AddToDictionary(new Instruction((byte)0x5A, "POP", POP, InstructionType.OneByteInstruction, OperatorType.DX)); // D8
            AddToDictionary(new Instruction((byte)0x5B, "POP", POP, InstructionType.OneByteInstruction, OperatorType.BX)); // D9
            AddToDictionary(new Instruction((byte)0x5C, "POP", POP, InstructionType.OneByteInstruction, OperatorType.SP)); // DA
            AddToDictionary(new Instruction((byte)0x5D, "POP", POP, InstructionType.OneByteInstruction, OperatorType.BP)); // DB
            AddToDictionary(new Instruction((byte)0x5E, "POP", POP, InstructionType.OneByteInstruction, OperatorType.SI)); // DC
            AddToDictionary(new Instruction((byte)0x5F, "POP", POP, InstructionType.OneByteInstruction, OperatorType.DI)); // DD

            // PUSHA and POPA list no operand, so the entries say nothing about which registers
            // they move.
            AddToDictionary(new Instruction((byte)0x60, "PUSHA", PUSHA, InstructionType.OneByteInstruction)); // DE,
            AddToDictionary(new Instruction((byte)0x61, "POPA", POPA, InstructionType.OneByteInstruction)); // DF,

            // BOUND is the only HasMod entry between 0x60 and 0x6F. The bytes 0x63 to 0x67 that
            // follow are left out of the table.
            AddToDictionary(new Instruction((byte)0x62, "BOUND", BOUND, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // E0,
                                                                                                                                       // 0x63 Not Used
                                                                                                                                       // 0x64 Not Used
                                                                                                                                       // 0x65 Not Used
                                                                                                                                       // 0x66 Not Used
                                                                                                                                       // 0x67 Not Used

            AddToDictionary(new Instruction((byte)0x68, "PUSH", PUSH, InstructionType.Immediate16, OperatorType.I16)); // E2

            // (byte)0x69 undocumented IMUL r16, r/m16, imm16 
            AddToDictionary(new Instruction((byte)0x69, "IMUL", IMUL, InstructionType.HasMod, OperatorType.RM16, OperatorType.M16)); // E3

            // 0x68 and 0x6A share the PUSH handler with the register pushes but carry an
            // immediate. They are typed Immediate16 with I16 and Immediate8 with I8, respectively.
            AddToDictionary(new Instruction((byte)0x6A, "PUSH", PUSH, InstructionType.Immediate8, OperatorType.I8)); // E4

            // (byte)0x6B undocumented imul r16, r/m16, imm8 
            AddToDictionary(new Instruction((byte)0x6B, "IMUL", IMUL, InstructionType.HasMod, OperatorType.RM16, OperatorType.M8)); // E5

            // The string port transfers are one-byte forms and list no operands, neither a port
            // nor a memory location.
            AddToDictionary(new Instruction((byte)0x6C, "INSB", INSB, InstructionType.OneByteInstruction)); // E6
            AddToDictionary(new Instruction((byte)0x6D, "INSW", INSW, InstructionType.OneByteInstruction)); // E7
            AddToDictionary(new Instruction((byte)0x6E, "OUTSB", OUTSB, InstructionType.OneByteInstruction)); // E 8
            AddToDictionary(new Instruction((byte)0x6F, "OUTSW", OUTSW, InstructionType.OneByteInstruction)); // E9

            // 0x70 to 0x7F are conditional jumps, each typed Branch with one 8-bit displacement
            // operand. They come in pairs in which the odd opcode tests the opposite condition of
            // the even one before it. Examples: 0x74 JZ with 0x75 JNZ, and 0x7C JL with 0x7D JNL.
            AddToDictionary(new Instruction((byte)0x70, "JO", JO, InstructionType.Branch, OperatorType.I8)); // EA: Jump if overflow = 1,
            AddToDictionary(new Instruction((byte)0x71, "JNO", JNO, InstructionType.Branch, OperatorType.I8)); // EB: Jump if overflow = 0,
            AddToDictionary(new Instruction((byte)0x72, "JC", JC, InstructionType.Branch, OperatorType.I8)); // EC: Jump if carry = 1,
             AddToDictionary(new Instruction((byte)0x73, "JNC", JNC, InstructionType.Branch, OperatorType.I8)); // ED: Jump if carry = 0[nb],
            AddToDictionary(new Instruction((byte)0x74, "JZ", JZ, InstructionType.Branch, OperatorType.I8)); // EE: Jump if zero = 1[c],
            AddToDictionary(new Instruction((byte)0x75, "JNZ", JNZ, InstructionType.Branch, OperatorType.I8)); // EF: Jump if zero = 0[nz]
            AddToDictionary(new Instruction((byte)0x76, "JNA", JNA, InstructionType.Branch, OperatorType.I8)); // F0: Jump if below or equal (below = CF=1) or (equal = ZF=1) 
            AddToDictionary(new Instruction((byte)0x77, "JA", JA, InstructionType.Branch, OperatorType.I8)); // F1: Jump if above (above = CF=0 and ZF=0)
            AddToDictionary(new Instruction((byte)0x78, "JS", JS, InstructionType.Branch, OperatorType.I8)); // F2: Jump if sign = 1
            AddToDictionary(new Instruction((byte)0x79, "JNS", JNS, InstructionType.Branch, OperatorType.I8)); // F3: Jump if sign = 0
            AddToDictionary(new Instruction((byte)0x7A, "JP", JP, InstructionType.Branch, OperatorType.I8)); // F4: Jump if parity = 1[pe] == even parity
            AddToDictionary(new Instruction((byte)0x7B, "JNP", JNP, InstructionType.Branch, OperatorType.I8)); // F5: Jump if parity = 0[po]

            AddToDictionary(new Instruction((byte)0x7C, "JL", JL, InstructionType.Branch, OperatorType.I8)); // F6: Jump if less = (SF!=OF)
            AddToDictionary(new Instruction((byte)0x7D, "JNL", JNL, InstructionType.Branch, OperatorType.I8)); // F7: Jump if not less [nl] if greater(SF == OF)
            AddToDictionary(new Instruction((byte)0x7E, "JNG", JNG, InstructionType.Branch, OperatorType.I8)); // F8: Jump if less = (SF!=OF) or (eqeal)
            AddToDictionary(new Instruction((byte)0x7F, "JG", JG, InstructionType.Branch, OperatorType.I8)); // F9: Jump if greater

            // On the 8086, the reg field of the ModRM byte chooses the operation for 0x80 to 0x83,
            // so these entries store only the group name. 0x82 repeats the operand kinds of 0x80.
            // 0x83 pairs a 16-bit r/m operand with an 8-bit immediate.
            AddToDictionary(new Instruction((byte)0x80, "GRP1", GRP1, InstructionType.HasMod, OperatorType.RM8, OperatorType.I8)); // FA
            AddToDictionary(new Instruction((byte)0x81, "GRP1", GRP1, InstructionType.HasMod, OperatorType.RM16, OperatorType.I16)); // FB
            AddToDictionary(new Instruction((byte)0x82, "GRP1", GRP1, InstructionType.HasMod, OperatorType.RM8, OperatorType.I8)); // FC
            AddToDictionary(new Instruction((byte)0x83, "GRP1", GRP1, InstructionType.HasMod, OperatorType.RM16, OperatorType.I8)); // FD

            AddToDictionary(new Instruction((byte)0x84, "TEST", TEST, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // FE,
            AddToDictionary(new Instruction((byte)0x85, "TEST", TEST, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // FF,

            AddToDictionary(new Instruction((byte)0x86, "XCHG", XCHG, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // 100
            AddToDictionary(new Instruction((byte)0x87, "XCHG", XCHG, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 101

            // The four ModRM MOVs use the same layout as the ALU blocks. 0x88 and 0x89 have r/m as
            // the first operand, while 0x8A and 0x8B have the register first. Even opcodes are
            // 8-bit and odd ones 16-bit.
            AddToDictionary(new Instruction((byte)0x88, "MOV", MOV, InstructionType.HasMod, OperatorType.RM8, OperatorType.R8)); // 102
            AddToDictionary(new Instruction((byte)0x89, "MOV", MOV, InstructionType.HasMod, OperatorType.RM16, OperatorType.R16)); // 103
            AddToDictionary(new Instruction((byte)0x8A, "MOV", MOV, InstructionType.HasMod, OperatorType.R8, OperatorType.RM8)); // 104
            AddToDictionary(new Instruction((byte)0x8B, "MOV", MOV, InstructionType.HasMod, OperatorType.R16, OperatorType.RM16)); // 105

            // (byte)0x8C check special case RM16 in Segreg field
            AddToDictionary(new Instruction((byte)0x8C, "MOV", MOV, InstructionType.HasMod, OperatorType.RM16, OperatorType.SEG)); // 106

            // LEA pairs a 16-bit register with M16 rather than RM16, marking its second operand as
            // a memory form only.
            AddToDictionary(new Instruction((byte)0x8D, "LEA", LEA, InstructionType.HasMod, OperatorType.R16, OperatorType.M16)); // 107

            // (byte)0x8E seg reg field does not sue REG field so Reg field can be ommited from decode.
            AddToDictionary(new Instruction((byte)0x8E, "MOV", MOV, InstructionType.HasMod, OperatorType.SEG, OperatorType.RM16)); // 108

            // (byte)0x8F Decode
            AddToDictionary(new Instruction((byte)0x8F, "POP", POP, InstructionType.HasMod, OperatorType.RM16)); // 10B

            // 0x90 has its own NOP entry rather than an XCHG AX, AX entry, so the XCHG forms start
            // at 0x91 with CX. The low three bits again pick the register: for example, 0x93 & 7 =
            // 3 gives BX.
            AddToDictionary(new Instruction((byte)0x90, "NOP", NOP, InstructionType.OneByteInstruction)); // 10C
            AddToDictionary(new Instruction((byte)0x91, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.CX)); // 10D
            AddToDictionary(new Instruction((byte)0x92, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.DX)); // 10E
            AddToDictionary(new Instruction((byte)0x93, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.BX)); // 10F
            AddToDictionary(new Instruction((byte)0x94, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.SP)); // 110
            AddToDictionary(new Instruction((byte)0x95, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.BP)); // 111
            AddToDictionary(new Instruction((byte)0x96, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.SI)); // 112
            AddToDictionary(new Instruction((byte)0x97, "XCHG", XCHG, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.DI)); // 113

            AddToDictionary(new Instruction((byte)0x98, "CBW", CBW, InstructionType.OneByteInstruction)); // 114
            AddToDictionary(new Instruction((byte)0x99, "CWD", CWD, InstructionType.OneByteInstruction)); // 115

            // The far CALL is typed Other with a single FAR operand. The near CALL at 0xE8 is
            // typed Branch with I16.
            AddToDictionary(new Instruction((byte)0x9A, "CALL", CALL, InstructionType.Other, OperatorType.FAR)); // 116

            AddToDictionary(new Instruction((byte)0x9B, "WAIT", WAIT, InstructionType.OneByteInstruction)); // 117
            AddToDictionary(new Instruction((byte)0x9C, "PUSHF", PUSHF, InstructionType.OneByteInstruction)); // 118
            AddToDictionary(new Instruction((byte)0x9D, "POPF", POPF, InstructionType.OneByteInstruction)); // 119
            AddToDictionary(new Instruction((byte)0x9E, "SAHF", SAHF, InstructionType.OneByteInstruction)); // 11A
            AddToDictionary(new Instruction((byte)0x9F, "LAHF", LAHF, InstructionType.OneByteInstruction)); // 11B

            // MOV Instruction with segment override prefix
            AddToDictionary(new Instruction((byte)0xA0, "MOV", MOV, InstructionType.Other, OperatorType.AL, OperatorType.M8)); // 11C
            // 0xA0 to 0xA3 move between the accumulator and a memory operand given directly in the
            // instruction, and are typed Other instead of HasMod. 0xA0 and 0xA1 list the
            // accumulator first, while 0xA2 and 0xA3 list memory first. Even opcodes use AL and
            // odd ones AX.
            AddToDictionary(new Instruction((byte)0xA1, "MOV", MOV, InstructionType.Other, OperatorType.AX, OperatorType.M16)); // 11D
            AddToDictionary(new Instruction((byte)0xA2, "MOV", MOV, InstructionType.Other, OperatorType.M8, OperatorType.AL)); // 11E
            AddToDictionary(new Instruction((byte)0xA3, "MOV", MOV, InstructionType.Other, OperatorType.M16, OperatorType.AX)); // 11F

            // MOVS, CMPS, STOS, LODS and SCAS each have a byte form on the even opcode and a word
            // form on the odd one. All are one-byte forms with no operands listed. The REP and
            // REPNE prefixes 0xF2 and 0xF3 have no entries of their own.
            AddToDictionary(new Instruction((byte)0xA4, "MOVSB", MOVSB, InstructionType.OneByteInstruction)); // 120
            AddToDictionary(new Instruction((byte)0xA5, "MOVSW", MOVSW, InstructionType.OneByteInstruction)); // 121
            AddToDictionary(new Instruction((byte)0xA6, "CMPSB", CMPSB, InstructionType.OneByteInstruction)); // 122
            AddToDictionary(new Instruction((byte)0xA7, "CMPSW", CMPSW, InstructionType.OneByteInstruction)); // 123

            // TEST with an immediate follows the ALU accumulator pattern. Its register and r/m
            // forms are only 0x84 and 0x85, with r/m first.
            AddToDictionary(new Instruction((byte)0xA8, "TEST", TEST, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 124
            AddToDictionary(new Instruction((byte)0xA9, "TEST", TEST, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // 125

            AddToDictionary(new Instruction((byte)0xAA, "STOSB", STOSB, InstructionType.OneByteInstruction)); // 126
            AddToDictionary(new Instruction((byte)0xAB, "STOSW", STOSW, InstructionType.OneByteInstruction)); // 127
            AddToDictionary(new Instruction((byte)0xAC, "LODSB", LODSB, InstructionType.OneByteInstruction)); // 128
            AddToDictionary(new Instruction((byte)0xAD, "LODSW", LODSW, InstructionType.OneByteInstruction)); // 129
            AddToDictionary(new Instruction((byte)0xAE, "SCASB", SCASB, InstructionType.OneByteInstruction)); // 130
            AddToDictionary(new Instruction((byte)0xAF, "SCASW", SCASW, InstructionType.OneByteInstruction)); // 131

            // 0xB0 to 0xB7 load an 8-bit register from an immediate. The low three bits choose AL,
            // CL, DL, BL, AH, CH, DH, BH in that order: for example, 0xB5 & 7 = 5 gives CH.
            AddToDictionary(new Instruction((byte)0xB0, "MOV", MOV, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 132
            AddToDictionary(new Instruction((byte)0xB1, "MOV", MOV, InstructionType.Immediate8, OperatorType.CL, OperatorType.I8)); // 133
            AddToDictionary(new Instruction((byte)0xB2, "MOV", MOV, InstructionType.Immediate8, OperatorType.DL, OperatorType.I8)); // 134
            AddToDictionary(new Instruction((byte)0xB3, "MOV", MOV, InstructionType.Immediate8, OperatorType.BL, OperatorType.I8)); // 135

            AddToDictionary(new Instruction((byte)0xB4, "MOV", MOV, InstructionType.Immediate8, OperatorType.AH, OperatorType.I8)); // 136
            AddToDictionary(new Instruction((byte)0xB5, "MOV", MOV, InstructionType.Immediate8, OperatorType.CH, OperatorType.I8)); // 137
            AddToDictionary(new Instruction((byte)0xB6, "MOV", MOV, InstructionType.Immediate8, OperatorType.DH, OperatorType.I8)); // 138
            AddToDictionary(new Instruction((byte)0xB7, "MOV", MOV, InstructionType.Immediate8, OperatorType.BH, OperatorType.I8)); // 139

            // 0xB8 to 0xBF do the same for the 16-bit registers, in the order used by INC and
            // PUSH. For example, 0xBC & 7 = 4 loads SP.
            AddToDictionary(new Instruction((byte)0xB8, "MOV", MOV, InstructionType.Immediate16, OperatorType.AX, OperatorType.I16)); // 140
            AddToDictionary(new Instruction((byte)0xB9, "MOV", MOV, InstructionType.Immediate16, OperatorType.CX, OperatorType.I16)); // 141
            AddToDictionary(new Instruction((byte)0xBA, "MOV", MOV, InstructionType.Immediate16, OperatorType.DX, OperatorType.I16)); // 142
            AddToDictionary(new Instruction((byte)0xBB, "MOV", MOV, InstructionType.Immediate16, OperatorType.BX, OperatorType.I16)); // 143
            AddToDictionary(new Instruction((byte)0xBC, "MOV", MOV, InstructionType.Immediate16, OperatorType.SP, OperatorType.I16)); // 144
            AddToDictionary(new Instruction((byte)0xBD, "MOV", MOV, InstructionType.Immediate16, OperatorType.BP, OperatorType.I16)); // 145
            AddToDictionary(new Instruction((byte)0xBE, "MOV", MOV, InstructionType.Immediate16, OperatorType.SI, OperatorType.I16)); // 146
            AddToDictionary(new Instruction((byte)0xBF, "MOV", MOV, InstructionType.Immediate16, OperatorType.DI, OperatorType.I16)); // 147

            // Group 2 Instructions: Eb, lb
            AddToDictionary(new Instruction((byte)0xC0, "#2 Eb lb", GRP2, InstructionType.HasMod, OperatorType.NONE)); // 148
                                                                                                                                     // Group 2 Instructions: Ev, lb
            AddToDictionary(new Instruction((byte)0xC1, "#2 Ev lb", GRP2, InstructionType.HasMod, OperatorType.NONE)); // 149

            // 0xC2 and 0xCA carry a 16-bit immediate, while 0xC3 and 0xCB list no operand. The
            // first pair goes to the RETN handler and the second to RET.
            AddToDictionary(new Instruction((byte)0xC2, "RETN", RETN, InstructionType.Immediate16, OperatorType.I16)); // 14A
            AddToDictionary(new Instruction((byte)0xC3, "RETN", RETN, InstructionType.OneByteInstruction)); // 14B

            // LES and LDS take a 16-bit register and a memory operand. The segment register each
            // one loads is implied by the opcode and is not listed as an operand.
            AddToDictionary(new Instruction((byte)0xC4, "LES", LES, InstructionType.HasMod, OperatorType.R16, OperatorType.M16)); // 14C
            AddToDictionary(new Instruction((byte)0xC5, "LDS", LDS, InstructionType.HasMod, OperatorType.R16, OperatorType.M16)); // 14D

            // The r/m forms of MOV with an immediate are HasMod entries with an I8 or I16 second
            // operand. On the 8086 the immediate follows the ModRM byte and any displacement.
            AddToDictionary(new Instruction((byte)0xC6, "MOV", MOV, InstructionType.HasMod, OperatorType.RM8, OperatorType.I8)); // 14E
            AddToDictionary(new Instruction((byte)0xC7, "MOV", MOV, InstructionType.HasMod, OperatorType.RM16, OperatorType.I16)); // 14F

            // (byte)0xC8 Enter
            AddToDictionary(new Instruction((byte)0xC8, "ENTER", ENTER, InstructionType.Undecoded)); // 150
            // ENTER above is typed Undecoded with no operands, as are SALC and INT1 further down.
            // LEAVE is an ordinary one-byte form.
            AddToDictionary(new Instruction((byte)0xC9, "LEAVE", LEAVE, InstructionType.OneByteInstruction)); // 151

            // 0xCA two Byte RETN
            AddToDictionary(new Instruction((byte)0xCA, "RET", RET, InstructionType.Immediate16, OperatorType.I16)); // 152
            AddToDictionary(new Instruction((byte)0xCB, "RET", RET, InstructionType.OneByteInstruction)); // 153

            // 0xCC has its own INT3 handler and no operand. 0xCD takes the interrupt number as an
            // 8-bit immediate.
            AddToDictionary(new Instruction((byte)0xCC, "INT3", INT3, InstructionType.OneByteInstruction)); // 154
            AddToDictionary(new Instruction((byte)0xCD, "INT", INT, InstructionType.Immediate8, OperatorType.I8)); // 156

            AddToDictionary(new Instruction((byte)0xCE, "INTO", INTO, InstructionType.OneByteInstruction)); // 157
            AddToDictionary(new Instruction((byte)0xCF, "IRET", IRET, InstructionType.OneByteInstruction)); // 156

            // 0xD0 to 0xD3 share GRP2 and differ in operand width and shift count: N1 stands for a
            // count of one and CL for a count read from CL. 0xC0 and 0xC1 above also go to GRP2
            // but list NONE as their operand.
            AddToDictionary(new Instruction((byte)0xD0, "GRP2", GRP2, InstructionType.HasMod, OperatorType.RM8, OperatorType.N1)); // 158,
            AddToDictionary(new Instruction((byte)0xD1, "GRP2", GRP2, InstructionType.HasMod, OperatorType.RM16, OperatorType.N1)); // 159,
            AddToDictionary(new Instruction((byte)0xD2, "GRP2", GRP2, InstructionType.HasMod, OperatorType.RM8, OperatorType.CL)); // 15A,
            AddToDictionary(new Instruction((byte)0xD3, "GRP2", GRP2, InstructionType.HasMod, OperatorType.RM16, OperatorType.CL)); // 15B,

            AddToDictionary(new Instruction((byte)0xD4, "AAM", AAM, InstructionType.Immediate8, OperatorType.I8)); // 15C
            AddToDictionary(new Instruction((byte)0xD5, "AAD", AAD, InstructionType.Immediate8, OperatorType.I8)); // 15D
            // (byte)0xD6 Undocumented SALC Prevents (byte)0xD7 from executing correctly undefined instruction
            AddToDictionary(new Instruction((byte)0xD6, "SALC", SALC, InstructionType.Undecoded)); // 15E
            // XLAT lists no operand, so neither the table address nor the index appears in its
            // entry.
            AddToDictionary(new Instruction((byte)0xD7, "XLAT", XLAT, InstructionType.OneByteInstruction)); // 160
            // Instruction set only on 8087 set up the Instruction but non execute
            AddToDictionary(new Instruction((byte)0xD8, "ESC", ESC, InstructionType.CoProcessor)); // 161
            // All eight ESC opcodes, 0xD8 to 0xDF, share the ESC handler and the CoProcessor
            // category, and list no operands. Any ModRM byte that follows them is not described by
            // these entries.
            AddToDictionary(new Instruction((byte)0xD9, "ESC", ESC, InstructionType.CoProcessor)); // 162
            AddToDictionary(new Instruction((byte)0xDA, "ESC", ESC, InstructionType.CoProcessor)); // 163
            AddToDictionary(new Instruction((byte)0xDB, "ESC", ESC, InstructionType.CoProcessor)); // 164
            AddToDictionary(new Instruction((byte)0xDC, "ESC", ESC, InstructionType.CoProcessor)); // 165
            AddToDictionary(new Instruction((byte)0xDD, "ESC", ESC, InstructionType.CoProcessor)); // 166
            AddToDictionary(new Instruction((byte)0xDE, "ESC", ESC, InstructionType.CoProcessor)); // 167
            AddToDictionary(new Instruction((byte)0xDF, "ESC", ESC, InstructionType.CoProcessor)); // 168
                                                                                                                                         // (byte)0xE0-(byte)0xE3 Jump instructions
            AddToDictionary(new Instruction((byte)0xE0, "LOOPNZ", LOOPNZ, InstructionType.Other, OperatorType.I8)); // 169
            // 0xE0 to 0xE3 are the loop instructions and JCXZ. Each has an 8-bit displacement but
            // is typed Other, not Branch like the jumps at 0x70 to 0x7F.
            AddToDictionary(new Instruction((byte)0xE1, "LOOPZ", LOOPZ, InstructionType.Other, OperatorType.I8)); // 170
            AddToDictionary(new Instruction((byte)0xE2, "LOOP", LOOP, InstructionType.Other, OperatorType.I8)); // 171
            AddToDictionary(new Instruction((byte)0xE3, "JCXZ", JCXZ, InstructionType.Other, OperatorType.I8)); // 172
            // Port transfers come in two sets: 0xE4 to 0xE7 give the port as an 8-bit immediate,
            // and 0xEC to 0xEF take it from DX. In each set the even opcode moves AL and the odd
            // one AX. The immediate OUT forms list the port first.
            AddToDictionary(new Instruction((byte)0xE4, "IN", IN, InstructionType.Immediate8, OperatorType.AL, OperatorType.I8)); // 173
            AddToDictionary(new Instruction((byte)0xE5, "IN", IN, InstructionType.Immediate8, OperatorType.AX, OperatorType.I8)); // 175

            AddToDictionary(new Instruction((byte)0xE6, "OUT", OUT, InstructionType.Immediate8, OperatorType.I8, OperatorType.AL)); // 176
            AddToDictionary(new Instruction((byte)0xE7, "OUT", OUT, InstructionType.Immediate8, OperatorType.I8, OperatorType.AX)); // 177

            // 0xE8 CALL and 0xE9 JMP carry a 16-bit displacement. 0xEA carries two 16-bit
            // immediates, offset then segment, and 0xEB a short 8-bit displacement. All four are
            // typed Branch.
            AddToDictionary(new Instruction((byte)0xE8, "CALL", CALL, InstructionType.Branch, OperatorType.I16)); // 178
            AddToDictionary(new Instruction((byte)0xE9, "JMP", JMP, InstructionType.Branch, OperatorType.I16)); // 179
            AddToDictionary(new Instruction((byte)0xEA, "JMP", JMP, InstructionType.Branch, OperatorType.I16, OperatorType.I16)); // 180
            AddToDictionary(new Instruction((byte)0xEB, "JMP", JMP, InstructionType.Branch, OperatorType.I8)); // 182

            AddToDictionary(new Instruction((byte)0xEC, "IN", IN, InstructionType.OneByteInstruction, OperatorType.AL, OperatorType.DX)); // 183
            AddToDictionary(new Instruction((byte)0xED, "IN", IN, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.DX)); // 185
            // The DX forms of OUT list the data register first and DX second. This is the reverse
            // of the immediate forms at 0xE6 and 0xE7.
            AddToDictionary(new Instruction((byte)0xEE, "OUT", OUT, InstructionType.OneByteInstruction, OperatorType.AL, OperatorType.DX)); // 186
            AddToDictionary(new Instruction((byte)0xEF, "OUT", OUT, InstructionType.OneByteInstruction, OperatorType.AX, OperatorType.DX)); // 187
                                                                                                                                            // (byte)0xF0 LOCK
            // (byte)0xF1 undocumented INT1
            AddToDictionary(new Instruction((byte)0xF1, "INT1", INT1, InstructionType.Undecoded)); // 188

            // (byte)0xF2 REPNE
            // (byte)0xF3 REP

            AddToDictionary(new Instruction((byte)0xF4, "HLT", HLT, InstructionType.OneByteInstruction)); // 189,
            // CMC and the following flag instructions are one-byte forms with no operands. 0xF8 to
            // 0xFD pair a clear with a set for carry, interrupt and direction, in that order.
            AddToDictionary(new Instruction((byte)0xF5, "CMC", CMC, InstructionType.OneByteInstruction)); // 190,

            // 0xF6 carries an I8 second operand and 0xF7 lists none. Only TEST (reg 0/1) has an
            // immediate, so FetchInstruction reads it by the reg field.
            AddToDictionary(new Instruction((byte)0xF6, "GRP3", GRP3, InstructionType.HasMod, OperatorType.RM8, OperatorType.I8)); // 191,
            AddToDictionary(new Instruction((byte)0xF7, "GRP3", GRP3, InstructionType.HasMod, OperatorType.RM16)); // 192,

            AddToDictionary(new Instruction((byte)0xF8, "CLC", CLC, InstructionType.OneByteInstruction)); // 193,
            AddToDictionary(new Instruction((byte)0xF9, "STC", STC, InstructionType.OneByteInstruction)); // 194,
            AddToDictionary(new Instruction((byte)0xFA, "CLI", CLI, InstructionType.OneByteInstruction)); // 195,
            AddToDictionary(new Instruction((byte)0xFB, "STI", STI, InstructionType.OneByteInstruction)); // 196,
            AddToDictionary(new Instruction((byte)0xFC, "CLD", CLD, InstructionType.OneByteInstruction)); // 197,
            AddToDictionary(new Instruction((byte)0xFD, "STD", STD, InstructionType.OneByteInstruction)); // 198,

            // 0xFE and 0xFF end the table as group opcodes with a single r/m operand: 8-bit for
            // GRP4 and 16-bit for GRP5. On the 8086, the ModRM reg field selects the operation
            // within each group.
            AddToDictionary(new Instruction((byte)0xFE, "GRP4", GRP4, InstructionType.HasMod, OperatorType.RM8)); // 199
            AddToDictionary(new Instruction((byte)0xFF, "GRP5", GRP5, InstructionType.HasMod, OperatorType.RM16)); // 200
        }

        /// <summary>
        /// Bound to opcodes 0x08 to 0x0D. It shares Binary with ADD, passing 1 where ADD passes 0,
        /// and that argument is all this call gives Binary.
        /// </summary>
        private void OR()
        {
            Binary(1);
        }

        /// <summary>
        /// One handler serves every POP entry: 0x07, 0x0F, 0x17, 0x1F, 0x58 to 0x5F and 0x8F.
        /// PopOperand is called without arguments, so nothing here says which of these opcodes is
        /// running.
        /// </summary>
        private void POP()
        {
            PopOperand();
        }

        /// <summary>
        /// One handler serves every PUSH entry: the segment pushes, 0x50 to 0x57, and the immediate
        /// forms 0x68 and 0x6A. PushOperand is called without arguments, so the operand is not
        /// chosen here.
        /// </summary>
        private void PUSH()
        {
            PushOperand();
        }

        /// <summary>
        /// Bound to all six forms 0x00 to 0x05. Binary gets 0 and nothing else, so this call does
        /// not tell the forms apart; they differ only in their table entries.
        /// </summary>
        private void ADD()
        {
            Binary(0);
        }

        private void BRK()
        {
            Interrupt(3);
        }

        #endregion
    }
}
