/*
 * Assembles 6502 source text into a byte image that starts with a two-byte little-endian load
 * address, and also builds a debug table with one entry per line. Preprosess runs first. It
 * classifies each trimmed line, records label addresses, and translates each instruction line once
 * with firstPass set, only to learn its length and address. assemble then takes the recorded
 * lines, translates each again at its stored address with the full label table, and concatenates
 * the bytes, so labels defined later still resolve. Compile picks an addressing mode by testing
 * the operand's form in a fixed order and looking the mnemonic up in the instruction dictionary
 * for that mode. The instance fields startAddress, currentAddress, currentLine and firstPass carry
 * state between these calls.
 */
using Emulated.HW.Common.Asm;
using System.Text.RegularExpressions;
using Emulated.Lib;
using Emulated.HW.MOS;

namespace Emulated.HW.MOS.CPU.MOS6502
{
    /// <summary>
    /// The fields carry state from one call to the next. startAddress keeps the last '*=' value,
    /// and currentAddress and firstPass change during each pass.
    /// </summary>
    public class Assembler
    {
        /// <summary>
        /// Source line number that TranslateData passes to S8AssemblerException. assemble sets it
        /// for each line and AssembleStatement resets it to 0.
        /// </summary>
        ushort currentLine = 0;

        /// <summary>
        /// Message templates indexed by ERROR_MESSAGE_ID. Callers fill the placeholder in braces
        /// with string.Replace, as TranslateData does for {data}.
        /// </summary>
        public static string[] ERROR_MESSAGE = new string[]{
            "Forventet ingen argumenter. {extra}",
            "Forventet ett argument. {extra}",
            "Forventet to argumenter. {extra}",
            "Skjønner ikke hva dette er: '{token}'",
            "Ugyldig register: '{reg}'",
            "Ugyldig .DATA format: '{data}'"
        };

        /// <summary>
        /// Each value is the index of its template in ERROR_MESSAGE, so the enum and the array must
        /// stay in the same order.
        /// </summary>
        public enum ERROR_MESSAGE_ID : int
        {
            expectedNoArguments = 0,
            expectedOneArgument = 1,
            expectedTwoArguments = 2,
            unexpectedToken = 3,
            invalidRegistry = 4,
            invalidData = 5
        }



        void LogMessage(string message = "")
        {
        }

        /// <summary>
        /// Instruction table searched by LookupInstruction and OpCodeExists. Only its values are
        /// read here, not its byte keys.
        /// </summary>
        private readonly Dictionary<byte, Instruction> _instructionDictionary;

        /// <summary>
        /// Returns null when the source file is missing. The binary is written only when a path is
        /// given and assembly produced an image, so a failed build writes no file.
        /// </summary>
        public Target AssembleFile(string asmFile, string binFile = "")
        {
            if (!File.Exists(asmFile))
            {
                LogMessage("Can't find ASM file " + asmFile);
                return null;
            }

            string source = File.ReadAllText(asmFile);

            LogMessage($"Reading ASM from {asmFile}, {source.Length} characters");

            Target target = AssembleSourceCode(source);

            if (binFile.Length > 0 && target.exe != null)
            {
                LogMessage($"Writing bin file {binFile}, {target.exe.Length} bytes");
                File.WriteAllBytes(binFile, target.exe);
            }

            return target;
        }

        /// <summary>
        /// Wraps assemble. The count it reports is the number of debug entries, one per instruction
        /// or .DATA line.
        /// </summary>
        public Target AssembleSourceCode(string asmText)
        {
            LogMessage("Compiling.....");

            Target tar = assemble(asmText);

            LogMessage($"Compiled OK! {tar.pdb.Length} instructions");


            return tar;
        }

        /// <summary>
        /// Load address written as the image header and the address where Preprosess starts
        /// counting. A '*=' line overwrites it, and the new value stays on the instance for later
        /// calls.
        /// </summary>
        private ushort startAddress = 0x0801;
        /// <summary>
        /// Address of the line being translated. Translate stamps it on the result, uses it for
        /// label branches and advances it by the instruction length.
        /// </summary>
        ushort currentAddress = 0x0801;
        // Set while Preprosess compiles the lines for their lengths, so their errors are told once.
        bool firstPass = false;

        public Assembler(Dictionary<byte, Instruction> instructionDictionary)
        {
            _instructionDictionary = instructionDictionary;
        }

        /// <summary>
        /// Runs the whole Preprosess pass on the text, so '*=' and label lines are processed, then
        /// translates only the first instruction entry. The text must hold at least one instruction
        /// or .DATA line.
        /// </summary>
        public byte[] AssembleStatement(string statement)
        {
            currentLine = 0;

            SourceMap sMap = Preprosess(statement);

            AssemblyInstruction ins = tokenize(sMap.instructions[0].raw);

            ins.LineNo = sMap.instructions[0].lineNumber;

            return Translate(ins, sMap.labels);
        }

        /// <summary>
        /// Expects a trimmed line. The patterns are tested in order and the first match wins;
        /// anything unmatched, including '*=' lines, counts as an instruction.
        /// </summary>
        public string classify(string line)
        {
            // empty line = whitespace
            if (line.Length == 0)
            {
                return "whitespace";
            }

            // whole line comment
            if (Regex.Match(line, @"^;.*$").Success)
            {
                return "comment";
            }

            // label e.g.: my_label:
            if (Regex.Match(line, @"^[0-9a-zA-ZæøåÆØÅ\-_]+:$").Success)
            {
                // A label is a whole line of letters (æøå included), digits, '-' or '_' ending in
                // a colon. A label followed by an instruction on the same line does not match.
                return "label";
            }

            // label e.g.: .DATA 12, aa, 23
            if (Regex.Match(line, @".DATA [x0-9a-fA-F, ]*$").Success)
            {
                // A data line must end in .DATA followed only by digits, hex letters, 'x', commas
                // and spaces. The pattern has no start anchor, so it can match anywhere in the
                // line.
                return "data";
            }

            return "instruction";
        }

        /// <summary>
        /// First pass. Gives each instruction and .DATA line the address it will occupy and records
        /// each label at the address of the next emitted byte, so assemble can resolve labels used
        /// before they are defined. Whitespace and comment lines are dropped but still advance
        /// lineNumber, which starts at 1.
        /// </summary>
        public SourceMap Preprosess(string sourceCode)
        {
            SourceMap sMap = new SourceMap();
            ushort memoryAddress = startAddress;
            ushort lineNumber = 1;

            // split lines
            string[] lines = sourceCode.Split("\n");
            for (int i = 0; i < lines.Length; lineNumber++, i++)
            {
                // remove whitespace surounding line
                string raw = lines[i].Trim();

                switch (classify(raw))
                {
                    case "label":
                        // The trailing colon is removed. A label placed just before a '*=' line
                        // gets the address from before the move.
                        sMap.labels.addLabelAndAddress(raw.Substring(0, raw.Length - 1), memoryAddress);
                        break;

                    case "data":
                        sMap.instructions.Add(new InstructionInfo { lineNumber = lineNumber, address = memoryAddress, raw = raw });
                        // A .DATA line advances the address by one byte per comma-separated
                        // argument, as counted by tokenize.
                        memoryAddress += (ushort)tokenize(raw).args.Count;
                        break;

                    case "instruction":
                        sMap.instructions.Add(new InstructionInfo { lineNumber = lineNumber, address = memoryAddress, raw = raw });
                        // Each line advances by its compiled length; a "*=" line moves to its address.
                        currentAddress = memoryAddress;
                        firstPass = true;
                        // Translating here only measures the line, and its bytes are discarded.
                        // Example: an absolute LDA at 0x0801 leaves currentAddress at 0x0804. A
                        // line that fails to compile leaves the address unchanged and so takes no
                        // space.
                        Translate(tokenize(raw), sMap.labels);
                        firstPass = false;
                        memoryAddress = currentAddress;
                        break;
                }
            }

            return sMap;
        }




        /// <summary>
        /// Splits a line into an opcode and comma-separated arguments, dropping text after the
        /// first ';' and all spaces inside arguments. Example: 'LDA ($10), Y ; x' gives opCode
        /// 'LDA' and args '($10)' and 'Y'.
        /// </summary>
        private AssemblyInstruction tokenize(string raw)
        {
            AssemblyInstruction instr = new AssemblyInstruction();

            string[] corBits = raw.Trim().Split(";")[0] // crop comment
            .Split(" "); // split args

            // first one is opcode
            instr.opCode = corBits[0].Trim();

            // rest are comma seperated arguments
            string restBits = string.Empty;
            for (int i = 1; i < corBits.Length; i++)
            {
                // Joining the space-separated pieces makes '$10, X' and '$10,X' tokenize the same
                // way.
                restBits += corBits[i];
            }

            string[] restBitsList = restBits.Split(",");

            for (int i = 0; i < restBitsList.Length; i++)
            {
                string bit = restBitsList[i].Trim();
                // Empty pieces, such as those from a trailing comma, are skipped.
                if (bit.Length > 0)
                {
                    instr.args.Add(bit);
                }
            }

            return instr;
        }

        /// <summary>
        /// Linear scan that returns the first entry whose name and addressing mode both match, or
        /// null. The name is upper-cased first, so stored names must be upper case to match.
        /// </summary>
        public Instruction LookupInstruction(string opCodeName, AdressingMode adrMode)
        {
            opCodeName = opCodeName.ToUpper();

            foreach (var instruction in _instructionDictionary)
            {
                var ins = instruction.Value;
                if (ins.Adressingmode == adrMode && ins.OpCodeName.Equals(opCodeName))
                {
                    return ins;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns any entry with this name, whatever its addressing mode. Compile uses it only to
        /// reject unknown mnemonics early.
        /// </summary>
        public Instruction OpCodeExists(string opCodeName)
        {
            opCodeName = opCodeName.ToUpper();

            foreach (var instruction in _instructionDictionary)
            {
                var ins = instruction.Value;
                if (ins.OpCodeName == opCodeName)
                {
                    return ins;
                }
            }
            return null;
        }



        /// <summary>
        /// Turns one tokenized line into bytes. A '*=' line only moves the address and yields null;
        /// .DATA goes to TranslateData; anything else is compiled and emitted as the opcode plus 0,
        /// 1 or 2 operand bytes. A null result otherwise means the line failed.
        /// </summary>
        public byte[] Translate(AssemblyInstruction instruction, Labels labels)
        {
            // first handle translation of pre-assembler instructions

            // set-start
            if (instruction.opCode.StartsWith("*"))
            {
                // Accepts both "* = $C000" and "*=$C000". The "*" and "=" characters are stripped
                // from the address.
                string addrStr = (instruction.opCode + string.Concat(instruction.args)).Replace("*", "").Replace("=", "");
                // parseVal throws on a non-numeric address, and the exception propagates to the
                // caller.
                startAddress = parseVal(addrStr);
                currentAddress = startAddress;

                LogMessage($"Start address set to ${startAddress:X4}");
                return null;
            }

            // .DATA
            if (instruction.opCode == ".DATA")
            {
                return TranslateData(instruction);
            }

            // Upper-casing here lets the later mnemonic checks such as 'JMP', 'LDX' and 'STX'
            // match lowercase source.
            instruction.opCode = instruction.opCode.ToUpper();
            CompiledResult compiled = Compile(instruction, labels);

            if (compiled == null) return null;

            if (compiled.instr == null)
            {
                LogMessage($"Compile of {instruction.opCode} at line {instruction.LineNo} failed unexpected");
                return null;
            }

            // The opcode byte comes from the matched table entry, not from the source text.
            compiled.opCode = ((Instruction)compiled.instr).OpCode;

            compiled.memoryAddress = currentAddress;
            // This advance is what gives Preprosess each line's length. A failed compile returns
            // before reaching it.
            currentAddress += compiled.instructionLength;

            instruction.compiledResult = compiled;

            byte[] results;
            using (MemoryStream mem = new MemoryStream())
            {
                // Operands are little-endian: in a 3-byte instruction, 0x1234 is written as 0x34
                // then 0x12. A 1-byte instruction writes the opcode only.
                mem.WriteByte(compiled.opCode);

                if (compiled.instructionLength == 2)
                {
                    mem.WriteByte((byte)(compiled.opCode_value & 0xff));
                }
                if (compiled.instructionLength == 3)
                {
                    mem.WriteByte((byte)(compiled.opCode_value & 0xff));
                    mem.WriteByte((byte)(((compiled.opCode_value) >> 8) & 0xff));
                }
                results = mem.ToArray();
            }
            return results;
        }

        /// <summary>
        /// Tries the modes in order: implicit, accumulator, immediate, zero page, absolute,
        /// indirect, JMP indirect, then relative. It returns the first one the table holds for this
        /// mnemonic. It returns null when the mnemonic is unknown or no mode fits; Translate fills
        /// in the opcode byte and address.
        /// </summary>
        public CompiledResult Compile(AssemblyInstruction instruction, Labels labels)
        {
            if (OpCodeExists(instruction.opCode) == null)
            {
                LogMessage($"Error: Opcode doesnt exists: {instruction.opCode}, line = {instruction.LineNo}");
                return null;
            }
            CompiledResult compiledInstruction = new CompiledResult();

            // -1 marks an operand that is not a number, usually a label. Parsed values lie in
            // 0..65535, so -1 cannot clash with a real value.
            int checkedValue = -1;
            string stringValue = string.Empty;

            if (instruction.args.Count > 0)
            {
                stringValue = instruction.args[0];
            }

            try
            {
                // Stripping parentheses makes '($10)' parse as 0x10, while stringValue keeps the
                // raw form so the indirect cases can still be told apart. Operands such as '#$05'
                // fail to parse here and are parsed again below.
                string argClean = stringValue.Replace("(", "");
                argClean = argClean.Replace(")", "");

                if (instruction.args.Count > 0)
                {
                    checkedValue = parseVal(argClean);
                }
            }
            catch (Exception)
            {
                checkedValue = -1;
            }


            // Implicit - no arguments
            if (instruction.args.Count == 0)
            {
                compiledInstruction.instructionLength = 1;
                // If the mnemonic has no implicit form, the later checks run.
                compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Implicit);

                if (compiledInstruction.instr != null)
                {
                    return compiledInstruction;
                }
            }

            // Accumulator - A
            if (instruction.args.Count == 1 && stringValue.Length == 1)
            {
                // Only 'A' or 'a' selects accumulator mode. A one-character number such as '5'
                // goes on to the zero-page check.
                if (stringValue.ToUpper() == "A")
                {
                    compiledInstruction.instructionLength = 1;

                    compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Accumulator);
                    if (compiledInstruction.instr != null)
                    {
                        return compiledInstruction;
                    }
                }
            }

            // Immediate value - #05
            if (stringValue.StartsWith("#"))
            {
                stringValue = stringValue.Remove(0, 1);

                // The parse here is not caught, so a non-numeric immediate operand leaves Compile
                // as an exception.
                checkedValue = parseVal(stringValue);

                compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Immediate);

                if (compiledInstruction.instr != null)
                {
                    // The value must fit in one byte. '#$FF' passes, but '#$100' is rejected, and
                    // so is '#-1', which parses to 0xFFFF.
                    if ((uint)(checkedValue & 0xff) == checkedValue)
                    {
                        compiledInstruction.instructionLength = 2;
                        compiledInstruction.opCode_value = (byte)checkedValue;
                    }
                    else
                    {
                        if (!firstPass) Logger.Dbg("Invalid arg value for " + instruction.opCode + " at line " + instruction.LineNo + " : " + instruction.args[0], Logger.LogLevel.Error);
                        return null;
                    }

                    return compiledInstruction;
                }
            }

            // Check for ZeroPage - up to FF for value
            if ((uint)(checkedValue & 0xff) == checkedValue && (!stringValue.Contains("(") && !stringValue.Contains(")")))
            {
                // do we have 1 args
                if (instruction.args.Count == 1)
                {
                    // Any numeric operand that fits a byte and has no parentheses is treated as
                    // zero page, whatever width it is written with: '$0010' compiles as zero page,
                    // not absolute.
                    compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.ZeroPage);
                    if (compiledInstruction.instr != null)
                    {
                        compiledInstruction.instructionLength = 2;
                        compiledInstruction.opCode_value = (byte)checkedValue;
                        return compiledInstruction;
                    }
                }
                else if (instruction.args.Count == 2)
                {
                    if (instruction.args[1].ToUpper() == "X")
                    {
                        // Length and value are set before the lookup is checked. If the mnemonic
                        // lacks ZeroPageX, the later checks overwrite them.
                        compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.ZeroPageX);

                        compiledInstruction.instructionLength = 2;
                        compiledInstruction.opCode_value = (byte)checkedValue;

                        if (compiledInstruction.instr != null)
                        {
                            return compiledInstruction;
                        }
                    }
                    else if (instruction.args[1].ToUpper() == "Y")
                    {
                        // Only LDX and STX try ZeroPageY. Other mnemonics with ',Y' and a
                        // byte-sized operand fall through to the later checks.
                        if (instruction.opCode == "LDX" || instruction.opCode == "STX")
                        {
                            compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.ZeroPageY);

                            compiledInstruction.instructionLength = 2;
                            compiledInstruction.opCode_value = (byte)checkedValue;

                            if (compiledInstruction.instr != null)
                            {
                                return compiledInstruction;
                            }
                        }
                    }
                }
            }

            // Check for Absolute - down the bunny hole - or still 16 bits value
            if ((stringValue.Length > 3 || checkedValue == -1) && ((uint)(checkedValue & 0xff) != checkedValue) && (!stringValue.Contains("(")))
            {
                // Label operands take the label's address, with the label name kept in opCode_label.
                if (checkedValue == -1)
                {
                    // Absolute is reached by numbers above 0xFF and by non-numeric operands such
                    // as labels, never by text with '('. During Preprosess, a label defined later
                    // still selects this 3-byte form, so the line length does not depend on the
                    // label's value.
                    compiledInstruction.opCode_label = stringValue;
                    compiledInstruction.opCode_value = getAddr(stringValue, labels);
                }
                else
                {
                    compiledInstruction.opCode_label = "";
                    compiledInstruction.opCode_value = (ushort)checkedValue;
                }

                // do we have 1 args
                if (instruction.args.Count == 1)
                {
                    compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Absolute);
                    if (compiledInstruction.instr != null)
                    {
                        compiledInstruction.instructionLength = 3;
                        return compiledInstruction;
                    }
                }
                else if (instruction.args.Count == 2)
                {
                    if (instruction.args[1].ToUpper() == "X")
                    {
                        compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.AbsoluteX);
                        if (compiledInstruction.instr != null)
                        {
                            compiledInstruction.instructionLength = 3;
                            return compiledInstruction;
                        }

                    }
                    else if (instruction.args[1].ToUpper() == "Y")
                    {
                        compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.AbsoluteY);
                        if (compiledInstruction.instr != null)
                        {
                            compiledInstruction.instructionLength = 3;
                            return compiledInstruction;
                        }
                    }
                }
            }

            // Check for Indirect - instructions with ()
            if ((uint)(checkedValue & 0xff) == checkedValue && (stringValue.Contains("(")))
            {
                // do we have 1 args
                if (instruction.args.Count == 1)
                {
                    // A one-operand indirect with a byte-sized pointer, such as 'JMP ($0010)',
                    // keeps length 3 but stores only the low byte, so the emitted high byte is 0.
                    compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Indirect);
                    if (compiledInstruction.instr != null)
                    {
                        compiledInstruction.instructionLength = 3;
                        compiledInstruction.opCode_value = (byte)checkedValue;

                        return compiledInstruction;
                    }
                }
                // do we have 2 args
                else if (instruction.args.Count == 2)
                {
                    // tokenize splits '($10,X)' into '($10' and 'X)', so the X form is recognised
                    // by the closing parenthesis on the second argument. '($10),Y' arrives as
                    // '($10)' and 'Y'.
                    if (instruction.args[1].ToUpper() == "X)")
                    {
                        compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.IndirectX);

                        compiledInstruction.instructionLength = 2;
                        compiledInstruction.opCode_value = (byte)checkedValue;
                        if (compiledInstruction.instr != null)
                        {
                            return compiledInstruction;
                        }
                    }
                    else if (instruction.args[1].ToUpper() == "Y")
                    {
                        compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.IndirectY);
                        if (compiledInstruction.instr != null)
                        {
                            compiledInstruction.instructionLength = 2;
                            compiledInstruction.opCode_value = (byte)checkedValue;

                            return compiledInstruction;
                        }
                    }
                }
            }

            // JMP indirect has a 16-bit operand: both bytes of the pointer address are kept.
            if (instruction.opCode == "JMP" && stringValue.Contains("(") && instruction.args.Count == 1)
            {
                // if it has a () it MUST be indirect

                compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Indirect);
                // Reached when the pointer is above 0xFF. Example: 'JMP ($1234)' emits operand
                // bytes 0x34 0x12.
                if (compiledInstruction.instr != null)
                {
                    compiledInstruction.instructionLength = 3;
                    compiledInstruction.opCode_value = (ushort)checkedValue;

                    return compiledInstruction;
                }
            }


            // Looked up before the check, so any mnemonic without a relative form goes straight to
            // the error below.
            compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Relative);

            // Relative - one argument - and only for the jump instructions at the moment !!!!!!!!
            if (compiledInstruction.instr != null && instruction.args.Count == 1)
            {
                /*
                    Relative Addressing Mode (branching) means that the next instruction to be executed will be a few bytes
                     before or after the instruction. The relative location of the target instruction to the next instruction is
                     the second byte of the 2-byte branch-type instructions and is added to the Program Counter. If the byte is
                     positive (i.e. Bit 7 of the "offset" is clear) the branch jumps forward, otherwise (i.e. Bit 7 of the offset is set) the
                     branch jumps backwards. This allows the programmer to calculate future branches and jumps even if the
                     machine code hasn't been written yet, as opposed to using labels and expecting an assembler to calculate
                     the locations for them.
                  */

                // Resolve who is labale - the operand or the label value (ushort) - and also possible deal with  curren line '*'.
                try
                {
                    if (instruction.args.Count > 0)
                    {
                        // Removing '*' lets '*+4' parse as 4. A bare '*' becomes 0, which gives
                        // offset -2 (0xFE), a branch back to the branch itself.
                        stringValue = stringValue.Replace("*", "").Trim();

                        if (string.IsNullOrEmpty(stringValue))
                        {
                            stringValue = "0";
                        }

                        checkedValue = parseVal(stringValue);

                        // The offset counts from the branch, so it is moved back by 2 to count from
                        // the next instruction. Example: "*-4" parses to 0xFFFC, becomes -6, and
                        // emits byte 0xFA; "*+4" emits 0x02.
                        checkedValue -= 2;
                    }
                }
                catch (Exception)
                {
                    // A label branches by its distance from the next instruction.
                    compiledInstruction.opCode_label = stringValue;
                    // Example: a branch at 0x0810 to a label at 0x0801 gives 0x0801 - 0x0812 =
                    // -17. The byte cast below keeps only the low byte, 0xEF.
                    checkedValue = getAddr(stringValue, labels) - (currentAddress + 2);
                }


                compiledInstruction.opCode_value = (byte)checkedValue;

                compiledInstruction.instructionLength = 2;
                compiledInstruction.instr = LookupInstruction(instruction.opCode, AdressingMode.Relative);

                if (compiledInstruction.instr != null)
                {
                    return compiledInstruction;
                }

            }

            // Also reached when the mnemonic has a relative form but the line gives more than one
            // argument.
            if (!firstPass) Logger.Dbg($"Invalid instruction {instruction.opCode} at line {instruction.LineNo}", Logger.LogLevel.Error);
            return null;
        }

        // only called on TRANSLATE / ASSEMBLE
        private byte[] TranslateData(AssemblyInstruction instruction)
        {
            int length = instruction.args.Count;

            // .DATA 1,2,3,4,5,10,11,12,13
            using (MemoryStream mem = new MemoryStream())
            {
                for (int i = 0; i < length; i++)
                {
                    string argument = instruction.args[i];
                    // signaling a string coming
                    if (argument.Substring(0, 1) == "'")
                    {
                        string rem = argument.Substring(1);
                        int indx = rem.IndexOf("'");
                        // An argument with no closing quote, or an empty string '' (indx 0),
                        // throws S8AssemblerException with the current source line.
                        if (indx < 1)
                        {
                            throw new S8AssemblerException(ERROR_MESSAGE[(int)ERROR_MESSAGE_ID.invalidData].Replace("{data}", argument), currentLine);
                        }
                        // Text after the closing quote in the same argument is ignored.
                        rem = rem.Substring(0, indx);
                        byte[] buff = System.Text.Encoding.ASCII.GetBytes(rem);
                        mem.Write(buff);
                        continue;
                    }
                    // if signaling is a proper number do that thing instead
                    mem.WriteByte((byte)this.getVal(argument));
                }
                return mem.ToArray();
            }
        }

        /// <summary>
        /// Second pass. Once Preprosess has fixed the addresses and labels, each recorded line is
        /// tokenized again and translated with the full label table, and its bytes are appended
        /// after a two-byte header. The image is null if any line failed, but the debug table is
        /// built either way.
        /// </summary>
        public Target assemble(string sourceCode)
        {
            Target target = new Target();
            SourceMap sMap = Preprosess(sourceCode);

            // assembling
            using (MemoryStream mem = new MemoryStream())
            {
                // start address is defines as 16bit value in the first 2 bytes
                mem.Write(Uint8Array(startAddress));

                bool failed = false;
                foreach (InstructionInfo ii in sMap.instructions)
                {
                    currentLine = ii.lineNumber;
                    // Resetting to the first-pass address makes branch offsets agree with the
                    // addresses the labels were given.
                    currentAddress = ii.address;
                    AssemblyInstruction instruction = tokenize(ii.raw);

                    instruction.LineNo = ii.lineNumber;

                    // compile each individual instruction
                    byte[] compiled = Translate(instruction, sMap.labels);
                    // A line giving no bytes failed, unless it is a "*=" line.
                    failed |= compiled == null && !instruction.opCode.StartsWith("*");

                    // Null results add no bytes and '*=' adds no padding, so the image is the
                    // emitted bytes back to back.
                    mem.Write(compiled);
                }

                // A "*=" line sets the start address while the lines are translated, so the
                // header is written again with the address the code was assembled for.
                mem.Position = 0;
                // Example: source starting with '*=$C000' gives header bytes 0x00 0xC0. With
                // several '*=' lines, the last one sets the header.
                mem.Write(Uint8Array(startAddress));

                target.exe = failed ? null : mem.ToArray();
            }

            //assembling list of instruction and memory location and assign the debug tokens coming from the compile process
            target.pdb = new Emulated.HW.Common.Asm.DebugInfo[sMap.instructions.Count];

            for (int i = 0; i < sMap.instructions.Count; i++)
            {
                target.pdb[i] = new Emulated.HW.Common.Asm.DebugInfo();

                // Debug addresses are the addresses Preprosess gave the lines.
                target.pdb[i].address = sMap.instructions[i].address;
                // info keeps the line's number, address and raw text for the debugger.
                target.pdb[i].info = sMap.instructions[i];
            }
            return target;
        }

        /// <summary>
        /// Little-endian split: 0x0801 becomes the bytes 0x01, 0x08.
        /// </summary>
        private byte[] Uint8Array(ushort val)
        {
            return new byte[] { (byte)(val & 0xff), (byte)((val & 0xff00) >> 8) };
        }

        private ushort nibs(byte nib1, byte nib2, byte nib3, byte nib4)
        {
            // Packs four nibbles with nib1 lowest: nibs(1,2,3,4) is 0x4321. Inputs are not masked
            // to 4 bits.
            return (ushort)(nib1 | (nib2 << 4) | (nib3 << 8) | (nib4 << 12));
        }

        private ushort nibsByte(byte nib1, byte nib2, byte b)
        {
            // nib1 and nib2 form the low byte and b the high byte: nibsByte(1,2,0xAB) is 0xAB21.
            return (ushort)(nib1 | (nib2 << 4) | (b << 8));
        }

        private ushort nibVal(ushort nib, ushort val)
        {
            // Puts nib in the low bits with val shifted above it: nibVal(5,0x12) is 0x125.
            return (ushort)(nib | (val << 4));
        }


        /// <summary>
        /// Accepts '$' or '0x'/'0X' hex and plain decimal, parsing to int and then cutting to 16
        /// bits: '-4' gives 0xFFFC and '70000' gives 4464. Non-numeric text throws FormatException,
        /// which callers use to tell labels from numbers; values beyond int range throw
        /// OverflowException.
        /// </summary>
        private ushort parseVal(string valStr)
        {
            if (valStr.StartsWith("$"))
            {
                valStr = valStr.Replace("$", "0x");
            }

            if (valStr.StartsWith("0x") | valStr.StartsWith("0X"))
            {
                return (ushort)int.Parse(valStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
            }

            return (ushort)int.Parse(valStr);
        }

        /// <summary>
        /// True when parseVal succeeds. Any exception counts as not a value.
        /// </summary>
        private bool isVal(string valStr)
        {
            try
            {
                parseVal(valStr);
                return true;
            }
            catch
            {
                return false;
            }
        }
        private ushort getVal(string valStr)
        {
            return parseVal(valStr);
        }
        /// <summary>
        /// Numeric text is used as the address directly; anything else is looked up in the label
        /// table.
        /// </summary>
        private ushort getAddr(string addrStr, Labels labels)
        {
            if (isVal(addrStr))
            {
                return getVal(addrStr);
            }

            ushort addr = labels.mapLabelToAddress(addrStr);

            return addr;
        }
    }


    /// <summary>
    /// Carries the source line of an assembler error along with its message. TranslateData throws
    /// it for a malformed quoted .DATA argument.
    /// </summary>
    public class S8AssemblerException : SystemException
    {
        public int SourceCodeLine { get; set; }
        public S8AssemblerException() : base() { }

        public S8AssemblerException(string message, int sourceLine) : base(message)
        {
            SourceCodeLine = sourceLine;
        }
    }
}
