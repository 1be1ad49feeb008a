using Emulated.HW.Common.Asm;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.MOS.CPU.MOS6502
{
    /// <summary>
    /// Cycle-stepped 6502 core: a whole instruction runs on its first clock, and the remaining
    /// clocks only count down regs.Cycles. Interrupts are taken only on the clock where that count
    /// reaches zero.
    /// </summary>
    public class Cpu6502 : CpuBase
    {
        public const ushort VECTOR_NMI = 0xFFFA;
        public const ushort VECTOR_RESET = 0xFFFC;
        public const ushort VECTOR_IRQ = 0xFFFE;
        public   Registers regs;
        public Instructions instructions;
        DisAssembler disassembler;
        private CodeDumper codedumper;

        public long TotalClockCycles = 0;


        public bool InstructionClockDone = false;
        /// <summary>
        /// Set when a RESET, NMI or IRQ is serviced. Only the flag of the serviced interrupt
        /// (servicedIrq) is cleared at the next instruction boundary; other requests stay pending.
        /// </summary>
        public bool clearFlagsOnInstructionClockDone = false;   // forcing async operations, interrupts, etc to work asynchronously and not during a CPU operation and not to screw up our clocking. 
        IrqType servicedIrq;
        
        /// <summary>
        /// ExecuteOneClockCycle calls DelayClockSpeedTicks once per this many clocks, so throttling
        /// to ClockSpeed happens in batches rather than on every cycle.
        /// </summary>
        const int ticksToRunBeforeDelay= 100;
        int delayTicker = 0;

        /// <summary>
        /// A CPU without memory cannot fetch, so the parameterless constructor always throws.
        /// </summary>
        public Cpu6502() {
            throw new Exception("Cannot be initialized without Memory");
        }

        public Cpu6502(MachineMemory mem)
        {
            Memory = mem;
            regs = new Registers();
            // Nominal clock rate in Hz, presumably what DelayClockSpeedTicks paces against.
            ClockSpeed = 8000000;
            instructions = new Instructions(regs, mem);
            disassembler = new DisAssembler(regs, mem, instructions);
            codedumper = new CodeDumper(regs, mem, instructions, disassembler);
            ResetVector = VECTOR_RESET;
            AttachCpuRegisters(regs);
        }

        public override List<string> DumpCode(UInt32 startAddress)
        {
            return codedumper.DumpCode(startAddress);
        }

        public override List<string> DumpOpCodes()
        {
            return instructions?.DumpOpCodes();
        }

        /// <summary>
        /// Runs one clock. When Cycles is 0 a new instruction is fetched, decoded and fully
        /// executed, and Cycles is loaded with its base count plus any extra cycles. Every call
        /// then consumes one cycle.
        /// </summary>
        void TickCpu()
        {
            if (regs.Cycles == 0)
            {
                InstructionClockDone = false;
                // The memory hook runs before the opcode fetch. For the RTS results, RTS pops a
                // return address into PC, so the fetch that follows starts at the caller rather
                // than at the hooked address.
                var hook = RunMemoryHook();
                switch (hook)
                {
                    case MemoryHookInfo.ReturnWithRTS:
                        instructions.RTS();
                        break;
                        case MemoryHookInfo.ReturnWithRTSEnableDebuglog:
                                    instructions.RTS();
                                    break;
                    case MemoryHookInfo.EverythingOK:
                        break;
                    case MemoryHookInfo.EverythingOKEnableDebugLog:
                        break;
                    case MemoryHookInfo.NoHookFound:
                        break;
                    case MemoryHookInfo.StopExecuting:
                        break;
                    case MemoryHookInfo.EverythingOkCallmeAgain:
                        break;
                }
                // Keeps the opcode address for the trace, because PC advances past the opcode and
                // operands before execution.
                UInt32 addr = regs.PC;
                regs.TotalInstructionsExecuted += 1;
                // Read next instruction byte. This 8-bit value is used to index the instruction lookup table.
                byte opc = Memory.ReadMemory(regs.PC);
                regs.PC++;
                regs.CurrentInstruction = instructions.LookupInstruction(opc);
               
                // An unknown opcode marks the CPU as crashed and leaves Cycles at 0, so the next
                // clock tries to decode again at PC, which is already past the bad byte.
                if (regs.CurrentInstruction == null) {
                    Logger.Log($"[CPU 6502] Invalid opcode {regs.PC - 1:X4} {opc:X2}", Logger.LogLevel.Error, 0, false);
                    regs.Crashed = true;
                    return;
                }
                if (CpuTraceEnabled)
                {
                    disassembler.DissasmLine(addr, out string traceLine);
                    CpuTrace(new ExecutionTrace { PC = addr, OpCode = opc, Text = traceLine });
                }
                // Prepare variables associated with specific address modes.
                regs.Cycles = regs.CurrentInstruction.Cycles;
                // The effective address must be resolved before fetch() and before the debug name
                // lookup, because both read regs.AddressAbsolute.
                instructions.CalculateAbsoluteAddress(regs.CurrentInstruction.Adressingmode);

                //if we are debugging then set fetch name
                if (Debugger != null && Debugger.DebugLogEnabled)
                {
                    // Cleared on every instruction so that an implicit or accumulator instruction
                    // does not show the previous instruction's memory name.
                    regs.FetchedName = string.Empty;
                    if (regs.CurrentInstruction.Adressingmode != AdressingMode.Implicit &&
                     regs.CurrentInstruction.Adressingmode != AdressingMode.Accumulator &&
                     regs.AddressAbsolute != 0)
                    {
                        regs.FetchedName = Memory.GetMemoryName(regs.AddressAbsolute);
                    }
                }
                // Stores ($80-$9F, except immediates) do not read their target first.
                if ((opc & 0xE0) != 0x80 || regs.CurrentInstruction.Adressingmode == AdressingMode.Immediate)
                    instructions.fetch();

                if (Debugger != null)
                {
                    DumpTrace(addr,regs.Cycles, false);
                }
                // Execute returns 1 for the instructions that may take a page-crossing cycle; that
                // cycle is already counted in CalculateAbsoluteAddress, and a taken branch adds its
                // own, so the return value is not added.
                regs.CurrentInstruction.Execute();

                if (Debugger != null)
                {
                    DumpTrace(addr, regs.Cycles, true);
                }
            }

            regs.Cycles--;

            //emulating the cycles here is not possible. So we do it on a instruction level
            if (regs.Cycles == 0)
                InstructionClockDone = true;

        }

        /// <summary>
        /// Advances one clock and returns PC. While RDY is set, TickCpu is skipped, so the CPU is
        /// frozen and only TotalInstructionsLost grows. Peripherals still run through
        /// ExecuteClockOut.
        /// </summary>
        public override UInt32 ExecuteOneClockCycle(bool IsStepping)
        {
            TotalClockCycles++;
            // delayTicker is 0 at start and after each batch delay, so the timing window restarts
            // at the beginning of each batch.
            if (delayTicker == 0)
            {
                StartTickTimer();
            }
            // the CPU only runs while RDY is not set
            if (!regs.ReadIrqFlag(IrqType.RDY))
            {
                TickCpu();
            }
            else
            {
                regs.TotalInstructionsLost++;
            }

            ExecuteClockOut();

            delayTicker++;
            if (delayTicker >= ticksToRunBeforeDelay)
            {
                DelayClockSpeedTicks(ticksToRunBeforeDelay);
                delayTicker = 0;
            }

            // we are executing the instructions all at once, 
            // since we are an cycle precise emulation so we should also check we are done with the instruction.
            if (InstructionClockDone)
            {
                // Clears the flag of the interrupt serviced at the previous boundary, before this
                // boundary's flags are checked.
                if (clearFlagsOnInstructionClockDone)
                {
                    clearFlagsOnInstructionClockDone = false;
                    regs.ClearIrqFlag(servicedIrq);
                }
                // Priority order is RESET, then NMI, then IRQ. Only one is serviced per boundary,
                // and the lower ones stay pending; an IRQ waits while I is set.
                if (regs.ReadIrqFlag(IrqType.RESET))
                {
                    if (Debugger != null)
                    {
                        Logger.Log("Executing RESET", Logger.LogLevel.Info, 0, false);
                    }
                    clearFlagsOnInstructionClockDone = true;
                    servicedIrq = IrqType.RESET;
                    // Writes 7 to address 1 before the reset sequence runs, so the reset starts
                    // with that value already at address 1.
                    Memory.WriteMemory(1, 7);
                    instructions.Reset();
                } else if (regs.ReadIrqFlag(IrqType.NMI))
                {
                    if (Debugger != null && Debugger.DebugLogEnabled)
                    {
                        Logger.Log("Executing NMI", Logger.LogLevel.Info, 0, false);
                    }
                    clearFlagsOnInstructionClockDone = true;
                    servicedIrq = IrqType.NMI;
                    instructions.NMI();
                } else if (regs.ReadIrqFlag(IrqType.IRQ) && !regs.I)
                {
                    if (Debugger != null && Debugger.DebugLogEnabled)
                    {
                        Logger.Log($"Executing IRQ  PC {regs.PC:X4}", Logger.LogLevel.Info, 0, false);
                    }
                    clearFlagsOnInstructionClockDone = true;
                    servicedIrq = IrqType.IRQ;
                    instructions.IRQ();

                }
            }

            return regs.PC;
        }

        public override void SetIrqFlag(IrqType type)
        {
            switch (type)
            {
                case IrqType.RESET:
                    regs.SetIrqFlag(IrqType.RESET);
                    break;
                case IrqType.NMI:
                    regs.SetIrqFlag(IrqType.NMI);
                    break;
                case IrqType.IRQ:
                    if (!regs.I)
                        regs.SetIrqFlag(IrqType.IRQ);
                    break;
            }
        }

        /// <summary>
        /// RDY is stored among the interrupt flags. The flag clear after a serviced interrupt
        /// keeps a pending RDY hold.
        /// </summary>
        public void SetRdyFlag(bool rdy)
        {
            if (rdy)
            {
                regs.SetIrqFlag(IrqType.RDY);
            } else
            {
                regs.ClearIrqFlag(IrqType.RDY);
            }
        }


        

        public override Dictionary<UInt32, string> Disassemble(UInt32 address, UInt32 endAddress)
        {
            if (disassembler == null)
            {
                return null;
            }
            return disassembler.Disassemble(address, endAddress);
        }

        /// <summary>
        /// Logs one trace line before execution and one after. The "after" line uses a blank column
        /// of the same width in place of the disassembly, so the register columns line up.
        /// </summary>
        void DumpTrace(UInt32 address,byte cycles, bool afterExecution)
        {
            if (Debugger == null)
                return;
            if (!Debugger.DebugLogEnabled)
                return;
            if (!Debugger.DebugROM && Memory.IsROM(address))
                return;
            string info = "";
            string info2 = "";
            disassembler.DissasmLine(address, out info );
            info = info.PadRight(50,' ');
            info2 = info2.PadRight(50, ' ');
            string debugoutput = string.Empty;
            byte n = (byte)(regs.N ? 1 : 0);
            byte v = (byte)(regs.V ? 1 : 0);
            byte b = (byte)(regs.B ? 1 : 0);
            byte d = (byte)(regs.D ? 1 : 0);
            byte z = (byte)(regs.Z ? 1 : 0);
            byte  c = (byte)(regs.C ? 1 : 0);

            byte       f = regs.CalculateFlags();
            if (!afterExecution)
            {
                debugoutput = $"{info} A:{regs.A:X2} X:{regs.X:X2} Y:{regs.Y:X2} SP:{regs.SP:X2}  - Regs [N:{n} V:{v} B:{b} D:{d} Z:{z} C:{c} 0x:{f:X2}]  Fetched:{regs.FetchedValue:X2} Cycles:{cycles} Instructions:{regs.TotalInstructionsExecuted}  {regs.FetchedName}";
            }
            else
            {
                debugoutput = $"{info2} A:{regs.A:X2} X:{regs.X:X2} Y:{regs.Y:X2} SP:{regs.SP:X2}  - Regs [N:{n} V:{v} B:{b} D:{d} Z:{z} C:{c} 0x:{f:X2}]  Stored :{regs.StoredValue:X2} Cycles:{cycles} Instructions:{regs.TotalInstructionsExecuted}";
            }
            Logger.Log(debugoutput, Logger.LogLevel.Debug, 0, false);
        }

        public override byte[] AssembleStatement(string statement)
        {
            Assembler assembler = new Assembler(instructions.InstructionDictionary);
            return assembler.AssembleStatement(statement);
        }

        public Target AssembleText(string asmText)
        {

            Assembler assembler = new Assembler(instructions.InstructionDictionary);
            return assembler.AssembleSourceCode(asmText);
        }

        public override byte[] AssembleFile(string fileName, string binfile = "")
        {

            Assembler assembler = new Assembler(instructions.InstructionDictionary);
            return assembler.AssembleFile(fileName,binfile)?.exe;

        }

        public override bool LoadAssemblyOutputToMemory(byte[] exe)
        {
            LoadAssemblyOutputToMemory(new Target { exe = exe });
            return true;
        }

        /// <summary>
        /// target.exe starts with a 2-byte little-endian load address, followed by the program
        /// bytes. For example, {00 C0 A9 01} writes A9 01 to $C000-$C001. The final log's count
        /// includes the 2 header bytes.
        /// </summary>
        public void LoadAssemblyOutputToMemory(Target target)
        {
            byte lo = target.exe[0];
            byte hi = target.exe[1];
            ushort ticker = 2;
            var address = (ushort)(lo + (hi << 8));
            // Computed in int, so a program ending at $FFFF gives an end address of $10000.
            var endaddress = address + target.exe.Length - ticker;
            Logger.Log($"Loading program into memory starting at {address:X4}", Logger.LogLevel.Debug, 0, false);
            for (int i = address; i < endaddress; i++, ticker++)
                Memory.WriteMemory((ushort)i, target.exe[ticker]);
            Logger.Log($"Done program into memory. Ending at {endaddress:X4}, total {ticker} bytes", Logger.LogLevel.Debug, 0, false);
        }


    }
}
