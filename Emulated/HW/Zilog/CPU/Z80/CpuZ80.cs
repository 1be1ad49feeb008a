using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using System.Diagnostics;
using System.Globalization;
using static Emulated.Lib.Numeric;
using static Emulated.Lib.Logger;

// 1.1 The Z80 CPU Architecture
// http://www.z80.info/1.htm

namespace Emulated.HW.Zilog.CPU.Z80
{
    /// <summary>
    /// Class <c>CpuZ80</c> is a Z80 instruction set simulation written in C#.
    /// </summary>
    public class CpuZ80 : CpuBase
    {
        public Registers regs;
        public Instructions instructions;

        /// <summary>
        /// Prevent user of using default constructor
        /// </summary>
        /// <exception cref="Exception"></exception>
        public CpuZ80()
        {
            // Every instance needs a memory map, so the parameterless constructor always throws.
            throw new Exception("Cannot be initialized without Memory");
        }

        /// <summary>
        /// Constructor accpeting MachineMemory as parameter. All CPUs must have it
        /// so the CPU can access memory map. Interrupts are reset and CPU in consistant
        /// state
        /// </summary>
        /// <param name="mem"></param>
        public CpuZ80(MachineMemory mem)
        {
            Memory = mem;
            regs = new Registers();
            // Memory is assigned first because Instructions receives it at construction and keeps
            // it.
            instructions = new Instructions(regs, Memory, IOPort, Debugger);
            AttachCpuRegisters(regs);
            // Hard reset, so IX, IY, MEMPTR and the general registers also start at zero.
            Reset(true);
        }



        /// <summary>
        /// A whole instruction runs here, not a single clock cycle; the return value is the PC
        /// reached afterwards.
        /// </summary>
        public override uint ExecuteOneClockCycle(bool IsStepping)
        {
            Step();
            return regs.PC;
        }

        /// <summary>
        /// Run is used for 100% or software execution. It will not stop to update UI, Registers etc.
        /// </summary>
        public void Run()
        {
            // The loop has no exit condition, so Run only returns if Step throws.
            bool forever = true;
            while (forever)
            {
                Step();
            }
        }

        /// <summary>
        /// At least one Step always runs before the first comparison.
        /// </summary>
        public void RunTo(byte opCode)
        {
            byte nextInstruction = 0;
            do
            {
                Step();
                ushort PC = (ushort)regs.PC;
                // Item1 is the byte after any prefix, so a prefixed instruction matches on that
                // byte and never on CB, DD, ED or FD. The peek advances only the local copy of PC.
                nextInstruction = PeekNextInstruction(Memory.ReadMemory(PC), ref PC).Item1;
            } while (nextInstruction != opCode);
        }

        /// <summary>
        /// Step executes entire instruction. If Z80 is halted it will execute a
        /// NOP instruction until interrupt handler lets it continue.
        /// </summary>
        public void Step()
        {
            // Step runs the peeked instruction's base T-states and then any extra ones it took,
            // so each Step is one instruction. It is fetched and executed inside the first Tick
            // that finds _clockCycles at zero.
            if (!regs.IsHalted)
            {
                // This works on a copy of PC, so peeking here leaves regs.PC unchanged.
                ushort address = (ushort)regs.PC;
                byte code = Memory.ReadMemory(address);
                (byte, Instruction, int) inst = PeekNextInstruction(code, ref address);
                int ticks = inst.Item2.TStates;
                for (int i = 0; i < ticks || regs._clockCycles > 0; i++)
                {
                    Tick();
                }

            }
            else
            {
                //If halted and doesn't take interrupt, consume a NOP; its ticks still clock the machine
                for (int i = 0; i < 4; i++) ExecuteClockOut();
                regs.TotalTStates += 4;
                Wait(4); //NOP takes 4 ticks

            }
            // Interrupts are checked only after all ticks of the instruction, so an interrupt
            // never lands in the middle of one.
            HandleInterrupts();
        }

        /// <summary>
        /// Tick is called once per clock cycle. Each instructions takes from 2
        /// to 4 (outliers where underlaying hardware slows down memory access)
        /// to execute. Since it takes only important to keep track of minimum
        /// number of TStates each machine cycle should be counted as 1 tick.
        /// This is not completely accurate in case the underlaying memory access
        /// is based on a machine with slower clock speed. The Wait() method
        /// will number out some cycles for that particular machine cycle.
        ///  
        /// </summary>
        private void Tick()
        {
            ExecuteClockOut();
            // A new instruction is fetched only when the previous one's cycle count has run down
            // to zero.
            if (regs._clockCycles == 0)
            {
                // The hook runs before the fetch. On a return request PC is popped first, so the
                // fetch happens at the popped address instead.
                var retVal = RunMemoryHook();
                switch (retVal)
                {
                    case MemoryHookInfo.ReturnWithRTS:
                        instructions.PopProgramCounter();
                        break;
                    case MemoryHookInfo.ReturnWithRTSEnableDebuglog:
                        Debugger.DebugLogEnabled = true;
                        instructions.PopProgramCounter();
                        break;
                    case MemoryHookInfo.EverythingOK:
                        break;
                }
                // The address is captured before PC advances, so the log shows where the
                // instruction started.
                string debug = $"{regs.PC:X4}  ";
                ushort PC1 = (ushort)regs.PC;
                regs._currentOpCode = Memory.ReadMemory(PC1);
                (byte, Instruction, int) op = FetchNextInstruction(regs._currentOpCode, ref PC1);
                byte extOpCode = op.Item1;
                Instruction inst = op.Item2;
                int steps = op.Item3;
                // PC1 now points past the opcode and any prefix bytes that GetInstruction
                // consumed.
                regs.PC = PC1;
                regs.CurrentInstruction = inst;
                regs._currentOpCode = extOpCode; // This can be different than fetched if prefix instruction was used

                // Base T-states are loaded before Op runs, so the extra cycles Op returns are
                // added on top.
                regs._clockCycles = inst.TStates;
                // steps is 1 unprefixed and 2 for any prefixed form, so R advances by 2 after a
                // prefix.
                IncrementRefreshRegister(steps);
                // For prefixed instructions Op receives the byte after the prefix, not the prefix
                // itself.
                byte cycles = inst.Op(regs._currentOpCode);
                regs._clockCycles += cycles; //Some extra time might be required by specific instructions
                regs.TotalTStates += inst.TStates + cycles;
                Log($"{debug}{inst.Mnemonic}  Cycles:{regs._clockCycles} AbsoluteAddress:{regs._absoluteAddress}", LogLevel.Debug, regs.PC);
            }
            // This wait also covers the tick in which the fetch and execute happened.
            Wait(1); // Each machine cycle takes 1 tick
            regs._clockCycles--;
        }

        ///<summary> Lowest 7 bits of R refresh Register is incremented by 1 every time a new instruction
        ///is executed. This function is calculating this and masking the bit-8</summary>
        private void IncrementRefreshRegister(int steps)
        {
            // Only bits 0-6 count; bit 7 is kept as it was. R=0x7F plus 1 gives 0x00, while R=0xFF
            // plus 1 gives 0x80.
            byte value = (byte)(regs.R & 0x7F);
            bool overflow = (regs.R & 0x80) > 0;
            value += (byte)steps;
            regs.R = value;
            if (overflow) regs.R |= 0x80;
            else regs.R &= 0x7f;
        }


        /// <summary>
        /// Same decode as a fetch. Only the caller's address copy advances.
        /// </summary>
        internal (byte, Instruction, int) PeekNextInstruction(byte code, ref ushort address)
        {
            return FetchNextInstruction(code, ref address);
        }

        ///<summary>
        ///Z80 instructions can take up to 4 bytes. Second, third and fourth byte
        ///are based on setting in the first byte. This function will keep reading
        ///memory until a full instruction based on OP-code in first byte is read.
        ///Returns OP-code (1-4 bytes), Matching instruction, address offset. If no
        ///prefix is used address will be +1  which is then assigned back to regs.PC
        ///If prefix is used then new PC can be some bytes ahead of where instruction
        ///was called.
        ///</summary>
        internal (byte, Instruction, int) FetchNextInstruction(byte code, ref ushort address)
        {
            // The address arrives on the opcode byte and is moved to the following byte before any
            // prefix is decoded.
            address++; //Skip ahead to read next byte
            return GetInstruction(code, ref address);
        }

        private (ushort, string, ushort) DisassembleInstruction(ushort address, CultureInfo c)
        {
            // Assumes address was placed on first byte of instruction. It is up to
            // caller to determine and set address to that. This method will attempt
            // to format complete instruction with any signed/unsigned/address arguments

            ushort startAddress = address;
            var code = Memory.ReadMemory(address++);
            Instruction inst = GetInstruction(code, ref address).Item2;
            String line = inst.Mnemonic ?? "";
            // Replace is case-sensitive and replaces every occurrence, so only lowercase
            // placeholders are substituted.
            if (inst.AddressingMode1 == instructions.IMM)
            {
                string t1 = Memory.ReadMemory(address++).ToString("X2", c);
                line = line.Replace("n", "&" + t1);
            }
            else if (inst.AddressingMode1 == instructions.REL)
            {
                sbyte value = (sbyte)Memory.ReadMemory(address++);
                // The target is shown relative to the instruction start. A byte 0x05 becomes $+7
                // and 0xFB becomes $-3.
                int calculatedValue = value + 2;
                line = line.Replace("+d", value.ToString("+0;-#", c));
                line = line.Replace("e", "$" + calculatedValue.ToString("+0;-#", c));
                // LD (IX+d),n and LD (IY+d),n: the immediate byte follows the displacement.
                if (line.Contains('n'))
                {
                    string t1 = Memory.ReadMemory(address++).ToString("X2", c);
                    line = line.Replace("n", "&" + t1);
                }
            }
            else if (inst.AddressingMode1 == instructions.RELS)
            {
                // GetInstruction has already passed the displacement and the final opcode, so the
                // displacement sits two bytes before address.
                sbyte value = (sbyte)Memory.ReadMemory((ushort)(address - 2));
                line = line.Replace("+d", value.ToString("+0;-#", c));
            }
            else if (inst.AddressingMode1 == instructions.IMX)
            {
                byte lsb = Memory.ReadMemory(address++);
                // Operands are little-endian: bytes 34 12 display as &1234.
                ushort value = (ushort)((Memory.ReadMemory(address++) << 8) + lsb);
                string ImmidiateValue = value.ToString("X4", c);
                line = line.Replace("nn", "&" + ImmidiateValue);
            }
            return new(startAddress, line, address);
        }

        /// <summary>
        /// Gets instruction based on code. Will advance address pointer if instruction
        /// requires additional byte reads (nn,d) etc. Prefix inst. are 0xCBn, 0xDDn, 0xEDn, 0xFDn
        /// </summary>
        /// <param name="code">OP-Code</param>
        /// <param name="address">Reference parameter. Will be advanced if multibyte opcode</param>
        /// <returns>(OptCode, Instruction, bytes_read)</returns>
        private (byte, Instruction, int) GetInstruction(byte code, ref ushort address)
        {
            switch (code)
            {
                case 0xCB:
                    {
                        byte cbOpCode = Memory.ReadMemory(address);
                        address++;
                        // The returned count is prefix bytes for R, not instruction length.
                        return (cbOpCode, instructions.CBInstructions[cbOpCode], 2);
                    }
                case 0xDD:
                    {
                        byte ddOpCode = Memory.ReadMemory(address);
                        address++;
                        if (ddOpCode == 0xCB)
                        {
                            //DDFDCB is a prefix which will again prefix an opcode. DDH/FDH are changed to the
                            //mnemonic symbol IX/IY and d is substituted with the displacement value in two
                            //complement form and specified in hex.
                            address++;
                            // The displacement was skipped just above, so in DD CB d op the
                            // returned opcode is the fourth byte.
                            byte ddcbOpCode = Memory.ReadMemory(address);
                            address++;
                            // The count stays 2 although four bytes were consumed.
                            return (ddcbOpCode, instructions.DDCBInstructions[ddcbOpCode], 2);
                        }
                        else if (ddOpCode == 0x00)
                        {
                            //Following DDh is 00 which is basically NOP but with special instructions 
                            //vs. just a NOP. We can simply return DDh with 
                            return (ddOpCode, instructions.RootInstructions[0xDD], 2);
                        }
                        return (ddOpCode, instructions.DDInstructions[ddOpCode], 2);
                    }
                case 0xED:
                    {
                        byte edOpCode = Memory.ReadMemory(address);
                        address++;
                        return (edOpCode, instructions.EDInstructions[edOpCode], 2);
                    }
                case 0xFD:
                    byte fdOpCode = Memory.ReadMemory(address);
                    address++;
                    if (fdOpCode == 0xCB)
                    {
                        //DDFDCB is a prefix which will again prefix an opcode. DDH/FDH are changed to the
                        //mnemonic symbol IX/IY and d is substituted with the displacement value in two
                        //complement form and specified in hex.
                        address++;
                        // Same layout as DD CB d op. The opcode follows the displacement.
                        byte fdcbOpCode = Memory.ReadMemory(address);
                        address++;
                        return (fdcbOpCode, instructions.FDCBInstructions[fdcbOpCode], 2);
                    }
                    else if (fdOpCode == 0xDD)
                    {
                        // FD DD A3 AND xx Undocumented instruction. Consider it a NOP
                        byte operand = Memory.ReadMemory(address);
                        address++;
                        // Three bytes are consumed, and the entry is always FDInstructions[0xDD]
                        // whatever the third byte is.
                        return (operand, instructions.FDInstructions[0xDD], 2);
                    }
                    return (fdOpCode, instructions.FDInstructions[fdOpCode], 2);
                default:
                    // The address is already past the single opcode byte.
                    return (code, instructions.RootInstructions[code], 1);
            }
        }

        /// <summary>
        /// Called during Step(). Checks if IRQs are pending.
        /// Currently NMI and IRQ are defined but nothing implements an RESET (class member flag RESET?)
        /// </summary>
        private void HandleInterrupts()
        {
            // NMI is handled before IRQ. Because NMI clears IFF1, an IRQ pending in the same call
            // is not taken.
            if (regs.ReadIrqFlag(IrqType.NMI))
            {
                NonMaskableInterrupt();
            }
            if (regs.ReadIrqFlag(IrqType.IRQ))
            {
                Interrupt();
            }
        }
        /// <summary>
        /// Wait() is constantly called after each fractional TStates to slow down
        /// CPU simulation to match CPU running at desired frequency. For each
        /// TStates Z80 class member z80ClockSpeed is controlling how long in ticks it
        /// should take (see constructor). In Step() 1 is passed for every TStates
        /// </summary>
        /// <param name="noOfTStates">Number of TStates to make up total number of cycles
        /// for specific instruction. For example whenever memory is managed by external
        /// chip (i.e. ROM/RAM is managed by FPGA with slower clock speed) some additional
        /// of cycles of wait time needs to be added.
        /// </param>
        private void Wait(int noOfTStates)
        {
            // This is a busy spin on the stopwatch. With a clock speed of 0, _tState is 0 and the
            // wait returns at once, so the CPU runs unthrottled.
            regs._sw.Restart();
            while (regs._sw.ElapsedTicks < noOfTStates * regs._tState)
            {

            }
        }

        /// <summary>
        /// Sets A and flags to 0xFF, I and R to zero, PC to zero and SP to 0xFFFF.
        /// </summary>
        /// <param name="hardReset">Will also set all remaining registers to zero
        /// for a 'hard reset'</param>
        public void Reset(bool hardReset = false)
        {
            regs.Reset(hardReset);
        }

        /// <summary>
        /// Sets flags to call NMI or IRQ on next Step() call. NMI or IRQ handling
        /// will call unhalt routine which will increment PC to execute next instruction
        /// </summary>
        public override void SetIrqFlag(IrqType type)
        {
            // NMI and IRQ are serviced immediately here rather than on the next Step. RESET is a
            // soft reset.
            switch (type)
            {
                case IrqType.RESET:
                    Reset();
                    break;
                case IrqType.NMI:
                    NonMaskableInterrupt();
                    break;
                case IrqType.IRQ:
                    Interrupt();
                    break;
            }
        }

        /// <summary>
        /// Maskable interrupt. Sets PC to 0x38H and adds one WAIT as suggested in datasheet.
        /// </summary>
        public void Interrupt()
        {
            // Only an accepted interrupt releases HALT; with IFF1 clear the CPU stays halted.
            if (regs.IFF1)
            {
                UnhaltIfHalted();
                // Both flip-flops are cleared on acceptance, so the handler starts with maskable
                // interrupts off.
                regs.IFF1 = regs.IFF2 = false;
                switch (regs.InterruptMode)
                {
                    case InterruptMode.Mode0:
                        // Only an RST opcode or a three-byte CALL on the bus causes a jump. Any
                        // other data leaves PC unchanged, but IFF1 and IFF2 stay cleared.
                        var opcode = regs.InterruptData;
                        if (opcode.Count > 0 &&
                            instructions.RootInstructions[opcode[0]].Mnemonic.StartsWith("RST", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //This is a hack. Normaly the IrqData being put on the bus is something we need to evaluate.
                            //If it is phobbed together using RST 00, RST 08, ... it needs special handling. Instead of transfering
                            //data back and forth we can "fake" it for lazy way
                            instructions.PushProgramCounter();
                            // The RST target is bits 3-5 of the opcode: 0xCF gives 0x08 and 0xFF
                            // gives 0x38.
                            ushort newPC = (ushort)(opcode[0] & 0x38);
                            regs.PC = newPC;
                            regs.MEMPTR = newPC;
                            instructions.ResetQ();
                            Wait(13);
                        }
                        else if (opcode.Count == 3 &&
                            instructions.RootInstructions[opcode[0]].Mnemonic.StartsWith("CALL", StringComparison.InvariantCultureIgnoreCase))
                        {
                            instructions.PushProgramCounter();
                            // CALL operands are low byte first: CD 00 80 jumps to 0x8000.
                            ushort newPC = (ushort)((opcode[2] << 8) + opcode[1]);
                            regs.PC = newPC;
                            regs.MEMPTR = newPC;
                            instructions.ResetQ();
                            Wait(13);
                        }
                        break;

                    // Mode 1 ignores the data bus and always goes to 0x38.
                    case InterruptMode.Mode1:
                        instructions.PushProgramCounter();
                        regs.PC = 0x38;
                        Wait(13); ;
                        break;

                    case InterruptMode.Mode2:
                        if (regs.InterruptData != null && regs.InterruptData.Count == 1)
                        {
                            instructions.PushProgramCounter();
                            byte LSB = regs.InterruptData[0];
                            // With I=0x80 and data byte 0x10, the vector is read from 0x8010 (low)
                            // and 0x8011 (high).
                            ushort addressOfAddress = (ushort)((regs.I << 8) + LSB);
                            byte nextInstructionAddressLSB = Memory.ReadMemory(addressOfAddress);
                            byte nextInstructionAddressMSB = Memory.ReadMemory((ushort)(addressOfAddress + 1));
                            regs.PC = (ushort)((nextInstructionAddressMSB << 8) + nextInstructionAddressLSB);
                        }
                        // 19 T-states are charged even when no single data byte was supplied.
                        Wait(19);
                        break;
                }

            }
        }
        /// <summary>
        /// Non-maskable interrupt. Sets PC to 0x66H.
        /// </summary>
        public void NonMaskableInterrupt()
        {
            UnhaltIfHalted();
            instructions.PushProgramCounter();
            // IFF1 is saved in IFF2 so the interrupt state before the NMI can be restored on
            // return.
            regs.IFF2 = regs.IFF1;
            regs.IFF1 = false;
            regs.PC = 0x0066;
            Wait(17);
        }

        /// <summary>
        /// Continues execution after halt flag set. Sets halt flag to false and increments
        /// PC.
        /// </summary>
        private void UnhaltIfHalted()
        {
            if (regs.IsHalted)
            {                //Keep executing
                regs.IsHalted = false;
                // Unhalting happens before the push, so the saved return address is one past the
                // PC held during HALT.
                regs.PC++;
            }
        }

        public override Dictionary<uint, string> Disassemble(uint address, uint endAddress)
        {
            return ExecDisassemble(address, endAddress);
        }

        /// <summary>
        /// Data ranges are inclusive (start, end). The loop also includes end, and the last
        /// instruction may run past it.
        /// </summary>
        public Dictionary<uint, string> ExecDisassemble(uint start, uint end, List<(uint, uint)>? data = null)
        {
            uint address = start;

            Dictionary<uint, string> disassembly = new Dictionary<uint, string>();
            var c = new CultureInfo("en-US");
            while (address <= end)
            {
                string buffer1 = "";
                string line = "";
                // Check data block
                if (data != null && data.Count > 0)
                {
                    // A data range is recognised only when it starts exactly at the current
                    // address.
                    if (data.Exists(d => d.Item1 == address))
                    {
                        (uint start, uint end) d = data.Find(d => d.Item1 == address);
                        uint dataAddress = d.start;
                        uint dataEnd = d.end;
                        // The value is truncated to 16 bits, so a range ending at 0xFFFF wraps to
                        // 0.
                        address = (ushort)(dataEnd + 1);
                        for (uint dataByteAddress = dataAddress; dataByteAddress < address; dataByteAddress++)
                        {
                            byte m = Memory.ReadMemory(dataByteAddress);
                            char c1 = (char)m;
                            string l = $"{m.ToString("X2", c)}     {c1}";
                            // Dictionary.Add throws on a duplicate address, so entries must not
                            // overlap.
                            disassembly.Add(dataByteAddress, l);
                        }
                    }

                }
                string bp = IsBreakpoint(address, BreakpointType.Execution) ? " * " : "";

                (ushort startAddress, string mnemonic, ushort endAddress) = DisassembleInstruction((ushort)address, c);
                for (uint i = startAddress; i < endAddress; i++)
                {
                    byte op = Memory.ReadMemory(i);
                    buffer1 += $"{op:X2} ";
                }
                // 18 columns hold up to four bytes at "XX " each, plus padding.
                buffer1 = buffer1.PadRight(18, ' ');
                line = $"{bp.PadRight(4)}{Num2Str(startAddress, 4)} {buffer1} {mnemonic}";
                address = endAddress;
                disassembly.Add(startAddress, line);
            }
            return disassembly;
        }

        public override List<string> DumpCode(uint startAddress)
        {
            return null;
        }

        public override List<string> DumpOpCodes()
        {
            return instructions?.DumpOpCodes();
        }
    }

}
