/*
 * Runs an emulated 6809 one clock tick at a time on top of CpuBase. The constructor sets the
 * shared memory to big-endian and builds the registers, instruction table, disassembler and code
 * dumper around the same register and memory objects. ExecuteOneClockCycle throttles speed and
 * handles a pending RESET, then calls TickCpu. TickCpu starts new work only once the previous
 * instruction's cycle count has run down to zero. At that point it settles SYNC and CWAI waits and
 * pending interrupts, runs memory hooks, then fetches, decodes, executes and charges the next
 * instruction. DumpTrace writes one debug line before and one after each instruction.
 */
using System;
using System.Collections.Generic;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;

namespace Emulated.HW.Motorola.CPU.MC6809
{
    public class Cpu6809 : CpuBase
    {
        public Registers regs;
        public Instructions instructions;
        private DisAssembler disassembler;
        private CodeDumper codedumper;
        /// <summary>
        /// Counts calls to ExecuteOneClockCycle, that is clock ticks, not instructions.
        /// </summary>
        public long TotalClockCycles;
        const int ticksToRunBeforeDelay = 100;
        /// <summary>
        /// Ticks since the last throttle; it goes back to zero after every batch of
        /// ticksToRunBeforeDelay ticks.
        /// </summary>
        int delayTicker;

        /// <summary>
        /// Always throws, so every usable instance comes from the constructor that takes memory.
        /// </summary>
        public Cpu6809()
        {
            throw new Exception("Cannot be initialized without Memory");
        }

        public Cpu6809(MachineMemory mem)
        {
            // Set before any component is built, so every multi-byte read and write through this
            // memory is high byte first, as on the 6809.
            mem.SetEndian(Endian.BigEndian);
            Memory = mem;
            regs = new Registers();
            instructions = new Instructions(regs, mem);
            disassembler = new DisAssembler(regs, mem, instructions);
            codedumper = new CodeDumper(regs, mem, instructions, disassembler);
            ResetVector = 0xFFFE;
            // The same Registers object is shared by the base class, the instruction table, the
            // disassembler and the dumper, so a change made by one is seen by all.
            AttachCpuRegisters(regs);
        }

        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            // Yields null instead of throwing when no disassembler exists.
            if (disassembler == null) return null;
            return disassembler.Disassemble(address, endAddress);
        }

        public override List<string> DumpCode(uint startAddress)
        {
            return codedumper.DumpCode(startAddress);
        }

        public override List<string> DumpOpCodes()
        {
            // Null-conditional, so a missing instruction table yields null.
            return instructions?.DumpOpCodes();
        }

        /// <summary>
        /// Returns early unless all of these hold: debug logging is on, a debugger is attached with
        /// its debug log enabled, and either DebugROM is set or the address is outside ROM. TickCpu
        /// calls it twice per instruction. The first call, before execution, logs the disassembly
        /// and the cycle count. The second call, after execution, logs the memory traffic the
        /// instruction caused.
        /// </summary>
        private void DumpTrace(uint address, byte cycles, bool afterExecution)
        {
            if (!Logger.IsLogEnabled(Logger.LogLevel.Dbg)) return;
            if (Debugger == null) return;
            if (!Debugger.DebugLogEnabled) return;
            if (!Debugger.DebugROM)
            {
                if (Memory.IsROM(address)) return;
            }

            string str1 = "";
            string str2 = "";
            disassembler.DissasmLine(address, out str1);
            str1 = str1.PadRight(50, ' ');
            // str2 stays empty but is padded to the same 50 characters as the disassembly, so the
            // register columns of the after line sit under those of the before line.
            str2 = str2.PadRight(50, ' ');
            string s = string.Empty;

            byte flags = regs.CalculateFlagsToByte();
            string flagstring = regs.CalculateFlagsAsString();

            string fetched = "";
            if (regs.FetchedFlag)
            {
                fetched = $"Fetched: {regs.FetchedValue:X4} <= {regs.AddressAbsolute:X4}";
            }

            string stored = "";
            if (regs.StoredFlag)
            {
                stored = $"Stored: {regs.StoredValue:X4} => {regs.AddressAbsolute:X4}";
            }

            // The separator is added only when both a fetch and a store were recorded, so a single
            // entry has no stray space.
            if (fetched.Length > 0 && stored.Length > 0)
            {
                fetched += " ";
            }

            string fetchedName = "";
            // The memory name is shown only next to actual memory traffic, so register-only
            // instructions print no label.
            if (fetched.Length > 0 || stored.Length > 0)
            {
                fetchedName = regs.FetchedName;
            }

            if (!afterExecution)
            {
                s = $"{str1} A:{regs.A:X2} B:{regs.B:X2} X:{regs.X:X4} Y:{regs.Y:X4} S:{regs.S:X4} U:{regs.U:X4} DP:{regs.DP:X2} [{flagstring} {flags:X2}] Cycles:{cycles} Instructions:{regs.TotalInstructionsExecuted}  ";
            }
            else
            {
                s = $"{str2} A:{regs.A:X2} B:{regs.B:X2} X:{regs.X:X4} Y:{regs.Y:X4} S:{regs.S:X4} U:{regs.U:X4} DP:{regs.DP:X2} [{flagstring} {flags:X2}] {fetched}{stored} {fetchedName}";
            }
            Logger.Log(s, Logger.LogLevel.Dbg);
        }

        /// <summary>
        /// Returns PC after the tick. Because PC is advanced at fetch time, while an instruction is
        /// still using its cycles the value returned already points past it.
        /// </summary>
        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
            // The timer starts on the first tick of each batch and is checked after the hundredth,
            // when DelayClockSpeedTicks is called with the batch size and the count restarts.
            if (delayTicker == 0)
            {
                StartTickTimer();
            }

            delayTicker++;
            if (delayTicker >= ticksToRunBeforeDelay)
            {
                DelayClockSpeedTicks(ticksToRunBeforeDelay);
                delayTicker = 0;
            }

            TotalClockCycles++;

            // RESET is checked on every tick, before TickCpu, and does not wait for the cycle
            // count to reach zero.
            if (regs.ReadIrqFlag(IrqType.RESET))
            {
                Logger.Log("Executing RESET", Logger.LogLevel.Dbg);
                instructions.Reset();
            }
            TickCpu();
            ExecuteClockOut();
            return regs.PC;
        }

        private void TickCpu()
        {
            if (Memory == null) return;

            // New work starts only when the cycles charged for the last instruction are used up;
            // otherwise the tick only runs the decrement at the end.
            if (regs.Cycles == 0)
            {
                // Priority order 1 RESET 2 NMI 3 FIRQ 4 IRQ.       So NMI cannot interrupt FIRQ
                // CWAI/SYNC 1 RESET => NMI => FIRQ => IRQ
                // Instructions 1 RESET => NMI|FIRQ|IRQ => Instruction
                if (regs.WaitingForSync)
                {
                    // A SYNC wait ends on any pending IRQ, NMI or FIRQ, even one masked by CC_I or
                    // CC_F. With none pending the tick returns, and Cycles stays at zero, so the
                    // check repeats on the next tick.
                    if (regs.ReadIrqFlag(IrqType.IRQ) || regs.ReadIrqFlag(IrqType.NMI) || regs.ReadIrqFlag(IrqType.FIRQ))
                    {
                        regs.WaitingForSync = false;
                    }
                    else return;


                }

                // NMI is taken first and ignores the mask bits, FIRQ is taken only when CC_F is
                // clear, and IRQ only when CC_I is clear. Each flag is cleared before its routine
                // runs, so one request is serviced once.
                if (regs.ReadIrqFlag(IrqType.NMI))
                {
                    Logger.Log("Executing NMI", Logger.LogLevel.Dbg);
                    regs.ClearIrqFlag(IrqType.NMI);
                    instructions.NMI();
                }
                else if (regs.ReadIrqFlag(IrqType.FIRQ) && !regs.CC_F)
                {
                    Logger.Log($"Executing FIRQ  PC {regs.PC:X4}", Logger.LogLevel.Dbg);
                    regs.ClearIrqFlag(IrqType.FIRQ);
                    instructions.FIRQ();
                }
                else if (regs.ReadIrqFlag(IrqType.IRQ) && !regs.CC_I)
                {
                    Logger.Log($"Executing IRQ  PC {regs.PC:X4}", Logger.LogLevel.Dbg);
                    regs.ClearIrqFlag(IrqType.IRQ);
                    instructions.IRQ();
                }
                else if (regs.WaitingForCWAI)
                {
                    // this instruction execution allready took place
                    // we just do nothing until an interrputs occurs
                    return;
                }

                // Reached either after an interrupt was taken or when no CWAI wait was active, so
                // any CWAI wait ends here. The next instruction is then fetched in this same tick.
                regs.WaitingForCWAI = false;

                // Hooks run before the fetch, so an RTS result changes PC before the opcode is
                // read.
                RunMemoryHooks();

                // Kept because PC is advanced past the opcode before the trace lines are written.
                uint instructionStart = regs.PC;
                regs.TotalInstructionsExecuted++;
                // Cleared so that no earlier result stays attached if the fetch returns nothing.
                regs.fetchedInstructionRef = null;
                regs.fetchedInstructionRef = FetchInstruction(regs.PC);
                // Stops on a missing fetch result or an unknown opcode. In the unknown case
                // FetchInstruction has already set Crashed and left Cycles at zero, so the next
                // tick tries again at the same PC.
                if (regs.fetchedInstruction == null) return;
                if (regs.fetchedInstruction.Instruction == null) return;

                // InstructionSize counts only the opcode bytes read during fetch: 1, or 2 with a
                // 0x10 or 0x11 prefix. Operand bytes are not included, and address calculation
                // comes after this step.
                regs.PC += regs.fetchedInstruction.InstructionSize;
                instructions.CalculateAbsoluteAddress(regs.fetchedInstruction.Instruction.Adressingmode);
                if (Debugger != null)
                {
                    if (Debugger.DebugLogEnabled)
                    {
                        regs.FetchedName = string.Empty;
                        // Opcode 0x30 is labelled "(Counter)" instead of getting a memory name.
                        if (regs.fetchedInstruction.OpCode == 0x30)
                        {
                            regs.FetchedName = "(Counter)";
                        }
                        else switch (regs.fetchedInstruction.Instruction.Adressingmode)
                            {
                                // Only modes that resolve a memory address get that address's name
                                // for the trace.
                                case AdressingMode.Indexed:
                                case AdressingMode.IndexedB:
                                case AdressingMode.IndexedA:
                                case AdressingMode.IndexedD:
                                case AdressingMode.IndexedW:
                                case AdressingMode.Direct:
                                case AdressingMode.Extended:
                                    regs.FetchedName = Memory.GetMemoryName(regs.AddressAbsolute);
                                    break;
                            }
                    }
                }
                DumpTrace(instructionStart, regs.Cycles, false);
                // The delegate's return value is added on top of the table cycles set at fetch
                // time. Example: a table count of 4 plus a return of 1 gives 5. The decrement
                // below lowers it to 4 in this same tick, and four more ticks bring it to zero, so
                // the instruction takes 5 ticks.
                byte cyclesUsed = regs.fetchedInstruction.Instruction.ExecuteByteReturn();
                regs.Cycles += cyclesUsed;
                DumpTrace(instructionStart, regs.Cycles, true);
            }

            // The guard keeps the byte counter from wrapping below zero when a tick ends with
            // nothing charged.
            if (regs.Cycles > 0) regs.Cycles--;
        }
        /// <summary>
        /// Both RTS results run RTS before the next fetch, so the hooked routine returns to its
        /// caller. The debug-log variant is handled the same way as the plain one here, and every
        /// other result needs no action.
        /// </summary>
        private void RunMemoryHooks()
        {
            switch (RunMemoryHook())
            {
                case MemoryHookInfo.ReturnWithRTS:
                    {
                        instructions.RTS();
                        break;
                    }
                case MemoryHookInfo.ReturnWithRTSEnableDebuglog:
                    {
                        instructions.RTS();
                        break;
                    }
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Only the four listed types are forwarded to the registers; any other value is ignored.
        /// </summary>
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
                    regs.SetIrqFlag(IrqType.IRQ);
                    break;
                case IrqType.FIRQ:
                    regs.SetIrqFlag(IrqType.FIRQ);
                    break;
            }
        }

        /// <summary>
        /// Reads one opcode byte. 0x10 and 0x11 are prefixes that select a second lookup table for
        /// the byte that follows. An unknown opcode is logged as an error, sets Crashed and leaves
        /// Cycles unchanged. A known one is stored in the registers and loads its base cycle count.
        /// </summary>
        public FetchedInstruction FetchInstruction(uint address)
        {
            if (Memory == null) return null;
            FetchedInstruction fetchedInstruction = new(address);

            Instruction instrucion = null;
            byte opcode = Memory.ReadMemory(address++);
            if (opcode == 0x10)
            {
                opcode = Memory.ReadMemory(address++);
                instrucion = instructions.LookupInstruction10(opcode);
                if (instrucion == null)
                {
                    // address - 1 is the location of the second byte just read, since address was
                    // already advanced past it.
                    Logger.Dbg($"Invalid 0x10 opcode {address - 1:X4} 0x10{opcode:X2}", Logger.LogLevel.Error, false);
                    regs.Crashed = true;
                }
            }
            else if (opcode == 0x11)
            {
                opcode = Memory.ReadMemory(address++);
                instrucion = instructions.LookupInstruction11(opcode);
                if (instrucion == null)
                {
                    Logger.Dbg($"Invalid 0x11 opcode {address - 1:X4} 0x11{opcode:X2}", Logger.LogLevel.Error, false);
                    regs.Crashed = true;
                }
            }
            else
            {
                instrucion = instructions.LookupInstruction(opcode);
                if (instrucion == null)
                {
                    Logger.Dbg($"Invalid opcode {address - 1:X4} {opcode:X2}", Logger.LogLevel.Error, false);
                    regs.Crashed = true;
                }
            }

            if (instrucion != null)
            {
                fetchedInstruction.instruction = instrucion;
                regs.fetchedInstructionRef = fetchedInstruction;
                regs.Cycles = instrucion.Cycles;
            }
            // The size is the bytes consumed by the reads above. Example: a 0x10 prefix read at
            // 0x2000 leaves address at 0x2002, so the size is 2; an unprefixed opcode gives 1.
            fetchedInstruction.InstructionSize = (byte)(address - fetchedInstruction.StartAddress);
            return fetchedInstruction;
        }
    }
}
