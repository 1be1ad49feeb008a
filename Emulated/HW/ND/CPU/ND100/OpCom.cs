/*
 * Emulates the operator console command loop. Each TickOpcom call polls one character from the
 * console input data port and dispatches it by ocMode, echoing output through the console output
 * data port. In command mode, letters and digits collect in inputBuffer until a command character
 * such as '/', '.', '!', 'Z' or '&' acts on the collected text and clears it. Inspecting memory, a
 * register, an internal register or an IOX address prints the value and switches ocMode to the
 * matching deposit mode, where typed digits and a carriage return write back. The deposit handlers
 * rely on what the inspect step left in currentLocationCounter, registerLevel and registerID, or
 * ioAddress.
 */
using Emulated.Lib;
using Emulated.Utilities.ND.FileLoader;
using System;
using System.Linq;

namespace Emulated.HW.ND.CPU.ND100
{
    public class OpCom
    {
        /// <summary>
        /// CPU used by the commands for register, memory, IO port and bus access.
        /// </summary>
        private CpuND100 _cpu;

        internal enum ExamineMode
        {
            PhysicalExamineMode = 0,
            VirtualExamineMode = 1
        }
        /// <summary>
        /// Chosen by a carriage return after "E" (physical), or after a digit followed by "E"
        /// (virtual, with that digit stored in pageForVirtualMode).
        /// </summary>
        ExamineMode exm = ExamineMode.PhysicalExamineMode;

        byte pageForVirtualMode = 0;

        internal enum OpComMode
        {
            Init = 0,
            WaitingForInput = 1,
            WaitingForMemoryDeposit = 2,
            WaitingForRegisterDeposit = 3,
            WaitingForInternalRegisterDeposit = 4,
            ExecutingUntilKeyPress = 5,
            WaitingForIODeposit = 6
        }
        /// <summary>
        /// Starts in Init, so the first tick sets up the console and prints the prompt.
        /// </summary>
        OpComMode ocMode = OpComMode.Init;

        /// <summary>
        /// Holds only uppercase letters and digits, because every key is upper-cased before it
        /// reaches the key handlers and only letters and digits are appended.
        /// </summary>
        string inputBuffer = string.Empty;

        /// <summary>
        /// Address shown by the last memory inspect; each carriage return in memory deposit mode
        /// moves it up by one.
        /// </summary>
        UInt32 currentLocationCounter = 0;

        /// <summary>
        /// Register selection left by IdentifyRegister or IdentifyInternalRegister for the deposit
        /// that follows; -1 means none.
        /// </summary>
        Int32 registerID = -1;
        Int32 registerLevel = -1;
        /// <summary>
        /// IOX address from the last "nIO/" command, used by the IO deposit.
        /// </summary>
        UInt16 ioAddress = 0;

        public OpCom(CpuND100 cpu)
        {
            _cpu = cpu;
        }

        /// <summary>
        /// Called repeatedly; does one step of the console state machine. A read of 0 from the
        /// input port counts as no key, so nothing happens on that tick.
        /// </summary>
        internal void TickOpcom()
        {
            switch (ocMode)
            {
                case OpComMode.Init:
                    {
                        InitConsole();

                        // Prompt without a line feed, so the first typed characters echo on the
                        // same line.
                        SendStringToConsole("? ", false);
                        ocMode = OpComMode.WaitingForInput;
                        break;
                    }
                case OpComMode.WaitingForInput:
                    {
                        int inp = GetByteFromConsole();
                        if (inp > 0)
                        {
                            char origC = Convert.ToChar(inp);
                            char c = char.ToUpper(origC);

                            ProcessOpcomKey(c);
                        }
                        break;
                    }
                case OpComMode.WaitingForMemoryDeposit:
                case OpComMode.WaitingForRegisterDeposit:
                case OpComMode.WaitingForInternalRegisterDeposit:
                case OpComMode.WaitingForIODeposit:
                    {
                        int inp = GetByteFromConsole();
                        if (inp > 0)
                        {
                            char origC = Convert.ToChar(inp);
                            char c = char.ToUpper(origC);

                            // Memory deposit keeps stepping through addresses, while the three
                            // register-like modes share one handler that picks its target from
                            // ocMode.
                            if (ocMode == OpComMode.WaitingForMemoryDeposit) ProcessMemoryDepositKey(c);
                            else ProcessDepositRegistryKey(c);
                        }
                        break;
                    }
                case OpComMode.ExecutingUntilKeyPress:
                    {
                        int inp = GetByteFromConsole();
                        if (inp > 0)
                        {
                            char origC = Convert.ToChar(inp);
                            char c = char.ToUpper(origC);

                            // Any key other than a letter or digit ends this mode and returns to
                            // the command prompt; letters and digits are ignored here.
                            if (!char.IsLetterOrDigit(c))
                            {
                                ocMode = OpComMode.WaitingForInput;
                                SendStringToConsole("", true);
                            }
                        }
                        break;
                    }
            }
        }

        private void ClearInput()
        {
            inputBuffer = string.Empty;
        }

        /// <summary>
        /// Handles one key in command mode. Letters and digits accumulate, and a command key runs
        /// its action on the accumulated text. The clear flag then empties the buffer after every
        /// key except letters, digits and unrecognised characters, which fall into the default
        /// case.
        /// </summary>
        private void ProcessOpcomKey(char c)
        {
            bool clear = true;

            // ESC (27) is tested before the switch and returns early, so the buffer is not cleared
            // and stays in front of whatever is typed next.
            if ((byte)c == 27)
            {
                SendStringToConsole("", true);
                HandleESC();
                return;
            }

            String msg;

            switch (c)
            {
                // Space and @ discard what has been typed so far.
                case ' ':
                case '@':
                    {
                        ClearInput();
                        break;
                    }
                case '.':
                    {
                        SendCharToConsole(c);
                        InstructionBreakpoint(inputBuffer);
                        break;
                    }
                case '/':
                    {
                        SendCharToConsole(c);
                        bool ioInspection = false;
                        // Contains guarantees at least two characters, so the Substring is in
                        // range. Text ending in "IO", such as "5IO", is an IOX command, and it is
                        // checked before the plain "I" test, which it would also match.
                        if (inputBuffer.Contains("IO") && inputBuffer.Substring(inputBuffer.Length - 2, 2) == "IO") 
                            ioInspection = true;

                        if (ioInspection) SingleIO(inputBuffer);
                        else if (inputBuffer.Contains("I"))
                        {
                            // Any other text containing I, such as "I5", names an internal
                            // register. R is tried next, as in "2RA", and text with neither is a
                            // memory address.
                            if (InspectInternalRegs(inputBuffer)) ocMode = OpComMode.WaitingForInternalRegisterDeposit;
                            else
                            {
                                msg = "INVALID";
                                SendStringToConsole(msg, true);
                            }
                        }
                        else if (inputBuffer.Contains("R"))
                        {
                            if (InspectRegs(inputBuffer)) ocMode = OpComMode.WaitingForRegisterDeposit;
                            else
                            {
                                msg = "INVALID";
                                SendStringToConsole(msg, true);
                            }
                        }
                        else
                        {
                            if (InspectMemory(inputBuffer)) ocMode = OpComMode.WaitingForMemoryDeposit;
                            else
                            {
                                msg = "INVALID";
                                SendStringToConsole(msg, true);
                            }
                        }
                        break;
                    }
                case '!':
                    {
                        SendCharToConsole(c);
                        StartProgram(inputBuffer);
                        break;
                    }
                case '$':
                case '&':
                    {
                        SendCharToConsole(c);
                        BinaryLoad(inputBuffer);
                        break;
                    }
                case '#':
                    {
                        SendCharToConsole(c);
                        StartMemoryTest(inputBuffer);
                        break;
                    }
                // Z is matched here before the letter-collecting default case, so it can never
                // become part of an address or register name.
                case 'Z':
                    {
                        SendCharToConsole(c);
                        SingleInstructionCommand(inputBuffer);
                        break;
                    }
                case '*':
                    {
                        SendCharToConsole(c);
                        CurrentLocationPointer();
                        break;
                    }
                case '"':
                    {
                        SendCharToConsole(c);
                        ManualInstruction(inputBuffer);
                        break;
                    }
                case '\r':
                    {
                        // Carriage return only sets the examine mode. "E" picks physical mode, and
                        // a two-character entry ending in E, such as "3E", picks virtual mode with
                        // page 3. Anything else just starts a new line.
                        if (inputBuffer == "E")
                        {
                            exm = ExamineMode.PhysicalExamineMode;
                        }
                        else if (inputBuffer.Length == 2)
                        {
                            if (inputBuffer[1] == 'E')
                            {
                                pageForVirtualMode = (byte) Numeric.ParseIntValue(inputBuffer.Substring(0, 1));
                                exm = ExamineMode.VirtualExamineMode;
                            }
                        }
                        SendStringToConsole("", true);
                        break;
                    }
                default:
                    {                                                
                        // Other letters and digits are echoed and appended, and all remaining
                        // characters are dropped silently; either way the buffer is kept.
                        if (Char.IsLetterOrDigit(c))
                        {
                            SendCharToConsole(c);
                            inputBuffer += c.ToString();
                        }
                        clear = false;                        
                        break;
                    }
            }

            if (clear) ClearInput();
        }

        /// <summary>
        /// Handles keys while depositing into memory. The typed value replaces the word at
        /// currentLocationCounter and the next address is opened, so a run of values fills
        /// consecutive words. For example, after "n/", typing 5 and return writes 5 at n, then
        /// shows n+1, a slash and its current value.
        /// </summary>
        private void ProcessMemoryDepositKey(char c)
        {
            if (c == '\r')
            {
                if(inputBuffer.Length == 0) // Just return
                {
                    SendStringToConsole("", true);
                    // An empty return leaves the current word as it is and only advances.
                    currentLocationCounter++;
                    int memRead = _cpu.ReadPhysicalMemory(currentLocationCounter, false);
                    string value = Numeric.Num2Str(currentLocationCounter, 4, false).Trim() + "/" + Numeric.Num2Str(memRead, 4, false).Trim() + " ";
                    SendStringToConsole(value, false);
                }
                else
                {
                    int depVal = Numeric.ParseIntValue(inputBuffer);
                    // A negative result marks text that did not parse; the deposit is abandoned
                    // and command mode resumes.
                    if(depVal >= 0)
                    {
                        // The cast keeps only the low 16 bits, so for example 70000 is stored as
                        // 70000 - 65536 = 4464.
                        _cpu.WritePhysicalMemory(currentLocationCounter, (UInt16)depVal, false);
                        SendStringToConsole("", true);
                        currentLocationCounter++;
                        int memRead = _cpu.ReadPhysicalMemory(currentLocationCounter, false);
                        string value = Numeric.Num2Str(currentLocationCounter, 4, false).Trim() + "/" + Numeric.Num2Str(memRead, 4, false).Trim() + " ";
                        SendStringToConsole(value, false);
                    }
                    else
                    {
                        SendStringToConsole("ERR", true);
                        ocMode = OpComMode.WaitingForInput;
                    }
                }
                ClearInput();
                return;
            }
            else if (c == ' ' || c == '@')
            {
                // Space or @ discards the digits typed so far but stays in deposit mode at the
                // same address.
                SendCharToConsole(c);
                ClearInput();
                return;
            }
            else if(Char.IsNumber(c))
            {
                // The length check runs before the append, so at most seven digits are kept;
                // further digits are neither echoed nor stored.
                if (inputBuffer.Length <= 6)
                {
                    SendCharToConsole(c);
                    inputBuffer += c.ToString();
                }
            }
            else
            {
                // Any other key leaves deposit mode without writing.
                SendStringToConsole("", true);
                ocMode = OpComMode.WaitingForInput;
                ClearInput();
            }
            
        }

        /// <summary>
        /// Handles deposits for general and internal registers and for an IOX address, using ocMode
        /// to choose the target. Unlike memory deposit, any completed line returns to command mode.
        /// </summary>
        private void ProcessDepositRegistryKey(char c)
        {
            if (c == '\r')
            {
                if (inputBuffer.Length == 0) // Just return
                {
                    SendStringToConsole("", true);
                    ocMode = OpComMode.WaitingForInput;
                }
                else
                {
                    // The value gets the same 16-bit cast as a memory deposit, and the target was
                    // fixed by the inspect that opened this mode.
                    int depVal = Numeric.ParseIntValue(inputBuffer);
                    if (depVal >= 0)
                    {
                        if (ocMode == OpComMode.WaitingForRegisterDeposit)
                        {
                            // Uses the registerID and registerLevel left by IdentifyRegister.
                            WriteRegistryValue((UInt16)depVal);
                        }
                        else if (ocMode == OpComMode.WaitingForInternalRegisterDeposit)
                        {
                            // Goes through doTRR, so the write has the same effects there as a TRR
                            // to that register; a PCR write, for example, takes its level from the
                            // value itself.
                            WriteInternalRegisterValue((UInt16)depVal);
                        }
                        else if (ocMode == OpComMode.WaitingForIODeposit)
                        {
                            // Writes to the address saved by SingleIO.
                            _cpu.IOPort.WriteIOPort(ioAddress, (UInt16)depVal);
                        }
                        SendStringToConsole("", true);
                        ocMode = OpComMode.WaitingForInput;
                    }
                    else
                    {
                        SendStringToConsole("INVALID", true);
                        ocMode = OpComMode.WaitingForInput;
                    }
                }
                ClearInput();
                return;
            }
            else if (c == ' ' || c == '@')
            {
                SendCharToConsole(c);
                ClearInput();
                return;
            }
            else if (Char.IsNumber(c))
            {
                if (inputBuffer.Length <= 6)
                {
                    SendCharToConsole(c);
                    inputBuffer += c.ToString();
                }
            }
            else
            {
                SendStringToConsole("", true);
                ocMode = OpComMode.WaitingForInput;
                ClearInput();
            }
        }

        /// <summary>
        /// Identifies the register and prints its value plus a space without a line feed, so the
        /// deposit can be typed on the same line. A false result makes the caller print INVALID.
        /// </summary>
        private bool InspectRegs(string input)
        {
            if (!IdentifyRegister(input)) return false;

            int regVal = ReadRegistryValue();
            if(regVal >= 0)
            {
                SendStringToConsole(Numeric.Num2Str(regVal, 4, false).Trim() + " ", false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses "[level]R&lt;register&gt;". Digits before R give the program level, no digits
        /// mean level 0, and any non-digit fails. The text after R is either a number or the exact
        /// name of an ROPRegister value. For example, "2RA" gives level 2 and register A, and "RX"
        /// gives level 0 and X. The results stay in registerLevel and registerID for the read and
        /// for a later deposit.
        /// </summary>
        private bool IdentifyRegister(string input)
        {
            registerLevel = -1;
            registerID = -1;
            int rPos = input.IndexOf("R");
            if (rPos == -1) return false;

            if (rPos == 0) registerLevel = 0;
            else
            {
                string sn = input.Substring(0, rPos);
                bool isNum = sn.All(char.IsDigit);
                if (isNum) registerLevel = (byte) Numeric.ParseIntValue(sn);
            }
            // Non-digit text before R leaves the level at -1.
            if (registerLevel < 0) return false;

            string reg = input.Substring(rPos + 1);
            registerID = Numeric.ParseIntValue(reg);
            // Names are compared exactly with the enum names, and the buffer holds only uppercase
            // text.
            if (registerID < 0)
            {
                Array arrRegIDs = Enum.GetValues(typeof(ROPRegister));
                
                foreach(int rval in arrRegIDs)
                {
                    string rvalStr = ((ROPRegister)rval).ToString();                    
                    if(reg == rvalStr)
                    {
                        registerID = rval;
                        break;
                    }
                }
            }            

            // Only IDs above zero count as found.
            return (registerID > 0);
        }

        /// <summary>
        /// ID 0 reads the status byte of that level's register set. Other IDs go through
        /// ReadInternalRegister, which returns 0 for registers it does not handle.
        /// </summary>
        private int ReadRegistryValue()
        {
            if (registerID < 0) return -1;            
            if(registerLevel < 0) return -1;

            if (registerID == 0)
            {
                return _cpu.regs.generalRegisters[registerLevel].STS.ReadBits();
            }
            return _cpu.regs.ReadInternalRegister((ROPRegister)registerID, (byte)registerLevel);
        }

        private void WriteRegistryValue(UInt16 value)
        {
            if (registerID < 0) return;            
            if (registerLevel < 0) return;

            if(registerID == 0)
            {
                _cpu.regs.generalRegisters[registerLevel].STS.WriteBits((byte)value);
            }
            else _cpu.regs.WriteInternalRegister((ROPRegister)registerID, (byte)registerLevel, (UInt16) value);
        }


        private bool InspectInternalRegs(string input)
        {
            if (!IdentifyInternalRegister(input)) return false;

            int regVal = ReadInternalRegisterValue();
            if (regVal >= 0)
            {
                SendStringToConsole(Numeric.Num2Str(regVal, 4, false).Trim() + " ", false);
                return true;
            }
            return false;
        }

        private bool IdentifyInternalRegister(string input)
        {
            registerLevel = -1;
            registerID = -1;
            int rPos = input.IndexOf("I");
            if (rPos == -1) return false;
            
            string reg = input.Substring(rPos + 1);
            registerID = Numeric.ParseShortValue(reg);            

            return true;
        }

        /// <summary>
        /// Reads through doTRA, so inspecting here has the same side effects as a TRA: IIC and IID
        /// are cleared, PGS is cleared and unlocked, and reading PEA unlocks PEA and PES.
        /// </summary>
        private int ReadInternalRegisterValue()
        {
            if (registerID < 0) return -1;            
            return _cpu.regs.doTRA((AccumulatorTransferToARegister)registerID);
        }

        /// <summary>
        /// Writes through doTRR with the number cast to the TRR register enum.
        /// </summary>
        private void WriteInternalRegisterValue(UInt16 value)
        {
            if (registerID < 0) return;
            _cpu.regs.doTRR((AccumulatorTransferFromARegister)registerID, value);
        }

        private void StartMemoryTest(string inputBuffer)
        {
            SendStringToConsole("Memory OK", true);
        }
        private void StartProgram(string input)
        {
            var pc_s = Numeric.ParseIntValue(input);
            // An empty or unparsable address keeps the current PC and just sets the CPU running.
            if (pc_s >= 0) _cpu.regs.PC = (UInt16) pc_s;
            _cpu.regs.runState = Registers.STATE.RUN;
        }

        /// <summary>
        /// Prints the address last set by a memory inspect or advanced by deposits.
        /// </summary>
        private void CurrentLocationPointer()
        {
            SendStringToConsole(Numeric.Num2Str(currentLocationCounter,4, false) ?? "", true);
        }

        /// <summary>
        /// "nIO": IOX n reads the device register and shows it; a value typed after it is written
        /// with IOX to the same address.
        /// </summary>
        private void SingleIO(string input)
        {
            // Drops the trailing "IO" and parses the rest, so "5IO" addresses IOX 5.
            int addr = Numeric.ParseIntValue(input.Substring(0, input.Length - 2));
            if (addr < 0)
            {
                SendStringToConsole("INVALID", true);
                return;
            }
            ioAddress = (UInt16)addr;
            // The port is read once here, when the command is typed, before any deposit.
            SendStringToConsole(Numeric.Num2Str(_cpu.IOPort.ReadIOPort(ioAddress), 4, false).Trim() + " ", false);
            ocMode = OpComMode.WaitingForIODeposit;
        }

        private bool InspectMemory(string input)
        {
            int addr = Numeric.ParseIntValue(input);
            // Only an empty or unparsable address is rejected; 0 is an address.
            if(addr >= 0)
            {
                // Stored so that memory deposits and the * command continue from this address.
                currentLocationCounter = (UInt32) addr;

                var memVal = _cpu.ReadPhysicalMemory(currentLocationCounter, false);
                SendStringToConsole(Numeric.Num2Str(memVal, 4, false).Trim() + " ", false);
                return true;
            }

            return false;
        }

        private void BinaryLoad(string input)
        {
            int bootAddr = Numeric.ParseIntValue(input);
            // Zero, as well as a negative parse result, falls back to ALD, which is 0x370 unless
            // changed. That value has bit 0x2000 clear, so by default a bootstrap is read from the
            // device at 0x370.
            if (bootAddr <= 0) bootAddr = _cpu.regs.ALD;

            // Bit 0x2000 of the address, for example 0x2000 | 0x0500, picks a binary load (a BPUN
            // program, as the BPUN command loads it, started at its start address) over a bootstrap
            // (the first block to 0, as Boot reads it, started at 0) from unit 0 of the device at
            // the rest of the address. An empty or unparsable address falls back to the ALD
            // register.
            bool isBinary = (bootAddr & 0x2000) != 0;
            // A null NDBus also ends in the no-device message.
            var device = _cpu.NDBus?.FindBusDevice(bootAddr & ~0x2000);
            if (device == null)
            {
                SendStringToConsole("No device at " + Numeric.Num2Str(bootAddr & ~0x2000, 4, false), true);
                return;
            }
            var bpun = new BPUN();
            // A binary load needs the file attached to unit 0 of the device to load and yield
            // code; a bootstrap read counts as loaded on a non-negative result.
            bool loaded = isBinary ? bpun.LoadBPUN(device.GetAttachedFilename(0)) && bpun.Code != null
                                   : _cpu.NDBus.ReadBootStrap(device.DeviceType, 0) >= 0;
            if (!loaded)
            {
                SendStringToConsole("Load from " + device.MemoryName + " failed", true);
                return;
            }
            if (isBinary)
            {
                // BPUN addresses count words; memory is written in bytes.
                byte[] code = bpun.Code.ToArray();
                // Byte i goes to twice the word address plus i; for example, a BPUN address of
                // 0x0100 puts the first byte at 0x0200.
                for (uint i = 0; i < code.Length; i++) _cpu.Memory.WriteMemory(bpun.Address * 2 + i, code[i]);
            }
            // A bootstrap always starts at 0, and a binary program starts at its own start
            // address.
            _cpu.regs.PC = isBinary ? (UInt16)bpun.Boot : (UInt16)0;
            _cpu.regs.runState = Registers.STATE.RUN;
        }

        /// <summary>
        /// "n." sets an execution breakpoint at n and echoes n back.
        /// </summary>
        private void InstructionBreakpoint(string input)
        {
            int addr = Numeric.ParseIntValue(input);
            if (addr >= 0)
            {
                _cpu.AddBreakpoint((uint)addr, Common.CPU.BreakpointType.Execution);
                SendStringToConsole("Set breakpoint at " + Numeric.Num2Str(addr, 4, false), true);
            }
            else
            {
                SendStringToConsole("Invalid address for breakpoint", true);
            }
        }
        /// <summary>
        /// The CPU calls this when a running program reaches an execution breakpoint: the CPU
        /// stops in OPCOM, which prompts again.
        /// </summary>
        internal void StopAtBreakpoint()
        {
            _cpu.regs.runState = Registers.STATE.OPCOM;
            SendStringToConsole("? ", false);
        }

        /// <summary>
        /// ESC sets RUN from any state except STOP, so a stopped CPU stays stopped.
        /// </summary>
        private void HandleESC()
        {
            if (_cpu.regs.runState != Registers.STATE.STOP) _cpu.regs.runState = Registers.STATE.RUN;
        }

        /// <summary>
        /// "nZ" ticks the CPU n times and then prints the new P; "0Z" runs nothing and only prints
        /// P.
        /// </summary>
        private void SingleInstructionCommand(string input)
        {
            int n = Numeric.ParseIntValue(input);
            // An empty count runs one instruction from the current P; P is shown after them.
            if (n < 0) n = 1;
            for (int i = 0; i < n; i++) _cpu.TickCpu();
            SendStringToConsole(Numeric.Num2Str(_cpu.regs.PC, 4, false).Trim(), true);
        }

        private void ManualInstruction(string input)
        {
            int opCode = Numeric.ParseIntValue(input);
            ExecuteInstruction(opCode);
        }

        /// <summary>
        /// Decodes the typed word and makes it the fetched instruction while it executes. The
        /// previous one is put back afterwards, so the register display's effective address and the
        /// current program's fetched state are as they were before.
        /// </summary>
        private void ExecuteInstruction(int opCode)
        {            
            if(opCode >= 0)
            {
                var instr = _cpu.CreateInstruction(0, (UInt16)opCode, true);
                if (instr != null)
                {
                    SendStringToConsole(" Executing " + instr.instruction.OpCodeName, true);
                    FetchedInstruction oldInstr = _cpu.regs.fetched;
                    _cpu.regs.fetchedInstructionRef = instr;

                    _cpu.ExecuteDecodedInstruction(instr, true);

                    // Restore instr registry
                    _cpu.regs.fetchedInstructionRef = oldInstr;
                }
                else
                {
                    SendStringToConsole("Invalid opcode", true);
                }
            }
            else
            {
                SendStringToConsole("INVALID", true);
                return;
            }
        }

        /// <summary>
        /// Runs once from the Init state, before the first prompt.
        /// </summary>
        private void InitConsole()
        {
            _cpu.IOPort.WriteIOPort(consoleWriteInputControl, 4);            
        }

        const int consoleReadInputData = 0xC0; // 192
        const int consoleReadInputStatus = 0xC2; // 194
        const int consoleWriteInputControl = 0xC3; // 195
        const int consoleWriteOutputData = 0xC5; // 197
        const int consoleReadOutputStatus = 0xC6; // 198

        /// <summary>
        /// Sends one character, widened to the 16-bit port value.
        /// </summary>
        private void SendCharToConsole(char c)
        {
            _cpu.IOPort.WriteIOPort(consoleWriteOutputData, c);
        }

        /// <summary>
        /// Sends each character, then, when sendLF is true (the default), a line feed and "# ".
        /// Every completed message therefore leaves a fresh prompt, and an empty message with
        /// sendLF gives just the new prompt line.
        /// </summary>
        private void SendStringToConsole(string msg, bool sendLF = true)
        {
            foreach(var c in msg)
            {
                SendCharToConsole(c);
            }
            if(sendLF)
            {            
                SendCharToConsole('\n');
                SendCharToConsole('#');
                SendCharToConsole(' ');
            }
        }

        /// <summary>
        /// Returns the raw data port value; callers treat 0 as no character waiting.
        /// </summary>
        private UInt16 GetByteFromConsole()
        {            
            return _cpu.IOPort.ReadIOPort(consoleReadInputData);
        }
    }
}
