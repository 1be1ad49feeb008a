/*
 * Runs an 8086 one instruction at a time, and decodes instructions both for running them and for
 * disassembly. ExecuteOneClockCycle drives TickCpu. At each instruction boundary TickCpu takes a
 * pending NMI or IRQ, then calls FetchInstruction to decode the prefixes, opcode, ModRM,
 * displacement and immediates at CS:PC. It moves PC past those bytes, then runs
 * PerformFetchOperation, the instruction's Execute delegate and StoreCalculatedData, in that
 * order. The operand passes through the shared Registers object: the r/m value goes into
 * FetchedValue before Execute, and StoredValue is written back to the same register or memory
 * address afterwards. Physical addresses are segment*16 plus a 16-bit offset.
 */
using Emulated.Lib;
using Emulated.HW.Common.CPU;
using static Emulated.Lib.Logger;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Intel.CPU.I8086
{
    public class Cpu8086 : CpuBase
    {
        /// <summary>
        /// Shared with Instructions and DisAssembler, which receive this same object in the
        /// constructor, so register changes made by Execute delegates are what TickCpu and the
        /// trace read.
        /// </summary>
        public Registers regs;
        /// <summary>
        /// The opcode table and execution logic: LookupInstruction maps an opcode byte to its
        /// Instruction, and Interrupt is used for NMI, IRQ and trap entry.
        /// </summary>
        public Instructions instructions;
        /// <summary>
        /// Formats decoded instructions for DumpTrace and Disassemble.
        /// </summary>
        DisAssembler disassembler;

        #region Flags handling
        /// <summary>
        /// Indexed by the integer value of a RegisterField as produced by ModRM.getRMRegister: RM
        /// for byte operands and RM + 8 for word operands. For example, RM 3 names BL (index 3) or
        /// BX (index 11), so this order must stay in step with that mapping.
        /// </summary>
        public string[] RegisterFieldNames = { "AL", "CL", "DL", "BL", "AH", "CH", "DH", "BH", "AX", "CX", "DX", "BX", "SP", "BP", "SI", "DI" };
        #endregion

        /// <summary>
        /// Throws unconditionally, so every CPU instance is built through the constructor that
        /// receives memory.
        /// </summary>
        public Cpu8086()
        {
            throw new System.Exception("Cannot be initialized without Memory");
        }

        public Cpu8086(MachineMemory mem)
        {
            // Set before any decoding, so that the words ReadMemoryW reads for displacements,
            // immediates and far pointers are taken low byte first.
            mem.SetEndian(Endian.LittleEndian);
            Memory = mem;
            regs = new Registers();
            // Registers must exist before this line, since Instructions and DisAssembler keep the
            // same Registers and memory objects.
            instructions = new Instructions(regs, mem, IOPort, this.Debugger);
            disassembler = new DisAssembler(this, regs, mem, instructions);
            
            // Assigned on the Numeric type itself, so it changes the format of every later Num2Str
            // call, including calls made by other components.
            Numeric.currentNumericPresentation = Numeric.NumericPresentation.AtAndHexa;

            AttachCpuRegisters(regs);
        }


        /// <summary>
        /// Keys are the offsets of the decoded instructions; see DisAssembler.Disassemble.
        /// </summary>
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
        /// Each call is one clock: TickCpu either starts a new instruction or counts down the
        /// current one. If an instruction started in this call, the returned PC already points past
        /// it.
        /// </summary>
        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
            TickCpu();
            ExecuteClockOut();

            return regs.PC;
        }

        /// <summary>
        /// Work happens only at instruction boundaries, where Cycles is at or below zero. There,
        /// interrupts are checked, the next instruction is fetched, run in full and written back,
        /// and Cycles is loaded. All other calls only decrement Cycles.
        /// </summary>
        void TickCpu()
        {
            if (regs.Cycles <= 0)
            {
                regs.ClearExecutingTempRegs();

                // Check for any delayed interrupts/traps
                CheckDelayedInterrupts();
                // A trap flag set when the instruction starts requests vector 1 after it, so one
                // instruction runs per trap.
                bool trap = regs.TF;

                // fetch instruction from memory
                uint originalPC = regs.PC;

                // Counted before the fetch, so the trace line for this instruction already
                // includes it.
                regs.TotalInstructionsExecuted++;

                regs.CurrentInstruction = FetchInstruction(regs.PC);
                if (regs.CurrentInstruction == null)
                {
                    return;
                }

                // PC moves past every byte consumed (prefixes, opcode, ModRM, displacement,
                // immediates) before Execute runs. Execute therefore sees the address of the
                // following instruction, which is the same base the disassembler adds relative
                // branch displacements to.
                regs.PC += regs.CurrentInstruction.InstructionSize;

                // An opcode with no table entry stops here: the CPU is flagged Crashed, Cycles
                // stays unset, and nothing of the instruction is executed or written back.
                if (regs.CurrentInstruction.instruction == null)
                {
                    Logger.Log("[CPU 8086] Invalid opcode " + (regs.PC - 1).ToString("X6") + " " + regs.CurrentInstruction.OpCode.ToString("X2"), LogLevel.Critical);
                    regs.Crashed = true;
                    return;
                }

                // With the value 1, each instruction spans three calls: the fetching call sets
                // Cycles to 1, the next call decrements it to 0, and the third call fetches again.
                regs.Cycles = CalculateInstructionCycles();

                // Dump trace before executing it
                DumpTrace(regs.CurrentInstruction, originalPC, false);

                // The order matters. PerformFetchOperation puts the r/m operand in
                // regs.FetchedValue for Execute. StoreCalculatedData then writes regs.StoredValue
                // to the register or EffectiveAddress worked out during that fetch. Moving either
                // call would give Execute a stale operand or write back a value from the wrong
                // step.
                PerformFetchOperation();
                regs.CurrentInstruction.instruction.Execute();
                StoreCalculatedData();

                // Dump trace after executing it
                DumpTrace(regs.CurrentInstruction, originalPC, true);
                if (trap)
                {
                    // Taken after the write-back, so the trapped instruction completes before
                    // vector 1 is entered.
                    ExecuteIRQ(0x01);
                }
            }
            else
            {
                regs.Cycles--;
            }
        }

        /// <summary>
        /// Every instruction gets the same count; TickCpu shows how this count paces fetches.
        /// </summary>
        byte CalculateInstructionCycles()
        {
            return 1;
        }

        /// <summary>
        /// A pending NMI is always taken (vector 2); a pending maskable IRQ waits for IF and is
        /// taken as INT 8, the first vector of the hardware interrupt lines.
        /// </summary>
        void CheckDelayedInterrupts()
        {
            // Only one interrupt is taken per boundary. If NMI and IRQ are both pending, the IRQ
            // flag stays set and is taken at a later boundary where IF is set.
            if (regs.ReadIrqFlag(IrqType.NMI))
            {
                regs.ClearIrqFlag(IrqType.NMI);
                ExecuteIRQ(0x02);
            }
            else if (regs.IF && regs.ReadIrqFlag(IrqType.IRQ))
            {
                // Cleared before the interrupt is entered, so each request is taken once.
                regs.ClearIrqFlag(IrqType.IRQ);
                ExecuteIRQ(0x08);
            }
        }

        /// <summary>
        /// The vector is narrowed to a byte, and Instructions.Interrupt does the entry.
        /// </summary>
        void ExecuteIRQ(int v)
        {
            instructions.Interrupt((byte)v);
        }

        /// <summary>
        /// RESET puts the CPU in its boot state (CS:IP = FFFF:0000); other lines are kept pending
        /// until CheckDelayedInterrupts takes them.
        /// </summary>
        public override void SetIrqFlag(IrqType type)
        {
            if (type == IrqType.RESET)
            {
                regs.ResetRegs();
                return;
            }
            // The request stays flagged until CheckDelayedInterrupts reads and clears it at an
            // instruction boundary.
            regs.SetIrqFlag(type);
        }

        /// <summary>
        /// Called twice per instruction. Before execution it logs the disassembly and a register
        /// line marked '=&gt;'. After execution it logs a register line marked '&lt;=' plus any
        /// fetched and stored operand values.
        /// </summary>
        void DumpTrace(DecodedInstruction di, uint address, bool afterExecution)
        {
            // Returns early unless four things hold: debug logging is on, a debugger is attached,
            // its debug log is enabled, and either the address is outside ROM or ROM tracing is
            // allowed.
            if (!Logger.IsLogEnabled(Logger.LogLevel.Debug))
                return;

            if (Debugger == null)
                return;

            if (!Debugger.DebugLogEnabled)
                return;

            if (!Debugger.DebugROM && Memory.IsROM(address))
                return;

            // Dump instruction and address to be executed, if not already dumped

            if (!afterExecution)
            {
                Logger.Log(disassembler.DissasmLine(di, address), LogLevel.Debug);
            }


            // The following line shows PC values

            string line = String.Empty;
            var flags = regs.CalculateFlagsAsString();

            // The following lines dumps any calculated values

            string dump = "";
            // Only ModRM instructions report a fetched operand: a register name for mod 3,
            // otherwise the absolute address and memory name stored by PerformFetchOperation.
            if (di.modRM != null)
            {
                if (di.modRM.MOD == ModMode.RegisterOnly)
                {
                    dump = $"Fetched SRC value: {Numeric.Num2Str(regs.FetchedValue, 4)} from register {regs.FetchedName}";
                }
                else
                {
                    dump = $"Fetched SRC value: {Numeric.Num2Str(regs.FetchedValue, 4)} from memory {Numeric.Num2Str(regs.AddressAbsolute, 4)} [{regs.FetchedName}]";
                }
            }

            string dump2 = "";
            // A negative StoredValue means nothing was stored, the same test StoreCalculatedData
            // applies.
            if (regs.StoredValue >= 0)
            {
                if (di.modRM.MOD == ModMode.RegisterOnly)
                {
                    dump2 = $"Stored value: {Numeric.Num2Str(regs.StoredValue, 4)} to register {regs.FetchedName}";
                }
                else
                {
                    dump2 = $"Stored value: {Numeric.Num2Str(regs.StoredValue, 4)} to memory {Numeric.Num2Str(regs.AddressAbsolute, 4)} [{regs.FetchedName}]";
                }
            }

            // When both parts exist the result reads 'Fetched ... ' followed by ' => Stored ...'.
            // A stored value alone yields a line that starts with ' => '.
            if (dump.Length > 0 && dump2.Length>0)
            {
                dump += " ";
            }

            string dumpStr = "";
            if (dump.Length > 0)
            {
                dumpStr += dump;
            }

            if (dump2.Length > 0)
            {
                dumpStr += " => " + dump2;
            }


            // Finalize the debug trace lines

            // ===============================================================

            if (!afterExecution)
            {
                line = $"=> ";

                line = $"=> [{GetRegValues()}]";

                // Only the pre-execution line carries the remaining cycle count and the running
                // instruction total.
                line += $" [{flags}] Cycles:{regs.Cycles} Instructions:{regs.TotalInstructionsExecuted}  ";
            }
            else
            {
                line = "<= [" + GetRegValues() + "]";
                line = line + " [" + flags + "]"; ;

            }
            Logger.Log(line, LogLevel.Debug);

            if (dumpStr.Length > 0)
                Logger.Log(dumpStr, LogLevel.Debug);

        }

        string GetRegValues()
        {
            // Shows AX, BX, CX, DX, SP and IP with four digits each; BP, SI, DI, the flags and the
            // segment registers are not included.
            string line = $"AX:{Numeric.Num2Str(regs.AX, 4, false)} BX:{Numeric.Num2Str(regs.BX, 4, false)} CX:{Numeric.Num2Str(regs.CX, 4, false)} DX:{Numeric.Num2Str(regs.DX, 4, false)} SP:{Numeric.Num2Str(regs.SP, 4, false)}  IP:{Numeric.Num2Str(regs.IP, 4, false)} ";

            return line;       
        }

        #region Instruction Decoding

        /// <summary>
        /// Decodes, without executing, the instruction whose first byte is at offset address in the
        /// current CS; an address above 0xFFFF is used as absolute. InstructionSize counts every
        /// byte consumed, so address + InstructionSize always names the next unread byte, and each
        /// later field is read from there. Segment values come from the live registers, both when
        /// executing and when disassembling. An unknown opcode returns early with instruction null,
        /// and only the prefixes and opcode are counted.
        /// </summary>
        public DecodedInstruction FetchInstruction(uint address)
        {
            // Fetch prefixes
            DecodedInstruction di = new DecodedInstruction(regs.DS, address);

            // Loops until a byte is a known opcode; each prefix sets its field and the loop
            // continues. With several segment prefixes the last one wins, so 26 2E selects CS.
            while (di.instruction == null)
            {
                byte b = Memory.ReadMemory(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                di.InstructionSize += 1;

                switch (b) {
                    case 0xF2: // F2 REPNZ
                        di.RepeatMode = RepeatMode.REPNZ;
                        break;
                    case 0xF3: //F3 - REP/REPE/REPNZ
                        di.RepeatMode = RepeatMode.REP;
                        break;

                    case 0x26: // ES:
                        di.SetSegmentOverride(regs.ES, SegmentOverride.ES);
                        break;
                    case 0x2E: // CS:
                        di.SetSegmentOverride(regs.CS, SegmentOverride.CS);
                        break;
                    case 0x36: // SS:
                        di.SetSegmentOverride(regs.SS, SegmentOverride.SS);
                        break;
                    case 0x3E: // DS:
                        di.SetSegmentOverride(regs.DS, SegmentOverride.DS);
                        break;

                    // These bytes are consumed and counted in the size but change nothing.
                    case 0x64: // 64-67: special prefix for 386
                    case 0x65:
                    case 0x66:
                    case 0x67:
                    case 0xF0: // F0: LOCK
                        break;


                    default:

                        // Any other byte is taken as the opcode.
                        di.OpCode = b;
                        di.instruction = instructions.LookupInstruction((byte)di.OpCode);
                        if (di.instruction == null)
                        {
                            Logger.Log("[CPU 8086] Invalid opcode " + (regs.PC - 1).ToString("X6") + " " + b.ToString("X2"), LogLevel.Critical);

                            // Return error intructions, since it's invalid (maybe throwing an invalid opcode later)

                            return di;
                        }

                        break;

                }
            }

            // Has 'mod' byte - according to CPU 8086 manual
            switch (di.CpuInstruction?.Type) {
                // Instructions of these types, or with a null CpuInstruction, have no ModRM byte
                // and keep modRM null. Later steps test modRM to tell register-or-memory operands
                // from direct ones.
                case InstructionType.OneByteInstruction:
                case InstructionType.Other:
                case InstructionType.Undecoded:
                case InstructionType.Branch:
                    break;
                case InstructionType.HasMod:
                case InstructionType.CoProcessor:

                    // Splits the byte into MOD (top 2 bits), REG and RM; for example, 0x46 gives
                    // MOD 1, REG 0, RM 6.
                    di.modRM = new ModRM(Memory.ReadMemory(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize)));
                    di.InstructionSize += 1;

                    switch (di.modRM.MOD)
                    {
                        case ModMode.MemoryMode0:
                            // Mod 0 with RM 6 has no base register: the 16-bit word that follows
                            // is the offset itself.
                            if (di.modRM.RM == 6)
                            {
                                di.Displacement = Memory.ReadMemoryW(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                                di.InstructionSize += 2;
                            }
                            else if (di.modRM.RM == 2 || di.modRM.RM == 3)
                            {
                                // The BP-based forms (RM 2 and 3) address the stack segment unless
                                // a prefix already chose a segment. The same default applies to RM
                                // 6 in mods 1 and 2, where RM 6 means BP plus the displacement.
                                if (di.SegmentOverride == SegmentOverride.NONE)
                                {
                                    di.SetSegmentOverride(regs.SS, SegmentOverride.SS);
                                }                            
                            }
                            break;
                        case ModMode.MemoryMode8:
                            // The 8-bit displacement is sign-extended, so a byte such as 0xFF
                            // gives -1.
                            di.Displacement = (sbyte)Memory.ReadMemory(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                            di.InstructionSize += 1;

                            if (di.modRM.RM == 2 || di.modRM.RM == 3 || di.modRM.RM == 6)
                            {
                                if (di.SegmentOverride == SegmentOverride.NONE)
                                {
                                    di.SetSegmentOverride(regs.SS, SegmentOverride.SS);
                                }
                            }
                            break;
                        // The 16-bit displacement is stored unsigned, and the 16-bit wrap in
                        // CalculateEffectiveAddress makes it act as signed. For example, BX=5 with
                        // 0xFFFF gives 0x10004, masked to 0x0004, the same result as BX-1.
                        case ModMode.MemodyMode16:
                            di.Displacement = Memory.ReadMemoryW(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                            di.InstructionSize += 2;

                            if (di.modRM.RM == 2 || di.modRM.RM == 3 || di.modRM.RM == 6)
                            {
                                if (di.SegmentOverride == SegmentOverride.NONE)
                                {
                                    di.SetSegmentOverride(regs.SS, SegmentOverride.SS);
                                }
                            }
                            break;
                        // There is no memory operand, so no displacement bytes follow.
                        case ModMode.RegisterOnly:
                            di.Displacement = 0;
                            break;
                    }
                    break;
            }

            // A one-byte immediate comes before a two-byte one. For an instruction with both, the
            // I8 byte is read first.
            // GRP3 (F6/F7) has an immediate only for TEST (reg 0/1); C0/C1 and 6B have an 8-bit one,
            // 69 a 16-bit one, and ENTER (C8) both.
            bool grp3Test = (di.OpCode == 0xF6 || di.OpCode == 0xF7) && di.modRM?.REG <= 1;
            // For F6, only TEST (REG 0 or 1) has an immediate byte: F6 /2 consumes none and F6 /0
            // consumes one more. C0, C1 and 6B always read one byte here.
            if (((di.CpuInstruction?.Opr1 == OperatorType.I8 || di.CpuInstruction?.Opr2 == OperatorType.I8) && (di.OpCode != 0xF6 || grp3Test))
                || di.OpCode == 0xC0 || di.OpCode == 0xC1 || di.OpCode == 0x6B)
            {
                di.immediate8 = Memory.ReadMemory(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                di.InstructionSize++;
            }
            
            // A word immediate is read after any byte immediate, and F7 TEST takes a word. For 9A
            // the first word is the offset, so 9A 00 01 00 F0 yields immediate16 0x0100, then
            // Pointer2 0xF000 below, for a size of 5.
            if (di.CpuInstruction?.Opr1 == OperatorType.I16 || di.CpuInstruction?.Opr2 == OperatorType.I16
                || di.OpCode == 0x69 || di.OpCode == 0x9A || di.OpCode == 0xC8 || (di.OpCode == 0xF7 && grp3Test))
            {
                di.immediate16 = Memory.ReadMemoryW(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                di.InstructionSize += 2;
            }

            // ENTER's byte is read after its word, so the bytes after the opcode are taken as the
            // word, then the byte.
            if (di.OpCode == 0xC8)
            {
                di.immediate8 = Memory.ReadMemory(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                di.InstructionSize++;
            }

            // M8/M16 operands are direct 16-bit addresses that follow in the instruction stream;
            // with a ModRM byte (LEA, LES, LDS, IMUL) the memory operand comes from ModRM instead.
            if ((di.CpuInstruction?.Opr1 == OperatorType.M8 || di.CpuInstruction?.Opr1 == OperatorType.M16) && di.modRM == null)
            {
                // Pointer1 holds the direct offset of the first operand; getMemoryOperand prints
                // it when modRM is null.
                di.Pointer1 = Memory.ReadMemoryW(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                di.InstructionSize += 2;
            }
            
            // The far CALL/JMP (9A, EA) carry the segment word after the offset word.
            if ((di.CpuInstruction?.Opr2 == OperatorType.M8 || di.CpuInstruction?.Opr2 == OperatorType.M16) && di.modRM == null
                || di.OpCode == 0x9A || di.OpCode == 0xEA)
            {
                // Pointer2 holds the direct offset of the second operand, or the segment word of a
                // far CALL or JMP.
                di.Pointer2 = Memory.ReadMemoryW(CalculateAbsoluteAddress(regs.CS, address + di.InstructionSize));
                di.InstructionSize += 2;
            }

            return di;
        }
        #endregion

        #region FetchOperands

        /// <summary>
        /// Only HasMod instructions get an operand fetched here. CoProcessor forms and all other
        /// types leave FetchedValue and FetchedName untouched by this method.
        /// </summary>
        internal void PerformFetchOperation()
        {
            if (regs.CurrentInstruction.CpuInstruction == null)
            {
                return;
            }

            if (regs.CurrentInstruction.CpuInstruction.Type == InstructionType.HasMod)
            {
                // Mod 3 names a register in RM, and its width comes from the instruction's W bit:
                // RM 0 reads AL for a byte operation and AX for a word one.
                if (regs.CurrentInstruction.modRM?.MOD == ModMode.RegisterOnly)
                {
                    // register access

                    RegisterField r = regs.CurrentInstruction.modRM.getRMRegister(regs.CurrentInstruction.CpuInstruction.DataSize);
                    regs.FetchedValue = (int)getRegisterValue(regs, r);
                    regs.FetchedName = RegisterFieldNames[(int)r];
                }
                else
                {
                    // The offset from CalculateEffectiveAddress is either -1 or within 0..0xFFFF.
                    // The one-argument CalculateAbsoluteAddress therefore adds the instruction's
                    // DataSegment: DS=0x1000 with offset 0x0024 gives 0x10024, while an SS default
                    // or a prefix substitutes that segment.
                    int memoryAddress = CalculateEffectiveAddress();
                    if (memoryAddress<0)
                    {
                        regs.CurrentInstruction.EffectiveAddress = -1;
                    }
                    else
                    {
                        regs.CurrentInstruction.EffectiveAddress = (int)CalculateAbsoluteAddress((uint)memoryAddress);                        
                    }
                    // Kept in the registers for DumpTrace.
                    regs.AddressRelative = memoryAddress;
                    regs.AddressAbsolute = regs.CurrentInstruction.EffectiveAddress;

                    if (regs.CurrentInstruction.EffectiveAddress >= 0)
                    {
                        // The memory operand is read as a byte or a word by the instruction's size.
                        regs.FetchedValue = Memory.ReadMemory32W((uint)regs.CurrentInstruction.EffectiveAddress, regs.CurrentInstruction.CpuInstruction.DataSize == DataSize.Bits8);
                        regs.FetchedName = Memory.GetMemoryName32((uint)regs.CurrentInstruction.EffectiveAddress);
                    }
                    else
                    {
                        // With no memory address, the operand reads as 0 with an empty name.
                        regs.FetchedValue = 0;
                        regs.FetchedName = "";
                    }
                }
            }
        }

        /// <summary>
        /// Writes back only for HasMod instructions, and to the same place PerformFetchOperation
        /// read from: the RM register for mod 3, otherwise the EffectiveAddress computed before
        /// Execute.
        /// </summary>
        void StoreCalculatedData()
        {
            // A negative StoredValue means the instruction stored nothing to its r/m operand.
            if (regs.CurrentInstruction.CpuInstruction?.Type == InstructionType.HasMod && regs.StoredValue >= 0)
            {
                if (regs.CurrentInstruction.modRM?.MOD == ModMode.RegisterOnly)
                {
                    // register access

                    RegisterField r = regs.CurrentInstruction.modRM.getRMRegister(regs.CurrentInstruction.CpuInstruction.DataSize);

                    // setRegisterValue truncates the value to the register's width.
                    setRegisterValue(regs, r, regs.StoredValue);
                }
                else
                {
                    if (regs.CurrentInstruction.EffectiveAddress>=0)
                    {
                        // memory mode
                        Memory?.WriteMemory32W((uint)regs.CurrentInstruction.EffectiveAddress, (ushort)regs.StoredValue, regs.CurrentInstruction.CpuInstruction.DataSize == DataSize.Bits8);
                    }
                }
            }
        }

        /// <summary>
        /// Any value outside the sixteen listed fields yields 0.
        /// </summary>
        internal static uint getRegisterValue(Registers regs, RegisterField r)
        {
            switch(r)
            {
                case RegisterField.AL: return regs.AL;
                case RegisterField.CL: return regs.CL;
                case RegisterField.DL: return regs.DL;
                case RegisterField.BL: return regs.BL;
                case RegisterField.AH: return regs.AH;
                case RegisterField.CH: return regs.CH;
                case RegisterField.DH: return regs.DH;
                case RegisterField.BH: return regs.BH;

                case RegisterField.AX: return regs.AX;
                case RegisterField.CX: return regs.CX;
                case RegisterField.DX: return regs.DX;
                case RegisterField.BX: return regs.BX;
                                        
                case RegisterField.SP: return regs.SP;
                case RegisterField.BP: return regs.BP;
                case RegisterField.SI: return regs.SI;
                case RegisterField.DI: return regs.DI;
            }

            return 0;
        }

        /// <summary>
        /// Values are truncated to the register width, so 0x1234 written to AL leaves 0x34, while
        /// the same value written to AX stays 0x1234. Unlisted fields are ignored.
        /// </summary>
        internal static void setRegisterValue(Registers regs, RegisterField r, int value)
        {
            switch (r)
            {
                case RegisterField.AL: regs.AL = (byte)value; break;
                case RegisterField.CL: regs.CL = (byte)value; break;
                case RegisterField.DL: regs.DL = (byte)value; break;
                case RegisterField.BL: regs.BL = (byte)value; break;

                case RegisterField.AH: regs.AH = (byte)value; break;
                case RegisterField.CH: regs.CH = (byte)value; break;
                case RegisterField.DH: regs.DH = (byte)value; break;
                case RegisterField.BH: regs.BH = (byte)value; break;

                case RegisterField.AX: regs.AX = (ushort)value; break;
                case RegisterField.CX: regs.CX = (ushort)value; break;
                case RegisterField.DX: regs.DX = (ushort)value; break;
                case RegisterField.BX: regs.BX = (ushort)value; break;

                case RegisterField.SP: regs.SP = (ushort)value; break;
                case RegisterField.BP: regs.BP = (ushort)value; break;
                case RegisterField.SI: regs.SI = (ushort)value; break;
                case RegisterField.DI: regs.DI = (ushort)value; break;
            }

        }

        /// <summary>
        /// Returns the 16-bit offset for the ModRM memory operand, or -1 if there is none. The sum
        /// wraps at 16 bits, so for example BX=0xFFFF with SI=2 gives 0x0001, and [BX-1] with BX=0
        /// gives 0xFFFF.
        /// </summary>
        int CalculateEffectiveAddress()
        {
            int address = 0;

            // No ModRM byte, or mod 3, means there is no memory operand.
            if (regs.CurrentInstruction.modRM == null)
            {
                return -1;
            }

            if (regs.CurrentInstruction.modRM.MOD == ModMode.RegisterOnly)
            {
                // It's register access
                return -1;
            }

            switch (regs.CurrentInstruction.modRM.RM)
            {
                case 0: address = regs.BX + regs.SI + regs.CurrentInstruction.Displacement; break;
                case 1: address = regs.BX + regs.DI + regs.CurrentInstruction.Displacement; break;

                case 2: address = regs.BP + regs.SI + regs.CurrentInstruction.Displacement; break;
                case 3: address = regs.BP + regs.DI + regs.CurrentInstruction.Displacement; break;

                case 4: address = regs.SI + regs.CurrentInstruction.Displacement; break;
                case 5: address = regs.DI + regs.CurrentInstruction.Displacement; break;

                // RM 6 is the only form whose meaning depends on MOD: a bare displacement in mod
                // 0, and BP plus the displacement otherwise.
                case 6: 
                    if (regs.CurrentInstruction.modRM.MOD == ModMode.MemoryMode0)
                    {
                        address = regs.CurrentInstruction.Displacement;
                    }
                    else
                    {
                        address = regs.BP + regs.CurrentInstruction.Displacement;
                    }
                    break;

                case 7: address = regs.BX + regs.CurrentInstruction.Displacement; break;
            }

            return address & 0xFFFF;
        }

        /// <summary>
        /// Uses the current instruction's DataSegment, which holds DS, a prefix segment or the SS
        /// default chosen during decoding.
        /// </summary>
        private uint CalculateAbsoluteAddress(uint offset)
        {
            // offset above 0xFFFF means absolute address

            if (offset > 0xFFFF)
            {
                return offset;
            }

            return CalculateAbsoluteAddress(regs.CurrentInstruction.DataSegment, offset);
        }

        /// <summary>
        /// FetchInstruction passes CS here for every instruction byte. Addresses past 1 MB wrap:
        /// FFFF:0010 gives 0x100000, which is cut to 0x00000.
        /// </summary>
        private uint CalculateAbsoluteAddress(uint segment, uint offset)
        {
            // offset above 0xFFFF means absolute address

            if (offset > 0xFFFF)
            {
                return offset;
            }


            // The physical address is segment*16 + offset, cut to 20 bits. For example,
            // 0x1234:0x0010 gives 0x12350.
            return (uint)(((segment << 4) + (offset & 0xFFFF)) & 0xFFFFF);
        }

        #endregion

    }
}
