/*
 * Holds the debugger's command table and the handlers behind it, for a console that drives many
 * emulated machines. InitializeCommands fills a case-insensitive dictionary from command names to
 * DebugCommand entries. ExecuteCommand splits an input line, looks up its first word and calls the
 * handler with the whole word array, or re-runs the last saved array when the line is blank.
 * Handlers share the current machine, the code cursor currentAddress and the memory cursor
 * currentMemAddress through the CommandParser, and stepping, dumping, disassembly and loading
 * commands read and advance those cursors. Separate handler groups create machines, lock-step a
 * remote ND-100 through an ND110Client, and exchange text with SIMH over a network server to
 * compare PDP-11 state after SimhStart has set that server up.
 */
using Emulated.Debugger.GRPC.ND110;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.HW.Common.Network;
using Emulated.HW.DEC.CPU.PDP11;
using Emulated.HW.Memory;
using Emulated.HW.ND.CPU.ND100;
using Emulated.Lib;
using Emulated.Utilities.ND.FileLoader;
using Emulated.Utilities.ND.FileSystem;
using EmulatedMachines.CPM.GenericZ80;
using EmulatedMachines.CPM.Tiki100;
using EmulatedMachines.Commodore.C128;
using EmulatedMachines.Commodore.C64;
using EmulatedMachines.DragonData.Dragon32;
using EmulatedMachines.Commodore.Vic20;
using EmulatedMachines.Machine;
using EmulatedMachines.Sinclair.ZXSpectrum;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Emulated.Machines.Intel.Generic8080;
using static Emulated.HW.Common.Network.NetworkServer;
using EmulatedMachines.AcornBBC;
using System.Diagnostics;
using Emulated.Machines.RiscV.RV32I;
using Emulated.Machines.ND.TDV2200;
using Emulated.Machines.ND.ND100;
using Emulated.Machines.Terminals;
using Emulated.Machines.Intel.Generic8086;
using Emulated.Machines.Digital.PDP11;


namespace Emulated.Debugger
{

    #region "DebugCommands"

    /// <summary>
    /// Central list of debugger commands. Add new commands here.
    /// </summary>
    internal class DebugCommands
    {

        /// <summary>
        /// Keys are the upper-cased names, and an alias is simply another key pointing at the same
        /// handler. GetAllCommands walks the values in the dictionary's own enumeration order, so
        /// help output follows that order and not any sorting.
        /// </summary>
        internal Dictionary<String, DebugCommand> commandDictionary = new Dictionary<string, DebugCommand>();

        /// <summary>
        /// Stored by InitializeCommands. The machine and cursor properties below forward to it, so
        /// none of them may be read before InitializeCommands has run.
        /// </summary>
        internal CommandParser? theParser;

        #region "Universal Stuff"

        /// <summary>
        /// Null until the first command that calls setLastCommand has run. Only commands that save
        /// themselves can be repeated with a blank line.
        /// </summary>
        private string[] lastCommand;         // Execute last command again, if user press enter
        /// <summary>
        /// Kept between Deposit calls so that single-value deposits land at consecutive addresses.
        /// Only Deposit reads or changes it.
        /// </summary>
        private uint lastDepositAddress;

        // Remote ND

        bool isConnected;
        /// <summary>
        /// A new client is built by each NDConnect call, and isConnected records whether that
        /// client's Connect succeeded. The remote ND commands use it only after AutoNDConnect has
        /// returned true.
        /// </summary>
        ND110Client? client;

        // Local ND

        EmulatedMachines.Machine.MachineEnvironment currentMachineEnvironment;

        /// <summary>
        /// Null until SimhListen creates it. Nothing here sets it back to null, so once created a
        /// second SimhStart is refused.
        /// </summary>
        NetworkServer? srv;
        /// <summary>
        /// Receives every string from SIMH and turns it into the register and memory values that
        /// SimhSync and SimhStepSync compare against the local CPU.
        /// </summary>
        SimhParser? simhParser;
        /// <summary>
        /// Controls only whether received SIMH text is echoed. The sync commands set it to false
        /// while they send and read, and then set it back to true.
        /// </summary>
        bool showSimHLog = true;

        /// <summary>
        /// Captured from the machine that is current when SimhListen runs. Initializing another
        /// machine later does not update it.
        /// </summary>
        CpuPDP11? pdpCPU;

        /// <summary>
        /// Forwarding to the parser means the parser and these handlers always see one and the same
        /// machine. ClearMachine drops a machine by setting this to null.
        /// </summary>
        internal MachineBase? machine
        {
            get => theParser.machine;
            set => theParser.machine = value;
        }

        /// <summary>
        /// Code cursor used by Step, Run, disassembly and the sync commands. Most of them store the
        /// address the machine returns after running, so the next command continues from there.
        /// </summary>
        internal UInt32 currentAddress
        {
            get => theParser.currentAddress;
            set => theParser.currentAddress = value;
        }

        /// <summary>
        /// Memory-dump cursor, kept apart from the code cursor. DumpMemory advances it, and SetPC
        /// and the BPUN and PROG loaders move it to the new PC.
        /// </summary>
        internal uint currentMemAddress
        {
            get => theParser.currentMemAddress;
            set => theParser.currentMemAddress = value;
        }


        /// <summary>
        /// Add a debugger command to the central command list
        /// </summary>
        internal void AddCommand(DebugCommand dbgcmd)
        {
            // Names are stored upper-case, and the lookup upper-cases input, so commands are
            // case-insensitive. Dictionary.Add throws if the same upper-cased name is added twice.
            commandDictionary.Add(dbgcmd.command.ToUpper(), dbgcmd);
        }

        /// <summary>
        /// Add all debugger commands here
        /// </summary>
        internal void InitializeCommands(CommandParser parser, bool enableSimHDebugger)
        {

            // Must be stored before any handler can run, because the machine and cursor properties
            // dereference theParser.
            theParser = parser;

            // Fixed to true, so the ND110 remote commands below are always registered.
            bool debugND = true;

            // The SIMH commands exist only when the caller asks for them. Without them, SimhStart
            // and the passthrough cannot be reached from the command line.
            if (enableSimHDebugger)
            {
                // SIMH synchronization

                AddCommand(new DebugCommand("SimhStart", CommandType.CpuDebug, SimhListen, "Start SIMH listener", true, false));
                // A line whose first word is '-' sends its remaining words to SIMH through
                // SimhPassThrough.
                AddCommand(new DebugCommand("-", CommandType.CpuDebug, SimhPassThrough, "SIMH passthrough", true, false));
                AddCommand(new DebugCommand("SYNC", CommandType.CpuDebug, SimhSync, "SIMH SYNC", true, false));
                AddCommand(new DebugCommand("SYNC!", CommandType.CpuDebug, SimhSyncSend, "Sync REGS CORE -> SIMH", true, false));
                AddCommand(new DebugCommand("StepSync", CommandType.CpuDebug, SimhStepSync, "STEP cpu's and compare", true, false));
                AddCommand(new DebugCommand("syncstep", CommandType.CpuDebug, SimhStepSync, "STEP cpu's and compare", true, true));
                AddCommand(new DebugCommand("S!", CommandType.CpuDebug, SimhStepSync, "STEP cpu's and compare", true, true));

            }

            if (debugND)
            {

                // NDConnect can also be skipped: each remote command connects on demand through
                // AutoNDConnect.
                AddCommand(new DebugCommand("NDConnect", CommandType.CpuDebug, NDConnect, "Connect to ND110 Debugger", true, false));
                AddCommand(new DebugCommand("S!", CommandType.CpuDebug, StepCpuND100, "STEP cpu n opcodes and compare", true, true));
                // S# runs the per-instruction comparison loop, while S! steps a whole count and
                // compares only once at the end.
                AddCommand(new DebugCommand("S#", CommandType.CpuDebug, SyncStepCpuND100, "SYNC: STEP cpu 1 opcode and compare, repeat", true, true));
                AddCommand(new DebugCommand("SYNC", CommandType.CpuDebug, SyncSendCpuND100, "Sync REGS CORE -> ND110", true, false));
                AddCommand(new DebugCommand("RR", CommandType.CpuDebug, ReadRemoteMemoryCpuND100, "RR [address] - Remote read memory", true, false));
                AddCommand(new DebugCommand("WR", CommandType.CpuDebug, WriteRemoteMemoryCpuND100, "WR [address] [value] - Remote write memory", true, false));

            }

            // Everything from here on is registered on every call, whatever the flags passed in.
            AddCommand(new DebugCommand("M", CommandType.CpuDebug, DumpMemory, "DUMP memory information [start] [len]", true, false));
            AddCommand(new DebugCommand("D", CommandType.CpuDebug, Dissasm, "Dissassemble memory [start] [en]", true, false));
            AddCommand(new DebugCommand("A", CommandType.CpuDebug, Assemble, "Assemble [statement]", true, false));
            AddCommand(new DebugCommand("ASM", CommandType.CpuDebug, AssembleLoadFile, "Assemble [asm file] [output bin file]", true, false));
            AddCommand(new DebugCommand("ASM!", CommandType.CpuDebug, AssembleValidateFile, "Assemble [asm file] ", true, false));
            AddCommand(new DebugCommand("LOAD", CommandType.CpuDebug, LoadFile, "LOAD [filename] {address} {len} {offset}", true, false));
            AddCommand(new DebugCommand("LOADSYM", CommandType.CpuDebug, LoadSymbols, "LOADSYM [filename] ", true, false));
            AddCommand(new DebugCommand("CLEARSYM", CommandType.CpuDebug, ClearSymbols, "CLEARSYM", true, false));
            AddCommand(new DebugCommand("ADDSYM", CommandType.CpuDebug, AddSymbol, "ADDSYM <addr> <symbol>", true, false));
            AddCommand(new DebugCommand("HEX", CommandType.CpuDebug, SetHEX, "HEX - Enable default HEX", true, false));
            AddCommand(new DebugCommand("DEC", CommandType.CpuDebug, SetDEC, "DEC - Enable default DECIMAL", true, false));
            AddCommand(new DebugCommand("OCT", CommandType.CpuDebug, SetOCT, "OCT - Enable default OCTAL", true, false));
            AddCommand(new DebugCommand("Regs", CommandType.CpuDebug, GetRegs, "Dump register values", true, false));
            AddCommand(new DebugCommand("Opcodes", CommandType.CpuDebug, DumpOpcodes, "Dump all CPU Opcodes", true, false));
            AddCommand(new DebugCommand("Reset", CommandType.CpuDebug, Reset, "Reset CPU and Mem", true, false));
            AddCommand(new DebugCommand("ResetRun", CommandType.CpuDebug, ResetRun, "Reset and run code from resetvector", true, false));
            AddCommand(new DebugCommand("Run", CommandType.CpuDebug, Run, "Run code {address | default current address}", true, false));
            AddCommand(new DebugCommand("Run400", CommandType.CpuDebug, Run400, "Run code from address 0x0400", true, false));
            AddCommand(new DebugCommand("BPUN", CommandType.CpuDebug, LoadBPUN, "Load BPUN file", true, false));
            AddCommand(new DebugCommand("PROG", CommandType.CpuDebug, LoadProg, "Load PROG file", true, false));
            AddCommand(new DebugCommand("DIR", CommandType.CpuDebug, LoadDIR, "DIR", true, false));
            AddCommand(new DebugCommand("DUMP", CommandType.CpuDebug, DumpOct, "DUMP file", true, false));
            // SetConfigParam checks for a missing machine itself and returns without a message
            // when none exists.
            AddCommand(new DebugCommand("SET", CommandType.CpuDebug, SetConfigParam, "SET {param} {value}", false, false));
            AddCommand(new DebugCommand("GRAPHICS", CommandType.CpuDebug, SetEnvGraphics, "Enable graphics for machine", false, false));
            AddCommand(new DebugCommand("CONT", CommandType.CpuDebug, RunContinue, "Continue after HALT", true, false));
            AddCommand(new DebugCommand("Deposit", CommandType.CpuDebug, Deposit, "Deposit code to memory", true, false));
            AddCommand(new DebugCommand("!Deposit", CommandType.CpuDebug, DepositOut, "Create Deposit from memory", true, false));
            AddCommand(new DebugCommand("LoadPapertape", CommandType.CpuDebug, LoadPapertape, "Load papertape - .ptap file", true, false));
            AddCommand(new DebugCommand("ptap", CommandType.CpuDebug, LoadPapertape, "Load papertape - .ptap file", true, false));
            AddCommand(new DebugCommand("Attach", CommandType.CpuDebug, AttachDeviceFile, "Attach [device] [filename]", true, false));
            AddCommand(new DebugCommand("Boot", CommandType.CpuDebug, BootDevice, "Boot [device] ", true, false));

            AddCommand(new DebugCommand("PC", CommandType.CpuDebug, SetPC, "SET Program Counter", true, false));
            // '.' reaches the same handler as PC, so '. 1000' sets PC and both cursors to that
            // address.
            AddCommand(new DebugCommand(".", CommandType.CpuDebug, SetPC, "SET Program Counter", true, true));
            AddCommand(new DebugCommand("Step", CommandType.CpuDebug, StepCpu, "Step CPU {number of opcodes | default 1}", true, false));
            AddCommand(new DebugCommand("S", CommandType.CpuDebug, StepCpu, "", true, true));
            AddCommand(new DebugCommand("Trace", CommandType.CpuDebug, DumpCpuTrace, "List the last CPU statemens - Trace [n]", true, true));
            AddCommand(new DebugCommand("DebugLog", CommandType.Debugger, EnableDebugLog, "Enable debug log [level]", true, false));
            AddCommand(new DebugCommand("DebugTrace", CommandType.Debugger, EnableTraceDebugLog, "Enable debug trace logging [level]", true, false));
            AddCommand(new DebugCommand("NoLog", CommandType.Debugger, DisableDebugLog, "Disable debug log", true, false));

            AddCommand(new DebugCommand("Breakpoint", CommandType.CpuDebug, SetBreakpoint, "Set breakpoint [address] {Type: EXEC/READ/WRITE | default EXEC} {Description}", true, false));
            AddCommand(new DebugCommand("BP", CommandType.CpuDebug, SetBreakpoint, "", true, true));
            AddCommand(new DebugCommand("RemoveBreakpoint", CommandType.CpuDebug, RemoveBreakpoint, "Remove a breakpoint [address] {Type: EXEC/READ/WRITE | default EXEC}}", true, false));
            AddCommand(new DebugCommand("!BP", CommandType.CpuDebug, RemoveBreakpoint, "", true, true));
            AddCommand(new DebugCommand("Breakpoints", CommandType.CpuDebug, ListBreakpoints, "List all breakpoints", true, false));
            AddCommand(new DebugCommand("BPS", CommandType.CpuDebug, ListBreakpoints, "", true, true));
            AddCommand(new DebugCommand("ClearBreakpoints", CommandType.CpuDebug, ClearAllBreakpoints, "Clear all breakpoints", true, false));
            AddCommand(new DebugCommand("!BPS", CommandType.CpuDebug, ClearAllBreakpoints, "", true, true));

            // Each InitializeMachines entry ends in InitializeMachine, which first clears any
            // machine already loaded.
            AddCommand(new DebugCommand("PDPII", CommandType.InitializeMachines, InitializePDP11, "Initialize PDP-11 Machine", false, false));
            AddCommand(new DebugCommand("PDP", CommandType.InitializeMachines, InitializePDP11, "", false, true));

            AddCommand(new DebugCommand("ND100", CommandType.InitializeMachines, InitializeND100, "Initialize ND-100 Machine. Optionally with specific {machine config}", false, false));
            AddCommand(new DebugCommand("ND", CommandType.InitializeMachines, InitializeND100, "", false, true));
            AddCommand(new DebugCommand("6809", CommandType.InitializeMachines, Initialize6809, "Initialize simple 6809 machine", false, false));
            AddCommand(new DebugCommand("Dragon32", CommandType.InitializeMachines, InitializeDragon32, "Initialize Dragon32 machine", false, false));
            AddCommand(new DebugCommand("Dragon64", CommandType.InitializeMachines, InitializeDragon64, "Initialize Dragon64 machine", false, false));
            AddCommand(new DebugCommand("68000", CommandType.InitializeMachines, Initialize68000, "Initialize simple 68000 machine", false, false));
            AddCommand(new DebugCommand("68k", CommandType.InitializeMachines, Initialize68000, "", false, true));
            AddCommand(new DebugCommand("6502", CommandType.InitializeMachines, Initialize6502, "Initialize simple 6502 machine", false, false));
            AddCommand(new DebugCommand("VIC20", CommandType.InitializeMachines, InitializeVic20, "Initialize VIC20 machine", false, false));
            AddCommand(new DebugCommand("C64", CommandType.InitializeMachines, InitializeC64, "Initialize C64 machine", false, false));
            AddCommand(new DebugCommand("C128", CommandType.InitializeMachines, InitializeC128, "Initialize C128 machine", false, false));
            AddCommand(new DebugCommand("Apple", CommandType.InitializeMachines, InitializeAppleII, "Initialize Apple II machine", false, false));
            AddCommand(new DebugCommand("BBC", CommandType.InitializeMachines, InitializeBBC, "Initialize BBC machine", false, false));
            AddCommand(new DebugCommand("Z80", CommandType.InitializeMachines, InitializeZ80, "Initialize simple Z80 machine", false, false));
            AddCommand(new DebugCommand("Z80CPM", CommandType.InitializeMachines, InitializeZ80CPM, "Initialize Z80 with CPM", false, false));
            AddCommand(new DebugCommand("TIKI", CommandType.InitializeMachines, InitializeTiki100, "Initialize Tiki-100 machine", false, false));
            AddCommand(new DebugCommand("ZX", CommandType.InitializeMachines, InitializeZXSpectrum, "Initialize ZX Spectrum machine", false, false));
            AddCommand(new DebugCommand("ND3201", CommandType.InitializeMachines, InitializeZ80_ND3201, "Initialize ND 3201 SCSI Controller", false, false));
            AddCommand(new DebugCommand("8080", CommandType.InitializeMachines, InitializeGeneric8080, "Initialize simple 8080 machine", false, false));
            // 8085 shares the 8080 machine class and differs only in the configuration string that
            // its initializer passes.
            AddCommand(new DebugCommand("8085", CommandType.InitializeMachines, InitializeGeneric8085, "Initialize simple 8085 machine", false, false));
            AddCommand(new DebugCommand("TVD2200", CommandType.InitializeMachines, InitializeGenericTDV2200, "Initialize TDV2200 machine", false, false));
            // TVD2200 and TDV both call the TDV2200 initializer.
            AddCommand(new DebugCommand("TDV", CommandType.InitializeMachines, InitializeGenericTDV2200, "", false, true));
            AddCommand(new DebugCommand("8086", CommandType.InitializeMachines, InitializeGeneric8086, "Initialize simple 8086 machine", false, false));
            AddCommand(new DebugCommand("RISCV", CommandType.InitializeMachines, InitializeGenericRisc, "Initialize simple RiscV RV32I machine", false, false));
            AddCommand(new DebugCommand("TERMINAL", CommandType.InitializeMachines, InitializeTerminalEmu, "Initialize terminal emulator", false, false));

        }
        #endregion

        #region "Command processing"

        /// <summary>
        /// Save last command for "repeat" activation
        /// </summary>
        private void setLastCommand(string[] command)
        {
            // The array reference itself is stored, so a repeat runs exactly the same words,
            // including any arguments.
            lastCommand = command;
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        internal bool ExecuteCommand(string inputCommand)
        {

            // The split result is thrown away on an empty line and replaced by the saved array.
            string[] cmd = Lib.Parsing.parseStringToArray(inputCommand);
            // A blank line repeats the last command that stored itself with setLastCommand.
            // Commands that never call it are not repeated.
            if (string.IsNullOrEmpty(inputCommand))
            {
                cmd = lastCommand;
            }

            // Returns false when a blank line is entered and no command has yet been saved.
            if (cmd == null)
            {
                return false;
            }

            // Only the first word is upper-cased for the lookup. Arguments keep their case, which
            // matters for file names and symbol names.
            string cmd0 = cmd[0].ToUpper();

            DebugCommand? dbgcmd = null;

            // HELP is tested before the dictionary lookup, so a registered command named H or HELP
            // could never be reached.
            if (cmd0 == "H" || cmd0 == "HELP")
            {
                // List all defined commands

                List<string> list = GetAllCommands(true);

                foreach (string str in list)
                {
                    DebuggerOut(str);
                }
                return true;
            }

            // A name that is not found falls through to the UNKNOWN COMMAND message below.
            if (commandDictionary.TryGetValue(cmd0, out dbgcmd))
            {
                // Commands flagged as needing a machine are refused here while none is set, so
                // their handlers may use machine without checking it.
                if (dbgcmd.requireInitializedMachine == true && machine == null)
                {
                    DebuggerOut("Machine needs to be initialized");
                    return false;
                }

                // Call the handler
                dbgcmd.executeFunction(cmd);

                // True means only that a handler was found and called. Handlers report their own
                // failures by printing, and that output does not change this result.
                return true;
            }

            DebuggerOut("UNKNOWN COMMAND [" + cmd0 + "]");
            return false;

        }

        /// <summary>
        /// With listAliases false, alias entries are left out completely rather than shown by name
        /// only.
        /// </summary>
        public List<string> GetAllCommands(bool listAliases = true)
        {

            List<string> allCommands = new List<string>();

            // List all commands

            foreach (DebugCommand dbgCmd in commandDictionary.Values)
            {
                if (dbgCmd.isAlias)
                {
                    if (listAliases)
                    {

                        allCommands.Add(dbgCmd.command ?? "");
                    }
                }
                else
                {
                    // Aliases are listed by name only; full commands are padded to 20 characters
                    // and followed by their description.
                    allCommands.Add(dbgCmd.command.PadRight(20) + " - " + dbgCmd.description);
                }
            }

            return allCommands;
        }


        #endregion

        #region "Commands"
        /// <summary>
        /// Differs from DebuggerOut only in the third flag passed to Logger.Dbg. The SIMH receive
        /// handler uses this variant to print raw replies.
        /// </summary>
        public void DebuggerOutC(string message="", Logger.LogLevel lvl = Logger.LogLevel.LOGALWAYS)
        {
            Lib.Logger.Dbg(message, lvl, true);
        }
        /// <summary>
        /// Most handlers print through this at LOGALWAYS. The paper-tape loader passes LOGERROR or
        /// LOGINFO instead for its block messages.
        /// </summary>
        public void DebuggerOut(string message = "", Logger.LogLevel lvl = Logger.LogLevel.LOGALWAYS)
        {
            Lib.Logger.Dbg(message, lvl, false);
        }

        /// <summary>
        /// Sets PC and both cursors. An argument that parses to a negative value stops the command
        /// before anything changes.
        /// </summary>
        internal void SetPC(string[] cmd)
        {
            // Without an argument PC defaults to 0x0200.
            UInt32 pc = 0x0200;

            if (cmd.Length >= 2)
            {
                int address = Lib.Numeric.ParseIntValue(cmd[1]);
                // A negative result from ParseIntValue is taken as unreadable input here, as it is
                // throughout this class.
                if (address < 0)
                {
                    DebuggerOut("Breakpoint needs valid address");
                    return;
                }
                pc = (UInt32)address;
            }

            // Both display cursors follow the new PC, so the next D or M starts there.
            machine.cpu.CpuRegisters.PC = pc;

            currentAddress = pc;
            currentMemAddress = pc;
        }
        /// <summary>
        /// Steps the machine from the code cursor and stores the address it returns, so repeated
        /// Step commands or blank lines walk forward one run at a time.
        /// </summary>
        internal void StepCpu(string[] cmd)
        {

            UInt16 n = 1;
            if (cmd.Length >= 2)
            {
                // The count is cut to 16 bits without a check, so a negative parse result becomes
                // a large count. For example, -1 becomes 65535.
                n = (UInt16)Lib.Numeric.ParseIntValue(cmd[1]);
            }

            // Step the CPU with the step command
            currentAddress = machine.Run(currentAddress, n, false, false, -1, true);

            // Save last command for "repeat" activation
            setLastCommand(cmd);

        }

        /// <summary>
        /// Writes each argument word starting at PC. Afterwards the code cursor points past the
        /// last word, so a following Step or Run begins there. With no values it returns at once.
        /// </summary>
        internal void DepositRunning(string[] cmd)
        {
            if (cmd.Length < 2) return;

            for (int i = 1; i < cmd.Length; i++)
            {
                UInt16 vv = (UInt16)Lib.Numeric.ParseIntValue(cmd[i]);
                machine.cpu.Memory.WriteMemoryW(machine.cpu.CpuRegisters.PC, vv);
                // Words are stored at PC, and PC is advanced 2 bytes after each one.
                machine.cpu.CpuRegisters.PC += 2;
            }
            currentAddress = machine.cpu.CpuRegisters.PC;
        }

        /// <summary>
        /// Deposit a value, single value on address currentAddress, or two parameters: (address, value)
        /// </summary>
        internal void Deposit(string[] cmd)
        {
            UInt16 vv = 0;

            // Exactly two words means a value only. Three or more means address then value, and
            // any further words are ignored. A bare Deposit with no value matches neither branch
            // and writes 0 to the unchanged lastDepositAddress.
            if (cmd.Length == 2)
            {
                // Deposit on incremental address

                if (Lib.Numeric.ParseIntValue(cmd[1]) < 0)
                {
                    DebuggerOut("'" + cmd[1] + "' is not a number");
                    return;
                }
                // Parsed a second time after the check and cut to 16 bits, so 0x12345 stores
                // 0x2345.
                vv = (UInt16)Lib.Numeric.ParseIntValue(cmd[1]);
                // With one argument the value goes to the address after the last deposit. The
                // first deposit of a session without an address lands at 1.
                lastDepositAddress++;

            }
            else if (cmd.Length >= 3)
            {

                int T = Lib.Numeric.ParseIntValue(cmd[1]);
                if (T < 0)
                {
                    DebuggerOut("'" + cmd[1] + "' is not a number");
                    return;
                }
                lastDepositAddress = (UInt32)T;

                T = Lib.Numeric.ParseIntValue(cmd[2]);
                if (T < 0)
                {
                    DebuggerOut("'" + cmd[2] + "' is not a number");
                    return;
                }
                vv = (UInt16)T;

            }

            // ND-100 memory is addressed in 16-bit words, but the RAM behind it is byte-addressed,
            // so the word index is doubled. For example, word 0x0100 becomes byte 0x0200.
            if (machine.cpu is CpuND100)
            {
                // Index values for ND100 is WORD, RAM memory is BYTES
                machine.cpu.Memory.WriteMemoryW(lastDepositAddress<<1, vv);
            }
            else
            {
                machine.cpu.Memory.WriteMemoryW(lastDepositAddress, vv);
            }


        }

        /// <summary>
        /// Prints one 'DEPOSIT address value' line per word over an inclusive START..END range, in
        /// the same address-then-value order that Deposit reads. If END is below START, nothing is
        /// printed.
        /// </summary>
        internal void DepositOut(string[] cmd)
        {

            // Both START and END are required. There is no default length.
            if (cmd.Length < 3)
            {
                DebuggerOut("Failed! Needs START and END address");
                return;
            }

            int startAddr = Lib.Numeric.ParseIntValue(cmd[1]);
            if (startAddr < 0)
            {
                DebuggerOut("'" + cmd[1] + "' is not a valid value for START");
                return;
            }

            int endAddr = Lib.Numeric.ParseIntValue(cmd[2]);
            if (endAddr < 0)
            {
                DebuggerOut("'" + cmd[2] + "' is not a valid value for END");
                return;
            }

            int wrd;
            if (machine.cpu is CpuND100)
            {
                // ND-100 addresses count words here, so the loop advances by 1. Other CPUs use
                // byte addresses and step by 2 for each word.
                for (UInt32 addr = (UInt32)startAddr; addr <= endAddr; addr++)
                {
                    // addr is used as a word index here and is handed straight to the ND-100's
                    // physical read, with no doubling.
                    wrd = ((CpuND100)machine.cpu).ReadPhysicalMemory(addr, false);
                    DebuggerOut("DEPOSIT " + Lib.Numeric.Num2Str(addr, 4, false).Trim() + " " + Lib.Numeric.Num2Str(wrd, 4, false).Trim());
                }
            }
            else
            {
                // For example, START 0x0400 and END 0x0404 print the words at 0x0400, 0x0402 and
                // 0x0404.
                for (UInt32 addr = (UInt32)startAddr; addr <= endAddr; addr += 2)
                {
                    wrd = machine.cpu.Memory.ReadMemoryW(addr);
                    DebuggerOut("DEPOSIT " + Lib.Numeric.Num2Str(addr, 4, false).Trim() + " " + Lib.Numeric.Num2Str(wrd, 4, false).Trim());
                }
            }
        }

        /// <summary>
        /// The first argument is OFF, ON with an optional instruction count, or a number passed to
        /// PrintCpuTrace. With no argument, 0 is passed.
        /// </summary>
        internal void DumpCpuTrace(string[] cmd)
        {
            UInt16 addr = 0;
            if (cmd.Length >= 2)
            {
                

                if (cmd[1].ToUpper() == "OFF")
                {
                    machine.cpu.DisableCpuTrace();
                    DebuggerOut("Disabled CPU trace");
                    return;
                }
                // OFF and ON are matched without regard to case.
                if (cmd[1].ToUpper() == "ON")
                {
                    int steps = 100;
                    if (cmd.Length >= 3)
                    {
                        // A count that cannot be parsed is passed on as whatever negative value
                        // ParseIntValue returned. It is not replaced by the default.
                        steps = Lib.Numeric.ParseIntValue(cmd[2]);
                    }
                    DebuggerOut($"Enabled CPU trace for {steps} instructions");
                    machine.cpu.EnableCpuTrace(steps);
                    return;
                }
                // Any other word is parsed and cut to 16 bits before it reaches PrintCpuTrace.
                addr = (UInt16)Lib.Numeric.ParseIntValue(cmd[1]);
            }

            machine.cpu.PrintCpuTrace(addr);
        }

        /// <summary>
        /// Prints one line per register from the CPU's RegisterInfo, formatted by each register's
        /// declared size. Names are padded to six characters so the values line up.
        /// </summary>
        internal void GetRegs(string[] cmd)
        {
            const byte spaces = 6;

            // Dump CPU registers
            DebuggerOut("Register info");

            // Get structured register data from the CPU
            Emulated.HW.Common.CPU.RegisterInfo ri = machine.cpu.CpuRegisters.GetRegisterInfo();

            // Print Register flags

            DebuggerOut("FLAGS".PadRight(spaces) + "[" + ri.Flags + "]");

            foreach (RegisterDetail rd in ri.Registers.Values)
            {

                string s;
                s = rd.registerName.PadRight(spaces);
                if (rd.registerPresentation == Numeric.NumericPresentation.ALIAS)
                {
                    // Alias-presented registers print their alias text only, without the padded
                    // name.
                    s = rd.registerAlias;   // This could be the LOC LAMP or MAINTENANCE panel for example
                }
                else
                {

                    // The size picks the width. BOOLEAN shows TRUE or FALSE, BYTE two digits, WORD
                    // four digits in the chosen base, and DWORD eight digits. UNDEF replaces s
                    // with an empty string, so that register prints a blank line.
                    switch ((HW.Common.Memory.MemorySize)rd.registerSize)
                    {
                        case HW.Common.Memory.MemorySize.UNDEF:
                            s = "";
                            break;
                        case HW.Common.Memory.MemorySize.BOOLEAN:
                            {
                                byte v = rd.getByteRegisterValue();
                                s += (v == 0) ? "[ FALSE ]" : "[ TRUE  ]";
                            }
                            break;
                        case HW.Common.Memory.MemorySize.BYTE:
                            {
                                string v = Lib.Numeric.Num2Str((UInt16)rd.getByteRegisterValue(), 2, false);
                                s += "[" + v + "]";
                            }
                            break;
                        case HW.Common.Memory.MemorySize.WORD:
                            {
                                Numeric.NumericPresentation pp = Numeric.currentNumericPresentation;
                                // A word register uses the global number base unless it declares a
                                // fixed presentation of its own.
                                if (rd.registerPresentation != Numeric.NumericPresentation.SYSTEM)
                                {
                                    pp = rd.registerPresentation;
                                }

                                string v = Lib.Numeric.Num2Str(rd.getShortRegisterValue(), 4, pp, false);
                                s += "[" + v + "]";
                            }
                            break;
                        case HW.Common.Memory.MemorySize.DWORD:
                            // DWORD formats registerValue directly, while the smaller sizes go
                            // through their typed getters.
                            s += "[" + Lib.Numeric.Num2Str(rd.registerValue, 8, false) + "]";
                            break;
                    }

                }
                DebuggerOut(s);
            }

        }

        /// <summary>
        /// The start address is the argument if given, else the memory cursor, else the code
        /// cursor. The length counts bytes in both views, and the memory cursor is moved past the
        /// dumped range.
        /// </summary>
        internal void DumpMemory(string[] cmd)
        {
            UInt32 dumpAddress = currentAddress;
            // A previous dump leaves currentMemAddress set, so a bare M continues where the last
            // one stopped. A value of 0 falls back to the current code address.
            if (currentMemAddress > 0)
            {
                dumpAddress = currentMemAddress;
            }

            if (cmd.Length >= 2)
            {
                // A negative parse leaves the default start in place rather than stopping the
                // command.
                int vv = Lib.Numeric.ParseIntValue(cmd[1]);
                if (vv >= 0)
                {
                    dumpAddress = (UInt32)vv;
                }
            }

            string s = string.Empty;
            string asciiData = string.Empty;
            // On the ND-100 an address counts words of two bytes.
            UInt32 step = machine.cpu is CpuND100 ? 2u : 1u;

            // Default length is 256 bytes. The parsed length is cut to 16 bits.
            UInt16 len = 256;
            if (cmd.Length >= 3)
            {
                int vv = Lib.Numeric.ParseIntValue(cmd[2]);
                if (vv >= 0)
                {
                    // The cut to 16 bits wraps large lengths. For example, 65536 becomes 0 and
                    // only a blank line is printed.
                    len = (UInt16)vv;
                }
            }

            // The view is chosen by the global number base, so HEX and DEC both use the byte view
            // below.
            if (Numeric.currentNumericPresentation == Numeric.NumericPresentation.OCTAL)
            {

                // The octal view reads words, two bytes per step, and prints eight words per row.
                // The hex view reads single bytes and prints sixteen per row.
                for (UInt32 i = 0; i < len; i += 2)
                {

                    UInt16 OP = 0;
                    if (machine.cpu is CpuND100)
                    {
                        // On the ND-100 the start address is a word index doubled into a byte
                        // offset, while i counts bytes.
                        OP = machine.cpu.Memory.ReadMemoryW((dumpAddress<<1) + i);
                    }
                    else
                    {
                        OP = machine.cpu.Memory.ReadMemoryW(dumpAddress + i);
                    }


                    byte hi = machine.cpu.Memory.GetEndianHI(OP);
                    byte lo = machine.cpu.Memory.GetEndianLO(OP);

                    char ch2 = '.';
                    if (lo >= 32 && lo <= 126)
                    {
                        ch2 = (char)lo;
                    }
                    char ch1 = '.';
                    if (hi >= 32 && hi <= 126)
                    {
                        ch1 = (char)hi;
                    }

                    if (s.Length == 0)
                    {
                        // The row label is the start plus i/step, so ND-100 rows are labelled in
                        // words. For example, the second row, at i = 16, is labelled start + 8.
                        s += "[" + Lib.Numeric.Num2Str(dumpAddress + i / step, 8, false) + "] ";
                    }

                    s += Lib.Numeric.Num2Str(OP, 8, false) + " ";
                    // The low byte is shown before the high byte, so the ASCII column follows the
                    // order of memory under the CPU's endianness.
                    asciiData += ch2.ToString();
                    asciiData += ch1.ToString();


                    // i counts bytes and rises by 2, so i + 2 is the number of bytes shown so far.
                    // A row closes when that reaches a multiple of 16.
                    if ((i+2) % 16 == 0)
                    {
                        // Padding to 59 keeps the ASCII column in the same place on a short final
                        // row.
                        DebuggerOut(s.PadRight(59) + "  -  " + asciiData);
                        s = string.Empty;
                        asciiData = string.Empty;
                    }
                }

                // Prints a last, partial row when len is not a multiple of 16.
                if (s.Length > 0)
                {
                    DebuggerOut(s.PadRight(59) + "  -  " + asciiData);
                }
            }
            else
            {

                for (int i = 0; i < len; i++)
                {

                    // On the ND-100, multiplying by step turns the word index into a byte address.
                    // Other CPUs use step 1, so the address is used unchanged.
                    byte OP = machine.cpu.Memory.ReadMemory(dumpAddress * step + (UInt32)i);
                    char ch = (char)OP;

                    if (s.Length == 0)
                    {
                        // The hex view formats labels with X4 directly instead of going through
                        // Num2Str as the octal view does.
                        s += $"[{(dumpAddress + i / step):X4}] ";
                    }

                    s += $"{OP:X2} ";
                    if (OP >= 32 && OP <= 126)
                    {
                        asciiData += ch.ToString();
                    }
                    else
                    {
                        asciiData += ".";
                    }

                    // A row closes after every sixteenth byte.
                    if ((i+1) % 16 ==0)
                    {
                        DebuggerOut(s.PadRight(55) + "  -  " + asciiData);
                        s = string.Empty;
                        asciiData = string.Empty;
                    }
                }

                if (s.Length > 0)
                {
                    DebuggerOut(s.PadRight(55) + "  -  " + asciiData);
                }
            }

            // Ends the dump with an empty line.
            DebuggerOut("");
            // Worked example: on the ND-100, a dump from word 0x0100 with the default 256 bytes
            // moves the cursor to word 0x0180. On a byte-addressed CPU, the same dump from 0x0100
            // moves it to 0x0200.
            currentMemAddress = dumpAddress + len / step;

            // Save last command for "repeat" activation
            setLastCommand(cmd);
        }
        /// <summary>
        /// Asks the CPU for disassembled lines keyed by address and prints them or writes them to a
        /// file. The code cursor is read but not moved, so a blank-line repeat disassembles the
        /// same range again.
        /// </summary>
        internal void Dissasm(string[] cmd)
        {
            UInt32 startaddress = currentAddress;
            string fname = "";

            if (cmd.Length >= 2)
            {
                // '.' keeps the current address as the start, so only the length argument changes.
                if (cmd[1] != ".")
                {
                    int vv = Lib.Numeric.ParseIntValue(cmd[1]);
                    if (vv >= 0)
                    {
                        startaddress = (UInt32)vv;
                    }
                }
            }

            // The end is start plus a length, 20 by default, and not an absolute address.
            UInt32 endaddress = startaddress + 20;
            if (cmd.Length >= 3)
            {
                int vv = Lib.Numeric.ParseIntValue(cmd[2]);
                if (vv >= 0)
                {
                    endaddress = startaddress + (UInt32)vv;
                }
            }

            if (cmd.Length >= 4)
            {
                // Trimmed so stray spaces around the name do not reach the file path.
                fname = cmd[3].Trim();
            }

            // With a fourth argument the listing goes to that file as ASCII instead of the
            // console, and replaces any existing file.
            Dictionary<UInt32, string> dic = machine.cpu.Disassemble(startaddress, endaddress);
            if (dic == null)
            {
                DebuggerOut("No data");
            }
            else if (fname.Length > 0)
            {
                DebuggerOut("Writing to " + fname);
                try
                {
                    // The using block closes the writer even if a write throws, and the catch then
                    // prints the exception.
                    using (StreamWriter fso = new StreamWriter(fname, false, Encoding.ASCII))
                    {
                        foreach (var item in dic)
                        {
                            fso.WriteLine(item.Value);
                        }
                    }
                }
                catch (Exception e)
                {
                    DebuggerOut(e.ToString());
                }
            }

            else
            {
                // Lines are printed in the dictionary's enumeration order.
                foreach (var item in dic)
                {
                    DebuggerOut(item.Value);
                }
            }

            // Save last command for "repeat" activation
            setLastCommand(cmd);

        }

        /// <summary>
        /// Assembles one statement through the CPU and prints the returned bytes in hex. Nothing is
        /// written to memory here.
        /// </summary>
        internal void Assemble(string[] cmd)
        {

            string line = "";
            if (cmd.Length >= 2)
            {
                // All words after A are joined with single spaces, so an operand list split by the
                // parser is restored.
                line = string.Join(" ", cmd, 1, cmd.Length - 1);
            }
            if (string.IsNullOrEmpty(line))
            {
                DebuggerOut("Usage: A [statement]");
                return;
            }

            try
            {
                byte[]? value = null;
                value = machine.cpu.AssembleStatement(line);
                if (value == null)
                {
                    DebuggerOut("A failed!!!");
                    return;
                }

                DebuggerOut($"A return {value.Length} bytes");
                // The bytes are written straight to the console rather than through the logger, so
                // they appear on one line after the prompt.
                Console.Write(" >");
                foreach (byte b in value)
                {
                    Console.Write($"0x{b:X2} ");
                }
                DebuggerOut("");

            }
            catch (Exception e)
            {
                // Any exception from AssembleStatement is caught and printed in full, including
                // its stack trace.
                DebuggerOut("Assembly failed, ex = " + e.ToString());
            }
        }

        /// <summary>
        /// ASM assembles the file and loads the result into memory.
        /// </summary>
        internal void AssembleLoadFile(string[] cmd)
        {
            AssembleFile(cmd, false, true);
        }

        /// <summary>
        /// ASM! assembles only, which checks the source. The output is not loaded.
        /// </summary>
        internal void AssembleValidateFile(string[] cmd)
        {
            AssembleFile(cmd, false, false);
        }

        /// <summary>
        /// Passes the source name and the optional output name to the CPU's assembler. On success
        /// the source text is also handed to the parser, and the bytes are loaded into memory only
        /// when loadToMemory is set.
        /// </summary>
        private bool AssembleFile(string[] cmd, bool saveOutput = false, bool loadToMemory = true)
        {
            string fname = "";
            string pgmFname = "";
            if (cmd.Length >= 2)
            {
                fname = cmd[1];
            }
            if (cmd.Length >= 3)
            {
                pgmFname = cmd[2];  // writeout file
            }

            // With fewer than two words, fname stays empty and the assembler receives an empty
            // name.
            byte[]? res = machine.cpu.AssembleFile(fname, pgmFname);

            if (res==null)
            {
                DebuggerOut("Assembly FAILED!!");
                return false;
            }

            DebuggerOut("Assembled file OK, size = " + res.Length.ToString());
            // Reads the source again from disk so the parser holds the text that was just
            // assembled.
            theParser.SetSourceCode(File.ReadAllText(fname));

            if (loadToMemory)
            {
                machine.cpu.LoadAssemblyOutputToMemory(res);
            }

            return false;
        }

        /// <summary>
        /// The file name comes first, then an optional load address, maximum length and file
        /// offset. A .ASM file is not loaded into memory: its text becomes the parser's source. Any
        /// other file is copied to RAM by LoadToRam.
        /// </summary>
        internal void LoadFile(string[] cmd)
        {

            // Default load address is 1024 (0x0400), which matches the Run400 command.
            UInt32 address = 1024; // Program at 0x0400
            // A maxlen of 0 means the rest of the file, as LoadToRam works it out.
            UInt32 maxlen = 0;
            UInt32 offset = 0;
            string fname = "";

            if (cmd.Length >= 2)
            {
                fname = cmd[1];
            }
            if (cmd.Length >= 3)
            {
                int t = Lib.Numeric.ParseIntValue(cmd[2]);
                if (t < 0)
                {
                    DebuggerOut("Parameter '" + cmd[2] + "' is not a number");
                    return;
                }
                address = (uint)t;
            }
            if (cmd.Length >= 4)
            {
                int t = Lib.Numeric.ParseIntValue(cmd[3]);
                if (t < 0)
                {
                    DebuggerOut("Parameter '" + cmd[3] + "' is not a number");
                    return;
                }
                maxlen = (uint)t;
            }

            if (cmd.Length >= 5)
            {
                int t = Lib.Numeric.ParseIntValue(cmd[4]);
                if (t < 0)
                {
                    DebuggerOut("Parameter '" + cmd[4] + "' is not a number");
                    return;
                }
                offset = (uint)t;
                if (address < 0)
                {
                    offset = 0;
                }
            }

            // The existence check runs before the extension test, so a missing .ASM file gets the
            // same message as any other missing file.
            if (!System.IO.File.Exists(fname))
            {
                DebuggerOut("File " + fname + " doesnt exist!");
                return;
            }

            // ToUpper makes the extension match case-insensitive, so .asm and .Asm are treated the
            // same.
            if (Path.GetExtension(fname).ToUpper() == ".ASM")
            {
                DebuggerOut("Loading source code file: '" + fname + "'");
                string asmData = File.ReadAllText(fname);
                theParser.SetSourceCode(asmData);
                return;
            }

            LoadToRam(fname, address, maxlen, offset);
        }



        /// <summary>
        /// Adds one symbol, then prints whatever GetSymbols returns for that address.
        /// </summary>
        private void AddSymbol(string[] cmd)
        {
            int address = 0;
            string symbol = "";

            if (cmd.Length < 3)
            {
                DebuggerOut("Usage: ADDSYM <address> <symbol>");
                return;
            }

            address = Lib.Numeric.ParseIntValue(cmd[1]);
            if (address < 0)
            {
                DebuggerOut("'" + cmd[1] + "' is not a valid value for <address>");
                return;
            }

            // Only the third word becomes the symbol. Any further words are ignored.
            symbol = cmd[2].Trim();
            machine.cpu.AddSymbol((UInt32)address, symbol);
            string syms = machine.cpu.GetSymbols((uint)address);
            DebuggerOut("Symbols at " + Lib.Numeric.Num2Str(address, 4, false) + " : " + syms);
        }

        private void ClearSymbols(string[] cmd)
        {
            machine.cpu.ClearSymbols();
        }

        /// <summary>
        /// Reads a symbol file line by line and adds one symbol for each line that splits on '='
        /// into a name and a value above zero. The count of symbols added is printed at the end.
        /// </summary>
        private void LoadSymbols(string[] cmd)
        {

            string fname = "";

            if (cmd.Length < 2)
            {
                DebuggerOut("Usage: LOADSYM <filename>");
                return;
            }

            fname = cmd[1];
            if (!System.IO.File.Exists(fname))
            {
                DebuggerOut("File " + fname + " doesnt exist!");
                return;
            }

            DebuggerOut("Loading symbols from file: '" + fname + "'");

            IEnumerable<string> lines = File.ReadLines(fname);

            int cnt = 0;

            foreach (string line in lines)
            {
                if (line.Contains(""))
                {
                    // Symbol lines are "name = value"
                    string[] parts = line.Split("=", StringSplitOptions.None);
                    if (parts.Length > 1)
                    {
                        string sym = parts[0].Trim();
                        int val = Lib.Numeric.ParseIntValue(parts[1]);
                        // Only values above zero are added. A symbol at address 0, or a value
                        // ParseIntValue rejects, is skipped and is not counted.
                        if (val > 0)
                        {
                            machine.cpu.AddSymbol((UInt32)val, sym);
                            cnt++;
                        }
                    }
                }
            }

            DebuggerOut($"Added {cnt} symbols");
        }

        /// <summary>
        /// Prints the CPU's DumpCode listing from the argument address, or from the code cursor if
        /// none is given. The argument is cut to 16 bits, although the cursor is 32-bit.
        /// </summary>
        internal void DissasmDump(string[] cmd)
        {

            UInt32 address = currentAddress;

            if (cmd.Length >= 2)
            {
                address = (UInt16)Lib.Numeric.ParseIntValue(cmd[1]);
            }

            List<string> dic = machine.cpu.DumpCode(address);

            if (dic == null)
            {
                DebuggerOut("No data");
                return;
            }

            foreach (string str in dic)
            {
                DebuggerOut(str);
            }

        }

        /// <summary>
        /// Prints the CPU's opcode table line by line, or 'No data' when the CPU returns none.
        /// </summary>
        internal void DumpOpcodes(string[] cmd)
        {
            bool isillegal = false;
            ConsoleColor col;

            col = Console.ForegroundColor;
            List<string> dic = machine.cpu.DumpOpCodes();

            if (dic == null)
            {
                DebuggerOut("No data");
                return;
            }

            foreach (string str in dic)
            {
                isillegal = false;
                if (str.Contains("ILLEGAL"))
                {
                    isillegal = true;
                }

                DebuggerOut(str);
            }
        }

        /// <summary>
        /// A null list from the CPU prints nothing at all.
        /// </summary>
        internal void ListBreakpoints(string[] cmd)
        {
            List<string> list = machine.cpu.ListBreakpoints();
            if (list != null)
            {
                foreach (string s in list)
                {
                    DebuggerOut(s);
                }
            }

        }

        /// <summary>
        /// The count returned by the CPU picks between the two messages.
        /// </summary>
        internal void ClearAllBreakpoints(string[] cmd)
        {

            int count = machine.cpu.ClearBreakpoints();
            if (count > 0)
            {
                DebuggerOut($"Cleared {count} breakpoints");
            }
            else
            {
                DebuggerOut("No breakpoints to clear");
            }
        }

        /// <summary>
        /// Maps a type word to a breakpoint type, accepting the long or short form without regard
        /// to case. For example, 'w' gives WRITE, 'vr' gives VREAD and '*' gives ALL.
        /// </summary>
        internal BreakpointType ParseBreakpointType(string sType)
        {
            BreakpointType breaktype = BreakpointType.EXEC;

            switch (sType.ToUpper())
            {
                case "READ":
                case "R":
                    breaktype = BreakpointType.READ;
                    break;
                case "WRITE":
                case "W":
                    breaktype = BreakpointType.WRITE;
                    break;
                case "VR":
                case "VIRTUALREAD":
                    breaktype = BreakpointType.VREAD;
                    break;
                case "VW":
                case "VIRTUALWRITE":
                    breaktype = BreakpointType.VWRITE;
                    break;
                case "EXEC":
                case "X":
                    breaktype = BreakpointType.EXEC;
                    break;
                case "LEVEL":
                case "L":
                    breaktype = BreakpointType.LEVEL;
                    break;
                case "ALL":
                case "*":
                    breaktype = BreakpointType.ALL;
                    break;
                default:
                    // Unknown type names fall back to EXEC after a message, so a misspelt type
                    // still adds an execute breakpoint.
                    DebuggerOut("Unknown breakpoint type (" + sType + " defaulting to EXEC");
                    breaktype = BreakpointType.EXEC;
                    break;
            }
            return breaktype;
        }

        /// <summary>
        /// Takes an address, an optional type and an optional description. The description is only
        /// cmd[3], so any later words are dropped.
        /// </summary>
        internal void SetBreakpoint(string[] cmd)
        {
            int address = 0;
            BreakpointType breaktype = BreakpointType.EXEC;
            string desc = string.Empty;

            // An address that cannot be parsed gives a negative value, which is rejected further
            // down.
            if (cmd.Length >= 2)
            {
                // With no argument the breakpoint goes at 0.
                address = Lib.Numeric.ParseIntValue(cmd[1]);
            }

            if (cmd.Length >= 3)
            {
                // The type is parsed before the address is checked, so an unknown type prints its
                // fallback message even when the address then proves invalid.
                breaktype = ParseBreakpointType(cmd[2]);
            }

            if (cmd.Length >= 4)
            {
                desc = cmd[3];
            }

            if (address < 0)
            {
                DebuggerOut("Breakpoint needs valid address");
                return;
            }

            machine.cpu.AddBreakpoint((UInt32)address, breaktype, desc);

            DebuggerOut($"Added breakpoint {breaktype} at {Lib.Numeric.Num2Str(address, 4, false)}");

        }

        /// <summary>
        /// With no type word, EXEC is passed together with the address. The CPU's boolean result
        /// picks the message.
        /// </summary>
        internal void RemoveBreakpoint(string[] cmd)
        {
            int address = 0;
            BreakpointType breaktype = BreakpointType.EXEC;

            if (cmd.Length >= 2)
            {
                address = Lib.Numeric.ParseIntValue(cmd[1]);
            }

            if (cmd.Length >= 3)
            {
                breaktype = ParseBreakpointType(cmd[2]);
            }

            if (address < 0)
            {
                DebuggerOut("Breakpoint needs valid address");
                return;
            }

            if (machine.cpu.RemoveBreakpoint((UInt32)address, breaktype))
            {
                DebuggerOut($"Removed breakpoint {breaktype} at {Lib.Numeric.Num2Str(address, 4, false)}");
            }
            else
            {
                DebuggerOut($"Unable to remove breakpoint {breaktype} at {Lib.Numeric.Num2Str(address, 4, false)}");
            }
        }



        /// <summary>
        /// The number base is global. GetRegs and DumpMemory read it, and ClearMachine resets it to
        /// HEX.
        /// </summary>
        internal void SetHEX(string[] cmd)
        {
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.HEX;
        }
        internal void SetDEC(string[] cmd)
        {
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.DECIMAL;
        }
        internal void SetOCT(string[] cmd)
        {
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.OCTAL;
        }

        #endregion


        #region "ND110 Remote debugger"

        /// <summary>
        /// isConnected is cleared before the attempt, so a failed reconnect leaves every remote
        /// command disconnected, even if an earlier connection had worked.
        /// </summary>
        internal void NDConnect(string[] cmd)
        {

            isConnected = false;

            DebuggerOut("Connecting to ND110 remote debugger...");

            // A new client is built on every call, and any earlier client object is dropped rather
            // than reused.
            client = new ND110Client();

            if (client.Connect())
            {
                DebuggerOut("Connected!");
                isConnected = true;
            }
            else
            {
                DebuggerOut();
                DebuggerOut("Failed to connect!!");

            }
            return;

        }

        /// <summary>
        /// Connects on demand and only when the local machine is an ND-100. Once a connection
        /// succeeds, later calls return at once.
        /// </summary>
        private bool AutoNDConnect()
        {
            // Use remote ND110X debugger instead of local execution			
            if (!(machine is Emulated.Machines.ND.ND100.ND100Machine))
            {
                DebuggerOut("Local machine is not ND100!??");
                return false;
            }

            if (isConnected == true)
            {
                return true;
            }

            if (isConnected == false)
            {
                // NDConnect is given null. It must not read its argument, or this call would fail.
                NDConnect(null);
            }
            if (isConnected == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Steps the local CPU and then the remote by the same count, and compares registers only
        /// once at the end. A difference that appears and disappears during the run is therefore
        /// not seen.
        /// </summary>
        internal void StepCpuND100(string[] cmd)
        {

            if (!AutoNDConnect())
            {
                return;
            }

            // The cast is sound only because AutoNDConnect has already rejected any machine that
            // is not an ND-100.
            CpuND100 _cpu = (CpuND100)machine.cpu;

            UInt16 n = 1;
            if (cmd.Length >= 2)
            {
                // The count is cut to 16 bits, and 0 steps neither side before the comparison.
                n = (UInt16)Lib.Numeric.ParseIntValue(cmd[1]);
            }

            // Step local CPU
            currentAddress = machine.Run(currentAddress, n, false, false, -1, true);


            // Step remote CPU
            client.Step(n, false);

            // Check registers
            CheckRegisters(_cpu);

            setLastCommand(cmd);

        }

        /// <summary>
        /// Pushes the local ND-100 register set to the remote through client.Sync and reports only
        /// a failure.
        /// </summary>
        private void SyncSendCpuND100(string[] cmd)
        {

            if (!AutoNDConnect())
            {
                return;
            }

            CpuND100 _cpu = (CpuND100)machine.cpu;

            if (client.Sync(_cpu.regs) == false)
            {
                DebuggerOut("SYNC failed");
            }

        }

        /// <summary>
        /// Runs n lock-steps of one instruction each and stops at the first mismatch. Any third
        /// word turns on quiet mode, which hides the per-step address line but not the register
        /// differences that CheckRegisters prints.
        /// </summary>
        internal void SyncStepCpuND100(string[] cmd)
        {

            if (!AutoNDConnect())
            {
                return;
            }


            CpuND100 _cpu = (CpuND100)machine.cpu;

            UInt16 n = 1;
            bool QUIET = false;

            if (cmd.Length >= 2)
            {
                // Cut to 16 bits. A count of 0 runs no iteration.
                n = (UInt16)Lib.Numeric.ParseIntValue(cmd[1]);
            }
            if (cmd.Length >= 3)
            {
                // Only the presence of a third word matters. Its value is not read.
                QUIET = true;
            }

            if (!isConnected)
            {
                NDConnect(null);
            }
            if (!isConnected)
            {
                return;
            }

            bool failed = false;

            // Each iteration steps both machines by exactly one instruction and compares, so a
            // difference is caught at the instruction that caused it.
            for (int i = 0; i < n; i++)
            {
                Boolean OK = true;

                // The address is saved before the step so the log can show both the instruction
                // address and the resulting P.
                UInt16 opAddr = (UInt16)currentAddress;

                // Step local CPU
                currentAddress = machine.Run(currentAddress, 1, false, false, -1, true);

                if (QUIET == false)
                {
                    // Shows the address before the step and the P value after it on one line.
                    DebuggerOut("Stepping local address " + Lib.Numeric.Num2Str(opAddr, 4, false) + "  After, P=" + Lib.Numeric.Num2Str(currentAddress,4,false));
                }

                // Step remote CPU
                if (!client.Step(1, _cpu.RtcClockHappened))
                {
                    OK = false;
                }

                // Check registers
                if (!CheckRegisters(_cpu))
                {
                    OK = false;
                }

                if (!OK)
                {

                    failed = true;

                    // i is zero-based, so it counts the instructions that matched before this one
                    // failed.
                    DebuggerOut("Failed to syncstep after " + i.ToString() + " opcodes");
                    break;
                }
            }

            // Saving the command lets a blank line run another batch of the same size.
            setLastCommand(cmd);

        }

        /// <summary>
        /// Returns false if the remote sent no response or any compared register differs.
        /// </summary>
        private bool CheckRegisters(CpuND100 _cpu)
        {
            if (client.LastResponse == null)
            {
                return false;
            }

            // Every register is compared even after a mismatch, so one call reports all differing
            // registers among P, D, B, L, A, T and X.
            bool status = true;

            // Compare registers
            if (_cpu.regs.currentRegisters.P != client.LastResponse.P)
            {
                DebuggerOut("P register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.P, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.P, 4, false));
                status = false;
            }

            if (_cpu.regs.currentRegisters.D != client.LastResponse.D)
            {
                DebuggerOut("D register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.D, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.D, 4, false));
                status = false;
            }

            if (_cpu.regs.currentRegisters.B != client.LastResponse.B)
            {
                DebuggerOut("B register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.B, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.B, 4, false));
                status = false;
            }

            if (_cpu.regs.currentRegisters.L != client.LastResponse.L)
            {
                DebuggerOut("L register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.L, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.L, 4, false));
                status = false;
            }

            if (_cpu.regs.currentRegisters.A != client.LastResponse.A)
            {
                DebuggerOut("A register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.A, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.A, 4, false));
                status = false;
            }

            if (_cpu.regs.currentRegisters.T != client.LastResponse.T)
            {
                DebuggerOut("T register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.T, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.T, 4, false));
                status = false;
            }

            if (_cpu.regs.currentRegisters.X != client.LastResponse.X)
            {
                DebuggerOut("X register differ: Local= " + Lib.Numeric.Num2Str(_cpu.regs.currentRegisters.X, 4, false) + "  Remote: " + Lib.Numeric.Num2Str(client.LastResponse.X, 4, false));
                status = false;
            }

            return status;

        }

        /// <summary>
        /// Reads one remote word at the given address, 0 if none is given, and prints it. The local
        /// machine is not touched.
        /// </summary>
        internal void ReadRemoteMemoryCpuND100(string[] cmd)
        {

            if (!AutoNDConnect())
            {
                return;
            }

            CpuND100 _cpu = (CpuND100)machine.cpu;

            int n = 0;
            if (cmd.Length >= 2)
            {
                n = Lib.Numeric.ParseIntValue(cmd[1]);
            }

            if (!isConnected)
            {
                NDConnect(null);
            }
            if (!isConnected)
            {
                return;
            }

            ushort vv = client.ReadRemoteMemory(n, false, 0, true);

            DebuggerOut($"Read Remote Memory [{Lib.Numeric.Num2Str(n, 4, false)}] => '{Lib.Numeric.Num2Str(vv, 4, false)}'");

            setLastCommand(cmd);

        }

        /// <summary>
        /// Needs both an address and a value, and the value is cut to 16 bits. The client's boolean
        /// result is printed as it is.
        /// </summary>
        internal void WriteRemoteMemoryCpuND100(string[] cmd)
        {

            if (!AutoNDConnect())
            {
                return;
            }

            CpuND100 _cpu = (CpuND100)machine.cpu;

            int n = 0;
            UInt16 v = 0;
            if (cmd.Length >= 3)
            {
                n = Lib.Numeric.ParseIntValue(cmd[1]);
                v = (UInt16)Lib.Numeric.ParseIntValue(cmd[2]);
            }
            else
            {
                DebuggerOut("Usage: <address> <value>");
                return;
            }

            if (!isConnected)
            {
                NDConnect(null);
            }
            if (!isConnected)
            {
                return;
            }

            bool status = client.WriteRemoteMemory(n, v, false, 0, true);

            DebuggerOut($"Wrote '{Lib.Numeric.Num2Str(v, 4, false)}' to Remote Memory [{Lib.Numeric.Num2Str(n, 4, false)}] => {status}");

            setLastCommand(cmd);

        }


        #endregion

        #region "Universal ND Stuff"

        /// <summary>
        /// Turns on the CPU debugger log and sends the logger to the console. The optional level is
        /// set before the confirmation line, so that line reports the new level.
        /// </summary>
        internal void EnableDebugLog(string[] cmd)
        {
            machine.cpu.Debugger.EnableDebugLog();
            Lib.Logger.SetDestination(Logger.LogDestination.DESTCONSOLE);
            if (cmd.Length >= 2)
            {
                // The level argument is cast straight to the LogLevel enum without a range check.
                Lib.Logger.SetLogLevel((Logger.LogLevel)Lib.Numeric.ParseIntValue(cmd[1]));
            }

            Lib.Logger.Dbg("Enabled CONSOLE logging. Level = " + Lib.Logger.GetLogLevel().ToString());
        }

        /// <summary>
        /// Like DebugLog, but writing to a file unless a third argument chooses another
        /// destination. The level and the destination are both applied before the confirmation line
        /// is written.
        /// </summary>
        internal void EnableTraceDebugLog(string[] cmd)
        {
            machine.cpu.Debugger.EnableDebugLog();
            // Trace logging writes to a file by default. A third argument picks another
            // destination by its numeric value.
            Lib.Logger.SetDestination(Logger.LogDestination.DESTFILE);
            if (cmd.Length >= 2)
            {
                Lib.Logger.SetLogLevel((Logger.LogLevel)Lib.Numeric.ParseIntValue(cmd[1]));
            }
            if (cmd.Length >= 3)
            {
                Lib.Logger.SetDestination((Logger.LogDestination)Lib.Numeric.ParseIntValue(cmd[2]));
            }

            Lib.Logger.Dbg($"Enabled TRACE logging. Level = " + Lib.Logger.GetLogLevel().ToString() + " Destination = " + Lib.Logger.GetDestination().ToString());
        }

        /// <summary>
        /// Turns off the CPU debugger log and sets the logger destination to none.
        /// </summary>
        internal void DisableDebugLog(string[] cmd)
        {
            machine.cpu.Debugger.DisableDebugLog();
            Lib.Logger.SetDestination(Logger.LogDestination.DESTNONE);
            Lib.Logger.Dbg("Disabled logging");
        }


        /// <summary>
        /// Clear the emulator and CPU
        /// </summary>
        private void ClearMachine()
        {
            // With no machine loaded nothing is changed, so the number base keeps its current
            // value.
            if (machine == null)
            {
                return;
            }
            // Clearing the machine also resets the number base to HEX, so each new machine starts
            // in hex.
            machine = null;

            // Reset display presentation
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.HEX;

        }

        /// <summary>
        /// Only records the environment. It takes effect for the next machine created, because
        /// every initializer passes currentMachineEnvironment to the constructor.
        /// </summary>
        private void SetEnvGraphics(string[] cmd)
        {
            SetEnvironent(EmulatedMachines.Machine.MachineEnvironment.GRAPHICS);
        }

        private void SetEnvConsole(string[] cmd)
        {
            SetEnvironent(EmulatedMachines.Machine.MachineEnvironment.GRAPHICS);
        }


        private void SetEnvironent(EmulatedMachines.Machine.MachineEnvironment env)
        {
            currentMachineEnvironment = env;
        }

        private void SetConfigParam(string[] cmd)
        {
            if (machine == null)
            {
                return;
            }

            string fname;
            string pname;
            int l = cmd.Length;

            // One word lists the settings, two reads one, and three or more set one; words after
            // the third are ignored.
            switch (cmd.Length)
            {
                case 1:
                    // List available configurations
                    foreach (string ss in machine.ListConfig())
                    {
                        DebuggerOut(ss);
                    }
                    break;

                case 2:
                    // Get the current config parameter
                    pname = cmd[1];
                    string v = machine.GetConfig(pname);
                    // If GetConfig returns null or an empty string, nothing is printed, so an
                    // unknown name gives no message.
                    if (!string.IsNullOrEmpty(v))
                    {
                        DebuggerOut(pname + " = " + v);
                    }
                    break;

                // SET PARAM VALUE
                case 3:
                default:
                    pname = cmd[1];
                    string v2 = cmd[2];
                    machine.SetConfig(pname, v2);
                    break;
            }

        }



        /// <summary>
        /// Initialize machine, possibly clear an existing one
        /// </summary>
        private void InitializeMachine(MachineBase m)
        {
            // Clear already existing machine
            ClearMachine();
            machine = m;
            // The cursor starts at the new CPU's reset PC.
            currentAddress = machine.cpu.CpuRegisters.PC;

            // A machine with an empty title is set up without any message.
            if (!string.IsNullOrEmpty(m.WindowTitle))
            {
                DebuggerOut();
                DebuggerOut("Initialized machine " + m.WindowTitle);
            }
        }

        /// <summary>
        /// Initialize PDP-11
        /// </summary>
        private void InitializePDP11(string[] cmd)
        {
            // ClearMachine runs here and again inside InitializeMachine. The second call finds
            // machine null and returns.
            ClearMachine();

            if (cmd.Length >= 2)
            {
                // The first argument, trimmed, is a configuration name for the constructor.
                // Without it, an empty string is passed.
                string machineconfig = cmd[1].Trim();
                InitializeMachine(new Emulated.Machines.Digital.PDP11.PDP11Machine(currentMachineEnvironment, machineconfig));
            }
            else
            {
                InitializeMachine(new Emulated.Machines.Digital.PDP11.PDP11Machine(currentMachineEnvironment, ""));
            }


        }

        /// <summary>
        /// Initialize ND100
        /// </summary>
        private void InitializeND100(string[] cmd)
        {
            // Same pattern as the PDP-11: an optional trimmed configuration name, or an empty
            // string.
            ClearMachine();

            if (cmd.Length >= 2)
            {
                string machineconfig = cmd[1].Trim();
                InitializeMachine(new Emulated.Machines.ND.ND100.ND100Machine(currentMachineEnvironment, machineconfig));
            }
            else
            {
                InitializeMachine(new Emulated.Machines.ND.ND100.ND100Machine(currentMachineEnvironment, ""));
            }
        }

        private void Initialize6809(string[] cmd)
        {
            // The simple machines take no configuration and always pass an empty string. Their
            // initializers rely on InitializeMachine alone to clear the previous machine.
            InitializeMachine(new Machine6809(currentMachineEnvironment, ""));
        }

        private void InitializeDragon32(string[] cmd)
        {
            InitializeMachine(new Dragon32Machine(currentMachineEnvironment, ""));
        }
        internal void InitializeDragon64(string[] cmd)
        {
            InitializeMachine(new Dragon64Machine(currentMachineEnvironment, ""));
        }
        private void Initialize68000(string[] cmd)
        {
            InitializeMachine(new Machine68000(currentMachineEnvironment, ""));
        }

        internal void InitializeZ80(string[] cmd)
        {
            InitializeMachine(new MachineZ80(currentMachineEnvironment, ""));
        }
        internal void InitializeZ80CPM(string[] cmd)
        {
            InitializeMachine(new GenericZ80Machine(currentMachineEnvironment, ""));
        }
        internal void InitializeTiki100(string[] cmd)
        {
            InitializeMachine(new Tiki100Machine(currentMachineEnvironment, ""));
        }
        internal void InitializeZXSpectrum(string[] cmd)
        {
            InitializeMachine(new SpeccyMachine(currentMachineEnvironment, ""));

        }

        internal void InitializeZ80_ND3201(string[] cmd)
        {
            InitializeMachine(new ND3201Machine(currentMachineEnvironment, ""));
        }

        internal void InitializeGeneric8080(string[] cmd)
        {
            InitializeMachine(new Emulated.Machines.Intel.Generic8080.Generic8080Machine(currentMachineEnvironment, ""));
        }

        internal void InitializeGeneric8085(string[] cmd)
        {
            // Uses the 8080 machine class with the configuration string '8085'.
            InitializeMachine(new Emulated.Machines.Intel.Generic8080.Generic8080Machine(currentMachineEnvironment, "8085"));
        }

        internal void InitializeGenericTDV2200(string[] cmd)
        {
            InitializeMachine(new TDV2200Machine(currentMachineEnvironment, ""));
        }
        internal void InitializeGeneric8086(string[] cmd)
        {
            InitializeMachine(new Generic8086Machine(currentMachineEnvironment, ""));
        }

        internal void InitializeGenericRisc(string[] cmd)
        {
            InitializeMachine(new GenericRiscV(currentMachineEnvironment, ""));
        }

        internal void InitializeTerminalEmu(string[] cmd)
        {
            // Takes an optional configuration name in the same way as the PDP-11 and ND-100
            // initializers.
            if (cmd.Length >= 2)
            {
                string machineconfig = cmd[1].Trim();
                InitializeMachine(new TerminalEmuMachine(currentMachineEnvironment, machineconfig));
            }
            else
            {
                InitializeMachine(new TerminalEmuMachine(currentMachineEnvironment, ""));
            }
        }

        internal void Initialize6502(string[] cmd)
        {
            InitializeMachine(new Machine6502(currentMachineEnvironment, ""));
        }

        internal void InitializeVic20(string[] cmd)
        {
            InitializeMachine(new Vic20Machine(currentMachineEnvironment, ""));
        }

        internal void Vic20Diag(string[] cmd)
        {
        }

        internal void InitializeC64(string[] cmd)
        {
            InitializeMachine(new C64Machine(currentMachineEnvironment, ""));
        }

        internal void C64Diag(string[] cmd)
        {
        }
        internal void C64CART(string[] cmd)
        {
        }

        internal void C64LOAD(string[] cmd)
        {

            // Needs at least two words, because the file name is read from cmd[1] without a length
            // check.
            LoadC64Prog(cmd[1]);
        }

        internal void InitializeC128(string[] cmd)
        {
            InitializeMachine(new C128Machine(currentMachineEnvironment, ""));
        }

        internal void InitializeBBC(string[] cmd)
        {
            InitializeMachine(new EmulatedMachines.AcornBBC.BBCMachine(currentMachineEnvironment, ""));
        }

        internal void InitializeAppleII(string[] cmd)
        {
            InitializeMachine(new AppleIIMachine(currentMachineEnvironment, ""));
        }

        internal void Reset(string[] cmd)
        {
            machine.Reset();
            // After the reset, the code cursor follows the CPU's new PC.
            currentAddress = machine.cpu.CpuRegisters.PC;
        }

        internal void ResetRun(string[] cmd)
        {
            // The console is hooked after reset and before running from the reset vector, so the
            // program's I/O goes to this terminal.
            machine.Reset();
            machine.HookConsole();
            // The address returned when the run ends becomes the code cursor.
            currentAddress = machine.ResetRun(-1, -1);
        }

        internal void Run(string[] cmd)
        {
            UInt32 address = currentAddress;

            if (cmd.Length >= 2)
            {
                int vv = Lib.Numeric.ParseIntValue(cmd[1]);
                // A negative parse falls back to the code cursor instead of stopping the command.
                if (vv >= 0)
                {
                    address = (UInt32)vv;
                }
            }
            doRun(address);
        }

        internal void RunContinue(string[] cmd)
        {
            // The halt flag must be cleared, or the CPU would stop again at once at the same
            // address.
            machine.cpu.CpuRegisters.ClearHalt();
            doRun(currentAddress);
        }


        internal void Run400(string[] cmd)
        {
            // Fixed start address, matching LoadFile's default load address.
            doRun(0x0400);
        }
        private void doRun(UInt32 address)
        {

            // Create a stopwatch and make a timing test
            Stopwatch stopwatch = new Stopwatch();
            // The stopwatch brackets only the Run call, so the reported milliseconds cover the
            // time until the machine returns.
            stopwatch.Start();

            // Run the code and return the end address (HALT)
            currentAddress = machine.Run(address);

            stopwatch.Stop();
            DebuggerOut($"Execution Time: {stopwatch.ElapsedMilliseconds} ms");


        }


        /// <summary>
        /// Copies file bytes to consecutive byte addresses through WriteMemory, starting at
        /// address. It returns true whenever the file exists, and the printed count tells whether
        /// any byte was actually read.
        /// </summary>
        private bool LoadToRam(string fname, UInt32 address, UInt32 maxlen = 0, UInt32 offset = 0)
        {
            if (!File.Exists(fname))
            {
                DebuggerOut("File " + fname + " doesnt exist");
                return false;
            }

            DebuggerOut($"Reading file {fname} into memory address 0x{address:X4}, maxlen = {maxlen}, offset={offset}");

            int count = 0;
            using (FileStream fsi = File.OpenRead(fname))
            {
                // The offset is applied before the length default is worked out. The default is
                // the file length minus the offset. For example, a 1000-byte file at offset 200
                // loads 800 bytes.
                fsi.Seek(offset, SeekOrigin.Begin);
                // With an offset past the end of the file, ReadByte returns -1 at once and 'Failed
                // to load file!!' is printed.
                if (maxlen == 0)
                {
                    // Load the rest of the file
                    maxlen = (UInt32)fsi.Length;
                    maxlen -= offset;
                }

                // The read loop ends at end of file or at maxlen, whichever comes first.
                int b = fsi.ReadByte();
                while (b >= 0)
                {
                    count++;
                    machine.cpu.Memory.WriteMemory(address++, (byte)b);
                    b = fsi.ReadByte();
                    // The count is checked after each write, so at least one byte is written even
                    // when maxlen is 1.
                    if (count >= maxlen)
                    {
                        break;
                    }
                }
            }

            if (count > 0)
            {
                DebuggerOut($"Read {count} bytes");
            }
            else
            {
                DebuggerOut("Failed to load file!!");
            }
            return true;
        }

        /// <summary>
        /// Reads the whole file and hands it, with the ROM type, to the CPU's LoadRom. The start
        /// address and length of the returned memory block are printed.
        /// </summary>
        private MemoryBase LoadRom(string fname, MemoryType type)
        {
            DebuggerOut("Reading ROM file " + fname);
            if (!File.Exists(fname))
            {
                DebuggerOut("File doesnt exist!");
                return null;
            }

            MemoryBase romm;

            byte[] data = File.ReadAllBytes(fname);
            DebuggerOut($"Read {data.Length} bytes");
            // Returns null if the file is missing or the CPU refuses the ROM.
            romm = machine.cpu.LoadRom(type,data);
            if (romm != null) {
                // The printed end is StartAddress plus Length.
                DebuggerOut($"Loaded ROM {type.ToString()} into memory {romm.StartAddress:X4}-{romm.StartAddress + romm.Length:X4}");
            } else {
                DebuggerOut("Failed to load ROM into memory");
            }
            return romm;
        }


        public void LoadC64Prog(string fname)
        {
            // Any machine other than a C64 is rejected before the file is even looked at.
            if (!(machine is C64Machine))
            {
                DebuggerOut("Works only on a C64 machine");
                return;
            }

            DebuggerOut("Reading file " + fname);
            if (!File.Exists(fname))
            {
                // A missing file is reported on standard error, not through the logger.
                Console.Error.WriteLine("File doesnt exist!");
                return;
            }

            // The whole file, including the two load-address bytes, goes to
            // LoadByteArrayProgramToRAM. Reading data[0] and data[1] afterwards needs a file of at
            // least two bytes.
            byte[] data = File.ReadAllBytes(fname);
            DebuggerOut($"Read {data.Length} bytes");
            ((C64Machine)machine).LoadByteArrayProgramToRAM(data, data.Length, true);
            // The first two bytes of a PRG file are its little-endian load address, printed high
            // byte first.
            DebuggerOut($"Loaded PRG into memory ${data[1]:X2}{data[0]:X2}");
        }

        /// <summary>
        /// Loads the whole file through the CPU's Load at a 16-bit address. The load address is
        /// printed in hex.
        /// </summary>
        private void LoadBin(string fname, ushort address)
        {
            DebuggerOut("Reading file " + fname);
            if (!File.Exists(fname))
            {
                Console.Error.WriteLine("File doesnt exist!");
                return;
            }

            byte[] data = File.ReadAllBytes(fname);
            DebuggerOut($"Read {data.Length} bytes");
            machine.cpu.Load(data, address);
            DebuggerOut($"Loaded into memory offset {address:X4}");
        }

        /// <summary>
        /// Writes text as ASCII bytes to the open stream, or to the console when fs is null.
        /// DumpOct uses it so that one code path serves both destinations.
        /// </summary>
        public void DumpOut(string message, FileStream fs)
        {

            if (fs != null)
            {
                // Write to disc
                byte[] tmpSource;
                tmpSource = System.Text.Encoding.ASCII.GetBytes(message);
                fs.Write(tmpSource, 0, tmpSource.Length);
            }
            else
            {
                // Write to console
                DebuggerOut(message);
            }
        }

        internal void DumpOct(string[] cmd)
        {
            FileStream fso = null;
            FileStream fsi = null;

            try
            {
                // Usage is printed from inside the try, so the streams are still closed by the
                // code after the catch.
                if (cmd.Length < 2)
                {
                    DebuggerOut("Usage: '" + cmd[0] + "' [fileName] {outfile}");
                    return;
                }

                string fname = cmd[1];
                string fnameout = "";
                if (cmd.Length >= 3)
                {
                    fnameout = cmd[2];
                    fso = System.IO.File.OpenWrite(fnameout);
                    DebuggerOut("Opening stream write " + fnameout);
                }

                fsi = System.IO.File.OpenRead(fname);
                fsi.Seek(0, SeekOrigin.Begin);
                var length = fsi.Length;

                // The length given is the file size in bytes, not a count of words.
                DumpOut(@"MEMORY 0 " + Numeric.Num2Str((UInt32)length, 4, Numeric.NumericPresentation.Octal, true) + "\r\n", fso);

                // No line ending follows, so the first word is written on the same line as 'LOOK
                // MEMORY 0/' when output goes to a file.
                DumpOut("LOOK MEMORY 0/", fso);

                int hi = fsi.ReadByte();
                int lo = fsi.ReadByte();

                int cnt = 0;

                // The loop needs both bytes of a word; -1 from ReadByte marks end of file.
                while (lo >= 0 && hi >= 0)
                {

                    // Words are read big-endian, high byte first. A trailing odd byte is dropped.
                    int v = (hi << 8) | lo;
                    cnt++;
                    DumpOut($"" + Numeric.Num2Str((UInt32)v, 4, Numeric.NumericPresentation.Octal, true) + "\r\n", fso);
                    hi = fsi.ReadByte();
                    lo = fsi.ReadByte();
                }

                DumpOut($".\r\n", fso);
                DumpOut("\r\n", fso);

                var dossname = Path.GetFileNameWithoutExtension(fname);
                var ext = Path.GetExtension(fname);
                var attr = dossname;
                // The DUMP name is the base name plus ':' and the extension without its dot.
                if (!string.IsNullOrEmpty(ext))
                {
                    // For example, 'boot.bin' gives 'boot:bin'. A name with no extension is used
                    // on its own.
                    attr = attr + ":" + ext.Substring(1);
                }

                DumpOut($"@DUMP \"" + attr + "\" 0 1", fso);

                // The count is of whole words, so a file with an odd length counts one byte fewer
                // than half its size.
                DebuggerOut($"Dumped {cnt} words");
            }
            catch (Exception ex)
            {
                DebuggerOut($"Failed: " + ex.Message);
            }
            // The streams are closed here rather than in finally. This still runs after an
            // exception, because the catch handles every exception.
            if (fso != null)
            {
                fso.Close();
                fso.Dispose();
            }
            if (fsi != null)
            {
                fsi.Close();
                fsi.Dispose();
            }

        }

        /// <summary>
        /// With one file name, opens it as a NORD file system image and prints its contents. With a
        /// second name, that entry is read out of the image and written to disk under the same
        /// name.
        /// </summary>
        internal void LoadDIR(string[] cmd)
        {
            if (cmd.Length < 2)
            {
                DebuggerOut("Usage: '" + cmd[0] + "' [fileName]");
                return;
            }

            string fname = cmd[1];

            NordFileSystem fs = new NordFileSystem();
            if (cmd.Length > 2)
            {
                string dname = cmd[2];
                // The entry is looked up with the untrimmed name. Trimming affects only the output
                // file name.
                Stream? fsi = fs.ReadNordFile(fname, dname);
                dname = dname.Trim();

                // Exported files go to the folder E beside the program.
                string outdir = Path.Combine(AppContext.BaseDirectory, "E");
                Directory.CreateDirectory(outdir);
                string outname = Path.Combine(outdir, dname);
                if (fsi == null)
                {
                    DebuggerOut($"Unable to export {dname}");
                    return;
                }

                // Any existing file is deleted first, because FileMode.CreateNew throws if the
                // file exists.
                if (System.IO.File.Exists(outname))
                {
                    System.IO.File.Delete(outname);
                }
                FileStream fso = new FileStream(outname, FileMode.CreateNew);

                DebuggerOut($"Creating file [{outname}]");

                // Rewinds the stream before copying, so the full entry is exported whatever
                // position ReadNordFile left it at.
                fsi.Seek(0, System.IO.SeekOrigin.Begin);
                fsi.CopyTo(fso);

                DebuggerOut($"Exported {fso.Length} bytes!");

                fso.Close();
                fso.Dispose();
                return;
            }
            else
            {
                // InitializeFromFile decides whether the listing or a failure message is printed.
                if (fs.InitializeFromFile(fname))
                {
                    var res = fs.DumpContents();
                    DebuggerOut(res);
                }
                else
                {
                    DebuggerOut($"Failed to initialize NordFileSystem from {fname}");
                }
            }

            fs.Dispose();
        }

        /// <summary>
        /// Logs the BPUN header, writes the data bytes into memory from Address*2 onward, and moves
        /// PC to the boot address. A checksum mismatch is logged, but the data is still loaded.
        /// </summary>
        private void bpun2Mem(BPUN bpun)
        {
            Emulated.Lib.Logger.Dbg($"BPUN load OK");

            Emulated.Lib.Logger.Dbg($"--- Bootstrapper ---");
            Emulated.Lib.Logger.Dbg($"Start: {Lib.Numeric.Num2Str(bpun.Start,4,false)}");
            Emulated.Lib.Logger.Dbg($"Boot: {Lib.Numeric.Num2Str(bpun.Boot,4,false)}");

            Emulated.Lib.Logger.Dbg($"--- Data ---");
            Emulated.Lib.Logger.Dbg($"Address: {Lib.Numeric.Num2Str(bpun.Address,4,false)}");
            Emulated.Lib.Logger.Dbg($"Count: {Lib.Numeric.Num2Str(bpun.Count,4,false)}");
            // Compares the stored checksum with the value BPUN calculated and shows both when they
            // differ.
            string crc = "[OK]";
            if (bpun.Checksum != bpun.CalculatedChecksum)
            {
                crc = $"[CRC ERROR != {Lib.Numeric.Num2Str(bpun.CalculatedChecksum, 4, false)}]";
            }
            Emulated.Lib.Logger.Dbg($"Checksum: {Lib.Numeric.Num2Str(bpun.Checksum,4,false)} {crc}");
            Emulated.Lib.Logger.Dbg($"Action: {Lib.Numeric.Num2Str(bpun.Action,4,false)}");

            Emulated.Lib.Logger.Dbg($"FloMon: {bpun.IsFloMon}");

            if (bpun.Code!=null)
            {
                bpun.Code.Seek(0, SeekOrigin.Begin);

                int b = bpun.Code.ReadByte();

                UInt32 cnt = 0;
                // BPUN addresses count 16-bit words, and memory is written in bytes, so the start
                // is doubled and the expected byte count is Count * 2.
                UInt32 start = bpun.Address * 2;

                while (b>=0)
                {
                    // For example, Address 0x0100 puts the first byte at 0x0200 and the next at
                    // 0x0201.
                    UInt32 offset = cnt + start;
                    machine.cpu.Memory.WriteMemory(offset, (byte)b);

                    b = bpun.Code.ReadByte();
                    cnt++;
                }

                // PC and both display cursors move to the boot address only when code was present,
                // so a BPUN with no code leaves them unchanged.
                machine.cpu.CpuRegisters.PC = (UInt16)bpun.Boot;
                currentAddress = machine.cpu.CpuRegisters.PC;
                currentMemAddress = machine.cpu.CpuRegisters.PC;

                // The length check runs after loading, so a stream that is too short or too long
                // is reported but its bytes stay in memory.
                if (cnt != bpun.Count*2)
                {
                    Emulated.Lib.Logger.Dbg("Transfer of BPUN code to memory failed with unexpected length", Logger.LogLevel.LOGERROR);
                }
            }
            else
            {
                Emulated.Lib.Logger.Dbg("No code in the DATA segment", Logger.LogLevel.LOGERROR);
            }


        }

        /// <summary>
        /// Parsing is done by BPUN.LoadBPUN. Only a file that parses reaches memory.
        /// </summary>
        internal void LoadBPUN(string[] cmd)
        {

            if (cmd.Length < 2)
            {
                DebuggerOut("Usage: '" + cmd[0] + "' [fileName]");
                return;
            }

            string fname = cmd[1];

            BPUN bpun = new BPUN();

            if (bpun.LoadBPUN(fname))
            {

                bpun2Mem(bpun);

            }
            else
            {
                Emulated.Lib.Logger.Dbg("BPUN load failed", Logger.LogLevel.LOGERROR);
            }

        }

        /// <summary>
        /// Writes a PROG file's one or two banks into ND-100 virtual memory word by word, bank 1
        /// through PAGE0 and bank 2 through PAGE1. PC and both cursors are set after bank 1, so an
        /// end-of-file inside bank 2 returns with PC already moved.
        /// </summary>
        internal void LoadProg(string[] cmd)
        {

            if (cmd.Length < 2)
            {
                DebuggerOut("Usage: '" + cmd[0] + "' [fileName]");
                return;
            }

            string fname = cmd[1];

            PROG prog = new PROG();

            if (prog.LoadPROG(fname))
            {
                Emulated.Lib.Logger.Dbg($"PROG load OK");
                Emulated.Lib.Logger.Dbg($"StartAddress        : {Lib.Numeric.Num2Str(prog.StartAddress,4,false)}");
                Emulated.Lib.Logger.Dbg($"RestartAddress      : {Lib.Numeric.Num2Str(prog.RestartAddress,4,false)}");
                Emulated.Lib.Logger.Dbg($"Banks               : {Lib.Numeric.Num2Str(prog.Banks,4,false)}");
                Emulated.Lib.Logger.Dbg($"--- Code ---");
                Emulated.Lib.Logger.Dbg($"First Address Bank 1 : {Lib.Numeric.Num2Str(prog.FirstAddressBank1,4,false)}");
                Emulated.Lib.Logger.Dbg($"Last Address Bank  1 : {Lib.Numeric.Num2Str(prog.LastAddressBank1,4,false)}");
                Emulated.Lib.Logger.Dbg($"First Address Bank 2 : {Lib.Numeric.Num2Str(prog.FirstAddressBank2,4,false)}");
                Emulated.Lib.Logger.Dbg($"Last Address Bank  2 : {Lib.Numeric.Num2Str(prog.LastAddressBank2,4,false)}");

                int w;
                UInt32 p = prog.FirstAddressBank1;
                // Bank 1 data starts at byte 0x200 of the PROG file, after a 512-byte header.
                prog.Code.Seek(0x0200, SeekOrigin.Begin);
                // Bank addresses are inclusive, hence the +1. For example, first 0x0100 and last
                // 0x01FF make 256 words.
                uint wlen = (prog.LastAddressBank1 - prog.FirstAddressBank1) + 1;
                Emulated.Lib.Logger.Dbg($"Loading bank 1.. {wlen} words");
                while (wlen > 0)
                {
                    w = prog.ReadWord(prog.Code);
                    if (w < 0)
                    {
                        // wlen counts down, so the number shown is the number of words still
                        // missing, not the position reached.
                        Emulated.Lib.Logger.Dbg($"[ERROR] Unexpected EOF at word {wlen}");
                        return;
                    }
                    (machine.cpu as CpuND100).WriteVirtualMemory(p, (ushort)w, CpuND100.PageTable.PAGE0, Emulated.HW.ND.CPU.ND100.CpuND100.WriteMode.WORD);
                    p++;
                    wlen--;
                }

                machine.cpu.CpuRegisters.PC = (UInt16)prog.StartAddress;
                currentAddress = machine.cpu.CpuRegisters.PC;
                currentMemAddress = machine.cpu.CpuRegisters.PC;

                // Only a Banks value of exactly 2 loads the second bank. Any other value loads
                // bank 1 only.
                if (prog.Banks == 2)
                {
                    p = prog.FirstAddressBank2;
                    wlen = prog.LastAddressBank2 - prog.FirstAddressBank2 + 1;
                    Emulated.Lib.Logger.Dbg($"Loading bank 2.. {wlen} words");
                    // Bank 2 data sits 128 KiB (131072 bytes) past the start of bank 1.
                    prog.Code.Seek(512 + 131072, System.IO.SeekOrigin.Begin);
                    while (wlen > 0)
                    { 
                        w = prog.ReadWord(prog.Code);
                        if (w < 0)
                        {
                            Emulated.Lib.Logger.Dbg($"[ERROR] Unexpected EOF at word {wlen}");
                            return;
                        }
                        (machine.cpu as CpuND100).WriteVirtualMemory(p, (ushort)w, CpuND100.PageTable.PAGE1, Emulated.HW.ND.CPU.ND100.CpuND100.WriteMode.WORD);
                        p++;
                        wlen--;
                    }
                }
            }
            else
            {
                Emulated.Lib.Logger.Dbg("PROG load failed", Logger.LogLevel.LOGERROR);
            }

        }

        /// <summary>
        /// Checks only that the file exists. The device name is passed to the machine exactly as
        /// typed.
        /// </summary>
        internal void AttachDeviceFile(string[] cmd)
        {
            if (cmd.Length < 3)
            {
                DebuggerOut("Usage: '" + cmd[0] + "' [device] [fileName]");
                return;
            }
            string fname = cmd[2];
            if (!System.IO.File.Exists(fname))
            {
                DebuggerOut("File '" + fname + "' doesnt exist");
                return;
            }

            // The device name is cmd[1] and the file is cmd[2], so the order of the arguments
            // matters.
            machine.AttachDeviceFile(cmd[1], fname);
        }

        /// <summary>
        /// Asks the machine to load the named device's bootstrapper and then runs from the entry
        /// address it returns. A negative entry means the load failed.
        /// </summary>
        internal void BootDevice(string[] cmd)
        {
            if (cmd.Length < 2)
            {
                DebuggerOut("Usage: '" + cmd[0] + "' [device]");
                return;
            }

            int entry = machine.LoadBootStrapperFromDevice(cmd[1]);
            // The run that follows casts the entry to 16 bits and stores the address where it
            // stops as the code cursor.
            if (entry < 0)
            {
                DebuggerOut("Boot from '" + cmd[1] + "' failed");
                return;
            }

            // Any argument after the device name loads the bootstrapper without starting it.
            if (cmd.Length > 2)
            {
                // Dont auto start
                return;
            }
            // Run the loaded bootstrapper
            currentAddress = machine.Run((ushort)entry);
        }

        /// <summary>
        /// Parses the whole tape image in memory block by block and writes data bytes straight to
        /// CPU memory. The entry address comes from an empty block, and if several appear the last
        /// one wins.
        /// </summary>
        internal void LoadPapertape(string[] cmd)
        {
            if (cmd.Length < 2)
            {
                DebuggerOut("Usage: '" + cmd[0] + "' <fname.ptap>");
                return;
            }
            string fname = cmd[1];
            if (!System.IO.File.Exists(fname))
            {
                DebuggerOut("File '" + fname + "' doesnt exist");
                return;
            }

            byte[] data = File.ReadAllBytes(fname);

            DebuggerOut($"Loading papertape from file '{fname}', size = {data.Length}");

            int c;
            int state = 0;
            int len = 0;
            int block_len = 0;
            int skippedcount = 0;
            int addr = 0;

            int cksum = 0;
            UInt32 entr = 0;

            int idx = 0;
            // Every byte passes through the state machine exactly once. There is no backtracking
            // after a failed lead.
            while (idx < data.Length)
            {
                c = data[idx++];

                // Paper-tape block parser as a state machine. 0 waits for a 0x01 lead byte, 1
                // needs a 0x00 after it, 2 and 3 read a little-endian block length, 4 and 5 read a
                // little-endian load address, 6 stores data bytes and 7 checks the checksum byte.
                // Every byte of the block, checksum included, goes into an 8-bit running sum that
                // must end at zero.
                switch (state)
                {
                    case 0:
                        // normal_state
                        cksum = 0;
                        // The checksum is cleared for every byte scanned while searching, so bytes
                        // before the lead byte never count.
                        if (c == 1)
                        {
                            state = 1;
                            // len counts the header bytes read so far, starting with the lead
                            // byte.
                            len = 1;
                            cksum += c;
                            cksum &= 0xff;
                        }
                        break;
                    case 1:
                        // Any byte other than 0x00 after the 0x01 lead drops back to searching. A
                        // lone 0x01 inside garbage therefore starts no block.
                        if (c != 0)
                        {
                            state = 0;
                        }
                        else
                        {
                            state = 2;
                            len += 1;
                            cksum += c;
                            cksum &= 0xff;
                        }
                        break;
                    case 2:
                        // size_first_byte
                        block_len = c;
                        state = 3;
                        cksum += c; cksum &= 0xFF;
                        len += 1;
                        break;
                    case 3:
                        // size_second_byte
                        block_len |= (c << 8);
                        // Block length counts the six header bytes, so this is the number of data
                        // bytes. For example, length 0x0010 (16) leaves 10 data bytes.
                        skippedcount = block_len - 6;
                        state = 4;
                        cksum += c; cksum &= 0xFF;
                        len += 1;
                        break;
                    case 4:
                        // addr_first_byte
                        addr = c;
                        cksum += c; cksum &= 0xFF;
                        state = 5;
                        len += 1;
                        break;
                    case 5:
                        // addr_second_byte
                        addr |= (c << 8);
                        // For example, address bytes 0x00 then 0x10 give 0x1000.
                        state = 6;
                        cksum += c; cksum &= 0xFF;
                        len += 1;

                    // At this point len is 6 (header bytes read). A declared length below 6 cannot
                    // hold its own header, so the block is dropped and scanning resumes.
                    if (len > block_len)
                    {
                        // tape_misize_err
                        string a = Emulated.Lib.Numeric.Num2Str((UInt16)addr,4,false);
                        DebuggerOut($"Skipping mis-sized block with addr = {a}, size={block_len}", Logger.LogLevel.LOGERROR);
                        state = 0;
                    }
                    else if (skippedcount == 0)
                    {
                        // empty_blk_state
                        entr = (UInt32)addr;
                        // An empty block carries the entry address instead of data. Its checksum
                        // byte is not checked, because state 0 scans it as a possible lead byte.
                        DebuggerOut($"Empty block with addr ={Emulated.Lib.Numeric.Num2Str((UInt16)addr,4,true)}, size={block_len}", Logger.LogLevel.LOGINFO);
                        state = 0;
                    }
                    else
                    {
                        DebuggerOut($"Starting data block with addr={Emulated.Lib.Numeric.Num2Str((UInt16)addr,4,true)}, block_byte_size={block_len}, databyte_count={skippedcount}", Logger.LogLevel.LOGINFO);
                    }
                    break;
                    case 6:
                        // data_state
                        machine.cpu.Memory.WriteMemory((ushort)addr, (byte)c);
                        cksum += c;
                        cksum &= 0xFF;
                        // The write casts addr to 16 bits, so data running past 0xFFFF wraps
                        // around to address 0.
                        addr++;
                        len++;
                        // The state changes once len reaches the declared size, so exactly
                        // block_len - 6 data bytes are stored before the checksum byte.
                        if (len >= block_len)
                        {
                            state = 7;
                        }
                        break;
                    case 7:
                    // chsum_state
                    cksum += c;
                        cksum &= 0xFF;
                        // An 8-bit sum that comes back to zero means the block is intact.
                        if (cksum != 0)
                        {
                            // A checksum error is only reported. The block's bytes are already in
                            // memory and stay there.
                            DebuggerOut($"Checksum error chsum = 0x{cksum:X}", Logger.LogLevel.LOGERROR);
                        }
                        else
                        {
                            DebuggerOut($"Block end with correct checksum", Logger.LogLevel.LOGINFO);
                        }
                        cksum = 0;
                        state = 0;
                        break;
                }
            }

            // If the tape has no empty block, entr stays 0 and execution would start at address 0.
            currentAddress = (UInt16)entr;
            DebuggerOut($"entry_address=" + Emulated.Lib.Numeric.Num2Str((UInt16)entr, 4, true));

        }


        /// <summary>
        /// Sends the words after '-' to SIMH as one line, then ticks the server once.
        /// </summary>
        internal void SimhPassThrough(string[] cmd)
        {
            showSimHLog = true;
            if (srv == null)
            {
                DebuggerOut("Server not running");
                return;
            }

            if (srv.ClientCount() == 0)
            {
                DebuggerOut("SIMH not connected");
                return;
            }

            if (cmd.Length <= 1)
            {
                DebuggerOut("SIMH no data to send");
                return;
            }

            for (int i = 1; i < cmd.Length; i++)
            {
                // Arguments are sent one by one, each followed by a space, and the line is closed
                // with a carriage return. This rebuilds the command as SIMH expects it.
                srv.SendData(0, cmd[i] + " ");
            }
            srv.SendData(0, "\r");

            NetworkServerClockTick();

        }

        /// <summary>
        /// Sends the text plus a carriage return to client 0. Before SimhListen has created the
        /// server, it does nothing.
        /// </summary>
        internal void SendCommand(string cmd)
        {
            if (srv == null)
            {
                return;
            }
            srv.SendData(0, cmd);
            srv.SendData(0, "\r");
        }


        /// <summary>
        /// Creates the server, attaches the handlers and the parser, and starts listening. The
        /// machine must already exist and must be a PDP-11.
        /// </summary>
        internal void SimhListen(string[] cmd)
        {
            if (srv != null)
            {
                DebuggerOut("Server already running");
                return;
            }

            showSimHLog = true;

            // The cast throws if the current machine's CPU is not a PDP-11. The SIMH commands only
            // apply to a PDP-11 machine.
            pdpCPU = (CpuPDP11)machine.cpu;

            srv = new NetworkServer();
            // The handlers are attached before StartServer is called.
            srv.OnConnected += Srv_OnConnected;
            srv.OnReceivedString += Srv_OnReceivedString;

            simhParser = new SimhParser();

            // One client at most; the passthrough and command senders always write to client index
            // 0.
            srv.StartServer("192.168.1.92", 1337, 1, TextEncoding.ASCII);

            NetworkServerClockTick();

        }

        /// <summary>
        /// Runs for each string received from SIMH and ticks the server again at the end.
        /// </summary>
        private void Srv_OnReceivedString(ConnectInfo ci, string data)
        {
            if (showSimHLog == true)
            {
                DebuggerOutC(data??"");
            }

            // Every received string goes to the parser, even when its display is muted, so
            // register values stay current.
            simhParser.ParseString(data);
            NetworkServerClockTick();
        }

        private void Srv_OnConnected(ConnectInfo ci)
        {
            // Marks the connection as handled and gives it device index 0, the index that every
            // SendData call here uses.
            ci.Handled = true;
            ci.DeviceIDReference = 0;
            DebuggerOut("SIMH connected");

            // The server is polled 100 times so the connection settles before the start command is
            // sent to SIMH.
            for (int i = 0; i < 100; i++)
            {
                NetworkServerClockTick();
            }

            SendCommand("./pdp11");

        }

        /// <summary>
        /// Writes R0 to R7 from the local PDP-11 into SIMH with one DE command per register.
        /// </summary>
        internal void SimhSyncSend(string[] cmd)
        {
            // SIMH's echo of each DE command is muted while registers are pushed, and shown again
            // afterwards.
            showSimHLog = false;

            // Send parameters from our system to SIMH

            string s;
            // Eight registers R0 to R7 are taken by index from the PDP-11 register name table, so
            // that table's order sets which name each value is sent under.
            for (int r = 0; r < 8; r++)
            {
                // SimhSyncSend and SimhSync read pdpCPU, which only SimhListen assigns. SimhStart
                // must be run first.
                s = Emulated.HW.DEC.CPU.PDP11.Registers.registerName[r];
                int val = pdpCPU.regs.R[r];

                SendCommand("DE " + s + " " + Lib.Numeric.Num2Str(val, 4, false));

            }

            showSimHLog = true;

        }

        /// <summary>
        /// Asks SIMH for its registers, waits ten ticks, then logs each of the eight registers and
        /// the PSW that differ from the local CPU. Neither side is changed.
        /// </summary>
        internal void SimhSync(string[] cmd)
        {
            if (simhParser == null)
            {
                return;
            }
            showSimHLog = false;
            SendCommand("EX R0-R5,PC,SP,PSW");
            // Ten ticks give SIMH's EX reply time to reach the parser before the values are
            // compared.
            for (int i = 0; i < 10; i++)
            {
                NetworkServerClockTick();
            }

            string s = "";
            for (int r = 0; r < 8; r++)
            {
                s = Emulated.HW.DEC.CPU.PDP11.Registers.registerName[r];
                int valSimh = simhParser.GetRegValue(s);
                int valCore = pdpCPU.regs.R[r];
                if (valCore != valSimh)
                {
                    Lib.Logger.Dbg($"{s} CORE[{Lib.Numeric.Num2Str(valCore, 4, false)}] != SIMH [{Lib.Numeric.Num2Str(valSimh, 4, false)}]");
                }
            }
            // The PSW is compared separately because it is not among the eight R entries, and it
            // is read locally through ReadPSW.
            UInt16 valSimhPSW = (UInt16)simhParser.GetRegValue("PSW");
            UInt16 valCorePSW = pdpCPU.regs.ReadPSW();
            if (valCorePSW != valSimhPSW)
            {
                Lib.Logger.Dbg($"PSW CORE[{Lib.Numeric.Num2Str(valCorePSW, 4, false)}] != SIMH [{Lib.Numeric.Num2Str(valSimhPSW, 4, false)}]");
            }
            showSimHLog = true;

        }

        /// <summary>
        /// Lock-steps SIMH and the local PDP-11. Each pass steps SIMH, requests its registers and
        /// one memory word, steps the local CPU by the same amount, then compares. The first
        /// argument is a step count, where zero or less runs until a mismatch. The optional second
        /// argument is a chunk size.
        /// </summary>
        internal void SimhStepSync(string[] cmd)
        {
            showSimHLog = false;
            // steps only records whether the count was positive, and repeat counts the passes
            // left.
            int steps = 1;
            int repeat = 1;
            // tries counts register mismatches in the current pass. Any non-zero value ends the
            // loop.
            int tries = 0;

            bool showregerrors = false;

            int stepsize = 0;
            if (cmd.Length > 1)
            {
                // int.Parse throws on a non-decimal argument. Unlike the other commands, this one
                // does not go through Numeric.ParseIntValue.
                int stepCount = int.Parse(cmd[1]);
                if (stepCount > 0)
                {
                    Lib.Logger.Dbg($"Number of steps = {stepCount}");
                    steps = stepCount;
                    repeat = stepCount;

                }
                else
                {
                    steps = -1;
                    Lib.Logger.Dbg("Will run until no-sync");
                }
            }
            if (cmd.Length > 2)
            {
                // A chunk size above zero makes SIMH and the local CPU each run that many
                // instructions before the registers are compared.
                stepsize = int.Parse(cmd[2]);
            }

            do
            {
                // Both mismatch markers are cleared at the start of every pass.
                tries = 0;
                showregerrors = false;

                if (stepsize > 0)
                {
                    SendCommand($"STEP {stepsize}");
                }
                else
                {
                    SendCommand("STEP");
                }

                // Registers and that one memory word are requested right after the SIMH step. The
                // ticks below give the reply time to arrive and be parsed before the values are
                // read.
                SendCommand("EX R0-R5,PC,SP,PSW,157106");
                for (int i = 0; i < 4; i++)
                {
                    NetworkServerClockTick();
                }

                // A HALT left over from an earlier run would stop the local step at once and
                // desynchronise the two CPUs.
                machine.cpu.CpuRegisters.ClearHalt();

                if (stepsize > 0)
                {
                    Lib.Logger.Dbg($"{Lib.Numeric.Num2Str(currentAddress, 4, false)} ChunkStepping {stepsize}");
                    currentAddress = machine.Run(currentAddress, stepsize, false, false, -1, true);
                }
                else
                {
                    currentAddress = machine.Run(currentAddress, 1, false, false, -1, true);
                }

                // 56902 is the decimal form of octal 157106, the location requested from SIMH in
                // the EX command just above. Both sides must name the same word for the comparison
                // to mean anything.
                UInt16 valCore = pdpCPU.Memory.ReadMemoryW(56902);
                int valSimh = simhParser.GetMemValue(56902);
                // A memory mismatch is only logged. It does not add to tries, so the loop goes on.
                if (valCore != valSimh)
                {
                    Lib.Logger.Dbg($"157106 CORE[{Lib.Numeric.Num2Str(valCore, 4, false)}] != SIMH [{Lib.Numeric.Num2Str(valSimh, 4, false)}]");
                }

                string s = "";
                for (int r = 0; r < 8; r++)
                {
                    s = Emulated.HW.DEC.CPU.PDP11.Registers.registerName[r];
                    int regVal = simhParser.GetRegValue(s);
                    int coreVal = pdpCPU.regs.R[r];
                    if (coreVal != regVal)
                    {
                        Lib.Logger.Dbg($"{s} CORE[{Lib.Numeric.Num2Str(coreVal, 4, false)}] != SIMH [{Lib.Numeric.Num2Str(regVal, 4, false)}]");
                        tries += 1;
                        if (s == "PC")
                        {
                            showregerrors = true;
                        }
                    }

                    // This runs inside the register loop, after each register. When the first
                    // mismatch found is PC, registers are fetched from SIMH again, because the
                    // earlier reply may not have been parsed yet.
                    if (tries == 1 & showregerrors)
                    {
                        if (simhParser.GetRegValue("PC") != pdpCPU.regs.R[7])
                        {
                            SendCommand("EX R0-R5,PC,SP,PSW,157106");
                            for (int i = 0; i < 4; i++)
                            {
                                NetworkServerClockTick();
                            }
                        }
                    }
                    // The PSW is compared inside the register loop, so a PSW difference is logged
                    // up to eight times per pass and never adds to tries.
                    UInt16 valSimhPSW = (UInt16)simhParser.GetRegValue("PSW");
                    UInt16 valCorePSW = pdpCPU.regs.ReadPSW();
                    if (valCorePSW != valSimhPSW)
                    {
                        Lib.Logger.Dbg($"PSW CORE[{Lib.Numeric.Num2Str(valCorePSW, 4, false)}] != SIMH [{Lib.Numeric.Num2Str(valSimhPSW, 4, false)}]");
                    }


                }

                // A step count of zero or less sets steps to -1, so repeat never decreases. The
                // loop then runs until a register mismatch makes tries non-zero.
                if (steps > 0)
                {
                    repeat--;
                }

            } while (repeat > 0 && tries == 0);

            showSimHLog = true;
            // Only a PC mismatch reports FAILED. Mismatches in other registers end the loop but
            // still print OK.
            if (!showregerrors)
            {
                Lib.Logger.Dbg($"OK, TotalInstructions: {pdpCPU.regs.TotalInstructionsExecuted}");
            }
            else
            {
                Lib.Logger.Dbg($"FAILED. TotalInstructions:  {pdpCPU.regs.TotalInstructionsExecuted}");
            }
        }

        /// <summary>
        /// Drives the server by one tick. It does nothing while srv is null, so callers need not
        /// check first.
        /// </summary>
        public void NetworkServerClockTick()
        {
            if (srv != null)
            {
                srv.ClockTick();
            }
        }

        #endregion

    }
    #endregion
}
