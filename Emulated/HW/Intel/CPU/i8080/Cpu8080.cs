/*
 * Emulates an 8080/8085 processor over a little-endian MachineMemory, with the register set,
 * instruction table and disassembler all sharing that memory and those registers.
 * ExecuteOneClockCycle is the per-tick entry point: it paces real time in batches of ticks and
 * calls TickCpu. TickCpu services pending interrupts and, once the previous instruction's cycles
 * have run down, decodes the next one with FetchInstruction, moves PC past it and executes it.
 * Interrupt entry pushes PC through the stack helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;
using static Emulated.HW.Intel.CPU.i8080.Cpu8080;

namespace Emulated.HW.Intel.CPU.i8080
{
    public class Cpu8080 : CpuBase
    {
        /// <summary>
        /// i8085 has the same value as CPU8085, so it also selects the 8085 cycle counts in
        /// TickCpu; CPU80C85B does not, and uses the 8080 counts.
        /// </summary>
        public enum CpuType { Cpu8080, CPU8085, CPU80C85B, i8085 = CPU8085 }
        private CpuType _cpuType;

        public Registers regs;
        public Instructions instructions;

        private DisAssembler disassembler;

        private const int ticksToRunBeforeDelay = 100; // How many clock cycles to emulate before a timing pause.
        private int delayTicker;

        public Cpu8080()
        {
            throw new Exception("Cannot be initialized without Memory");
        }

        /// <summary>
        /// Sets the global numeric presentation to hexadecimal for every later Num2Str call. It
        /// also switches the memory to little-endian before any word is read.
        /// </summary>
        public Cpu8080(MachineMemory mem, CpuType cpuType = CpuType.Cpu8080)
        {
            _cpuType = cpuType;
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.Hexadecimal;
            mem.SetEndian(Endian.LittleEndian);
            Memory = mem;
            regs = new Registers(cpuType);
            instructions = new Instructions(regs, mem, IOPort, cpuType);
            // Attach memory and buffers to the CPU
            disassembler = new DisAssembler(this, regs, mem, instructions);
            AttachCpuRegisters(regs);
        }

        // Disassemble from start to end
        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            return disassembler.Disassemble(address, endAddress);
        }

        public override List<string> DumpCode(uint startAddress)
        {
            return null;
        }

        public override List<string> DumpOpCodes()
        {
           return instructions.DumpOpCodes();
        }

        /// <summary>
        /// The first tick of each window starts the timer, and the 100th calls DelayClockSpeedTicks
        /// and resets the counter, so pacing is applied per 100 ticks rather than per tick. PC is
        /// returned after this tick's work.
        /// </summary>
        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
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

            TickCpu();
               
            ExecuteClockOut();

            return regs.PC;
        }

        public override void SetIrqFlag(IrqType type)
        {
        }

        public void SetInterruptPending(Registers.InterruptPin pin)
        {
            regs.SetInterruptPending(pin);
        }
        public void ClearInterruptPending(Registers.InterruptPin pin)
        {
            regs.ClearInterruptPending(pin);
        }

        /// <summary>
        /// Raises INTR and stores the opcode to run when it is serviced. CheckForInterrupt executes
        /// that opcode directly instead of jumping to a fixed vector, then resets it to 0.
        /// </summary>
        public void Set_INTR_Opcode(byte opcode)
        {
            regs.InterruptPending |= (byte)(Registers.InterruptPin.INTR);
            regs.INTR_Opcode = opcode;
        }

        /// <summary>
        /// An instruction's whole cycle count is charged at fetch and then counted down one per
        /// tick. With Cycles set to 4, this tick decrements it to 3, three more ticks bring it to
        /// 0, and the next fetch happens on the fifth call. Interrupts are checked only at that
        /// boundary.
        /// </summary>
        private void TickCpu()
        {
            // Execute single instruction
            if (regs.Cycles <= 0)
            {
                // Check is there IRQ pending and cpu Interrupt register is enabled
                CheckForInterrupt();
            }

            // A halted or stopped CPU fetches nothing, but CheckForInterrupt above has still run,
            // and that is how a halt is left.
            if (regs.Cycles <= 0 && !regs.CpuStopped && !regs.IsHalted)
            {
                // Clear for next Instruction
                regs.ClearExecutingTempRegs();


                // Read new instruction and execute
                MemoryHookInfo runMemHook = RunMemoryHook();
                // Only the RET and StopExecuting results change the flow; every other result,
                // including NoHookFound, falls through to a normal fetch. The early returns also
                // skip the cycle decrement at the end of the method.
                switch (runMemHook)
                {
                    // A hook can replace the routine at PC by performing a RET. Nothing is fetched
                    // on this tick, so the next one first runs the hook at the popped address.
                    case MemoryHookInfo.ReturnWithRTS:
                        Logger.Log("Executing Memoryhook RET", Logger.LogLevel.Trace);
                        instructions.RET();
                        return;
                    case MemoryHookInfo.ReturnWithRTSEnableDebuglog:
                        Logger.Log("Executing Memoryhook RET", Logger.LogLevel.Trace);
                        instructions.RET();
                        return;

                    case MemoryHookInfo.StopExecuting:
                        regs.Crashed = true;
                        return;

                    case MemoryHookInfo.EverythingOK:
                        break;

                    case MemoryHookInfo.EverythingOKEnableDebugLog:
                        break;

                    case MemoryHookInfo.NoHookFound:
                        break;

                    case MemoryHookInfo.EverythingOkCallmeAgain:
                        break;
                }

                // oldPC keeps the instruction's own address for the trace, because PC is advanced
                // before execution.
                uint oldPC = regs.PC;
                regs.TotalInstructionsExecuted++;

                // FetchInstruction returns null only when no memory is attached. An unknown opcode
                // instead yields a result whose Instruction is null, which is handled by the next
                // check.
                regs.fetchedInstructionRef = FetchInstruction(regs.PC);
                if (regs.fetched == null)
                {
                    return;
                }

                if (regs.fetched.Instruction == null)
                {
                    Logger.Log($"[CPU 8080] Invalid opcode {regs.PC - 1:X6} {regs.fetched.OpCode:X2}", Logger.LogLevel.Error);
                    regs.Crashed = true;
                    return;
                }

                regs.Cycles = regs.fetched.Instruction.Cycles;
                if (_cpuType == CpuType.CPU8085)
                {
                    regs.Cycles = regs.fetched.Instruction.Cycles8085;
                }            

                // Log
                DumpTrace(regs.fetched, oldPC, afterExecution: false);

                // PC moves past the opcode and operands before Execute, so an instruction that
                // reads PC sees the address after itself, and one that writes PC replaces it. The
                // cast keeps PC within 16 bits: a 3-byte instruction at 0xFFFE wraps PC to 0x0001.
                regs.PC = (UInt16)(regs.PC + regs.fetched.InstructionSize);
                regs.fetched.Instruction.Execute();

                // Additional Logging
                DumpTrace(regs.fetched, oldPC, afterExecution: true);
            }

            if (regs.Cycles > 0)
            {
                regs.Cycles--;
            }
        }

        /// <summary>
        /// Takes at most one interrupt per call, in fixed priority. TRAP comes first regardless of
        /// InterruptEnable; then RST 7.5, 6.5 and 5.5 when enabled and not masked; then INTR when
        /// enabled. Taking any of them clears InterruptEnable, so further maskable interrupts wait
        /// until it is set again.
        /// </summary>
        private void CheckForInterrupt()
        {
            // -1 means no interrupt was taken. Every vector used below is nonzero, so the > 0 test
            // at the end tells the cases apart.
            int interruptJumpAddress = -1;

            if (regs.InterruptPending == 0) // No Need to check
                return;

            if (regs.IsInterruptPending(Registers.InterruptPin.TRAP)) // TRAP interrupt is not maskable
            {
                regs.InterruptEnable = false;
                regs.ClearInterruptPending(Registers.InterruptPin.TRAP);
                interruptJumpAddress = 0x24;
                Logger.Log($"Interrupt TRAP, jump to {interruptJumpAddress:X4}", Logger.LogLevel.Ok);
            }
            else if (regs.InterruptEnable)
            {
                // RST 7.5 alone clears with isInternal set.
                if (regs.IsInterruptPending(Registers.InterruptPin.RST7_5)  && !regs.IsInterruptMasked(Registers.InterruptPin.RST7_5))
                {
                    regs.InterruptEnable = false;
                    regs.ClearInterruptPending(Registers.InterruptPin.RST7_5, isInternal: true);
                    interruptJumpAddress = 0x3C;
                    Logger.Log($"Interrupt RST 7.5, jump to {interruptJumpAddress:X4}", Logger.LogLevel.Ok);
                }
                else if (regs.IsInterruptPending(Registers.InterruptPin.RST6_5) && !regs.IsInterruptMasked(Registers.InterruptPin.RST6_5))
                {
                    regs.InterruptEnable = false;
                    regs.ClearInterruptPending(Registers.InterruptPin.RST6_5);
                    interruptJumpAddress = 0x34;
                    Logger.Log($"Interrupt RST 6.5, jump to {interruptJumpAddress:X4}", Logger.LogLevel.Ok);
                }
                else if (regs.IsInterruptPending(Registers.InterruptPin.RST5_5) && !regs.IsInterruptMasked(Registers.InterruptPin.RST5_5))
                {
                    regs.InterruptEnable = false;
                    regs.ClearInterruptPending(Registers.InterruptPin.RST5_5);
                    interruptJumpAddress = 0x2C;
                    Logger.Log($"Interrupt RST 5.5, jump to {interruptJumpAddress:X4}", Logger.LogLevel.Ok);
                }
                else if (regs.IsInterruptPending(Registers.InterruptPin.INTR))
                {
                    // INTR has no vector. It runs the supplied opcode and adds that opcode's
                    // cycles, and leaves interruptJumpAddress at -1, so nothing is pushed below.
                    // An opcode with no table entry is skipped apart from the log line.
                    regs.InterruptEnable = false;
                    regs.ClearInterruptPending(Registers.InterruptPin.INTR);
                    regs.IsHalted = false;
                    regs.ClearExecutingTempRegs();
                    var instruction = instructions.LookupInstruction(regs.INTR_Opcode);
                    if (instruction != null)
                    {
                        instruction.Execute();
                        regs.Cycles += instruction.Cycles;
                    }

                    Logger.Log($"Interrupt INTR, executing 0x{regs.INTR_Opcode:X4}", Logger.LogLevel.Ok);
                    regs.INTR_Opcode = 0;
                }         
              
            }

            if (interruptJumpAddress > 0)
            {
                // An interrupt ends a halt; PC already points past the HLT, so the return lands
                // after it.
                regs.IsHalted = false;
                StackPushWord((UInt16)regs.PC);

                regs.PC = (UInt16)interruptJumpAddress;
                // The 12 cycles delay the first fetch at the vector. Starting from Cycles 0, the
                // decrement at the end of this tick leaves 11, and the fetch happens on the
                // twelfth tick after this one.
                regs.Cycles += 12;
            }
        }

        /// <summary>
        /// Writes nothing unless Trace logging is on. Before execution it logs a blank separator,
        /// the disassembled line and a line with registers, flags, remaining cycles and instruction
        /// count; after execution it logs registers and flags only.
        /// </summary>
        private void DumpTrace(FetchedInstruction di, uint address, bool afterExecution)
        {
            if (!Logger.IsLogEnabled(Logger.LogLevel.Trace))
                return;

            if (!afterExecution)
                Logger.Log("", Logger.LogLevel.Trace);

            if (!afterExecution)
                Logger.Log(disassembler.DissasmLine(di, address), Logger.LogLevel.Trace);

            string regVals = string.Empty;
            string flags = regs.CalculateFlagsAsString();

            if (!afterExecution)
            {
                regVals = "=> ";
                regVals = "=> " + $"[{GetRegValues()}]";
                regVals += $" [{flags}] Cycles:{regs.Cycles} Instructions:{regs.TotalInstructionsExecuted}  ";
            }
            else
            {
                regVals = "<= "+ $"[{GetRegValues()}]";
                regVals += $" [{flags}]";
            }

            Logger.Log(regVals, Logger.LogLevel.Trace);
        }

        private string GetRegValues()
        {
            return $"A:{Numeric.Num2Str((ushort)regs.A, 2)} " +
                $"B:{Numeric.Num2Str((ushort)regs.B, 2)} " +
                $"C:{Numeric.Num2Str((ushort)regs.C, 2)} " +
                $"D:{Numeric.Num2Str((ushort)regs.D, 2)} " +
                $"E:{Numeric.Num2Str((ushort)regs.E, 2)} " +
                $"H:{Numeric.Num2Str((ushort)regs.H, 2)} " +
                $"L:{Numeric.Num2Str((ushort)regs.L, 2)} " +
                $"SP:{Numeric.Num2Str(regs.SP, 4)} " +
                $" PC:{Numeric.Num2Str(regs.PC, 4)} ";
        }

        /// <summary>
        /// Decodes one instruction at address without touching PC or other registers, which lets
        /// the disassembler reuse it. The opcode byte picks a table entry, whose OpcodeData says
        /// how many operand bytes follow. For example, a WordData entry at 0x0100 reads the opcode
        /// there and a little-endian word from 0x0101, giving InstructionSize 3.
        /// </summary>
        public FetchedInstruction FetchInstruction(uint address)
        {
            if (Memory == null)
                return null;

            FetchedInstruction fetch = new FetchedInstruction(address);
            // With this lookup the loop body runs once: a failed lookup returns early, and a
            // successful one sets instruction and ends the loop.
            while (fetch.instruction == null)
            {
                byte b = Memory.ReadMemory(address + fetch.InstructionSize);
                fetch.InstructionSize++;
                fetch.OpCode = b;

                fetch.instruction = instructions.LookupInstruction((byte)fetch.OpCode);
                // An unknown opcode returns a result of size 1 with a null Instruction, which
                // TickCpu treats as a crash and the disassembler steps over.
                if (fetch.Instruction == null)
                {
                    Logger.Log($"[CPU 8080] Invalid opcode {regs.PC - 1:X6} {b:X2}", Logger.LogLevel.Error);
                    return fetch;
                }

                switch (fetch.Instruction.OpcodeData)
                {
                    case OpcodeDataType.ByteData:
                        fetch.OpcodeArgument = Memory.ReadMemory(address + fetch.InstructionSize);
                        fetch.InstructionSize++;
                        break;

                    case OpcodeDataType.WordData:
                        fetch.OpcodeArgument = Memory.ReadMemoryW(address + fetch.InstructionSize);
                        fetch.InstructionSize += 2;
                        break;

                    case OpcodeDataType.WordAddress:
                        fetch.OpcodeArgument = Memory.ReadMemoryW(address + fetch.InstructionSize);
                        fetch.InstructionSize += 2;
                        break;
                    case OpcodeDataType.None:
                        break;
                }
            }
            return fetch;
        }


        /// <summary>
        /// Pushes pre-decrement SP and pops post-increment it. With SP 0x2000,
        /// StackPushWord(0x1234) writes 0x12 at 0x1FFF and 0x34 at 0x1FFE, leaving SP at 0x1FFE;
        /// StackPullWord then returns 0x1234 and puts SP back at 0x2000.
        /// </summary>
        public void StackPushByte(byte val)
        {
            Memory.WriteMemory(--regs.SP, val);
        }

        /// <summary>
        /// The high byte goes to SP-1 and the low byte to SP-2, matching StackPullWord which reads
        /// the low byte first.
        /// </summary>
        public void StackPushWord(UInt16 val)
        {
            byte lo = Memory.GetEndianLO(val);
            byte hi = Memory.GetEndianHI(val);
            Memory.WriteMemory(--regs.SP, hi);
            Memory.WriteMemory(--regs.SP, lo);
        }

        public byte StackPopByte()
        {
            return Memory.ReadMemory(regs.SP++);
        }

        public UInt16 StackPullWord()
        {
            byte low = Memory.ReadMemory(regs.SP++);
            byte hi = Memory.ReadMemory(regs.SP++);
            return Memory.ConvertToEndianWord(low, hi);
        }

    }
}
