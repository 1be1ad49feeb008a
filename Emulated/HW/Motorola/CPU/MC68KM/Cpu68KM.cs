/*
 * Runs a 68K through M68kNativeCore behind the CpuBase interface. The constructor switches memory
 * to big-endian, sets hexadecimal display, builds the mapper, registers, instruction table and
 * disassembler, and passes one numeric CPU type to both the disassembler and the core.
 * ExecuteOneClockCycle runs one core instruction and then spreads its cycle count over later
 * calls. CopyRegisters mirrors the core state into regs after each instruction and after a reset.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using Emulated.Lib;
using System;
using System.Collections.Generic;

namespace Emulated.HW.Motorola.CPU.MC68KM
{

    public class Cpu68KM : CpuBase
    {
        private MachineMemory _mem;
        private CpuType _cpuType;
        private MushashiCpuType mcputype;
        public Registers regs;
        public Instructions instructions;
        public DisAssembler disassembler;
        private MemMapper mapper;
        private M68kNativeCore core;
        public Int64 TotalClockCycles;
        public bool InstructionClockDone;

        public enum CpuType
        {
            MC68000,
            MC68010,
            MC68020,
            MC68030,
            MC68040,
            MC68070
        }

        private enum MushashiCpuType : uint
        {
            M68K_CPU_TYPE_INVALID = 0,
            M68K_CPU_TYPE_68000 = 1,
            M68K_CPU_TYPE_68010 = 2,
            M68K_CPU_TYPE_68EC020 = 3,
            M68K_CPU_TYPE_68020 = 4,
            M68K_CPU_TYPE_68EC030 = 5,
            M68K_CPU_TYPE_68030 = 6,
            M68K_CPU_TYPE_68EC040 = 7,
            M68K_CPU_TYPE_68LC040 = 8,
            M68K_CPU_TYPE_68040 = 9,
            M68K_CPU_TYPE_SCC68070 = 10
        }

        /// <summary>
        /// This constructor always throws; memory must be supplied.
        /// </summary>
        public Cpu68KM()
        {
            throw (new Exception("Cannot be initialized without Memory"));
        }

        public Cpu68KM(MachineMemory mem, CpuType cpuType = CpuType.MC68000)
        {
            // Set before the mapper and core are built on this memory.
            mem.SetEndian(Endian.BigEndian);
            
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.hexadecimal;

            _mem = mem;
            _cpuType = cpuType;

            this.Memory = mem;
            this.mapper = new MemMapper(this.Memory);
            this.regs = new Registers();
            this.instructions = new Instructions(this.regs, mem);
            this.disassembler = new DisAssembler(this, this.regs, mem, this.instructions);
            // Passed to core.Reset when SetIrqFlag receives RESET.
            ResetVector = 0x04;

            switch (_cpuType)
            {
                case CpuType.MC68000:
                    mcputype = MushashiCpuType.M68K_CPU_TYPE_68000;
                    break;
                case CpuType.MC68010:
                    mcputype = MushashiCpuType.M68K_CPU_TYPE_68010;
                    break;
                case CpuType.MC68020:
                    mcputype = MushashiCpuType.M68K_CPU_TYPE_68020;
                    break;
                case CpuType.MC68030:
                    mcputype = MushashiCpuType.M68K_CPU_TYPE_68030;
                    break;
                case CpuType.MC68040:
                    mcputype = MushashiCpuType.M68K_CPU_TYPE_68040;
                    break;
                case CpuType.MC68070:
                    mcputype = MushashiCpuType.M68K_CPU_TYPE_SCC68070;
                    break;
                // Reached only for values cast into CpuType beyond the named members.
                default:
                    throw new Exception("Unknown M68 cpu type");
            }

            // The disassembler and the core receive the same value, so both decode for the same
            // model.
            disassembler.SetMCpuType((uint)mcputype);
            core = new M68kNativeCore(mapper, (uint)mcputype);
            AttachCpuRegisters(this.regs);
        }

        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            return this.disassembler.Disassemble(address, endAddress);
        }
       

        public override List<string> DumpCode(uint startAddress)
        {
            return null;
        }

        public override List<string> DumpOpCodes()
        {
            return null;
        }


        public void StopCpu()
        {
            this.regs.CpuStopped = true;
            this.regs.Crashed = true;
        }

        

        /// <summary>
        /// Starts the next instruction in the core when the last one has used up its cycles, then
        /// counts one cycle down; the registers are copied back after each instruction.
        /// </summary>
        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
            // Counts every call, including calls that only count down the current instruction.
            TotalClockCycles++;
            if (regs.Cycles == 0)
            {
                // A PC set from the debugger is handed to the core.
                if (core.State.ProgramCounter != regs.PC)
                    core.State.ProgramCounter = regs.PC;
                try
                {
                    // Clamping keeps the count within a byte and at least 1. If Execute returns 8,
                    // this call leaves 7, the next seven calls bring it to 0, and the ninth call
                    // starts the next instruction. A return of 0 becomes 1 and a return of 300
                    // becomes 255.
                    regs.Cycles = (byte)Math.Clamp(core.Execute(), 1, 255);
                }
                catch (Exception e)
                {
                    Logger.Log($"68K core stopped at {regs.PC:X8}: {e.Message}", Logger.LogLevel.Error);
                    regs.Crashed = true;
                    // With 1 here, the decrement below reaches 0 in this same call, so the next
                    // call runs Execute again.
                    regs.Cycles = 1;
                }
                // Counted even when Execute threw.
                regs.TotalInstructionsExecuted++;
                CopyRegisters();
            }
            regs.Cycles--;
            ExecuteClockOut();
            // After an instruction has run, this is the PC copied from the core.
            return regs.PC;
        }

        private void CopyRegisters()
        {
            // Every value is overwritten from the core, so edits to regs made between instructions
            // are lost, apart from the PC check above.
            for (int i = 0; i < 8; i++)
            {
                regs.D[i] = core.State.D[i];
                regs.A[i] = core.State.A[i];
            }
            regs.PC = core.State.ProgramCounter;
            regs.StatusRegister = core.State.StatusRegister;
            regs.USP = core.State.UserStackPointer;
            regs.SSP = core.State.SupervisorStackPointer;
            // Either core state counts as stopped.
            regs.CpuStopped = core.State.Halted || core.State.Stopped;
        }

        public void TriggerBusError()
        {
        }

        /// <summary>
        /// RESET (also named Level0) restarts the core from the reset vector at once; NMI is
        /// level 7 and IRQ level 1.
        /// </summary>
        public override void SetIrqFlag(IrqType type)
        {
            // IrqType values not listed here are ignored.
            switch (type)
            {
                case IrqType.RESET:
                    core.Reset(ResetVector);
                    // Copying here makes regs.PC equal the core PC after the reset; otherwise the
                    // PC check in ExecuteOneClockCycle would write the old PC back into the core.
                    CopyRegisters();
                    break;
                case IrqType.NMI:
                    core.SetIrq(7);
                    break;
                case IrqType.IRQ:
                    core.SetIrq(1);
                    break;
            }
        }
    }



}
