/*
 * Turns instruction words into listing text for a debugger view. Disassemble walks a range of word
 * addresses, has the CPU object fetch and decode each word into a FetchedInstruction, and passes
 * it to DissasmLine. DissasmLine builds fixed-width columns for a breakpoint marker, the address,
 * the raw word, and the mnemonic with its operands. The mnemonic text is the matched Instruction's
 * name plus entries from the static text tables on Instruction, indexed by the decoded fields.
 * Optional extra columns show the effective address stored at fetch time and values read from the
 * shared Registers object when the line is built.
 */
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.ND100
{
    public class DisAssembler
    {
        Common.Memory.MachineMemory Memory;
        Instructions instructions;
        Registers regs;
        Common.CPU.CpuBase cpu;

        public DisAssembler(Common.CPU.CpuBase cpuBase, Registers r, Common.Memory.MachineMemory mem, Instructions ins)
        {
            cpu = cpuBase;
            regs = r;
            instructions = ins;
            Memory = mem;
        }
        /// <summary>
        /// Produces one entry per word address, from address up to but not including endAddress,
        /// stepping one word at a time whatever the instruction is. An endAddress not above address
        /// gives an empty dictionary. Because address only grows, keys never repeat, so Add never
        /// meets a duplicate. The increment cannot wrap, because the loop test keeps address below
        /// endAddress, which is itself a uint.
        /// </summary>
        public Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            Dictionary<uint, string> res = new Dictionary<uint, string>();
            while (address < endAddress)
            {
                // FetchInstruction exists only on CpuND100, so the base reference is cast. The
                // word decoded is the one at the listed address, independent of where the CPU is
                // executing.
                FetchedInstruction fi = ((CpuND100)cpu).FetchInstruction(address);

                string st = DissasmLine(fi, address);
                res.Add(address, st);
                address++;
            }
            return res;
        }

        /// <summary>
        /// extraInfo selects the columns: 0 gives address, word and mnemonic; 1 adds the
        /// effective-address column; 2 or more also appends the register values. A null instruction
        /// returns a fixed message instead of a formatted line. A word with no matching Instruction
        /// still gets a full line, with its raw value shown as an invalid opcode.
        /// </summary>
        internal string DissasmLine(FetchedInstruction? di, uint address, int extraInfo = 0)
        {
            if (di == null)
                return "Unexpected: DecodedOpcode == NULL";

            string res = "";
            string str2 = "";
            string str3 = "";
            // The marker is " * " at an execution breakpoint and empty otherwise. PadRight(4)
            // gives both cases the same width, so the address column does not move.
            string toDisp = (cpu.IsBreakpoint(address, Common.CPU.BreakpointType.Execution) ? " * " : "") ?? "";
            string opAddress = toDisp.PadRight(4) + Numeric.Num2Str(address, (byte)4).PadRight(10);
            string opCode = Numeric.Num2Str(di.OpCode, (byte)4).PadRight(8) + " ";

            string opCodeName = "";
            int x;
            if (di.instruction == null)
            {
                opCodeName = "INVALID OPCODE " + Numeric.Num2Str(di.OpCode, 4);
            }
            else
            {
                if (extraInfo > 0)
                {
                    // Only instructions with a defined addressing mode, or conditional jumps, show
                    // "[EA:...]". Everything else gets twelve spaces, so a register column after
                    // it stays aligned.
                    if ((di.Adressingmode != AdressingMode.Undefined) || (di.Instruction?.instrType == InstrType.ConditionalJump))
                    {
                        str2 = "[EA:" + Numeric.Num2Str(di.EffectiveAddress, 4) + "]";
                    }
                    else
                    {
                        str2 = new string(' ', 12);
                    }
                }
                if (extraInfo > 1)
                {
                    // These values come from currentRegisters when the line is built. When a whole
                    // range is listed, they are the same on every line and describe the CPU as it
                    // is now, not at each listed address.
                    str3 = $"[A:{Numeric.Num2Str(regs.currentRegisters.A, (byte)4)} D:{Numeric.Num2Str(regs.currentRegisters.D, (byte)4)} T:{Numeric.Num2Str(regs.currentRegisters.T, (byte)4)} L:{Numeric.Num2Str(regs.currentRegisters.L, (byte)4)} X:{Numeric.Num2Str(regs.currentRegisters.X, (byte)4)} B:{Numeric.Num2Str(regs.currentRegisters.B, (byte)4)}]";
                }
                opCodeName = di.instruction.OpCodeName + " ";
                // The signed 8-bit displacement is printed as sign plus magnitude: -2 becomes "-"
                // followed by 2 in the current number format. Negating -128 gives 128, which still
                // fits the ushort.
                ushort displ = (ushort)di.mriDisplacement;
                bool isNeg = false;
                if (di.mriDisplacement < 0)
                {
                    displ = (ushort)(di.mriDisplacement * -1);
                    isNeg = true;
                }

                string displStr = Numeric.Num2Str(displ, (byte)3, true);
                if (isNeg)
                    displStr = "-" + displStr;

                switch (di.Instruction?.instrType)
                {
                    case InstrType.MemoryReferenceInstruction:
                        // The addressing mode indexes the eight-entry text table, and "###" is
                        // replaced by the displacement. Mode 1 with displacement 5 produces "5,B
                        // ", with the 5 written in the current radix.
                        string tmp = Instruction.AdressingModeText[(byte)di.Adressingmode];
                        tmp = tmp.Replace("###", displStr);
                        opCodeName += tmp;
                        break;
                    case InstrType.PhysicalMemoryReferenceInstruction:
                        opCodeName += displStr;
                        break;
                    case InstrType.ConditionalJump:
                        opCodeName += displStr;
                        break;
                    case InstrType.ExtendedByteInstruction6:
                        opCodeName += displStr;
                        break;
                    case InstrType.FloatingPointConversion:
                        opCodeName += Numeric.Num2Str((int)di.riScaling, 4, true);
                        break;
                    // Prints the shift-type word, then "SHR " when the count field is flagged
                    // negative, then the count. Table entry 0 is empty, so for that type only the
                    // count follows the name.
                    case InstrType.ShiftInstruction:
                        string shrText = string.Empty;
                        if (di.siIsNegative)
                            shrText = "SHR ";
                        opCodeName += Instruction.ShiftTypeText[(byte)di.siType] + shrText + Numeric.Num2Str((ushort)di.siNumber, 4, true) + " ";
                        break;
                    // Starts from the instruction name and adds modifier words from the RAD, C, I,
                    // CM1 and CLD bits. Then it adds the source and destination register names.
                    // Finally it rewrites known combinations into short mnemonics by plain string
                    // replacement on the assembled text.
                    case InstrType.RegisterOperationInstruction:
                    case InstrType.RegisterOperationInstructionBinary:
                        if (di.roRAD == 1)
                        {
                            if ((di.roC == 1) && (di.roI == 0))
                                opCodeName += "ADC ";
                            if ((di.roC == 0) && (di.roI == 1))
                                opCodeName += "AD1 ";
                            if (di.roCM1 == 1)
                                opCodeName += "CM1 ";
                            if (di.roCLD == 1)
                                opCodeName = opCodeName.Replace("RADD", "COPY");
                        }
                        else
                        {
                            if (di.roCLD == 1)
                                opCodeName += "CLD ";
                            if (di.roCM1 == 1)
                                opCodeName += "CM1 ";
                        }
                        if (di.roSrc != ROPRegister.noSource)
                            opCodeName += Instruction.SourceRegText[(byte)di.roSrc] + " ";
#pragma warning disable CS0472
                        opCodeName += Instruction.DestinationRegText[(byte)di.roDst];
#pragma warning restore CS0472
                        // A length of 11 means the text is exactly a five-character name, one
                        // four-character modifier and a two-character destination, so no source
                        // name was added. "RADD AD1 DA" then becomes "RINC DA".
                        if ((opCodeName.Length == 11) && (di.roC == 0) && (di.roI == 1))
                            opCodeName = opCodeName.Replace("RADD AD1 D", "RINC D");
                        if ((opCodeName.Length == 11) && (di.roCM1 == 1))
                            opCodeName = opCodeName.Replace("RADD CM1 D", "RDCR D");
                        // With no source, a COPY into a destination is shown as RCLR, e.g. "COPY
                        // DA" becomes "RCLR DA".
                        if (di.roSrc == ROPRegister.noSource)
                            opCodeName = opCodeName.Replace("COPY D", "RCLR D");
                        // These two replacements apply at any length. "RADD AD1 CM1" anywhere
                        // becomes "RSUB", and the text "COPY SL DP" becomes "EXIT".
                        opCodeName = opCodeName.Replace("RADD AD1 CM1", "RSUB");
                        opCodeName = opCodeName.Replace("COPY SL DP", "EXIT");
                        break;
                    // Only non-zero selectors print. The separating space is added only when a
                    // destination follows a non-zero source.
                    case InstrType.RegisterOperationInstructionExt:
                        if (di.roSrc != ROPRegister.noSource)
                            opCodeName += Instruction.SourceRegText[(byte)di.roSrc];
                        if ((int)di.roDst != 0)
                        {
                            if ((int)di.roSrc != 0)
                                opCodeName += " ";
#pragma warning disable CS0472
                            opCodeName += Instruction.DestinationRegText[(byte)di.roDst];
#pragma warning restore CS0472
                        }
                        break;
                    case InstrType.SkipInstruction:
#pragma warning disable CS0472
                        opCodeName += $"IF {Instruction.DestinationRegText[(byte)di.roDst]} {Instruction.SkipConditionText[(byte)di.skpCondition]} {Instruction.SourceRegText[(byte)di.roSrc]}";
#pragma warning restore CS0472
                        break;
                    case InstrType.ArgumentInstruction:
                        opCodeName += displStr;
                        break;
                    // When the destination selector equals noSource, bopBN picks a status-flag
                    // name, and values of 8 or more print nothing. Otherwise the number printed is
                    // bopBN times 8, followed by the register name; bopBN 3 prints 24 in the
                    // current radix.
                    case InstrType.BitOperationInstruction:
                        if (di.roDst == ROPRegister.noSource)
                        {
                            if (di.bopBN < 8)
                                opCodeName += Instruction.BOPStatusRegText[(byte)di.bopBN];
                        }
                        else
                        {
                            opCodeName += Numeric.Num2Str(di.bopBN * 8, (byte)4, true) + " ";
#pragma warning disable CS0472
                            opCodeName += Instruction.DestinationRegText[(byte)di.roDst];
#pragma warning restore CS0472
                        }
                        break;
                    case InstrType.SystemControlInstruction:
                        // The low eight bits of the word are the printed argument, e.g. the word
                        // 0153001 octal prints 1.
                        opCodeName += Numeric.Num2Str(di.OpCode & 0xFF, 4, true);
                        break;
                    case InstrType.RegisterBlockInstruction:
                        opCodeName += Numeric.Num2Str(di.rLevel * 8, (byte)4, true);
                        break;
                    case InstrType.InterlevelRegisterInstruction:
                        opCodeName += Numeric.Num2Str(di.rLevel * 8, (byte)4, true) + " ";
                        if (di.roDst != ROPRegister.noSource)
                        {
                            opCodeName += Instruction.DestinationRegText[(byte)di.roDst];
                        }
                        break;
                    case InstrType.IOInstruction:
                        opCodeName += Numeric.Num2Str(di.IOAddress, (byte)4, true);
                        break;
                    case InstrType.AccumulatorTransferInstruction:
                        // TRA moves a register into A, so its name comes from the to-A table. TRR,
                        // MCL and MST use the from-A table with the same 4-bit index.
                        if (di.instruction.OpCodeName == "TRA")
                            opCodeName += Instruction.AccumulatorTransferToA[di.atiRegister];
                        else
                            opCodeName += Instruction.AccumulatorTransferFromA[di.atiRegister];
                        break;
                    case InstrType.SintranIIIControlInstructionDisplacement:
                        opCodeName += displStr;
                        break;
                }

            }

            // The raw-word column is padded to 18 characters, or to 27 when numbers print in
            // either decimal presentation.
            x = 18;
            if (Numeric.currentNumericPresentation == Numeric.NumericPresentation.decimalUnsigned || Numeric.currentNumericPresentation == Numeric.NumericPresentation.decimalSigned)
                x = 18 + 9;
            opCode = opCode.PadRight(x, ' ');
            res = $"{opAddress} {opCode} {opCodeName}";
            if (extraInfo > 0)
            {
                // After padding to 73 characters and one space, the effective-address column
                // begins at character 75. The final TrimEnd drops padding left by empty columns.
                res = res.PadRight(73) + " " + str2;
                if (extraInfo > 1)
                    res += str3;
            }

            return res.TrimEnd();
        }
    }
}
