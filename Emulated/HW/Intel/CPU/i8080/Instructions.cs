/*
 * Builds a table that maps each supported 8080/8085 opcode byte to an Instruction holding its
 * mnemonic, cycle counts, operand kind and handler, and supplies those handlers. Each handler
 * reads the current opcode from regs.fetched, or from regs.INTR_Opcode when nothing was fetched.
 * It decodes its register, register pair or condition from the opcode bits and then works directly
 * on the shared Registers, MachineMemory and IOPorts given to the constructor. All arithmetic goes
 * through AddFlags, with subtraction done as addition of the complement. Conditional branches add
 * their extra cycles only when taken, and the CPU type decides both which extra count is added and
 * whether RIM and SIM exist.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Intel.CPU.i8080
{
    /// <summary>
    /// The 8080 instruction set (and the 8085's RIM and SIM). Handlers that serve several opcodes
    /// take the register, register pair or condition from the opcode bits.
    /// </summary>
    public class Instructions
    {
        /// <summary>
        /// Shared register state. Handlers read the fetched instruction from it and write
        /// registers, flags, PC, SP and the cycle counter straight into it.
        /// </summary>
        Registers regs;
        MachineMemory Memory;
        IOPorts iOPort;
        /// <summary>
        /// Compared two ways. Any type other than Cpu8080 gets RIM/SIM entries and the always-set
        /// AC of ANA, but only CPU8085 gets the 8085 taken-branch cycles in TakenCycles.
        /// </summary>
        Cpu8080.CpuType cpuType;

        /// <summary>
        /// Creates a dictionary look-up table with all valid op-codes
        /// </summary>
        public Dictionary<byte, Instruction> InstructionDictionary = new Dictionary<byte, Instruction>();

        /// <summary>
        /// Every dependency is stored before the table is built, because initializeInstructions
        /// reads cpuType to decide whether 0x20 and 0x30 get entries.
        /// </summary>
        public Instructions(Registers registers, MachineMemory mem, IOPorts iOPort, Cpu8080.CpuType cpuType)
        {
            regs = registers;
            Memory = mem;
            this.iOPort = iOPort;
            this.cpuType = cpuType;

            // The table is filled once here and never changed afterwards by the code shown, so
            // LookupInstruction sees a fixed set of opcodes for the life of the instance.
            initializeInstructions();
        }

        private void AddToDictionary(Instruction instr)
        {
            // Dictionary.Add throws on a duplicate key, so registering the same opcode twice makes
            // the constructor fail rather than silently replacing the first entry.
            InstructionDictionary.Add((byte)instr.OpCode, instr);
        }

        /// <summary>
        /// Returns null for any byte with no entry: the 8080's undocumented opcodes, and RIM/SIM
        /// on the 8080.
        /// </summary>
        public Instruction LookupInstruction(byte opcode)
        {
            // TryGetValue avoids an exception for unregistered bytes such as 0x08, 0x10 or 0xCB,
            // letting the caller treat null as an unknown opcode.
            if (InstructionDictionary.TryGetValue(opcode, out Instruction instr))
            {
                return instr;
            }
            return null;
        }

        /// <summary>
        /// Produces one text line per registered opcode in the dictionary's enumeration order,
        /// followed by a summary line with the total.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            List<string> Data = new List<string>();
            int count = 0;
            foreach (var x in InstructionDictionary.Values)
            {
                // PadRight only widens names shorter than five characters, so "NOP" becomes
                // "OpCode: 00 NOP   " while "MOV B,C" is printed in full.
                string str = $"OpCode: {x.OpCode:X2} {x.OpCodeName.PadRight(5, ' ')} ";
                Data.Add(str);
                count++;
            }
            // count ends up equal to InstructionDictionary.Count, e.g. 244 on the 8080 and 246
            // when RIM and SIM are added.
            Data.Add($"Total number of implemented opcodes {count}");
            return Data;
        }

        #region Opcode initialisation routine
        /// <summary>
        /// Each line gives the opcode, the mnemonic (the disassembler appends the operand), the
        /// handler, the 8080 and 8085 cycles and the operand that follows the opcode.
        /// </summary>
        internal void initializeInstructions()
        {
            // The fourth and fifth arguments are the 8080 and 8085 cycle counts in that order;
            // where they differ, e.g. INX at 5 and 6, the CPU type picks which one applies.
            AddToDictionary(new Instruction((byte)0x00, "NOP", NOP, 4, 4));
            // WordData marks a 16-bit immediate that LXI loads into the pair chosen by bits 4-5,
            // here 0 for BC.
            AddToDictionary(new Instruction((byte)0x01, "LXI B,", LXI, 10, 10, OpcodeDataType.WordData));
            AddToDictionary(new Instruction((byte)0x02, "STAX B", STAX, 7, 7));
            AddToDictionary(new Instruction((byte)0x03, "INX B", INX, 5, 6));
            AddToDictionary(new Instruction((byte)0x04, "INR B", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x05, "DCR B", DCR, 5, 4));
            // ByteData marks one immediate byte; MVI narrows Operand to a byte before storing it.
            AddToDictionary(new Instruction((byte)0x06, "MVI B,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x07, "RLC", RLC, 4, 4));
            // 0x08 has no entry, nor do 0x10, 0x18, 0x28, 0x38, 0xCB, 0xD9, 0xDD, 0xED and 0xFD,
            // so LookupInstruction returns null for them.
            AddToDictionary(new Instruction((byte)0x09, "DAD B", DAD, 10, 10));
            AddToDictionary(new Instruction((byte)0x0A, "LDAX B", LDAX, 7, 7));
            AddToDictionary(new Instruction((byte)0x0B, "DCX B", DCX, 5, 6));
            AddToDictionary(new Instruction((byte)0x0C, "INR C", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x0D, "DCR C", DCR, 5, 4));
            AddToDictionary(new Instruction((byte)0x0E, "MVI C,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x0F, "RRC", RRC, 4, 4));
            AddToDictionary(new Instruction((byte)0x11, "LXI D,", LXI, 10, 10, OpcodeDataType.WordData));
            AddToDictionary(new Instruction((byte)0x12, "STAX D", STAX, 7, 7));
            AddToDictionary(new Instruction((byte)0x13, "INX D", INX, 5, 6));
            AddToDictionary(new Instruction((byte)0x14, "INR D", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x15, "DCR D", DCR, 5, 4));
            AddToDictionary(new Instruction((byte)0x16, "MVI D,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x17, "RAL", RAL, 4, 4));
            AddToDictionary(new Instruction((byte)0x19, "DAD D", DAD, 10, 10));
            AddToDictionary(new Instruction((byte)0x1A, "LDAX D", LDAX, 7, 7));
            AddToDictionary(new Instruction((byte)0x1B, "DCX D", DCX, 5, 6));
            AddToDictionary(new Instruction((byte)0x1C, "INR E", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x1D, "DCR E", DCR, 5, 4));
            AddToDictionary(new Instruction((byte)0x1E, "MVI E,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x1F, "RAR", RAR, 4, 4));
            // RIM and SIM exist on the 8085 only; on the 8080 0x20 and 0x30 stay unknown.
            if (cpuType != Cpu8080.CpuType.Cpu8080) AddToDictionary(new Instruction((byte)0x20, "RIM", RIM, 4, 4));
            AddToDictionary(new Instruction((byte)0x21, "LXI H,", LXI, 10, 10, OpcodeDataType.WordData));
            // WordAddress marks a 16-bit memory address rather than data; SHLD writes L there and
            // H at the next address.
            AddToDictionary(new Instruction((byte)0x22, "SHLD ", SHLD, 16, 16, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0x23, "INX H", INX, 5, 6));
            AddToDictionary(new Instruction((byte)0x24, "INR H", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x25, "DCR H", DCR, 5, 4));
            AddToDictionary(new Instruction((byte)0x26, "MVI H,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x27, "DAA", DAA, 4, 4));
            AddToDictionary(new Instruction((byte)0x29, "DAD H", DAD, 10, 10));
            AddToDictionary(new Instruction((byte)0x2A, "LHLD ", LHLD, 16, 16, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0x2B, "DCX H", DCX, 5, 6));
            AddToDictionary(new Instruction((byte)0x2C, "INR L", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x2D, "DCR L", DCR, 5, 4));
            AddToDictionary(new Instruction((byte)0x2E, "MVI L,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x2F, "CMA", CMA, 4, 4));
            // Same gate as RIM on 0x20, so both 8085-only opcodes appear or vanish together.
            if (cpuType != Cpu8080.CpuType.Cpu8080) AddToDictionary(new Instruction((byte)0x30, "SIM", SIM, 4, 4));
            AddToDictionary(new Instruction((byte)0x31, "LXI SP,", LXI, 10, 10, OpcodeDataType.WordData));
            AddToDictionary(new Instruction((byte)0x32, "STA ", STA, 13, 13, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0x33, "INX SP", INX, 5, 6));
            // The memory forms of INR and DCR cost 10 cycles on both CPUs because the byte at HL
            // is read and then written back.
            AddToDictionary(new Instruction((byte)0x34, "INR M", INR, 10, 10));
            AddToDictionary(new Instruction((byte)0x35, "DCR M", DCR, 10, 10));
            AddToDictionary(new Instruction((byte)0x36, "MVI M,", MVI, 10, 10, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x37, "STC", STC, 4, 4));
            AddToDictionary(new Instruction((byte)0x39, "DAD SP", DAD, 10, 10));
            AddToDictionary(new Instruction((byte)0x3A, "LDA ", LDA, 13, 13, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0x3B, "DCX SP", DCX, 5, 6));
            AddToDictionary(new Instruction((byte)0x3C, "INR A", INR, 5, 4));
            AddToDictionary(new Instruction((byte)0x3D, "DCR A", DCR, 5, 4));
            AddToDictionary(new Instruction((byte)0x3E, "MVI A,", MVI, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0x3F, "CMC", CMC, 4, 4));
            // MOV d,s is 01dddsss; the register order is B C D E H L M A, M being (HL).
            AddToDictionary(new Instruction((byte)0x40, "MOV B,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x41, "MOV B,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x42, "MOV B,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x43, "MOV B,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x44, "MOV B,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x45, "MOV B,L", MOV, 5, 4));
            // Every form that names M costs 7 cycles because GetReg or SetReg accesses memory at
            // HL.
            AddToDictionary(new Instruction((byte)0x46, "MOV B,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x47, "MOV B,A", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x48, "MOV C,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x49, "MOV C,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x4A, "MOV C,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x4B, "MOV C,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x4C, "MOV C,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x4D, "MOV C,L", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x4E, "MOV C,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x4F, "MOV C,A", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x50, "MOV D,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x51, "MOV D,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x52, "MOV D,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x53, "MOV D,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x54, "MOV D,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x55, "MOV D,L", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x56, "MOV D,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x57, "MOV D,A", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x58, "MOV E,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x59, "MOV E,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x5A, "MOV E,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x5B, "MOV E,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x5C, "MOV E,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x5D, "MOV E,L", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x5E, "MOV E,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x5F, "MOV E,A", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x60, "MOV H,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x61, "MOV H,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x62, "MOV H,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x63, "MOV H,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x64, "MOV H,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x65, "MOV H,L", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x66, "MOV H,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x67, "MOV H,A", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x68, "MOV L,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x69, "MOV L,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x6A, "MOV L,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x6B, "MOV L,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x6C, "MOV L,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x6D, "MOV L,L", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x6E, "MOV L,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x6F, "MOV L,A", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x70, "MOV M,B", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x71, "MOV M,C", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x72, "MOV M,D", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x73, "MOV M,E", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x74, "MOV M,H", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x75, "MOV M,L", MOV, 7, 7));
            // HLT sits where MOV M,M would be, so MOV never sees source and destination both equal
            // to 6.
            AddToDictionary(new Instruction((byte)0x76, "HLT", HLT, 7, 5));
            AddToDictionary(new Instruction((byte)0x77, "MOV M,A", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x78, "MOV A,B", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x79, "MOV A,C", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x7A, "MOV A,D", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x7B, "MOV A,E", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x7C, "MOV A,H", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x7D, "MOV A,L", MOV, 5, 4));
            AddToDictionary(new Instruction((byte)0x7E, "MOV A,M", MOV, 7, 7));
            AddToDictionary(new Instruction((byte)0x7F, "MOV A,A", MOV, 5, 4));
            // The ALU group is 10kkksss with a register, and 11kkk110 with an immediate byte.
            AddToDictionary(new Instruction((byte)0x80, "ADD B", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x81, "ADD C", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x82, "ADD D", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x83, "ADD E", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x84, "ADD H", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x85, "ADD L", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x86, "ADD M", ADD, 7, 7));
            AddToDictionary(new Instruction((byte)0x87, "ADD A", ADD, 4, 4));
            AddToDictionary(new Instruction((byte)0x88, "ADC B", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x89, "ADC C", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x8A, "ADC D", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x8B, "ADC E", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x8C, "ADC H", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x8D, "ADC L", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x8E, "ADC M", ADC, 7, 7));
            AddToDictionary(new Instruction((byte)0x8F, "ADC A", ADC, 4, 4));
            AddToDictionary(new Instruction((byte)0x90, "SUB B", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x91, "SUB C", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x92, "SUB D", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x93, "SUB E", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x94, "SUB H", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x95, "SUB L", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x96, "SUB M", SUB, 7, 7));
            AddToDictionary(new Instruction((byte)0x97, "SUB A", SUB, 4, 4));
            AddToDictionary(new Instruction((byte)0x98, "SBB B", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0x99, "SBB C", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0x9A, "SBB D", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0x9B, "SBB E", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0x9C, "SBB H", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0x9D, "SBB L", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0x9E, "SBB M", SBB, 7, 7));
            AddToDictionary(new Instruction((byte)0x9F, "SBB A", SBB, 4, 4));
            AddToDictionary(new Instruction((byte)0xA0, "ANA B", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA1, "ANA C", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA2, "ANA D", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA3, "ANA E", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA4, "ANA H", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA5, "ANA L", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA6, "ANA M", ANA, 7, 7));
            AddToDictionary(new Instruction((byte)0xA7, "ANA A", ANA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA8, "XRA B", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xA9, "XRA C", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xAA, "XRA D", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xAB, "XRA E", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xAC, "XRA H", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xAD, "XRA L", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xAE, "XRA M", XRA, 7, 7));
            AddToDictionary(new Instruction((byte)0xAF, "XRA A", XRA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB0, "ORA B", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB1, "ORA C", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB2, "ORA D", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB3, "ORA E", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB4, "ORA H", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB5, "ORA L", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB6, "ORA M", ORA, 7, 7));
            AddToDictionary(new Instruction((byte)0xB7, "ORA A", ORA, 4, 4));
            AddToDictionary(new Instruction((byte)0xB8, "CMP B", CMP, 4, 4));
            AddToDictionary(new Instruction((byte)0xB9, "CMP C", CMP, 4, 4));
            AddToDictionary(new Instruction((byte)0xBA, "CMP D", CMP, 4, 4));
            AddToDictionary(new Instruction((byte)0xBB, "CMP E", CMP, 4, 4));
            AddToDictionary(new Instruction((byte)0xBC, "CMP H", CMP, 4, 4));
            AddToDictionary(new Instruction((byte)0xBD, "CMP L", CMP, 4, 4));
            AddToDictionary(new Instruction((byte)0xBE, "CMP M", CMP, 7, 7));
            AddToDictionary(new Instruction((byte)0xBF, "CMP A", CMP, 4, 4));
            // Conditions in bits 3-5: NZ Z NC C PO PE P M. The cycles are those when the
            // condition fails; the handler adds the rest when it is taken.
            AddToDictionary(new Instruction((byte)0xC0, "RNZ", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xC1, "POP B", POP, 10, 10));
            // JNZ costs 10 on the 8080 whether or not it jumps, and 7 on the 8085 when it does
            // not; JCC adds 3 on the 8085 when taken, giving 10.
            AddToDictionary(new Instruction((byte)0xC2, "JNZ ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xC3, "JMP ", JMP, 10, 10, OpcodeDataType.WordAddress));
            // Not-taken CNZ costs 11 or 9; CCC adds 6 or 9 when taken, giving 17 or 18 to match
            // CALL.
            AddToDictionary(new Instruction((byte)0xC4, "CNZ ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xC5, "PUSH B", PUSH, 11, 12));
            // ADI shares the ADD handler: AluOperand sees bit 6 set in 0xC6 and uses the immediate
            // byte instead of a register.
            AddToDictionary(new Instruction((byte)0xC6, "ADI ", ADD, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xC7, "RST 0", RST, 11, 12));
            // A taken RZ costs 5+6=11 on the 8080 and 6+6=12 on the 8085.
            AddToDictionary(new Instruction((byte)0xC8, "RZ", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xC9, "RET", RET, 10, 10));
            AddToDictionary(new Instruction((byte)0xCA, "JZ ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xCC, "CZ ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xCD, "CALL ", CALL, 17, 18, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xCE, "ACI ", ADC, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xCF, "RST 1", RST, 11, 12));
            AddToDictionary(new Instruction((byte)0xD0, "RNC", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xD1, "POP D", POP, 10, 10));
            AddToDictionary(new Instruction((byte)0xD2, "JNC ", JCC, 10, 7, OpcodeDataType.WordAddress));
            // The port number is a single byte; OUT and IN copy it onto both halves of the 16-bit
            // address they pass on.
            AddToDictionary(new Instruction((byte)0xD3, "OUT ", OUT, 10, 10, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xD4, "CNC ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xD5, "PUSH D", PUSH, 11, 12));
            AddToDictionary(new Instruction((byte)0xD6, "SUI ", SUB, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xD7, "RST 2", RST, 11, 12));
            AddToDictionary(new Instruction((byte)0xD8, "RC", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xDA, "JC ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xDB, "IN ", IN, 10, 10, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xDC, "CC ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xDE, "SBI ", SBB, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xDF, "RST 3", RST, 11, 12));
            AddToDictionary(new Instruction((byte)0xE0, "RPO", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xE1, "POP H", POP, 10, 10));
            AddToDictionary(new Instruction((byte)0xE2, "JPO ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xE3, "XTHL", XTHL, 18, 16));
            AddToDictionary(new Instruction((byte)0xE4, "CPO ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xE5, "PUSH H", PUSH, 11, 12));
            AddToDictionary(new Instruction((byte)0xE6, "ANI ", ANA, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xE7, "RST 4", RST, 11, 12));
            AddToDictionary(new Instruction((byte)0xE8, "RPE", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xE9, "PCHL", PCHL, 5, 6));
            AddToDictionary(new Instruction((byte)0xEA, "JPE ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xEB, "XCHG", XCHG, 4, 4));
            AddToDictionary(new Instruction((byte)0xEC, "CPE ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xEE, "XRI ", XRA, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xEF, "RST 5", RST, 11, 12));
            AddToDictionary(new Instruction((byte)0xF0, "RP", RCC, 5, 6));
            // POP PSW shares the POP handler; pair index 3 selects A and the flags instead of SP.
            AddToDictionary(new Instruction((byte)0xF1, "POP PSW", POP, 10, 10));
            AddToDictionary(new Instruction((byte)0xF2, "JP ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xF3, "DI", DI, 4, 4));
            AddToDictionary(new Instruction((byte)0xF4, "CP ", CCC, 11, 9, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xF5, "PUSH PSW", PUSH, 11, 12));
            AddToDictionary(new Instruction((byte)0xF6, "ORI ", ORA, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xF7, "RST 6", RST, 11, 12));
            AddToDictionary(new Instruction((byte)0xF8, "RM", RCC, 5, 6));
            AddToDictionary(new Instruction((byte)0xF9, "SPHL", SPHL, 5, 6));
            AddToDictionary(new Instruction((byte)0xFA, "JM ", JCC, 10, 7, OpcodeDataType.WordAddress));
            AddToDictionary(new Instruction((byte)0xFB, "EI", EI, 4, 4));
            AddToDictionary(new Instruction((byte)0xFC, "CM ", CCC, 11, 9, OpcodeDataType.WordAddress));
            // CPI shares CMP: bit 6 of 0xFE selects the immediate byte, and only the flags change.
            AddToDictionary(new Instruction((byte)0xFE, "CPI ", CMP, 7, 7, OpcodeDataType.ByteData));
            AddToDictionary(new Instruction((byte)0xFF, "RST 7", RST, 11, 12));
        }
        #endregion

        #region Operands
        /// <summary>
        /// An opcode taken on INTR is executed without a fetch, so it comes from INTR_Opcode and
        /// has no operand.
        /// </summary>
        private byte OpCode => regs.fetched != null ? (byte)regs.fetched.OpCode : regs.INTR_Opcode;
        /// <summary>
        /// Yields 0 when nothing was fetched, so an opcode taken on INTR that expects an operand
        /// would see 0; byte operands are narrowed by the handlers with (byte)Operand.
        /// </summary>
        private ushort Operand => (ushort)(regs.fetched?.OpcodeArgument ?? 0);

        /// <summary>
        /// H is the high byte and L the low, e.g. H=0x12 and L=0x34 give 0x1234; the setter splits
        /// a value back the same way.
        /// </summary>
        private ushort HL
        {
            get { return (ushort)(regs.H << 8 | regs.L); }
            set { regs.H = (byte)(value >> 8); regs.L = (byte)value; }
        }

        /// <summary>
        /// Register index 0-7 as the opcodes code it: B C D E H L M A, where 6 (M) is the byte at HL.
        /// </summary>
        private byte GetReg(int r)
        {
            // Callers always mask the index with & 7; the default arm therefore only handles 7
            // (A). Index 6 performs a real memory read at the current HL.
            switch (r)
            {
                case 0: return regs.B;
                case 1: return regs.C;
                case 2: return regs.D;
                case 3: return regs.E;
                case 4: return regs.H;
                case 5: return regs.L;
                case 6: return Memory.ReadMemory(HL);
                default: return regs.A;
            }
        }

        /// <summary>
        /// Index 6 writes memory at HL as it is at call time. Because INR M and DCR M call GetReg
        /// and SetReg without changing HL in between, they read and write the same byte.
        /// </summary>
        private void SetReg(int r, byte value)
        {
            switch (r)
            {
                case 0: regs.B = value; break;
                case 1: regs.C = value; break;
                case 2: regs.D = value; break;
                case 3: regs.E = value; break;
                case 4: regs.H = value; break;
                case 5: regs.L = value; break;
                case 6: Memory.WriteMemory(HL, value); break;
                default: regs.A = value; break;
            }
        }

        /// <summary>
        /// Register pair 0-3 from opcode bits 4-5: BC, DE, HL and SP.
        /// </summary>
        private ushort GetPair(int rp)
        {
            // Index 3 is SP here; PUSH and POP check for 3 themselves and use A and the flags
            // instead, never reaching this arm.
            switch (rp)
            {
                case 0: return (ushort)(regs.B << 8 | regs.C);
                case 1: return (ushort)(regs.D << 8 | regs.E);
                case 2: return HL;
                default: return regs.SP;
            }
        }

        /// <summary>
        /// Pairs split with the high byte into the first register, so writing 0x1234 to pair 0 sets
        /// B=0x12 and C=0x34.
        /// </summary>
        private void SetPair(int rp, ushort value)
        {
            switch (rp)
            {
                case 0: regs.B = (byte)(value >> 8); regs.C = (byte)value; break;
                case 1: regs.D = (byte)(value >> 8); regs.E = (byte)value; break;
                case 2: HL = value; break;
                default: regs.SP = value; break;
            }
        }

        /// <summary>
        /// SP is decremented before each write, high byte first. With SP=0x2000, pushing 0x1234
        /// stores 0x12 at 0x1FFF and 0x34 at 0x1FFE and leaves SP at 0x1FFE.
        /// </summary>
        private void Push(ushort value)
        {
            Memory.WriteMemory(--regs.SP, (byte)(value >> 8));
            Memory.WriteMemory(--regs.SP, (byte)value);
        }

        /// <summary>
        /// Reads in the reverse order of Push, low byte first with post-increment, so a Pop right
        /// after a Push returns the same value and restores SP.
        /// </summary>
        private ushort Pop()
        {
            byte lo = Memory.ReadMemory(regs.SP++);
            byte hi = Memory.ReadMemory(regs.SP++);
            return (ushort)(hi << 8 | lo);
        }

        /// <summary>
        /// Condition from opcode bits 3-5: NZ Z NC C PO PE P M.
        /// </summary>
        private bool Condition()
        {
            // Bits 3-5 hold the condition for JCC, CCC and RCC alike. For JZ, 0xCA >> 3 is 25, and
            // 25 & 7 is 1, which tests ZF; for JM, 0xFA gives 7, which tests SF.
            switch ((OpCode >> 3) & 7)
            {
                case 0: return !regs.ZF;
                case 1: return regs.ZF;
                case 2: return !regs.CF;
                case 3: return regs.CF;
                case 4: return !regs.PF;
                case 5: return regs.PF;
                case 6: return !regs.SF;
                default: return regs.SF;
            }
        }

        /// <summary>
        /// Adds the cycles of a taken conditional branch; only the 8085 (not the 80C85B, which
        /// keeps the 8080 counts) uses the 8085 figure.
        /// </summary>
        private void TakenCycles(byte cycles8080, byte cycles8085)
        {
            // The not-taken count is already charged from the table, so this adds only the
            // difference for a taken branch.
            regs.Cycles += cpuType == Cpu8080.CpuType.CPU8085 ? cycles8085 : cycles8080;
        }
        #endregion

        #region Flags
        /// <summary>
        /// Sign, zero and parity of a result; parity is set when the number of one bits is even.
        /// </summary>
        private void SetSZP(byte value)
        {
            // Parity follows the number of one bits: 0x03 has two and sets PF, 0x01 has one and
            // clears it, and 0x00 sets both ZF and PF.
            regs.SF = (value & 0x80) != 0;
            regs.ZF = value == 0;
            regs.PF = (BitOperations.PopCount(value) & 1) == 0;
        }

        /// <summary>
        /// A + value + carry. Subtraction comes here as A + ~value + !borrow, as the 8080 does
        /// it, so its aux carry is the carry out of bit 3 of that sum and its carry flag is the
        /// inverted carry out of bit 7. V, the 8085's overflow bit, is the signed overflow.
        /// </summary>
        private byte AddFlags(byte value, int carry, bool subtract)
        {
            // result is an int that can reach 0x1FF, so bit 8 holds the carry out of bit 7 before
            // the byte cast drops it.
            int result = regs.A + value + carry;
            // Example SUB with A=0x05 and value ~0x03=0xFC, carry 1: 0x5+0xC+1=0x12 exceeds 0x0F,
            // so AC is set.
            regs.AC = ((regs.A & 0x0F) + (value & 0x0F) + carry) > 0x0F;
            // For subtraction the carry out is inverted into a borrow. With A=0x05 minus 0x03:
            // 0x05+0xFC+1=0x102, so CF is clear. With A=0x02 minus 0x03: 0x02+0xFC+1=0xFF, so CF
            // is set and the result is 0xFF.
            regs.CF = (result > 0xFF) != subtract;
            // Overflow occurs when both inputs share a sign that the result lacks. For
            // 0x7F+0x01=0x80, (0x7F^0x80)&(0x01^0x80)&0x80 is nonzero, so VF is set.
            regs.VF = ((regs.A ^ result) & (value ^ result) & 0x80) != 0;
            SetSZP((byte)result);
            return (byte)result;
        }

        /// <summary>
        /// Register forms are 10kkksss with bit 6 clear; immediate forms are 11kkk110 with bit 6
        /// set. For 0x80 this reads B, and for 0xC6 the operand byte.
        /// </summary>
        private byte AluOperand => (OpCode & 0x40) != 0 ? (byte)Operand : GetReg(OpCode & 7);
        #endregion

        #region Data transfer
        private void NOP()
        {
        }

        private void MOV()
        {
            // Example 0x78 is 01111000: the destination is 7 (A) and the source 0 (B). A source or
            // destination of 6 reads or writes the byte at HL.
            SetReg((OpCode >> 3) & 7, GetReg(OpCode & 7));
        }

        private void MVI()
        {
            // 0x36 gives destination 6, so MVI M stores the immediate into memory at HL.
            SetReg((OpCode >> 3) & 7, (byte)Operand);
        }

        private void LXI()
        {
            // 0x31 >> 4 & 3 is 3, so LXI SP loads the stack pointer directly.
            SetPair((OpCode >> 4) & 3, Operand);
        }

        private void LDAX()
        {
            // Only 0x0A and 0x1A are registered, so the pair is always BC or DE; HL and SP are
            // never used as the address here.
            regs.A = Memory.ReadMemory(GetPair((OpCode >> 4) & 3));
        }

        private void STAX()
        {
            // As with LDAX, only 0x02 and 0x12 are registered, so the address comes from BC or DE.
            Memory.WriteMemory(GetPair((OpCode >> 4) & 3), regs.A);
        }

        private void LDA()
        {
            regs.A = Memory.ReadMemory(Operand);
        }

        private void STA()
        {
            Memory.WriteMemory(Operand, regs.A);
        }

        private void LHLD()
        {
            // Little-endian: L comes from the address and H from the next one. The ushort cast
            // makes Operand+1 wrap from 0xFFFF to 0x0000.
            regs.L = Memory.ReadMemory(Operand);
            regs.H = Memory.ReadMemory((ushort)(Operand + 1));
        }

        private void SHLD()
        {
            // Mirrors LHLD: L goes to the lower address and H to the next, wrapping at 0xFFFF.
            Memory.WriteMemory(Operand, regs.L);
            Memory.WriteMemory((ushort)(Operand + 1), regs.H);
        }

        private void XCHG()
        {
            // DE is saved before SetPair overwrites it, so the two pairs swap without loss.
            ushort de = GetPair(1);
            SetPair(1, HL);
            HL = de;
        }

        private void XTHL()
        {
            // Both stack bytes are read before either is written, so the top of the stack (low
            // byte at SP) swaps with L and the byte above swaps with H; SP itself is unchanged.
            byte l = Memory.ReadMemory(regs.SP);
            byte h = Memory.ReadMemory((ushort)(regs.SP + 1));
            Memory.WriteMemory(regs.SP, regs.L);
            Memory.WriteMemory((ushort)(regs.SP + 1), regs.H);
            regs.L = l;
            regs.H = h;
        }

        private void SPHL()
        {
            // Only SP changes; HL keeps its value and no flags are affected.
            regs.SP = HL;
        }

        /// <summary>
        /// Pair 3 is PSW here: A above the flag byte.
        /// </summary>
        private void PUSH()
        {
            // For PSW the pushed word has A in the high byte and the flag byte from getFlags in
            // the low byte, so A lands at the higher address.
            int rp = (OpCode >> 4) & 3;
            Push(rp == 3 ? (ushort)(regs.A << 8 | regs.getFlags()) : GetPair(rp));
        }

        private void POP()
        {
            // For PSW the low byte is handed to setFlags, which sets every flag from that byte,
            // and the high byte is restored to A.
            int rp = (OpCode >> 4) & 3;
            ushort value = Pop();
            if (rp == 3)
            {
                regs.A = (byte)(value >> 8);
                regs.setFlags((byte)value);
            }
            else
            {
                SetPair(rp, value);
            }
        }
        #endregion

        #region Arithmetic and logic
        private void ADD()
        {
            // Carry-in is 0, so the previous CF has no effect on the result.
            regs.A = AddFlags(AluOperand, 0, false);
        }

        private void ADC()
        {
            // The carry-in is the current CF, e.g. A=0x01, B=0x01 and CF set gives 0x03.
            regs.A = AddFlags(AluOperand, regs.CF ? 1 : 0, false);
        }

        private void SUB()
        {
            // A - v is computed as A + ~v + 1; AddFlags then inverts the carry so that CF means
            // borrow.
            regs.A = AddFlags((byte)~AluOperand, 1, true);
        }

        private void SBB()
        {
            // The borrow-in is CF, so the carry-in is 1 only when CF is clear. With A=0x05, B=0x03
            // and CF set: 0x05+0xFC+0=0x101, which gives A=0x01 and CF clear.
            regs.A = AddFlags((byte)~AluOperand, regs.CF ? 0 : 1, true);
        }

        private void CMP()
        {
            // This is the same computation as SUB but the result is discarded. For equal values, A
            // + ~A + 1 = 0x100, so ZF is set and CF is clear.
            AddFlags((byte)~AluOperand, 1, true);
        }

        /// <summary>
        /// The 8080 sets AC from bit 3 of the two operands ORed; the 8085 always sets it.
        /// </summary>
        private void ANA()
        {
            byte value = AluOperand;
            // On the 8080, AC copies bit 3 of A|value, e.g. A=0x08 and value=0x01 set it; other
            // CPU types always set AC.
            regs.AC = cpuType == Cpu8080.CpuType.Cpu8080 ? ((regs.A | value) & 0x08) != 0 : true;
            regs.A &= value;
            regs.CF = false;
            SetSZP(regs.A);
        }

        private void XRA()
        {
            // XRA A always yields 0, so it clears A and CF and sets ZF and PF.
            regs.A ^= AluOperand;
            regs.CF = false;
            regs.AC = false;
            SetSZP(regs.A);
        }

        private void ORA()
        {
            // ORA A leaves A unchanged and only refreshes S, Z and P while clearing CF and AC.
            regs.A |= AluOperand;
            regs.CF = false;
            regs.AC = false;
            SetSZP(regs.A);
        }

        /// <summary>
        /// INR and DCR leave the carry flag alone.
        /// </summary>
        private void INR()
        {
            // AC is set when the low nibble wraps to 0, e.g. 0x0F becomes 0x10; the byte cast
            // makes 0xFF wrap to 0x00 with ZF set and CF untouched.
            int r = (OpCode >> 3) & 7;
            byte value = (byte)(GetReg(r) + 1);
            regs.AC = (value & 0x0F) == 0;
            SetSZP(value);
            SetReg(r, value);
        }

        private void DCR()
        {
            int r = (OpCode >> 3) & 7;
            // The original value is read first because AC depends on its low nibble, not on the
            // result.
            byte value = GetReg(r);
            // DCR adds 0xFF, so the aux carry is set unless the low nibble was 0.
            regs.AC = (value & 0x0F) != 0;
            // 0x00 becomes 0xFF here, which sets SF and PF while CF stays as it was.
            value--;
            SetSZP(value);
            SetReg(r, value);
        }

        private void INX()
        {
            // No flags change, and the ushort cast wraps 0xFFFF to 0x0000 without setting carry.
            int rp = (OpCode >> 4) & 3;
            SetPair(rp, (ushort)(GetPair(rp) + 1));
        }

        private void DCX()
        {
            int rp = (OpCode >> 4) & 3;
            // Again no flags change; 0x0000 wraps to 0xFFFF.
            SetPair(rp, (ushort)(GetPair(rp) - 1));
        }

        private void DAD()
        {
            // Only CF changes. HL=0xFFFF plus BC=0x0001 gives 0x10000, which sets CF and leaves HL
            // at 0x0000; DAD H doubles HL.
            int result = HL + GetPair((OpCode >> 4) & 3);
            regs.CF = result > 0xFFFF;
            HL = (ushort)result;
        }

        /// <summary>
        /// Adds 6 to a low digit above 9 (or after an aux carry) and 0x60 to a high digit above 9
        /// (or after a carry). The carry is set when the high digit was corrected, and never
        /// cleared if it was set.
        /// </summary>
        private void DAA()
        {
            int correction = 0;
            bool carry = regs.CF;
            // The tests use A and the flags from before any correction, since both corrections are
            // decided first and applied in one addition.
            if (regs.AC || (regs.A & 0x0F) > 9)
                correction = 0x06;
            if (regs.CF || regs.A > 0x99)
            {
                correction |= 0x60;
                carry = true;
            }
            // Example A=0x9B with no carries: the low digit B is above 9 and A is above 0x99, so
            // 0x66 is added, giving A=0x01 with carry, i.e. BCD 101. AddFlags sets S, Z, P and AC
            // from this add, but its CF is overwritten on the next line.
            regs.A = AddFlags((byte)correction, 0, false);
            regs.CF = carry;
        }

        private void CMA()
        {
            // Unlike the other logic operations, CMA changes no flags.
            regs.A = (byte)~regs.A;
        }

        private void STC()
        {
            regs.CF = true;
        }

        private void CMC()
        {
            regs.CF = !regs.CF;
        }

        private void RLC()
        {
            // Bit 7 goes into both CF and bit 0, e.g. 0x81 becomes 0x03 with CF set.
            regs.CF = (regs.A & 0x80) != 0;
            regs.A = (byte)(regs.A << 1 | (regs.CF ? 1 : 0));
        }

        private void RRC()
        {
            // Bit 0 goes into both CF and bit 7, e.g. 0x01 becomes 0x80 with CF set.
            regs.CF = (regs.A & 0x01) != 0;
            regs.A = (byte)(regs.A >> 1 | (regs.CF ? 0x80 : 0));
        }

        private void RAL()
        {
            // The old carry is saved before CF is overwritten, so this is a 9-bit rotate through
            // carry: A=0x80 with CF clear gives A=0x00 and CF set.
            int carry = regs.CF ? 1 : 0;
            regs.CF = (regs.A & 0x80) != 0;
            regs.A = (byte)(regs.A << 1 | carry);
        }

        private void RAR()
        {
            // The old carry moves into bit 7, e.g. A=0x01 with CF set gives A=0x80 and CF set.
            int carry = regs.CF ? 0x80 : 0;
            regs.CF = (regs.A & 0x01) != 0;
            regs.A = (byte)(regs.A >> 1 | carry);
        }
        #endregion

        #region Branches
        private void JMP()
        {
            regs.PC = Operand;
        }

        private void JCC()
        {
            // The 8080 adds 0 because its 10 cycles already cover both outcomes; the 8085 adds 3
            // to its not-taken 7.
            if (Condition())
            {
                regs.PC = Operand;
                TakenCycles(0, 3);
            }
        }

        private void CALL()
        {
            // The PC as it stands when the handler runs becomes the return address, which RET
            // later pops.
            Push((ushort)regs.PC);
            regs.PC = Operand;
        }

        private void CCC()
        {
            if (Condition())
            {
                // CALL pushes and jumps; the extra 6 or 9 cycles bring the total to 17 on the 8080
                // and 18 on the 8085.
                CALL();
                TakenCycles(6, 9);
            }
        }

        /// <summary>
        /// Pops the return address into PC; a memory hook that returns SoftReturn ends with this.
        /// </summary>
        public void RET()
        {
            // Public so code outside this class can perform a return with the same stack handling
            // as the opcode.
            regs.PC = Pop();
        }

        private void RCC()
        {
            if (Condition())
            {
                // Not-taken returns cost 5 or 6; a taken one adds 6 on either CPU.
                RET();
                TakenCycles(6, 6);
            }
        }

        private void RST()
        {
            Push((ushort)regs.PC);
            // The target is the opcode's bits 3-5 times 8: 0xCF (RST 1) jumps to 0x08 and 0xFF
            // (RST 7) to 0x38. Because OpCode falls back to INTR_Opcode, an RST taken on INTR
            // works without a fetch.
            regs.PC = (uint)(OpCode & 0x38);
        }

        private void PCHL()
        {
            // PC takes HL directly; no stack or flag change.
            regs.PC = HL;
        }
        #endregion

        #region Machine control and I/O
        /// <summary>
        /// The port number goes out on both halves of the address bus, so a handler sees it in the
        /// low byte.
        /// </summary>
        private void IN()
        {
            // Example port 0x10 is passed as address 0x1010; whatever ReadIOPort returns is
            // truncated to a byte.
            regs.A = (byte)iOPort.ReadIOPort((ushort)(Operand << 8 | Operand));
        }

        private void OUT()
        {
            // Builds the same doubled address as IN, so port 0x10 becomes 0x1010.
            iOPort.WriteIOPort((ushort)(Operand << 8 | Operand), regs.A);
        }

        private void EI()
        {
            // The flag is set at once, with no deferral to the following instruction.
            regs.InterruptEnable = true;
        }

        private void DI()
        {
            // Clears the flag at once, so an interrupt can be refused from the next instruction
            // on.
            regs.InterruptEnable = false;
        }

        /// <summary>
        /// PC already points past HLT; the CPU fetches nothing more until an interrupt is taken.
        /// </summary>
        private void HLT()
        {
            // Only the flag is set here; it is up to the CPU loop to stop fetching and clear the
            // flag when an interrupt is taken.
            regs.IsHalted = true;
        }

        /// <summary>
        /// A = SID (no serial input here, 0) | pending 7.5 6.5 5.5 (bits 6-4) | IE (bit 3) |
        /// masks 7.5 6.5 5.5 (bits 2-0).
        /// </summary>
        private void RIM()
        {
            // Bit 7 is always 0 because nothing supplies serial input. Example: pending 0x05,
            // interrupts enabled and mask 0x02 give 0x50|0x08|0x02=0x5A.
            regs.A = (byte)((regs.InterruptPending & 0x07) << 4 | (regs.InterruptEnable ? 0x08 : 0) | (regs.InterruptMask & 0x07));
        }

        /// <summary>
        /// Bit 3 (MSE) makes bits 0-2 the new masks of RST 5.5, 6.5 and 7.5; bit 4 clears a pending
        /// RST 7.5. The serial output bits 6-7 have nowhere to go.
        /// </summary>
        private void SIM()
        {
            // Masks change only when bit 3 is set; otherwise bits 0-2 are ignored. For A=0x0B the
            // call passes true for RST 5.5 and 6.5 and false for RST 7.5.
            if ((regs.A & 0x08) != 0)
            {
                regs.SetInterruptMask(Registers.InterruptPin.RST5_5, (regs.A & 0x01) != 0);
                regs.SetInterruptMask(Registers.InterruptPin.RST6_5, (regs.A & 0x02) != 0);
                regs.SetInterruptMask(Registers.InterruptPin.RST7_5, (regs.A & 0x04) != 0);
            }
            // Bit 4 is checked on its own, so a pending RST 7.5 can be cleared with or without bit
            // 3 set.
            if ((regs.A & 0x10) != 0)
                regs.ClearInterruptPending(Registers.InterruptPin.RST7_5, isInternal: true);
        }
        #endregion
    }
}
