/*
 * Turns 6502 machine code held in emulated memory into text lines. Disassemble walks a range by
 * calling DissasmLine again and again. Each call reads one opcode, looks it up in the shared
 * Instructions table, reads the operand bytes its addressing mode needs, and returns the address
 * of the next instruction. The CPU also calls DissasmLine directly for its execution trace and
 * debug log. Registers are read only to show the accumulator value for accumulator-mode
 * instructions.
 */
using Emulated.HW.Common.Memory;

namespace Emulated.HW.MOS.CPU.MOS6502
{
    public class DisAssembler
    {
        MachineMemory Memory;
        Instructions instructions;
        Registers regs;

        public DisAssembler(Registers r, MachineMemory mem, Instructions ins)
        {
            regs = r;
            instructions = ins;
            Memory = mem;
        }

        /// <summary>
        /// Returns one entry per instruction, keyed by the instruction's start address. The loop
        /// stops once the next start address reaches endAddress, so the last instruction may reach
        /// past it. The dictionary is empty when address is not below endAddress.
        /// </summary>
        public Dictionary<UInt32, string> Disassemble(UInt32 address, UInt32 endAddress)
        {
            Dictionary<UInt32, string> disassemble = new Dictionary<UInt32, string>();

            while (address < endAddress)
            {
                string line = string.Empty;
                UInt32 line_addr = address;
                address = DissasmLine(address, out line);
               
                disassemble.Add(line_addr, line);
            }
            return disassemble;

        }

        /// <summary>
        /// Formats the instruction at address and returns where the next one starts, wrapped to 16
        /// bits. The line holds the address, then the raw bytes padded to nine columns, then the
        /// mnemonic with its operand and the addressing-mode name in brackets. An unknown opcode
        /// uses up only its one byte, so scanning goes on at the following byte.
        /// </summary>
        internal UInt32 DissasmLine(UInt32 address, out string line)
        {
            // Folds any 32-bit input into the 64K address space.
            address &= 0xFFFF;
            byte value8;
            byte opCode;
            UInt16 addr16;
            UInt32 addr;

            string asmline = $"${address:X4}  ";
            string intelhex = "";
            // Read instrution, and get its readable name.
            opCode = Memory.ReadMemory(address);
            address++;
            intelhex += $"{opCode:X2} ";
            // Get operands from desired locations, and form instruction.
            string adressingName;
            // Uses the same table the CPU executes from, so names and modes match what runs.
            Instruction instct = instructions.LookupInstruction(opCode);
            if (instct == null)
            {
                adressingName = $"INVALID OPCODE {opCode:X2}";
            } else
            {
                adressingName = instct.OpCodeName + " ";
                switch (instct.Adressingmode)
                {
                    case AdressingMode.Immediate:
                        value8 = Memory.ReadMemory(address);
                       
                        address++;
                        intelhex += $"{value8:X2} ";
                        adressingName += $"#${value8:X2}";
                        break;
                    case AdressingMode.ZeroPage:
                        value8 = Memory.ReadMemory(address);
                        intelhex += $"{value8:X2} ";
                        address++;
                        adressingName += $"${value8:X2}";
                        break;
                    case AdressingMode.ZeroPageX:
                        value8 = Memory.ReadMemory(address);
                        intelhex += $"{value8:X2} ";
                        address++;
                        adressingName += $"${value8:X2}, X";
                        break;
                    case AdressingMode.ZeroPageY:
                        value8 = Memory.ReadMemory(address);
                        intelhex += $"{value8:X2} ";
                        address++;
                        adressingName += $"${value8:X2}, Y";
                        break;
                    case AdressingMode.IndirectX:
                        value8 = Memory.ReadMemory(address);
                        intelhex += $"{value8:X2} ";
                        address++;
                        adressingName += $"(${value8:X2}, X)";
                        break;
                    case AdressingMode.IndirectY:
                        value8 = Memory.ReadMemory(address);
                        intelhex += $"{value8:X2} ";
                        address++;
                        adressingName += $"(${value8:X2}, Y)";
                        break;
                    case AdressingMode.Absolute:
                        // Two-byte operands: the hex column shows the low byte first, then the
                        // high byte, and address moves past both.
                        addr16 = Memory.ReadMemoryW(address);
                        intelhex += $"{LO(addr16):X2} {HI(addr16):X2} ";
                        address++;
                        address++;
                        adressingName += $"${addr16:X4}";
                        break;
                    case AdressingMode.AbsoluteX:
                        addr16 = Memory.ReadMemoryW(address);
                        intelhex += $"{LO(addr16):X2} {HI(addr16):X2} ";
                        address++;
                        address++;
                        adressingName += $"${addr16:X4}, X";
                        break;
                    case AdressingMode.AbsoluteY:
                        addr16 = Memory.ReadMemoryW(address);
                        intelhex += $"{LO(addr16):X2} {HI(addr16):X2} ";
                        address++;
                        address++;
                        adressingName += $"${addr16:X4}, Y";
                        break;
                    case AdressingMode.Indirect:
                        addr16 = Memory.ReadMemoryW(address);
                        intelhex += $"{LO(addr16):X2} {HI(addr16):X2} ";
                        address++;
                        address++;
                        adressingName += $"(${addr16:X4})";
                        break;
                    case AdressingMode.Relative:
                        value8 = Memory.ReadMemory(address);
                        address++;
                        intelhex += $"{value8:X2} ";
                        addr = value8;
                        // Address must be converted from two's complement to an absolute value.

                        if ((addr & 0x80) > 0)
                            addr = (uint)(addr | 0xFF00);
                        // Adds the sign-extended offset to the address after the operand and cuts
                        // the sum to 16 bits. Example: a branch at $1000 with offset $FE has
                        // address $1002 here; $FE becomes $FFFE, and $1002 + $FFFE wraps to $1000.
                        addr = (ushort)(address + addr);
                        adressingName += $"${value8:X2} [${addr:X4}]";
                        break;
                    // There are no operand bytes here; the current value of A from the registers
                    // is shown instead.
                    case AdressingMode.Accumulator:
                        adressingName += $"${regs.A:X2}";
                        break;
                    case AdressingMode.Implicit:
                        // No additional operands.
                        break;
                    default:
                        adressingName += "Unmapped adressingmode!!!";
                        break;
                }
                adressingName += $" [{instct.Adressingmode.ToString()}] ";
            }
           

            // All done
            intelhex = intelhex.PadRight(9,' ');

            line = $"{asmline} {intelhex} {adressingName}";
            return address & 0xFFFF;
        }

        /// <summary>
        /// These split a 16-bit operand into its two bytes for the hex column.
        /// </summary>
        byte LO(ushort value)
        {
            return (byte)value;
        }
        byte HI(ushort value)
        {
            return (byte)(value >> 8);
        }
    }
}
