/*
 * Turns MC6809 machine code in memory into one text line per instruction, changing no CPU state.
 * Disassemble walks a range and calls DissasmLine once per instruction. DissasmLine reads the
 * opcode, follows a 0x10 or 0x11 prefix into the matching second-page table of Instructions, and
 * then reads the operand bytes the addressing mode calls for. Each line has three columns: the
 * address, the raw bytes in hex, and the mnemonic with its operand text.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Motorola.CPU.MC6809
{
    public class DisAssembler
    {
        /// <summary>
        /// The only source of bytes here; every operand is read straight from memory, never from
        /// the CPU registers.
        /// </summary>
        MachineMemory Memory;
        /// <summary>
        /// Supplies the three opcode tables that map each byte to its name and addressing mode.
        /// </summary>
        Instructions instructions;
        Registers regs;

        /// <summary>
        /// Only stores references; no memory is read until Disassemble or DissasmLine runs.
        /// </summary>
        public DisAssembler(Registers r, MachineMemory mem, Instructions ins)
        {
            regs = r;
            instructions = ins;
            Memory = mem;
        }

        /// <summary>
        /// Keys the results by each line's start address. The next address is cut to 16 bits, so a
        /// range ending above 0xFFFF wraps around to 0.
        /// </summary>
        public Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            Dictionary<uint, string> dissasembly = new Dictionary<uint, string>();
            // An instruction that starts below endAddress is decoded in full, so the last line can
            // reach past endAddress.
            while (address < endAddress)
            {
                string line = string.Empty;
                // The start address is kept, because address moves past the instruction on the
                // next line.
                uint menuindex = address;
                // The 16-bit cut applies both to the start passed in and to the next address
                // returned.
                address = (ushort)DissasmLine((ushort)address, out line);
                dissasembly.Add(menuindex, line);
            }
            return dissasembly;
        }

        /// <summary>
        /// Returns the address just past the decoded instruction and its operands.
        /// </summary>
        internal uint DissasmLine(uint address, out string line)
        {
            // The address column is fixed at four hex digits and followed by two spaces.
            string Address = $"${address:X4}  ";
            string opcodes = "";
            byte b;
            ushort target;
            Instruction ins = null;

            // The post-increment consumes the opcode byte, so address now points at the prefix's
            // second byte or the first operand byte.
            byte opcode = Memory.ReadMemory(address++);
            opcodes += $"{opcode:X2} ";

            string opname = "";
            // A prefix makes a two-byte opcode, so 10 8E is looked up as 0x8E in the page-0x10
            // table.
            if (opcode == 0x10)
            {
                opcode = Memory.ReadMemory(address++);
                opcodes += $"{opcode:X2} ";
                ins = instructions.LookupInstruction10(opcode);
                // This text is replaced further down when the lookup succeeds.
                opname = $"INVALID OPCODE $10{opcode:X2}";
            }
            else if (opcode == 0x11)
            {
                opcode = Memory.ReadMemory(address++);
                opcodes += $"{opcode:X2} ";
                ins = instructions.LookupInstruction11(opcode);
                if (ins == null)
                {
                    opname = $"INVALID OPCODE $11{opcode:X2}";
                }
            }
            else
            {
                ins = instructions.LookupInstruction(opcode);
                if (ins == null)
                {
                    opname = $"INVALID OPCODE ${opcode:X2}";
                }
            }

            // On success opname is replaced by the name plus a space, so inherent instructions end
            // with a trailing space.
            if (ins != null)
            {
                opname = ins.OpCodeName + " ";
                switch (ins.Adressingmode)
                {
                    case AdressingMode.Inherent: break;
                    // The opcodes column lists the word high byte first, then low byte.
                    case AdressingMode.ImmediateW:
                        {
                            ushort t = Memory.ReadMemoryW(address);
                            address += 2;
                            opcodes += $"{HI(t):X2} {LO(t):X2} ";
                            opname += $"#${t:X4}";
                            break;
                        }
                    case AdressingMode.Immediate:
                        {
                            b = Memory.ReadMemory(address);
                            address++;
                            // TFR/EXG (0x1E/0x1F) and PSHS/PULS/PSHU/PULU (0x34-0x37) take a
                            // register post-byte instead of an immediate value.
                            if (ins.OpCode == 0x1E || ins.OpCode == 0x1F)
                            {
                                opname += $"{Instructions.DecodeInterRegisterPostByte(b)}";
                            }
                            else if (ins.OpCode == 0x34 || ins.OpCode == 0x35)
                            {
                                opname += $"{Instructions.DecodePullPushPostByte(Instructions.Stack.SystemStack, b)}";
                            }
                            else if (ins.OpCode == 0x36 || ins.OpCode == 0x37)
                            {
                                opname += $"{Instructions.DecodePullPushPostByte(Instructions.Stack.UserStack, b)}";
                            }
                            else
                            {
                                opname += $"#${b:X2}";
                            }
                            // The raw byte is added after the branch choice, so all four immediate
                            // forms show it the same way.
                            opcodes += $"{b:X2} ";
                            break;
                        }
                    // Only the operand byte is shown; DP is not added, as the disassembler never
                    // reads the register values.
                    case AdressingMode.Direct:
                        {
                            b = Memory.ReadMemory(address++);
                            opcodes += $"{b:X2} ";
                            opname += $"<${b:X2}";
                            break;
                        }
                    // Both modes share the postbyte decoding, because word or byte size only
                    // matters when the operand is fetched.
                    case AdressingMode.Indexed:
                    case AdressingMode.IndexedW:
                        {
                            byte post = Memory.ReadMemory(address++);
                            opcodes += $"{post:X2} ";
                            // The two-bit switch below covers all four values, so this placeholder
                            // is always replaced.
                            string reg = "UNKNOWN";
                            // Bits 5-6 of the post-byte select X, Y, U or S.
                            switch ((post >> 5) & 0x3)
                            {
                                case 0: reg = "X"; break;
                                case 1: reg = "Y"; break;
                                case 2: reg = "U"; break;
                                case 3: reg = "S"; break;
                            }
                            // When bit 7 is clear, the low five bits are a signed offset:
                            // post-byte 0x1F gives -1,X.
                            if ((post & 0b10000000) == 0)
                            {
                                // Formatting a negative short with X2 prints all 16 bits, so
                                // post-byte 0x1F appears as $FFFF,X.
                                opname += $"${Instructions.Extend5((byte)(post & 0b00011111)):X2},{reg}";
                                break;
                            }
                            // With bit 4 set the mode is indirect, shown in brackets. Codes not
                            // listed get no operand text.
                            switch (post & 0b00011111)
                            {
                                case 0b00000: opname += $",{reg}+"; break;
                                case 0b00001: opname += $",{reg}++"; break;
                                case 0b10001: opname += $"[,{reg}++]"; break;
                                case 0b00010: opname += $",-{reg}"; break;
                                case 0b00011: opname += $",--{reg}"; break;
                                case 0b10011: opname += $"[,--{reg}]"; break;
                                case 0b00100: opname += $",{reg}"; break;
                                case 0b10100: opname += $"[,{reg}]"; break;
                                case 0b00101: opname += $"B,{reg}"; break;
                                case 0b10101: opname += $"[B,{reg}]"; break;
                                case 0b00110: opname += $"A,{reg}"; break;
                                case 0b10110: opname += $"[A,{reg}]"; break;
                                // The offset byte follows the postbyte and is sign-extended before
                                // printing, so 0x80 shows as $FF80.
                                case 0b01000:
                                case 0b11000:
                                    b = Memory.ReadMemory(address++);
                                    opname += $"${Instructions.Extend8(b):X2},{reg} ";
                                    opcodes += $"{b:X2} ";
                                    break;
                                case 0b01001:
                                case 0b11001:
                                    {
                                        // The 16-bit offset is shown unsigned, exactly as read
                                        // from memory.
                                        var w = Memory.ReadMemoryW(address);
                                        address += 2;
                                        opname += $"${w:X4},{reg}";
                                        opcodes += $"{HI(w):X2} {LO(w):X2} ";
                                        break;
                                    }
                                case 0b01011: opname += $"D,{reg}"; break;
                                case 0b11011: opname += $"[D,{reg}]"; break;
                                case 0b01100:
                                case 0b11100:
                                    {
                                        b = Memory.ReadMemory(address++);
                                        // PC-relative forms show the offset itself, not the
                                        // address it resolves to.
                                        opname += $"${Instructions.Extend8(b):X2},PC";
                                        opcodes += $"{b:X2} ";
                                        break;
                                    }
                                case 0b01101:
                                case 0b11101:
                                    {
                                        var w = Memory.ReadMemoryW(address);
                                        address += 2;
                                        opname += $"${w:X4},PC";
                                        opcodes += $"{HI(w):X2} {LO(w):X2} ";
                                        break;
                                    }
                                // The operand word is a plain address, printed inside brackets.
                                case 0b01111:
                                case 0b11111:
                                    {
                                        var w = Memory.ReadMemoryW(address);
                                        address += 2;
                                        opname += $",[${w:X4}]";
                                        opcodes += $"{HI(w):X2} {LO(w):X2} ";
                                        break;
                                    }
                            }
                            break;
                        }
                    case AdressingMode.RelativeW:
                        {
                            var w = Memory.ReadMemoryW(address);
                            address += 2;
                            // Both branches compute the same sum modulo 0x10000: offset 0xFFFE at
                            // next address 0x1003 gives 0x1001.
                            if ((w & 0x8000) != 0)
                            {
                                target = (ushort)(address + (short)w);
                            }
                            else
                            {
                                target = (ushort)(address + w);
                            }
                            // The column shows the resolved target, while the byte column keeps
                            // the raw offset.
                            opname += $"${target:X4}";
                            opcodes += $"{HI(w):X2} {LO(w):X2} ";
                            break;
                        }
                    case AdressingMode.Relative:
                        {
                            b = Memory.ReadMemory(address);
                            address++;
                            // Target is relative to the address after the offset byte: offset 0xFE
                            // after 0x1002 gives 0x1000.
                            if ((b & 0b10000000) != 0)
                            {
                                target = (ushort)(address + (sbyte)b);
                            }
                            else
                            {
                                target = (ushort)(address + b);
                            }
                            opname += $"${target:X4}";
                            opcodes += $"{b:X2} ";
                            break;
                        }
                    // The address is shown as read; the memory at that address is not read.
                    case AdressingMode.Extended:
                    case AdressingMode.ExtendedW:
                        {
                            ushort w = Memory.ReadMemoryW(address);
                            opcodes += $"{HI(w):X2} {LO(w):X2} ";
                            // Two increments step past both address bytes.
                            address++;
                            address++;
                            opname += $"${w:X4}";
                            break;
                        }
                    // Any mode not listed above gets this marker text, and its operand bytes are
                    // not consumed.
                    default:
                        opname += $"Unmapped adressingmode!!!";
                        break;
                }
            }
            // The widest instruction, such as 10 AE 89 12 34, takes 15 characters, so padding to
            // 18 keeps the mnemonic column aligned.
            opcodes = opcodes.PadRight(18, ' ');
            line = $"{Address} {opcodes} {opname}";
            // The caller uses this as the start of the next instruction.
            return address;
        }

        /// <summary>
        /// Low byte of a word, for the opcodes column.
        /// </summary>
        private byte LO(ushort value)
        {
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// High byte of a word, listed before the low byte in the opcodes column.
        /// </summary>
        private byte HI(ushort value)
        {
            return (byte)(value >> 8);
        }
    }
}
