/*
 * Emulates the PDP-11 processor core. On each clock tick it either counts down the cycles left for
 * the current instruction or, at an instruction boundary, does the following in order: takes a
 * pending interrupt or deferred trap, fetches and decodes the next opcode, resolves its operands,
 * executes it and writes the result back. Every memory access goes through the virtual read and
 * write methods. These check breakpoints, translate the address with mapVirtualToPhysical and send
 * the physical address either to CPU-internal registers or to MachineMemory. Trap pushes the old
 * PSW and PC and loads a new pair from the vector. Serious traps also throw CPUException, which
 * ExecuteOneClockCycle catches, so the rest of that instruction is skipped. Operand state,
 * trapPSW, TrapFlags and the MMU registers in regs tie the fetch, store, fault and trap paths
 * together.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;

namespace Emulated.HW.DEC.CPU.PDP11
{
    public partial class CpuPDP11 : CpuBase
    {
        /// <summary>
        /// Holds all processor state: R0-R7 (R6 is the stack pointer, R7 the PC), PSW, MMU, FPP,
        /// run state and the per-instruction operand fields. Every method here, Instructions and
        /// DisAssembler share this one object.
        /// </summary>
        public Registers regs;
        public Instructions instructions;
        /// <summary>
        /// Turns fetched instructions into the assembly text used in trace lines and in the Running
        /// log.
        /// </summary>
        private DisAssembler disassembler;
        private CodeDumper codedumper;

        private enum SystemBoardType
        {
            Type_0 = 0,
            Type_1 = 1,
            Type_2 = 2,
            Type_3 = 3,
            Type_4 = 4,
            Type_5 = 5,
        }

        /// <summary>
        /// Values are negative, and Trap compares them numerically. Any reason from RED (-4) up to
        /// PANIC (-1) makes Trap throw CPUException. Lower values such as FAULT, TRACE and
        /// INTERRUPT only throw when a non-zero fault address is passed.
        /// </summary>
        public enum TrapReason
        {
            UNKNOWN = -100,
            PANIC = -1,
            ABORT = -2,
            ILLEGAL = -3,
            RED = -4,
            YELLOW = -5,
            FAULT = -6,
            TRACE = -7,
            HALT = -8,
            OPCODE = -9,
            INTERRUPT = -10,
        }

        /// <summary>
        /// Bit 16 is ORed onto a 16-bit virtual address to mark a data-space access.
        /// mapVirtualToPhysical turns it into page numbers 8-15, or strips it when the MMR3 bit for
        /// the active mode is clear. I_SPACE adds no bit.
        /// </summary>
        public const int D_SPACE = 0x10000;
        public const int I_SPACE = 0;

        /// <summary>
        /// Each vector is the byte address of a two-word pair. Trap reads the new PC at the vector
        /// and the new PSW at vector+2, both in data space after switching to MMU mode 0.
        /// </summary>
        public const ushort TRAP_UNDEFINED = 0;
        public const ushort TRAP_BUS = 4;
        public const ushort TRAP_ILL = 8;
        public const ushort TRAP_TRC = 12;
        public const ushort TRAP_IOT = 16;
        public const ushort TRAP_PF = 20;
        public const ushort TRAP_EMT = 24;
        public const ushort TRAP_TRAP = 28;
        public const ushort TRAP_PAR = 76;
        public const ushort TRAP_PIRQ = 160;
        public const ushort TRAP_FPE = 164;
        public const ushort TRAP_MMU = 168;

        internal Dictionary<uint, iomapper> IoMapperDictionary = new Dictionary<uint, iomapper> { };

        private readonly uint DEFAULT_SYSID = 0x02dF;

        /// <summary>
        /// Type_5 shifted left by 4 gives 0x50.
        /// </summary>
        private uint DEFAULT_SYSTEM_TYPE = (ushort)SystemBoardType.Type_5 << 4;


        /// <summary>
        /// Trap builds its exception text with reason.ToString(), not with this table.
        /// </summary>
        public readonly string[] TrapReasons =
       {
        "UNKNOWN",  // UNKNOWN=-100
        "PANIC",    // PANIC=-1
        "ABORT",    // ABORT=-2
        "ILLEGAL",  // ILLEGAL=-3  
        "RED",      // RED=-4
        "YELLOW",   // YELLOW=-5
        "FAULT",    // FAULT=-6
        "TRACE",    // TRACE=-7
        "HALT",     // HALT=-8
        "OPCODE",   // OPCODE=-9
        "INTERRUPT" //INTERRUPT=-10
    };

        /// <summary>
        /// Always throws, so a CPU can only be built through the constructor that takes a
        /// MachineMemory.
        /// </summary>
        public CpuPDP11()
        {
            // You need to specify the memory when creating this object.
            throw new Exception("Cannot be initialized without Memory");
        }

        /// <summary>
        /// Forces the memory to little-endian before anything reads it. Registers is created before
        /// Instructions and DisAssembler because both receive it. The numeric presentation is set
        /// through the Numeric class itself, so all later Num2Str output is octal. The trace header
        /// columns match the string built by FormatTraceLine.
        /// </summary>
        public CpuPDP11(MachineMemory mem, CpuType cpuType)
        {
            mem.SetEndian(Endian.LittleEndian);
            this.DataMemoryWidth = DataMemoryWidth.Bit16;
            this.MemoryAddressBits = 24;
            this.Memory = mem;
            this.regs = new Registers(cpuType);
            this.instructions = new Instructions(this, regs, mem);
            this.disassembler = new DisAssembler(this, regs, mem, instructions);
            InitializeIOMapper(cpuType);
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.Octal;
            SetCpuTraceHeader("__PC__  __SP__  _PSW__ |MMU|__SRC__ __DST__ |     __PC__     OPCODE                   |  ASSEMBLY");
            AttachCpuRegisters(this.regs);
        }

        /// <summary>
        /// Stamps the text with the current PC. It writes to the log only at Running level and to
        /// the CPU trace only when tracing is on, so the call costs nothing when both are off.
        /// </summary>
        public void AddTextTrace(string txt)
        {
            if (Logger.IsLogEnabled(Logger.LogLevel.Running))
            {
                Logger.Log(txt + ", CPU at " + Numeric.Num2Str(regs.PC,4), Logger.LogLevel.Running, 0, false);
            }

            if (CpuTraceEnabled)
            {
                ExecutionTrace ins = new ExecutionTrace();
                ins.PC = this.regs.PC;
                ins.Text = FormatTraceLine(regs.PC, txt);
                CpuTrace(ins);
            }
        }

        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            return disassembler.Disassemble(address, endAddress);
        }

        public override List<string> DumpCode(uint startAddress)
        {
            return this.codedumper.DumpCode(startAddress);
        }

        public override List<string> DumpOpCodes()
        {
            return instructions.DumpOpCodes();
        }

        /// <summary>
        /// Runs one tick, then ExecuteClockOut, and returns the PC. A pending RESET state is
        /// switched to RUN. A single step also wakes a halted CPU, so the debugger can step past a
        /// HALT.
        /// </summary>
        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
            if (regs.runState == Registers.STATE.RESET)
            {
                regs.runState = Registers.STATE.RUN;
            }
            if (IsStepping && regs.runState == Registers.STATE.HALT)
            {
                regs.runState = Registers.STATE.RUN;
            }

            try
            {
                // A tick that only counts down cycles leaves the PC unchanged. When stepping, one
                // extra tick is given in that case, so a step usually shows progress.
                uint pc = regs.PC;
                TickCpu();
                if (IsStepping && pc == regs.PC)
                {
                    TickCpu();
                }
            }
            catch (CPUException cpuexp)
            {
                // A CPUException is raised only after Trap has loaded the handler PC, or halted on
                // PANIC. Logging it and carrying on is therefore enough; the throw only served to
                // abandon the rest of the faulting instruction.
                if (Logger.IsLogEnabled(Logger.LogLevel.Running))
                {
                    Logger.Log($"CPU Exception : V:{Numeric.Num2Str(cpuexp.VectorAddress, 4)}  A:{Numeric.Num2Str(cpuexp.MemoryAddress, 4)} {cpuexp.Description} @PC:{Numeric.Num2Str(regs.PC, 4)}  Error:{Numeric.Num2Str( regs.CPUError,4)}", Logger.LogLevel.Running);
                }
            }
            catch (Exception exp)
            {
                Logger.Dbg("Unexpected PDP11 CPU exception: " + exp.ToString(), Logger.LogLevel.ERROR, false);
                // Any other exception is logged at ERROR level and passed on to the caller.
                throw exp;
            }
            this.ExecuteClockOut();

            return regs.PC;
        }

        /// <summary>
        /// Lays out PC, SP (R6), PSW, MMU relocation on or off, and the source and destination
        /// addresses to match the header set in the constructor. An address of zero prints as
        /// blanks, so it cannot be told apart from "no operand".
        /// </summary>
        internal string FormatTraceLine( uint PC, string text)
        {
            string trace;
            string MMR0;
            string srcStr;
            string dstStr;
            MMR0 = "OFF";
            if (regs.MMU.MMR0_RelocationEnabled)
            {
                MMR0 = "ON ";
            }
            trace = $"{Numeric.Num2Str(PC, 4)} {Numeric.Num2Str(regs.R[6], 4)} {Numeric.Num2Str(regs.ReadPSW(), 4)}|{MMR0}|";

            srcStr = "       ";
            if (regs.SourceAddressAbsolute != 0)
            {
                srcStr = Numeric.Num2Str((uint)regs.SourceAddressAbsolute, 4);
            }

            dstStr = "       ";
            if (regs.DestinationAddressAbsolute != 0)
            {
                dstStr = Numeric.Num2Str((uint)regs.DestinationAddressAbsolute,4);
            }

            return $"{trace}{srcStr} {dstStr} | {text}";
        }

        /// <summary>
        /// Work happens only when Cycles is 0, at an instruction boundary. Otherwise the tick just
        /// decrements Cycles. For example, an instruction with 3 cycles runs on the first tick and
        /// leaves Cycles at 2; the next two ticks bring it to 0, and the fourth tick fetches the
        /// next opcode.
        /// </summary>
        private void TickCpu()
        {
            ExecutionTrace trace = null;

            if (regs.Cycles == 0)
            {
                // A halted CPU does nothing at a boundary except set Crashed. StopCpu and a PANIC
                // trap put it in this state.
                if (regs.runState == Registers.STATE.HALT)
                {
                    regs.Crashed = true;
                    return;
                }
                // Interrupts are taken before deferred traps. If the handler's first instruction
                // holds an execution breakpoint, the tick stops there before running it. Otherwise
                // the same tick goes on to execute that instruction.
                if (CheckForInterrupts())
                {

                    if (IsBreakpoint(regs.PC, BreakpointType.Execution))
                    {
                        Logger.Dbg("Hit breakpoint at " + Numeric.Num2Str(regs.PC, 4) + " after interrupt", Logger.LogLevel.Debugger);
                        return;
                    }
                }
                if (CheckDeferredTraps())
                {
                    if (IsBreakpoint(regs.PC, BreakpointType.Execution))
                    {
                        Logger.Dbg("Hit breakpoint at " + Numeric.Num2Str(regs.PC, 4) + " after CheckDeferredTraps", Logger.LogLevel.Debugger);
                        return;
                    }
                }
                // Flags are cleared only after interrupts and deferred traps have been delivered.
                // TRAP_TF is then re-armed from the PSW T bit, so the trace trap fires at the next
                // boundary, after this instruction has run.
                regs.TrapFlags.ClearTrapFlags();
                regs.TrapFlags.TRAP_TF = regs.PSW_TraceTrapEnabled;
                // MMR1 starts empty and MMR2 gets the address of the opcode about to run. An MMU
                // abort during this instruction can then report where it happened and which
                // registers were changed.
                if (regs.MMU.MMR0_UpdateAllowed)
                {
                    regs.MMU.MMR1 = 0;
                    regs.MMU.MMR2 = (ushort)regs.R[7];
                }

                regs.ClearRegsBeforeNextOpcode();

                uint prevPC = regs.PC;
              
                if (CpuTraceEnabled)
                {
                    trace = new ExecutionTrace();
                    trace.PC = prevPC;
                }

                regs.TotalInstructionsExecuted++;

                // The fetch goes through the MMU like any other read. A fault here throws before
                // the PC is advanced.
                ushort oc = ReadWordByVirtualAddress(regs.PC);

                regs.fetched = instructions.DecodeOpCode(oc);
                regs.PC += 2;

                // for floating trap PC after fetch of opcode
                regs.FPP.fppInstructionPC = regs.PC;

                // A null decode means the opcode is not in the instruction table. Cycles is forced
                // to 0 so the next tick starts the next boundary at the trap handler.
                if (regs.fetched == null)
                {
                    regs.Cycles = 0;
                    if (CpuTraceEnabled)
                    {
                        this.AddTextTrace($"Illegal opcode {Numeric.Num2Str(oc, 4)} at {Numeric.Num2Str((regs.PC) - 2, 4)} - Ticks={regs.TotalInstructionsExecuted}");
                    }

                    // Unknown opcodes in 0xF000-0xFFFF are reported as floating-point errors with
                    // code 2 via fppTrap. All other unknown opcodes raise the illegal-instruction
                    // trap through vector 8.
                    if ((oc >= 0xF000) && (oc <= 0xFFFF))
                    {
                        fppTrap(2); // FIS
                    }
                    else
                    {
                        Trap(TRAP_ILL, CpuTrapFlags.Flag.NONE, TrapReason.ILLEGAL, 0);
                    }
                    return;
                }


                // Cycles is set before the operands are resolved and the instruction runs, so the
                // count stands even if a later trap throws out of this method.
                regs.Cycles = regs.fetched.instruction.Cycles;

                // Operands are resolved after the "before" dump and before the CPU trace line. The
                // trace therefore shows the computed source and destination addresses, and any
                // autoincrement or autodecrement of registers has already happened.
                DumpTrace(regs.fetched, prevPC);
                PerformFetchOperation();

                //// populate CPU execution trace
                if (CpuTraceEnabled)
                {
                    trace.OpCodeName = regs.fetched.Instruction.OpCodeName;
                    trace.OpCode = regs.fetched.OpCode;

                    string txt = "";
                    disassembler.DissasmLine(regs.fetched, prevPC, out txt);

                    trace.Text = FormatTraceLine(prevPC,txt);

                    CpuTrace(trace);
                }

                // Execute the instruction
                regs.fetched.Instruction.Execute();

                // The result is written only after Execute. An instruction can then read and
                // modify DestinationValue, and a fault during the write leaves the registers as
                // Execute set them.
                StoreCalculatedData();
                DumpTrace(regs.fetched, prevPC, true);
            }
            // Decrementing even on the tick that executed means an instruction with Cycles = 1
            // takes exactly one tick.
            if (regs.Cycles > 0)
            {
                regs.Cycles--;
            }
        }

        /// <summary>
        /// Logs the instruction and register state before execution (with the "=&gt;" prefix and
        /// its disassembly) or after it (with "&lt;="). This happens only when Running logging is
        /// on, a debugger is attached with DebugLogEnabled, and the address is not ROM unless
        /// DebugROM is set.
        /// </summary>
        private void DumpTrace(FetchedInstruction doc, uint address, bool afterExecution = false)
        {
            string lineOut;
            string interuptStatus;
            ushort psw;
            ushort mmr0;
            string sourceDump;
            string destinationDump;

            if (!Logger.IsLogEnabled(Logger.LogLevel.Running))
            {
                return;
            }
            if (this.Debugger == null)
            {
                return;
            }
            if (Debugger.DebugLogEnabled == false)
            {
                return;
            }
            if ((Debugger.DebugROM == false) && Memory.IsROM(address))
            {
                return;
            }
            string txt ="";
            if (!afterExecution) { 
                disassembler.DissasmLine(doc, address,out txt);
                Logger.Log(txt, Logger.LogLevel.Running);
            }
            
            psw = regs.ReadPSW();
            mmr0 = regs.MMU.MMR0;
            interuptStatus = regs.CalculateFlagsAsString();
            sourceDump = "";
            // Memory names are filled in only when DebugLogEnabled is on, and the fromTo line
            // below skips a part whose name is empty.
            if (regs.SourceReadFlag && (regs.fetched.SourceOperand != null))
            {
                if (regs.fetched.SourceOperand.mode == AdressingMode.Register)
                {
                    sourceDump = "Fetched SRC value: " + Numeric.Num2Str(regs.SourceValue,4, true) + " from " + regs.SourceMemoryName;
                }
                else
                {
                    sourceDump = $"Fetched SRC value: {Numeric.Num2Str(regs.SourceValue,4,true)} from {Numeric.Num2Str(regs.SourceAddressAbsolute,4,true)} [{regs.SourceMemoryName}]";
                }
            }

            // DestinationReadFlag is set only when PerformFetchOperation preloaded the
            // destination. Instructions that only write their destination show no "Fetched DST"
            // part.
            if (regs.DestinationReadFlag)
            {
                if (sourceDump.Length > 0)
                {
                    sourceDump += ", ";
                }

                if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
                {
                    sourceDump += "Fetched DST value: " + Numeric.Num2Str(regs.DestinationFetchedValue,4, true) + " from " + regs.DestinationMemoryName;
                }
                else
                {
                    sourceDump += $"Fetched DST value: {Numeric.Num2Str(regs.DestinationFetchedValue,4, true)} from {Numeric.Num2Str(regs.DestinationAddressAbsolute, 4,true)} [{regs.DestinationMemoryName}]";
                }
            }

            destinationDump = "";
            if (regs.DestinationStoredFlag)
            {
                if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
                {
                    destinationDump = $"Stored value: {Numeric.Num2Str(regs.DestinationValue,4, true)} to [{regs.DestinationMemoryName}]";
                }
                else
                {
                    destinationDump = $"Stored value: {Numeric.Num2Str(regs.DestinationValue,4, true)} to {Numeric.Num2Str(regs.DestinationAddressAbsolute, 4,true)} [{regs.DestinationMemoryName}]";
                }
            }

            if ((sourceDump.Length > 0) && (destinationDump.Length > 0))
            {
                sourceDump += " ";
            }

            // A destination-only instruction gets "!" as its source name in PerformFetchOperation.
            // That non-empty marker is what lets its source part reach this line.
            string fromTo = "";
            if (sourceDump.Length > 0)
            {
                if (regs.SourceMemoryName.Length > 0)
                {
                    fromTo += sourceDump;
                }
            }
            if (destinationDump.Length > 0)
            {
                if (regs.DestinationMemoryName.Length > 0)
                {
                    fromTo += " => " + destinationDump;
                }
            }

            // The before-execution line also carries the remaining cycles and the
            // executed-instruction count. The after-execution line shows only registers, flags,
            // PSW and MMR0.
            if (!afterExecution)
            {
                lineOut = "=> ";
                for (int ri = 0; ri < 8; ri++)
                {
                    lineOut += Registers.registerName[ri] + ":" + Numeric.Num2Str(regs.R[ri],4) + " ";
                }
                lineOut += $"[{interuptStatus} P:{Numeric.Num2Str(psw,4)} M:{Numeric.Num2Str(mmr0,4)}] Cycles:{regs.cycles} Instructions:{regs.TotalInstructionsExecuted}  ";
            }
            else
            {
                // Dump Cpu status after execution
                lineOut = "<= ";
                for (int ri = 0; ri < 8; ri++)
                {
                    lineOut += Registers.registerName[ri] + ":"  + Numeric.Num2Str(regs.R[ri],4) + " ";
                }
                lineOut += $"[{interuptStatus} P:{Numeric.Num2Str(psw,4)} M:{Numeric.Num2Str(mmr0,4)}]";
            }

            Logger.Log(lineOut, Logger.LogLevel.Running);

            if (fromTo.Length > 0)
            {
                Logger.Log(fromTo, Logger.LogLevel.Running);
            }
        }
        /// <summary>
        /// ResetUnibusDevices raises OnResetUnibus for every subscribed device. With no subscribers
        /// the call does nothing.
        /// </summary>
        public delegate void ResetUnibus();
        public event ResetUnibus OnResetUnibus;
        public void ResetUnibusDevices()
        {
            OnResetUnibus?.Invoke();
        }
        /// <summary>
        /// Takes effect at the next instruction boundary, where TickCpu sets Crashed instead of
        /// fetching. A single step from ExecuteOneClockCycle sets the state back to RUN.
        /// </summary>
        public void StopCpu()
        {
            regs.runState = Registers.STATE.HALT;
        }

        /// <summary>
        /// RESET also resets the registers and drops every queued interrupt. NMI and IRQ only set
        /// the flag. Any other IrqType is ignored.
        /// </summary>
        public override void SetIrqFlag(IrqType type)
        {
            switch (type)
            {
                case IrqType.RESET:
                    regs.SetIrqFlag(IrqType.RESET);
                    regs.ResetRegs();
                    regs.interruptQueue.Clear();
                    break;
                case IrqType.NMI:
                    regs.SetIrqFlag(IrqType.NMI);
                    break;
                case IrqType.IRQ:
                    regs.SetIrqFlag(IrqType.IRQ);
                    break;
            }
        }

        /// <summary>
        /// Resolves the operands of the fetched instruction into the regs fields that Execute and
        /// StoreCalculatedData use. Register side effects of the addressing modes happen here,
        /// once, before Execute. The two floating-point operand types are skipped, and their
        /// operand fields are left as they are.
        /// </summary>
        internal void PerformFetchOperation()
        {
            if ((regs.fetched.Instruction.instrType == InstrType.FloatingPointOneOperand) ||
               (regs.fetched.Instruction.instrType == InstrType.FloatingPointRegisterOperand))
            {
                return;
            }

            regs.AddressRelative = 0;
            regs.DestinationValue = 0;
            regs.DestinationFetchedValue = 0;
            regs.SourceValue = 0;
            regs.SourceMemoryName = "";
            regs.DestinationMemoryName = "";
            regs.SourceAddressAbsolute = 0;
            regs.DestinationAddressAbsolute = 0;

            // The source is resolved before the destination. Index and relative modes read their
            // extension word at R7 and advance it, and the source's extension word comes first in
            // the instruction stream.
            if (regs.fetched.Instruction.HasSource)
            {
                regs.SourceAddressAbsolute = CalculateAbsoluteAddress(isSource: true);

                // In register mode the value is masked to 8 or 16 bits, and the address field is
                // overwritten with that value so the trace shows the register contents. For
                // example, MOVB R1 with R1=0x1234 gives SourceValue 0x34.
                if (regs.fetched.SourceOperand.mode == AdressingMode.Register)
                {
                    regs.SourceValue = regs.R[regs.fetched.SourceOperand.register_addr] & (regs.fetched.Instruction.ByteWide ? 0xFF : 0xFFFF);
                    regs.SourceAddressAbsolute = regs.SourceValue;
                    regs.SourceMemoryName = Registers.registerName[(int)regs.fetched.SourceOperand.register_addr] ?? "";
                }
                else
                {
                    // A negative address is the -1 that CalculateAbsoluteAddress returns for a
                    // missing operand; no memory is read in that case.
                    if (regs.SourceAddressAbsolute >= 0) { 
                        if (Debugger.DebugLogEnabled)
                        {
                            regs.SourceMemoryName = GetMemoryNameV((uint)regs.SourceAddressAbsolute, false);
                        }

                        if (regs.fetched.Instruction.ByteWide)
                        {
                            regs.SourceValue = ReadByteByVirtualAddress((uint)regs.SourceAddressAbsolute);
                            regs.SourceMemoryName += "(B)";
                        }
                        else
                        {
                            regs.SourceValue = ReadWordByVirtualAddress((uint)regs.SourceAddressAbsolute);
                        }
                    }
                }

                regs.SourceReadFlag = true;
            }

            if (regs.fetched.Instruction.HasDestination)
            {
                // A branching instruction keeps the computed target in AddressRelative and reads
                // no memory. Otherwise the destination is read here only when
                // PreloadDestinationValue asks for it, such as for read-modify-write instructions.
                regs.DestinationAddressAbsolute = CalculateAbsoluteAddress(false);

                // Check for Branching Instruction:
                if (regs.fetched.Instruction.instrType == InstrType.Branching)
                {
                    // PreloadDestinationValue must be false for this instruction type:
                    regs.AddressRelative = regs.DestinationAddressAbsolute;
                }
                else if (regs.fetched.Instruction.PreloadDestinationValue)
                {
                    if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
                    {
                        regs.DestinationValue = regs.R[regs.fetched.DestinationOperand.register_addr] & (regs.fetched.Instruction.ByteWide ? 0xFF : 0xFFFF);
                        regs.DestinationAddressAbsolute = regs.DestinationValue;
                        regs.DestinationMemoryName = Registers.registerName[(int)regs.fetched.DestinationOperand.register_addr] ?? "";
                        regs.DestinationReadFlag = true;
                    }
                    else
                    {
                        if (Debugger.DebugLogEnabled)
                        {
                            regs.DestinationMemoryName = GetMemoryNameV((uint)regs.DestinationAddressAbsolute, false);
                        }

                        if (regs.fetched.Instruction.ByteWide)
                        {
                            regs.DestinationValue = ReadByteByVirtualAddress((uint)regs.DestinationAddressAbsolute);
                            regs.DestinationMemoryName += "(B)";
                        }
                        else
                        {
                            regs.DestinationValue = ReadWordByVirtualAddress((uint)regs.DestinationAddressAbsolute);
                        }

                        regs.DestinationReadFlag = true;
                    }
                    // The pre-execution value is kept separately because Execute may overwrite
                    // DestinationValue, and DumpTrace prints both.
                    regs.DestinationFetchedValue = regs.DestinationValue;
                }
            }

            // A single-operand instruction gets its destination mirrored into the source fields.
            // Code that reads the source then sees the same operand, and the "!" name tells the
            // trace the source part is a copy.
            if (!regs.fetched.Instruction.HasSource && regs.fetched.Instruction.HasDestination)
            {
                regs.SourceAddressAbsolute = regs.DestinationAddressAbsolute;
                regs.SourceValue = regs.DestinationValue;
                regs.SourceReadFlag = true;
                regs.SourceMemoryName = "!"; 
            }

        }

        /// <summary>
        /// Writes the result of Execute back to the destination, but only for instructions flagged
        /// WritesResult that have a destination. Register results go straight into R[]. Memory
        /// results go through the virtual write methods, so MMU checks and write breakpoints apply,
        /// and a fault throws out of the tick.
        /// </summary>
        internal void StoreCalculatedData()
        {
            if ((regs.fetched.Instruction.instrType == InstrType.FloatingPointOneOperand) ||
               (regs.fetched.Instruction.instrType == InstrType.FloatingPointRegisterOperand))
            {
                return;
            }

            if ((regs.fetched.Instruction.WritesResult == true) && regs.fetched.Instruction.HasDestination)
            {
                if (regs.fetched.DestinationOperand.mode == AdressingMode.Register)
                {
                    // A byte result written to a register normally replaces only its low byte. For
                    // example, R3=0x12FF with result 0x34 gives 0x1234. OpCode 9 is the exception:
                    // it writes the whole word after copying bit 7 into the high byte, so 0x80
                    // becomes 0xFF80.
                    if (regs.fetched.Instruction.ByteWide)
                    {
                        // EXTEND BYTE SHOULD SET BIT 8 to TRUE IF BIT 7 is set.
                        if (regs.fetched.Instruction.OpCode == 9)
                        { // SEXB - EXTEND BYTE
                            if ((regs.DestinationValue & 128) != 0)
                            {
                                regs.DestinationValue |= 0xFF00;
                            }
                            this.regs.R[regs.fetched.DestinationOperand.register_addr] = (ushort)regs.DestinationValue;
                        }
                        else
                        {
                            this.regs.R[regs.fetched.DestinationOperand.register_addr] = (ushort)((this.regs.R[regs.fetched.DestinationOperand.register_addr] & 0xFF00) | (int)((uint)regs.DestinationValue & 0xFF));
                        }
                    }
                    else
                    {
                        this.regs.R[regs.fetched.DestinationOperand.register_addr] = (ushort)regs.DestinationValue;
                    }
                    regs.DestinationMemoryName = Registers.registerName[(int)regs.fetched.DestinationOperand.register_addr] ?? "";
                    regs.DestinationStoredFlag = true;
                }
                else
                {
                    // DestinationAddressAbsolute still carries the D_SPACE bit from
                    // CalculateAbsoluteAddress, so the write is translated through the data-space
                    // pages.
                    if (regs.fetched.Instruction.ByteWide)
                    {
                        WriteByteByVirtualAddress((uint)regs.DestinationAddressAbsolute, (byte)regs.DestinationValue);
                        if (Debugger.DebugLogEnabled)
                        {
                            regs.DestinationMemoryName = GetMemoryNameV((uint)regs.DestinationAddressAbsolute, false) + "(B)";
                        }
                    }
                    else
                    {
                        WriteWordByVirtualAddress((uint)regs.DestinationAddressAbsolute, (ushort)regs.DestinationValue);
                        if (Debugger.DebugLogEnabled)
                        {
                            regs.DestinationMemoryName = GetMemoryNameV((uint)regs.DestinationAddressAbsolute, false);
                        }
                    }
                    regs.DestinationStoredFlag = true;
                }
            }
        }

        /// <summary>
        /// Returns the operand's virtual address, with D_SPACE set for data accesses, and applies
        /// the register side effects of the mode. It returns -1 if the operand is missing and 0 for
        /// register mode. The low 4 bits of accessMode give the operand size in bytes (1 or 2). The
        /// 32 bit marks a destination access, which is the only case that runs StackCheck on SP.
        /// </summary>
        internal int CalculateAbsoluteAddress(bool isSource, int accessMode = 0)
        {
            InstructionOperand op;
            int addr =0;
            int adjust=0;
            bool isByteString;

            op = isSource ? regs.fetched.SourceOperand : regs.fetched.DestinationOperand;

            if (op == null)
            {
                return -1;
            }
            isByteString = regs.fetched.Instruction.ByteWide;
            // Operands based on SP are always treated as words, so byte instructions still move SP
            // by 2 and keep it even.
            if (op.register_addr == 6)
            {
                isByteString = false;
            }

            // The defaults encode size and direction. 17 and 18 mean a source byte or word; 49 and
            // 50 add the 32 bit for a destination.
            if (accessMode == 0)
            {
                if (isSource)
                {
                    if (isByteString)
                    {
                        accessMode = 17;
                    }
                    else
                    {
                        accessMode = 18;
                    }
                }
                else
                {
                    if (isByteString)
                    {
                        accessMode = 49;
                    }
                    else
                    {
                        accessMode = 50;
                    }
                }
            }

            switch (op.mode)
            {
                case AdressingMode.Register:
                    addr = 0; // This is expected
                    break;
                // The address is the register itself. R0-R6 point into data space, while R7 stays
                // in instruction space, so a (PC) operand reads the instruction stream.
                case AdressingMode.RegisterDeferred:
                    addr = regs.R[op.register_addr];
                    if (op.register_addr < 6)
                    {
                        addr |= D_SPACE;
                    }
                    else if (op.register_addr == 6)
                    {
                        if ((accessMode & 32) != 0)
                        {
                            StackCheck((uint)addr);
                        }

                        addr |= D_SPACE;
                    }
                    break;
                // Post-increment: the address is the register's value before the step. The step is
                // applied at the end. For example, (R2)+ on a byte with R2=0x1000 uses
                // 0x1000|D_SPACE and leaves R2=0x1001. PC operands move by 2 and read the
                // immediate word from instruction space.
                case AdressingMode.Autoincrement:
                case AdressingMode.Immediate:
                    addr = regs.R[op.register_addr];
                    if (op.register_addr < 6)
                    {
                        adjust = (accessMode & 15);
                        addr |= D_SPACE;
                    }
                    else if (op.register_addr == 6)
                    { // SP
                        // (accessMode+1)&14 gives 2 for both 17 and 18, so SP always moves by a
                        // word.
                        adjust = (accessMode + 1) & 14;
                        if ((accessMode & 32) != 0)
                        {
                            StackCheck((uint)addr);
                        }

                        addr |= D_SPACE;
                    }
                    else
                    { // PC
                        adjust = 2;
                    }
                    break;
                // The register points at a word holding the operand address. The pointer comes
                // from instruction space for PC, such as an absolute @#addr, and from data space
                // otherwise. The final address is always in data space, and the register advances
                // by 2.
                case AdressingMode.AutoincrementDeferred:
                case AdressingMode.Absolute:
                    addr = regs.R[op.register_addr];
                    if (op.register_addr != 7)
                        addr |= D_SPACE;
                    addr = ReadWordByVirtualAddress((uint)addr);
                    adjust = 2;
                    addr |= D_SPACE;
                    break;
                // Pre-decrement: the address is computed from the decremented value, and the same
                // adjust is applied to the register at the end. For example, -(SP) with SP=0x1000
                // uses 0x0FFE and leaves SP=0x0FFE.
                case AdressingMode.Autodecrement:
                    if (op.register_addr < 6)
                    {
                        adjust = -(accessMode & 15);
                        addr = (ushort)(regs.R[op.register_addr] + adjust);
                        addr |= D_SPACE;
                    }
                    else if (op.register_addr == 6)
                    { // SP
                        adjust = -((accessMode + 1) & 14);
                        addr = (ushort)(regs.R[op.register_addr] + adjust);
                        if ((accessMode & 32) != 0)
                        {
                            StackCheck((uint)addr);
                        }

                        addr |= D_SPACE;
                    }
                    else
                    { // pc
                        adjust = -2;
                        addr = (ushort)(regs.R[op.register_addr] + adjust);
                    }

                    break;
                // The register always moves back by 2, because it points to an address word. The
                // pointer is read from instruction space only for R7.
                case AdressingMode.AutodecrementDeferred:
                    adjust = -2;
                    addr = (ushort)(regs.R[op.register_addr] + adjust);
                    if (op.register_addr != 7)
                        addr |= D_SPACE;
                    addr = ReadWordByVirtualAddress((uint)addr);
                    addr |= D_SPACE;
                    break;
                // Reads the index word at the current PC and advances R7 past it before adding the
                // base register. For relative mode (base R7), the offset is taken from the address
                // after the extension word. The sum wraps at 16 bits. These cases return here, so
                // the MMR1 step below does not run for them.
                case AdressingMode.Index:
                case AdressingMode.Relative:
                    addr = ReadWordByVirtualAddress(regs.PC);
                    regs.R[7] = (ushort)(regs.R[7] + 2);
                    addr = regs.R[op.register_addr] + addr;
                    addr = addr & 0xffff;
                    if (op.register_addr == 6)
                    {
                        if ((accessMode & 32) != 0)
                        {
                            StackCheck((uint)addr);
                        }
                    }
                    return addr | D_SPACE;

                // The same as index mode plus one more read: the 16-bit sum addresses a data-space
                // word that holds the final operand address.
                case AdressingMode.IndexDeferred:
                case AdressingMode.RelativeDeferred:
                    addr = ReadWordByVirtualAddress(regs.PC);
                    regs.R[7] = (ushort)(regs.R[7] + 2);
                    addr = regs.R[op.register_addr] + addr;
                    addr = addr & 0xffff;
                    addr = ReadWordByVirtualAddress((uint)(addr | D_SPACE));
                    return addr | D_SPACE;
            }

            // The register update is masked to 16 bits and recorded in MMR1 through updateMMR1,
            // which lets a trap see which register changed and by how much.
            if (adjust != 0)
            {
                regs.R[op.register_addr] = (ushort)((regs.R[op.register_addr] + adjust) & 0xffff);
                regs.MMU.updateMMR1((ushort)op.register_addr, adjust);
            }

            return addr;
        }

        /// <summary>
        /// Queues an interrupt keyed by vector, so each vector has at most one pending entry and a
        /// new request replaces the old one. A negative delay only removes the pending entry. A CPU
        /// in WAIT state is set back to RUN by any new request.
        /// </summary>
        public void Interrupt(ushort vector, byte priority = 3, short delay = 0, string source = "")
        {
            if (CpuTraceEnabled) {
                if (delay >= 0)
                {
                    this.AddTextTrace($"Interrupt generated - Vector:{Numeric.Num2Str(vector, 4)}  Priority:{Numeric.Num2Str(priority, 4)} Delay:{Numeric.Num2Str(delay, 4)}  Src:{source}");
                }
            }

            if (regs.interruptQueue.ContainsKey(vector))
            {
                if (delay < 0)
                {
                    this.AddTextTrace($"Interrupt REMOVED - Vector:{Numeric.Num2Str(vector, 4)}  Priority:{Numeric.Num2Str(priority, 4)} Delay:{Numeric.Num2Str(delay, 4)}  Src:{source}");
                }

                regs.interruptQueue.Remove(vector);
            }

            if (delay < 0)
                return;

            regs.interruptQueue.Add(vector, new InterruptQueueElement(vector, priority, delay, source));
            // Sets IRQ_DELAY rather than IRQ. The CPU sees the request only after
            // TrapFlags.UpdateIRQState runs from CheckForInterrupts at a later boundary.
            regs.TrapFlags.IRQ_DELAY = true;
            if (regs.runState == Registers.STATE.WAIT)
            {
                regs.runState = Registers.STATE.RUN;
            }
        }
        /// <summary>
        /// Chooses the highest-priority pending source, comparing queued entries against the PIR
        /// level. It traps only if that priority is above the current PSW priority. Returns true
        /// when a trap was taken.
        /// </summary>
        private bool CheckForInterrupts()
        {
            if (regs.TrapFlags.IRQ == true)
            {
                InterruptQueueElement highestInterruptInQueue = null;
                ushort queuePriority;
                // The scan starts at the PIR level, and entries must be strictly higher to win. On
                // a tie PIR wins, and among equal queued entries the first one seen is kept.
                queuePriority = regs.PIR_PIA_high;
                foreach (InterruptQueueElement interrupt in regs.interruptQueue.Values)
                {
                    // A delayed entry loses one unit and ends the scan for this boundary. Entries
                    // later in the dictionary's enumeration order are not considered until it
                    // reaches 0.
                    if (interrupt.Delay > 0)
                    {
                        interrupt.Delay = (short)(interrupt.Delay - 1);
                        break;
                    }
                    if (interrupt.Priority > queuePriority)
                    {
                        queuePriority = interrupt.Priority;
                        highestInterruptInQueue = interrupt;
                    }
                }
                // If no queued entry beat the PIR level, the PIR trap is taken through vector 160.
                // Otherwise the chosen entry is removed before Trap runs, so it is delivered once.
                if (queuePriority > regs.PSW_priority)
                {
                    if (highestInterruptInQueue == null)
                    {
                        AddTextTrace("Executing PIR trap from CheckForInterrupts()");
                        this.Trap(TRAP_PIRQ, CpuTrapFlags.Flag.NONE, TrapReason.UNKNOWN, 0);
                    }
                    else
                    {
                        AddTextTrace($"Executing Interrupt trap from CheckForInterrupts() - Vector:{Numeric.Num2Str(highestInterruptInQueue.Vector, 4)}  Vector:{Numeric.Num2Str(highestInterruptInQueue.Priority, 4)}  Src:{highestInterruptInQueue.Source} ");
                        regs.interruptQueue.Remove(highestInterruptInQueue.Vector);
                        this.Trap(highestInterruptInQueue.Vector, CpuTrapFlags.Flag.NONE, TrapReason.INTERRUPT, 0);
                    }

                    // IRQ stays set while anything is still queued or PIR is non-zero, so the next
                    // boundary scans again.
                    if ((regs.interruptQueue.Count == 0) && (regs.PIR == 0))
                    {
                        regs.TrapFlags.IRQ = false;
                    }
                    return true;
                }
            }
            else if (regs.TrapFlags.IRQ_DELAY == true)
            {
                // With no IRQ yet, a pending IRQ_DELAY lets TrapFlags decide whether to raise IRQ
                // for the next boundary.
                regs.TrapFlags.UpdateIRQState();
            }
            return false;
        }
        /// <summary>
        /// Clears delays in order until it reaches an entry above the PSW priority. It then raises
        /// IRQ and returns true. Entries after that one keep their delays.
        /// </summary>
        internal bool interruptWaitRelease()
        {
            foreach (InterruptQueueElement interrupt in regs.interruptQueue.Values)
            {
                interrupt.Delay = 0;
                if (interrupt.Priority > regs.PSW_priority)
                {
                    regs.TrapFlags.IRQ = true;
                    return true;
                }
            }
            return false;
        }
        internal void ClearInterruptQueue()
        {
            regs.interruptQueue.Clear();
        }

        /// <summary>
        /// Records a floating-point error: FPS bit 15, the error code in FEC and the instruction
        /// address in FEA. The subtraction binds before the mask, so FEA is
        /// (fppInstructionPC-2)&amp;0xFFFF, the opcode address. Traps through vector 164 only when
        /// FPS bit 14 is clear; returns whether it trapped.
        /// </summary>
        public bool fppTrap(int code)
        {
            regs.FPP.FPS |= 1 << 15;
            regs.FPP.FEC = (ushort)code;
            regs.FPP.FEA = (ushort)(regs.FPP.fppInstructionPC - 2 & 0xFFFF);

            if ((regs.FPP.FPS & (1 << 14)) == 0)
            {
                Trap(TRAP_FPE, CpuTrapFlags.Flag.NONE, TrapReason.UNKNOWN);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enters a trap or interrupt service. It loads PC and PSW from the vector, pushes the old
        /// PSW and PC, and clears the trap flags. For the reasons listed at TrapReason, or when
        /// addr is non-zero, it then throws CPUException, and the handler PC is already loaded when
        /// it does.
        /// </summary>
        public void Trap(ushort vectorAddress, CpuTrapFlags.Flag flag = CpuTrapFlags.Flag.NONE, TrapReason reason = TrapReason.UNKNOWN, uint addr = 0)
        {
            int newPS;
            int newPC;

            AddTextTrace($"Trap() vectorAddress {Numeric.Num2Str(vectorAddress, 4)}  flag {flag} reason {reason}  addr {Numeric.Num2Str(addr, 4)}");

            // trapPSW is -1 outside a trap. The first entry saves the PSW. A second entry before
            // the sequence finishes, such as a stack fault while pushing in mode 0, is turned into
            // a red-zone trap.
            if (regs.trapPSW < 0)
            {
                regs.trapPSW = regs.ReadPSW();
            }
            else if (regs.ActiveMMUMode == 0)
            {
                reason = TrapReason.RED;
            }

            // A red-zone trap sets SP to 4 and uses the bus-error vector 4, so the old PSW and PC
            // are pushed at 2 and 0. A second red-zone trap before the flag is cleared becomes
            // PANIC.
            if (reason == TrapReason.RED)
            {
                if (regs.TrapFlags.TRAP_RED == true)
                {
                    reason = TrapReason.PANIC;
                }
                regs.TrapFlags.TRAP_RED = true;
                regs.CPUError |= Registers.CPUError_RedZone;
                vectorAddress = regs.R[6] = CpuPDP11.TRAP_BUS;
            }

            if (reason != TrapReason.PANIC)
            {
                if (regs.MMU.MMR0_UpdateAllowed)
                {
                    regs.MMU.MMR1 = 0xF6F6;
                    regs.MMU.MMR2 = vectorAddress;
                }

                // Mode 0 is selected before the vector is read, so the vector always comes from
                // mode-0 data space.
                regs.SetActiveMMUMode(0);

                newPC = ReadWordByVirtualAddress((uint)(vectorAddress | D_SPACE));
                newPS = ReadWordByVirtualAddress((uint)((vectorAddress + 2 & 0xFFFF) | D_SPACE));
                // The new PSW keeps the vector's bits except 12-13, which receive the old PSW bits
                // 14-15. For example, an old PSW of 0xC000 contributes 0x3000 there.
                regs.setPSW((ushort)((newPS & 0xCFFF) | (regs.trapPSW >> 2 & 0x3000)));
                // The pushes come after setPSW, on whatever stack R6 then addresses. The PSW goes
                // first, so the PC ends up on top.
                PushStackWord((ushort)regs.trapPSW);
                PushStackWord(regs.R[7]);

                regs.writePC((ushort)newPC);
            }
            else
            {
                // PANIC does not touch the vector and stops the CPU; TickCpu marks it Crashed at
                // the next boundary.
                regs.runState = Registers.STATE.HALT;
            }

            // Only the flag named by the caller is cleared, such as TRAP_MMU from
            // CheckDeferredTraps. The others stay set for later boundaries.
            regs.TrapFlags.ClearTrapFlag(flag);
            regs.TrapFlags.ClearIRQ();

            // The trace trap is cancelled, so a trace trap never follows straight after a trap.
            // IRQ_DELAY makes the CPU recheck interrupts at later boundaries.
            regs.TrapFlags.TRAP_TF = false;
            regs.TrapFlags.IRQ_DELAY = regs.TrapFlags.TRAP_LAST = true;
            // Resets the marker that checks for a nested trap.
            regs.trapPSW = -1;

            // For example, FAULT (-6) with addr 0 returns normally, while FAULT with a fault
            // address, or RED, ABORT, ILLEGAL or PANIC, throws.
            if ((int)reason >= (int)TrapReason.RED || addr > 0)
            {
                throw new CPUException(reason.ToString(), vectorAddress, addr);
            }
        }

        /// <summary>
        /// Sets the error bit in CPUError, then raises a bus-error trap that carries the address.
        /// Any non-zero address makes Trap throw.
        /// </summary>
        private void fault(uint address, byte errorReason, ushort access)
        {
            regs.CPUError |= errorReason;
            Trap(CpuPDP11.TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.FAULT, address);
        }

        /// <summary>
        /// Delivers at most one deferred trap per boundary, in the order MMU, stack yellow zone,
        /// then trace. Trap clears the matching flag, so the others are delivered at later
        /// boundaries.
        /// </summary>
        internal bool CheckDeferredTraps()
        {
            if (regs.TrapFlags.TRAP_MMU == true)
            {
                Trap(CpuPDP11.TRAP_MMU, CpuTrapFlags.Flag.TRAP_MMU, TrapReason.FAULT);
                return true;
            }
            if (regs.TrapFlags.TRAP_SP == true)
            {
                Trap(CpuPDP11.TRAP_BUS, CpuTrapFlags.Flag.TRAP_SP, TrapReason.YELLOW);
                return true;
            }
            if (regs.TrapFlags.TRAP_TF == true)
            { //Trace trap
                Trap(CpuPDP11.TRAP_TRC, CpuTrapFlags.Flag.TRAP_TF, TrapReason.TRACE);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Limits apply only while MMU mode 0 is active. An address at or below StackLimit, or at
        /// 0xFFFE and above, is a stack violation. A violation within 32 bytes below the limit only
        /// sets the yellow-zone error and defers a trap; anything further is a red-zone trap at
        /// once.
        /// </summary>
        private void StackCheck(uint virtualAddress)
        {
            if (regs.ActiveMMUMode == 0)
            {
                if (virtualAddress <= regs.StackLimit || virtualAddress >= 0xFFFE)
                {
                   // For example, with StackLimit 0x01FE, address 0x01F0 is yellow because
                   // 0x01F0+32 is above the limit, while 0x01D0 is red because 0x01D0+32 is still
                   // at or below it.
                   if (virtualAddress + 32 <= regs.StackLimit || virtualAddress >= 0xFFFE)
                    {
                        regs.displayPhysical = 0xFFFF;
                        Trap(TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.RED);
                        return;
                    }
                    regs.CPUError |= Registers.CPUError_YellowZone;
                    regs.TrapFlags.TRAP_SP = true;
                }
            }
        }
        /// <summary>
        /// Pre-decrements SP (wrapping at 16 bits), records the SP change in MMR1, checks the stack
        /// limit and writes the word in data space.
        /// </summary>
        public void PushStackWord( ushort data)
        {
            regs.R[6] = (ushort)((regs.R[6] - 2) & 0xFFFF);
            uint adr2 =  regs.R[6];
            regs.MMU.updateMMR1(246);
            // The limit check is skipped while a red-zone trap is in progress, so pushing the trap
            // frame at SP=4 does not trap again.
            if (!regs.TrapFlags.TRAP_RED)
            {
               
                StackCheck(adr2);
            }
            WriteWordByVirtualAddress((adr2 | D_SPACE), data);
        }

        /// <summary>
        /// Reads the word at SP in data space, then adds 2 to SP. A read that faults throws first,
        /// so SP is left unchanged.
        /// </summary>
        public int PopStackWord()
        {
            var value = ReadWordByVirtualAddress((uint)(regs.R[6] | D_SPACE));
            if (value >= 0) {
                regs.R[6] = (ushort)((regs.R[6] + 2) & 0xFFFF);
            }
            return value;
        }

        /// <summary>
        /// The 16-bit map used when relocation is off. D_SPACE and higher bits are dropped, and the
        /// top 8 KB moves to the I/O page: 0xF000 becomes 0x3FF000, while 0x1000 stays 0x1000.
        /// </summary>
        internal uint MapNoRelocationAddress(uint virtualAddress, ushort accessMask)
        {
            uint physicalAddress = (virtualAddress & 0xFFFF);
            regs.MMU.LastPage = 0;
            if (physicalAddress >= 0xE000)
            {
                physicalAddress |= 0x3FE000;
            }
            regs.displayPhysical = (ushort)physicalAddress;

            return physicalAddress;
        }

        /// <summary>
        /// Translates a virtual address into a 22-bit physical address through the page registers
        /// of the active MMU mode. It also updates the descriptor's access bits and raises an
        /// abort, a deferred trap or a bus fault as needed. The access mask uses bit 1 for a byte
        /// access (odd addresses allowed) and bit 32 for a write. Returns -1 only after an abort or
        /// odd-address trap.
        /// </summary>
        internal int mapVirtualToPhysical(uint virtualAddress, ushort accessMask)
        {
            bool relocationEnabled = false;
            ushort blockID;
            ushort prd;
            uint physicalAddress;

            regs.displayAddress = (ushort)(virtualAddress & 0xFFFF);

            // Relocation applies when it is enabled in MMR0. A write is also relocated when the
            // destination-mode bit is set. A mask of 0 always bypasses relocation.
            if ((regs.MMU.MMR0_RelocationEnabled) ||
               (regs.MMU.MMR0_DestinationModeEnabled &&
                ((accessMask & 32) != 0)))
            {
                relocationEnabled = true;
            }

            if (accessMask == 0)
            {
                relocationEnabled = false;
            }

            if (!relocationEnabled)
            {
                return (int)MapNoRelocationAddress(virtualAddress, accessMask);
            }

            // 0x4/(mode+1) selects the MMR3 bit for the mode: 0x4 for mode 0, 0x2 for mode 1 and
            // 0x1 for mode 3. With that bit clear, D_SPACE is stripped, and data accesses share
            // the instruction pages.
            if (((regs.MMU.MMR3 & (0x4 / (regs.ActiveMMUMode + 1))) == 0))
            {
                virtualAddress &= 0xFFFF;
            }

            // Bits 13-15 give the page number 0-7, and the D_SPACE bit adds 8. For example,
            // 0x12345 gives blockID 9 (data page 1) and offset 0x0345.
            blockID = (ushort)((virtualAddress >> 13) & 0xF);
            uint prOffset = (uint)(virtualAddress & 0x1FFF);

            prd = (ushort)((regs.ActiveMMUMode << 4) | blockID);
            physicalAddress = ((regs.MMU.PageAddressRegister[regs.ActiveMMUMode, blockID] + prOffset) & 0x3FFFFF);

            // Without 22-bit mode the result is cut to 18 bits, and the top 8 KB (0x3E000 and
            // above) moves to the I/O page. For example, 0x3F000 becomes 0x3FF000.
            if (!regs.MMU.MMR3_22BitModeEnabled)
            {
                physicalAddress &= 0x3FFFF;
                if (physicalAddress >= 0x3E000)
                {
                    physicalAddress |= 0x3FE000;
                }
            }

            if (physicalAddress < 0x3BC000)
            {
                // Below the Unibus window, a word access to an odd address is a bus fault. A byte
                // mask has bit 1 set, so byte accesses are exempt.
                if (((physicalAddress & 1) != 0) && ((accessMask & 1) == 0))
                {
                    regs.displayPhysical = 255;
                    regs.CPUError |= Registers.CPUError_OddAddress;
                    Trap(TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.FAULT, physicalAddress);
                    return -1;
                }

                regs.MMU.LastPage = prd;
            }
            else
            {
                if (physicalAddress < 0x3FE000)
                {
                    // Addresses from 0x3C0000 go through the Unibus map. A result that still lands
                    // in 0x3BC000-0x3FDFFF is a Unibus timeout, and the gap 0x3BC000-0x3BFFFF is
                    // non-existent memory. The non-zero address makes each of these Trap calls
                    // throw.
                    if (physicalAddress >= 0x3C0000)
                    {
                        physicalAddress = mapUnibus(physicalAddress & 0x3FFFF);
                        if ((physicalAddress >= 0x3BC000) && (physicalAddress < 0x3FE000))
                        {
                            regs.displayPhysical = 0xFFFF;
                            regs.CPUError |= Registers.CPUError_UNIBUSTimeout;
                            Trap(TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.FAULT, physicalAddress);
                        }
                    }
                    else
                    {
                        regs.displayPhysical = 0xFFFF;
                        regs.CPUError |= Registers.CPUError_NoneExistentMemory;
                        Trap(TRAP_BUS, CpuTrapFlags.Flag.NONE, TrapReason.FAULT, physicalAddress);
                    }
                }
                // The page used is recorded for MMR0 reporting, except for this one mode-0
                // address.
                if ((regs.ActiveMMUMode != 0) || (physicalAddress != 0x3FFF7A))
                {
                    regs.MMU.LastPage = prd;
                }
            }

            ushort pageFault = 0;
            uint pageWord = regs.MMU.PageDescriptorRegister[regs.ActiveMMUMode, blockID];

            // The low 3 bits of the descriptor choose the access rule. Codes 1 and 4 trap on every
            // access, while 5 traps only on writes. Codes 1 and 2 abort writes (0x2000), and 0, 3
            // and 7 abort every access (0x8000). The 0x80 bit marks the page as accessed, and 0xC0
            // also marks it as written.
            switch (pageWord & 7)
            {
                case 1:
                    pageFault = 0x1000;
                    goto case 2;
                case 2:
                    pageWord |= 0x80;
                    if ((accessMask & 32) != 0)
                    {
                        pageFault = 0x2000;
                    }
                    break;
                case 4:
                    pageFault = 0x1000;
                    goto case 5;
                case 5:
                    if ((accessMask & 32) != 0)
                    {
                        pageFault = 0x1000;
                    }
                    goto case 6;
                case 6:
                    pageWord |= ((accessMask & 32) != 0) ? 0xC0u : 0x80u;
                    break;
                default:
                    pageFault = 0x8000;
                    break;
            }

            // Page-length check. The length field in bits 8-14, shifted right 2 and masked with
            // 0x1FC0, is compared with the offset in 64-byte blocks. A full-length upward page is
            // skipped. For example, a length field of 0x10 gives a limit of 0x400, so an offset of
            // 0x440 on an upward page is a length abort (0x4000).
            if ((pageWord & 0x7F08) != 0x7F00)
            {
                // Bit 8 selects a downward-growing page. Offsets below the limit fault there, and
                // a length field of 0 never faults.
                if ((pageWord & 8) != 0)
                {
                    if (((pageWord & 0x7F00) != 0) &&
                        ((virtualAddress & 0x1FC0) < ((pageWord >> 2) & 0x1FC0)))
                    {
                        pageFault |= 0x4000;
                    }
                }
                else if ((virtualAddress & 0x1FC0) > ((pageWord >> 2) & 0x1FC0))
                {
                    pageFault |= 0x4000;
                }
            }

            // The descriptor is written back even when an abort follows, so its accessed and
            // written bits reflect the attempt.
            regs.MMU.PageDescriptorRegister[regs.ActiveMMUMode, blockID] = pageWord;

            if (pageFault != 0)
            {
                // Any of the abort bits 0x8000, 0x4000 or 0x2000 abort the access. 0x1000 alone is
                // only a trap condition handled below.
                if ((pageFault & 0xE000) != 0)
                {
                    // 0x80 marks an abort that happened while a trap was being entered.
                    if (regs.trapPSW >= 0)
                    {
                        pageFault |= 0x80;
                    }
                    // MMR0 error and page bits are replaced only while MMR0 is unlocked. The
                    // existing trap bit is kept, and the page number goes in at bit 1. The abort
                    // then throws out of the access.
                    if (regs.MMU.MMR0_UpdateAllowed)
                    {
                        pageFault |= (ushort)((regs.MMU.MMR0 & 0x1000) | (regs.MMU.LastPage << 1));
                        regs.MMU.SetMMR0((ushort)((regs.MMU.MMR0 & ~0xF0FE) | (pageFault & 0xF0FE)));
                    }
                    regs.displayPhysical = 0xFFFF;
                    Trap(TRAP_MMU, CpuTrapFlags.Flag.TRAP_MMU, TrapReason.ABORT);
                    return -1;
                }

                // A trap-only condition is recorded once, while no error bits are set in MMR0, and
                // not inside this I/O-page range. The trap itself is deferred to the next boundary
                // through TRAP_MMU.
                if ((regs.MMU.MMR0 & 0xF000) == 0)
                {
                    if (physicalAddress < 0x3FF480 || physicalAddress > 0x3FFFBF)
                    {
                        regs.MMU.MMR0 |= 0x1000;
                        if (regs.MMU.MMR0_MemoryManagemenEnabled)
                        {
                            regs.TrapFlags.TRAP_MMU = true;
                        }
                    }
                }
            }

            regs.displayPhysical = (ushort)physicalAddress;
            return (int)physicalAddress;
        }

        /// <summary>
        /// Maps an 18-bit Unibus address to physical memory. Bits 13-17 select one of 32 blocks.
        /// Block 31 is the I/O page and goes to 0x3FE000 and above. Blocks 0-30 are relocated
        /// through UnibusMap only when the MMR3 map bit is set; otherwise the address is returned
        /// unchanged.
        /// </summary>
        public uint mapUnibus(uint unibusAddress)
        {
            uint block;
            block = (uint)((unibusAddress >> 13) & 0x1F);
            if (block < 31)
            {
                if (regs.MMU.MMR3_UnibusMapEnabled) {
                    unibusAddress = ((regs.MMU.UnibusMap[block] + (unibusAddress & 0x1FFF)) & 0x3FFFFF);
                }
            }
            else
            {
                unibusAddress |= 0x3FE000;
            }
            return unibusAddress;
        }

        /// <summary>
        /// Looks up a memory region name for the debug trace. With relocation on it returns a fixed
        /// label instead of translating, so no page checks or descriptor updates run. Mask 17 is a
        /// byte read, so an odd address cannot fault here.
        /// </summary>
        internal string GetMemoryNameV(uint address, bool write = false, bool byteSize = false)
        {
            if (regs.MMU.MMR0_RelocationEnabled)
            {
                return "PROTECTED";
            }
            ushort accessMask = 17;

            int phyAddr = mapVirtualToPhysical(address, accessMask);
            if (phyAddr < 0)
            {
                return "NO ACCESS";
            }

            return Memory.GetMemoryName((uint)phyAddr);
        }

        /// <summary>
        /// Only sets the debugger's hitBreakpoint flag and logs; the access itself still goes
        /// ahead. Callers check virtual breakpoints before translation and physical ones after it.
        /// </summary>
        private void checkBreakPoint(uint address, bool isVirtual, bool isRead)
        {
            if (isRead)
            {
                if (isVirtual)
                {
                    if (IsBreakpoint(address, BreakpointType.VirtualMemoryRead))
                    {
                        Logger.Dbg("Virtual Memory READ breakpoint at " + Numeric.Num2Str(address, 4) +
                           "  PC=" + Numeric.Num2Str(regs.PC, 4), Logger.LogLevel.Debugger);
                        this.Debugger.hitBreakpoint = true;
                    }
                }
                else
                {
                    if (IsBreakpoint(address, BreakpointType.MemoryRead))
                    {
                        Logger.Dbg("Memory READ breakpoint at " + Numeric.Num2Str(address, 4) +
                          "  PC=" + Numeric.Num2Str(regs.PC, 4), Logger.LogLevel.Debugger);
                        this.Debugger.hitBreakpoint = true;
                    }
                }
            }

            if (!isRead)
            {
                if (isVirtual)
                {
                    if (IsBreakpoint(address, BreakpointType.VirtualMemoryWrite))
                    {
                        Logger.Dbg("Virtual memory WRITE breakpoint at " + Numeric.Num2Str(address, 4) +
                          "  PC=" + Numeric.Num2Str(regs.PC, 4), Logger.LogLevel.Debugger);
                        this.Debugger.hitBreakpoint = true;
                        return;
                    }
                }
                else
                {
                    if (IsBreakpoint(address, BreakpointType.MemoryWrite))
                    {
                        Logger.Dbg("Physical memory WRITE breakpoint at " + Numeric.Num2Str(address, 4) +
                            "  PC=" + Numeric.Num2Str(regs.PC, 4), Logger.LogLevel.Debugger);
                        this.Debugger.hitBreakpoint = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a word in the virtual address space of the active mode. Odd addresses raise a bus
        /// fault first, and that always throws because an odd address is non-zero. Physical
        /// addresses claimed by the CPU are served by the CPU's own registers; everything else goes
        /// to MachineMemory.
        /// </summary>
        public ushort ReadWordByVirtualAddress(uint address)
        {
            if ((address & 1) != 0)
            {
                fault(address, Registers.CPUError_OddAddress, 18);
            }

            checkBreakPoint(address, true, true);

            int phyAddr = mapVirtualToPhysical(address, 18);
            if (phyAddr < 0)
            {
                return 0;
            }
            uint uphyAddr = (uint)phyAddr;
            checkBreakPoint(uphyAddr, false, true);

            if (IsAddressCpuMem(uphyAddr))
            {
                return this.ReadWordCpuMem(uphyAddr);
            }

            return Memory.ReadMemory32W(uphyAddr);
        }

        /// <summary>
        /// Same path as ReadWordByVirtualAddress, with write mask 34 so that write protection and
        /// the written bit apply. Returns -1 only when mapping failed.
        /// </summary>
        public int WriteWordByVirtualAddress(uint address, ushort value)
        {

            if ((address & 1) != 0)
            {
                fault(address, Registers.CPUError_OddAddress, 34);
            }

            checkBreakPoint(address, true, false);

            int phyAddr = mapVirtualToPhysical(address, 34);
            if (phyAddr < 0)
            {
                return -1;
            }

            uint uphyAddr = (uint)phyAddr;
            checkBreakPoint(uphyAddr, false, false);

            if(IsAddressCpuMem(uphyAddr)) {
                this.WriteWordCpuMem(uphyAddr, value);
                return 0;
            }

            Memory.WriteMemory32W(uphyAddr, value);
            return 0;
        }

        /// <summary>
        /// Byte reads skip the odd-address check, and mask 17 lets mapVirtualToPhysical accept odd
        /// addresses. Memory reads pass the byte flag to MachineMemory.
        /// </summary>
        public ushort ReadByteByVirtualAddress(uint address)
        {
            checkBreakPoint(address, true, true);

            int phyAddr = mapVirtualToPhysical(address, 17);
            if (phyAddr < 0)
            {
                return 0;
            }
            uint uphyAddr = (uint)phyAddr;
            checkBreakPoint(uphyAddr, false, true);

            if (IsAddressCpuMem(uphyAddr,true))
            {
                return this.ReadByteCpuMem(uphyAddr);
            }

            return Memory.ReadMemory32W(uphyAddr, true);
        }

        /// <summary>
        /// Write mask 33 is a byte write, so odd addresses are accepted while write protection
        /// still applies.
        /// </summary>
        public void WriteByteByVirtualAddress(uint address, byte value)
        {
            checkBreakPoint(address, true, false);

            int phyAddr = mapVirtualToPhysical(address, 33);
            if (phyAddr < 0)
            {
                return;
            }
            uint uphyAddr = (uint)phyAddr;
            checkBreakPoint(uphyAddr, false, false);
            if(IsAddressCpuMem(uphyAddr, true))
            {
                this.WriteByteCpuMem(uphyAddr, value);
                return;
            }

            Memory?.WriteMemory32W(uphyAddr, value, true);
        }
    }
}
