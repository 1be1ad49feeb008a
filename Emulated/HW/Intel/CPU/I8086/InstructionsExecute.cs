/*
 * Executes decoded 8086 instructions, plus the PUSHA/POPA, ENTER/LEAVE, BOUND, INS/OUTS, PUSH
 * immediate, three-operand IMUL and immediate-count shift forms, against the shared regs, Memory
 * and iOPort objects. Cpu8086 calls a handler once the current instruction is in
 * regs.CurrentInstruction. The handler reads its operands through ReadOperand, or straight from
 * the decoded fields. It computes the result and flags with the Add/Sub/Logic flag helpers. An r/m
 * result is left in regs.StoredValue for Cpu8086 to write back. Stack and control-flow handlers
 * work on SS:SP and CS:IP through Push, Pop and JumpRelative, and faults such as divide error and
 * BOUND go through Interrupt.
 */
using System;

namespace Emulated.HW.Intel.CPU.I8086
{
    /// <summary>
    /// The handlers the opcode table names. Each runs after Cpu8086 has decoded the instruction,
    /// moved PC (the IP) past it and fetched the r/m operand into regs.FetchedValue. A result for
    /// the r/m operand goes to regs.StoredValue, which Cpu8086 writes back after Execute.
    /// </summary>
    public partial class Instructions
    {
        #region Operand helpers

        /// <summary>
        /// DI here is the decoded instruction, not the DI register (that is regs.DI). Every helper
        /// below reads its fields, so they are only meaningful while a handler for
        /// regs.CurrentInstruction is running.
        /// </summary>
        DecodedInstruction DI { get { return regs.CurrentInstruction; } }
        /// <summary>
        /// The operand size chosen by the decoder drives Mask and SignBit: a byte operation uses
        /// 0xFF and 0x80, a word operation uses 0xFFFF and 0x8000.
        /// </summary>
        bool Word { get { return DI.CpuInstruction.DataSize == DataSize.Bits16; } }
        int Mask { get { return Word ? 0xFFFF : 0xFF; } }
        int SignBit { get { return Word ? 0x8000 : 0x80; } }

        ushort IP
        {
            // The getter truncates PC to 16 bits and the setter zero-extends, so IP never carries
            // an absolute address.
            get { return (ushort)regs.PC; }
            set { regs.PC = value; }
        }

        /// <summary>
        /// Jumps relative to the next instruction. A PC above 0xFFFF is an absolute address (see
        /// Cpu8086.CalculateAbsoluteAddress) and is not wrapped.
        /// </summary>
        void JumpRelative(int displacement)
        {
            // A 16-bit PC wraps inside the segment. For example, PC 0x0010 with displacement -0x20
            // gives (0x10 - 0x20) & 0xFFFF = 0xFFF0.
            if (regs.PC > 0xFFFF)
                regs.PC = (uint)(regs.PC + displacement);
            else
                regs.PC = (uint)((regs.PC + displacement) & 0xFFFF);
        }

        static uint Physical(ushort segment, int offset)
        {
            // The address is segment * 16 plus a 16-bit offset, wrapped at 1 MB. For example,
            // 1234:0010 gives 0x12350, and FFFF:0010 gives 0x100000 & 0xFFFFF = 0x00000.
            return (uint)(((segment << 4) + (offset & 0xFFFF)) & 0xFFFFF);
        }

        ushort ReadW(ushort segment, int offset) { return Memory.ReadMemoryW(Physical(segment, offset)); }
        void WriteW(ushort segment, int offset, ushort value) { Memory.WriteMemoryW(Physical(segment, offset), value); }

        /// <summary>
        /// Push decrements SP before writing, so SS:SP addresses the last word stored. Pop reads
        /// first and then increments, and the two must stay mirror images for CALL/RET and
        /// Interrupt/IRET to pair up.
        /// </summary>
        void Push(int value)
        {
            regs.SP -= 2;
            WriteW(regs.SS, regs.SP, (ushort)value);
        }

        ushort Pop()
        {
            ushort value = ReadW(regs.SS, regs.SP);
            regs.SP += 2;
            return value;
        }

        int GetReg(RegisterField r)
        {
            // The register access goes through Cpu8086, so the 8-bit halves and the word registers
            // share the one mapping the decoder uses.
            return (int)Cpu8086.getRegisterValue(regs, r);
        }

        void SetReg(RegisterField r, int v)
        {
            Cpu8086.setRegisterValue(regs, r, v);
        }

        /// <summary>
        /// Segment registers in the order of the ModRM reg field: ES, CS, SS, DS.
        /// </summary>
        int GetSeg(int n)
        {
            // Only the low two bits of the reg field are used, so the values 4 to 7 fold onto
            // ES..DS (5 selects CS).
            switch (n & 3)
            {
                case 0: return regs.ES;
                case 1: return regs.CS;
                case 2: return regs.SS;
                default: return regs.DS;
            }
        }

        void SetSeg(int n, int v)
        {
            switch (n & 3)
            {
                case 0: regs.ES = (ushort)v; break;
                case 1: regs.CS = (ushort)v; break;
                case 2: regs.SS = (ushort)v; break;
                default: regs.DS = (ushort)v; break;
            }
        }

        /// <summary>
        /// The register an operand kind names, or null for the kinds that are not a register.
        /// </summary>
        static RegisterField? RegisterOf(OperatorType t)
        {
            // The switch returns null for immediates, memory and segment kinds. Callers that apply
            // .Value therefore require a register kind, or the Nullable throws
            // InvalidOperationException.
            switch (t)
            {
                case OperatorType.AL: return RegisterField.AL;
                case OperatorType.BL: return RegisterField.BL;
                case OperatorType.CL: return RegisterField.CL;
                case OperatorType.DL: return RegisterField.DL;
                case OperatorType.AH: return RegisterField.AH;
                case OperatorType.BH: return RegisterField.BH;
                case OperatorType.CH: return RegisterField.CH;
                case OperatorType.DH: return RegisterField.DH;
                case OperatorType.AX: return RegisterField.AX;
                case OperatorType.BX: return RegisterField.BX;
                case OperatorType.CX: return RegisterField.CX;
                case OperatorType.DX: return RegisterField.DX;
                case OperatorType.SP: return RegisterField.SP;
                case OperatorType.BP: return RegisterField.BP;
                case OperatorType.SI: return RegisterField.SI;
                case OperatorType.DI: return RegisterField.DI;
            }
            return null;
        }

        /// <summary>
        /// Segments are numbered the same way as in GetSeg/SetSeg, and -1 marks a kind that is not
        /// a segment register.
        /// </summary>
        static int SegmentOf(OperatorType t)
        {
            switch (t)
            {
                case OperatorType.ES: return 0;
                case OperatorType.CS: return 1;
                case OperatorType.SS: return 2;
                case OperatorType.DS: return 3;
            }
            return -1;
        }

        int ReadOperand(OperatorType t)
        {
            // RM kinds use the value Cpu8086 has already fetched, R kinds use the register in the
            // ModRM reg field, and M kinds read DataSegment:Pointer2. N1 is the constant count for
            // shift-by-one forms.
            switch (t)
            {
                case OperatorType.RM8:
                case OperatorType.RM16: return regs.FetchedValue & Mask;
                case OperatorType.R8:
                case OperatorType.R16: return GetReg(DI.modRM.getRegister(DI.CpuInstruction.DataSize));
                case OperatorType.I8: return DI.immediate8;
                case OperatorType.I16: return DI.immediate16;
                case OperatorType.M8: return Memory.ReadMemory(Physical(DI.DataSegment, DI.Pointer2));
                case OperatorType.M16: return ReadW(DI.DataSegment, DI.Pointer2);
                case OperatorType.SEG: return GetSeg(DI.modRM.REG);
                case OperatorType.N1: return 1;
            }
            // Fixed segment and register names are handled after the switch. A kind that matches
            // nothing falls back to reading AL.
            if (SegmentOf(t) >= 0)
                return GetSeg(SegmentOf(t));
            return GetReg(RegisterOf(t) ?? RegisterField.AL);
        }

        void WriteOperand(OperatorType t, int v)
        {
            // The value is cut to the operand size first. RM kinds only set StoredValue for the
            // write-back, and M kinds write at Pointer1 (reads use Pointer2). Kinds that are
            // neither a segment nor a register, such as immediates, are ignored.
            v &= Mask;
            switch (t)
            {
                case OperatorType.RM8:
                case OperatorType.RM16: regs.StoredValue = v; return;
                case OperatorType.R8:
                case OperatorType.R16: SetReg(DI.modRM.getRegister(DI.CpuInstruction.DataSize), v); return;
                case OperatorType.M8: Memory.WriteMemory(Physical(DI.DataSegment, DI.Pointer1), (byte)v); return;
                case OperatorType.M16: WriteW(DI.DataSegment, DI.Pointer1, (ushort)v); return;
                case OperatorType.SEG: SetSeg(DI.modRM.REG, v); return;
            }
            if (SegmentOf(t) >= 0)
                SetSeg(SegmentOf(t), v);
            else if (RegisterOf(t) != null)
                SetReg(RegisterOf(t).Value, v);
        }

        #endregion

        #region Flags and arithmetic

        /// <summary>
        /// The XOR folds leave bit 0 as the parity of the low byte, and PF is true for an even
        /// count. For example, 0x03 folds to 0x03, 0x03, 0x02, so bit 0 is 0 and the result is
        /// true.
        /// </summary>
        static bool Parity(int v)
        {
            v &= 0xFF;
            v ^= v >> 4;
            v ^= v >> 2;
            v ^= v >> 1;
            return (v & 1) == 0;
        }

        void SetSZP(int r)
        {
            r &= Mask;
            regs.ZF = r == 0;
            regs.SF = (r & SignBit) != 0;
            regs.PF = Parity(r);
        }

        /// <summary>
        /// CF is a sum above Mask, AF is the carry out of bit 3 (bit 4 of a^b^r), and OF means both
        /// inputs differ in sign from the result. For example, byte 0x7F+0x01=0x80 sets OF, AF and
        /// SF and clears CF.
        /// </summary>
        int AddFlags(int a, int b, int carry)
        {
            int r = a + b + carry;
            regs.CF = r > Mask;
            regs.AF = ((a ^ b ^ r) & 0x10) != 0;
            regs.OF = ((a ^ r) & (b ^ r) & SignBit) != 0;
            SetSZP(r);
            return r & Mask;
        }

        /// <summary>
        /// CF is a borrow, meaning the raw difference is negative. OF means the operands' signs
        /// differ and the result's sign differs from a. For example, byte 0x00-0x01 returns 0xFF
        /// with CF and AF set and OF clear.
        /// </summary>
        int SubFlags(int a, int b, int borrow)
        {
            int r = a - b - borrow;
            regs.CF = r < 0;
            regs.AF = ((a ^ b ^ r) & 0x10) != 0;
            regs.OF = ((a ^ b) & (a ^ r) & SignBit) != 0;
            SetSZP(r);
            return r & Mask;
        }

        /// <summary>
        /// The logical operations always clear CF, OF and AF, then set ZF, SF and PF from the
        /// masked result.
        /// </summary>
        int LogicFlags(int r)
        {
            regs.CF = false;
            regs.OF = false;
            regs.AF = false;
            SetSZP(r);
            return r & Mask;
        }

        /// <summary>
        /// The eight ALU operations in the order of the GRP1 reg field.
        /// </summary>
        int Alu(int op, int a, int b)
        {
            // The order is 0 ADD, 1 OR, 2 ADC, 3 SBB, 4 AND, 5 SUB, 6 XOR, 7 CMP. CMP is computed
            // like SUB, and the callers skip the store.
            switch (op)
            {
                case 0: return AddFlags(a, b, 0);
                case 1: return LogicFlags(a | b);
                case 2: return AddFlags(a, b, regs.CF ? 1 : 0);
                case 3: return SubFlags(a, b, regs.CF ? 1 : 0);
                case 4: return LogicFlags(a & b);
                case 5: return SubFlags(a, b, 0);
                case 6: return LogicFlags(a ^ b);
                default: return SubFlags(a, b, 0);
            }
        }

        /// <summary>
        /// Two-operand forms: r/m with register, register with r/m, or AL/AX with an immediate.
        /// CMP (7) and TEST (8) only set the flags.
        /// </summary>
        void Binary(int op)
        {
            var ins = DI.CpuInstruction;
            int a = ReadOperand(ins.Opr1);
            int b = ReadOperand(ins.Opr2);
            // Op 8 (TEST) is outside the GRP1 numbering, so it is handled here as a flags-only
            // AND.
            int r = op == 8 ? LogicFlags(a & b) : Alu(op, a, b);
            if (op < 7)
                WriteOperand(ins.Opr1, r);
        }

        int IncDec(int a, int delta)
        {
            // INC and DEC must leave CF unchanged, so it is saved around the add or subtract.
            // Because the arithmetic uses Mask, this serves both byte (GRP4) and word (GRP5)
            // operands.
            bool cf = regs.CF;
            int r = delta > 0 ? AddFlags(a, 1, 0) : SubFlags(a, 1, 0);
            regs.CF = cf;
            return r;
        }

        /// <summary>
        /// Pushes FLAGS, CS and IP and continues at the vector's CS:IP from the table at 0000:0000.
        /// </summary>
        internal void Interrupt(byte vector)
        {
            Push(regs.getFlags());
            regs.IF = false;
            regs.TF = false;
            Push(regs.CS);
            Push(IP);
            IP = ReadW(0, vector * 4);
            regs.CS = ReadW(0, vector * 4 + 2);
        }

        #endregion

        #region ALU

        private void ADC() { Binary(2); }
        private void SBB() { Binary(3); }
        private void AND() { Binary(4); }
        private void SUB() { Binary(5); }
        private void XOR() { Binary(6); }
        private void CMP() { Binary(7); }
        private void TEST() { Binary(8); }

        private void INC()
        {
            // The one-byte INC/DEC forms name their register in Opr1, and a non-register kind
            // would throw on .Value.
            var r = RegisterOf(DI.CpuInstruction.Opr1).Value;
            SetReg(r, IncDecWord(GetReg(r), 1));
        }

        private void DEC()
        {
            var r = RegisterOf(DI.CpuInstruction.Opr1).Value;
            SetReg(r, IncDecWord(GetReg(r), -1));
        }

        /// <summary>
        /// 40-4F are word instructions even though bit 0 of their opcode varies.
        /// </summary>
        int IncDecWord(int a, int delta)
        {
            // The arithmetic is always 16-bit. OF is set only on the step across 0x7FFF/0x8000.
            // For example, DEC 0x0000 gives 0xFFFF with SF and AF set and OF clear.
            bool cf = regs.CF;
            int r = (a + delta) & 0xFFFF;
            regs.OF = delta > 0 ? r == 0x8000 : r == 0x7FFF;
            regs.AF = ((a ^ r) & 0x10) != 0;
            regs.ZF = r == 0;
            regs.SF = (r & 0x8000) != 0;
            regs.PF = Parity(r);
            regs.CF = cf;
            return r;
        }

        private void GRP1()
        {
            // The r/m operand comes prefetched. The immediate is a word for 81, a byte for 80/82,
            // and a sign-extended byte for 83 (0xFE becomes 0xFFFE).
            int a = regs.FetchedValue & Mask;
            // 83 sign-extends its byte immediate to a word.
            int b = DI.OpCode == 0x81 ? DI.immediate16 : DI.OpCode == 0x83 ? (sbyte)DI.immediate8 & 0xFFFF : DI.immediate8;
            int r = Alu(DI.modRM.REG, a, b);
            // Reg field 7 is CMP, which only sets the flags.
            if (DI.modRM.REG != 7)
                regs.StoredValue = r;
        }

        /// <summary>
        /// Shifts and rotates by the reg field: ROL ROR RCL RCR SHL SHR SAL SAR. The count is 1
        /// (D0/D1), CL (D2/D3) or an immediate byte (C0/C1).
        /// </summary>
        private void GRP2()
        {
            // C0/C1 are below 0xD0, so they take the immediate byte as the count. The count is not
            // masked, so CL=255 runs 255 single-bit steps.
            int count = DI.OpCode >= 0xD0 ? (DI.OpCode >= 0xD2 ? regs.CL : 1) : DI.immediate8;
            int v = regs.FetchedValue & Mask;
            int op = DI.modRM.REG;
            int bits = Word ? 16 : 8;
            // A zero count returns before the flags or StoredValue are touched.
            if (count == 0)
                return;
            for (int i = 0; i < count; i++)
            {
                // The top bit is sampled before each step, and it feeds ROL, RCL, SHL and SAR.
                int msb = (v & SignBit) != 0 ? 1 : 0;
                switch (op)
                {
                    // The cases are ROL (top into bit 0 and CF), ROR, and RCL/RCR (which rotate
                    // through the old CF). 4 and 6 are both SHL, 5 is SHR, and 7 is SAR, which
                    // copies the sign back in: byte 0x81 SAR 1 gives 0xC0 with CF=1.
                    case 0: regs.CF = msb != 0; v = ((v << 1) | msb) & Mask; break;
                    case 1: regs.CF = (v & 1) != 0; v = (v >> 1) | ((v & 1) << (bits - 1)); break;
                    case 2: { int c = regs.CF ? 1 : 0; regs.CF = msb != 0; v = ((v << 1) | c) & Mask; break; }
                    case 3: { int c = regs.CF ? 1 : 0; regs.CF = (v & 1) != 0; v = (v >> 1) | (c << (bits - 1)); break; }
                    case 4:
                    case 6: regs.CF = msb != 0; v = (v << 1) & Mask; break;
                    case 5: regs.CF = (v & 1) != 0; v >>= 1; break;
                    case 7: regs.CF = (v & 1) != 0; v = (v >> 1) | (msb << (bits - 1)); break;
                }
            }
            // OF is derived from the final value only. For left moves it is the top bit XOR CF:
            // byte 0x40 SHL 1 gives 0x80, CF clear, OF set.
            bool top = (v & SignBit) != 0;
            bool next = (v & (SignBit >> 1)) != 0;
            switch (op)
            {
                case 0: case 2: case 4: case 6: regs.OF = top != regs.CF; break;
                case 1: case 3: regs.OF = top != next; break;
                // SHR sets OF only for a count of 1, from the original sign bit. SAR always clears
                // OF.
                case 5: regs.OF = (count == 1) && ((regs.FetchedValue & SignBit) != 0); break;
                case 7: regs.OF = false; break;
            }
            // Only shifts update SZP, and rotates leave those flags as they were.
            if (op >= 4)
                SetSZP(v);
            regs.StoredValue = v;
        }

        /// <summary>
        /// TEST, NOT, NEG, MUL, IMUL, DIV, IDIV on the r/m operand, by the reg field.
        /// </summary>
        private void GRP3()
        {
            int a = regs.FetchedValue & Mask;
            switch (DI.modRM.REG)
            {
                case 0:
                case 1:
                    // Reg fields 0 and 1 are both TEST with an immediate sized by the operand, and
                    // only the flags change.
                    LogicFlags(a & (Word ? DI.immediate16 : DI.immediate8));
                    break;
                case 2:
                    // NOT changes no flags.
                    regs.StoredValue = ~a & Mask;
                    break;
                case 3:
                    // NEG is 0 - a, with CF set unless a is zero. For example, byte 0x80 negates
                    // to 0x80 with OF set.
                    regs.StoredValue = SubFlags(0, a, 0);
                    regs.CF = a != 0;
                    break;
                case 4:
                    if (Word)
                    {
                        // The 32-bit product goes to DX:AX, and CF/OF report a non-zero high half.
                        // For example, 0x1000 * 0x0010 gives AX 0 and DX 1, with CF and OF set.
                        uint p = (uint)regs.AX * (uint)a;
                        regs.AX = (ushort)p;
                        regs.DX = (ushort)(p >> 16);
                        regs.CF = regs.OF = regs.DX != 0;
                    }
                    else
                    {
                        // The byte MUL multiplies AL by the operand into AX, and flags a non-zero
                        // AH.
                        regs.AX = (ushort)(regs.AL * a);
                        regs.CF = regs.OF = regs.AH != 0;
                    }
                    break;
                case 5:
                    if (Word)
                    {
                        // CF/OF are set when the signed product does not fit the signed
                        // destination half. For example, -1 * -1 = 1 fits and clears them.
                        int p = (short)regs.AX * (short)a;
                        regs.AX = (ushort)p;
                        regs.DX = (ushort)(p >> 16);
                        regs.CF = regs.OF = p != (short)p;
                    }
                    else
                    {
                        int p = (sbyte)regs.AL * (sbyte)a;
                        regs.AX = (ushort)p;
                        regs.CF = regs.OF = p != (sbyte)p;
                    }
                    break;
                case 6:
                    // A zero divisor, or a quotient too wide for AX (or AL), raises vector 0 and
                    // leaves the registers unchanged. For example, DX:AX 0001:0000 / 1 gives
                    // 0x10000, which raises vector 0.
                    if (a == 0) { Interrupt(0); break; }
                    if (Word)
                    {
                        uint n = ((uint)regs.DX << 16) | regs.AX;
                        uint q = n / (uint)a;
                        if (q > 0xFFFF) { Interrupt(0); break; }
                        regs.DX = (ushort)(n % (uint)a);
                        regs.AX = (ushort)q;
                    }
                    else
                    {
                        // The byte DIV divides AX, with the quotient to AL and the remainder to
                        // AH. For example, 0x0105 / 0x10 gives AL 0x10 and AH 0x05.
                        int q = regs.AX / a;
                        if (q > 0xFF) { Interrupt(0); break; }
                        regs.AH = (byte)(regs.AX % a);
                        regs.AL = (byte)q;
                    }
                    break;
                case 7:
                    // The signed division truncates toward zero, and the remainder takes the
                    // dividend's sign. For example, byte AX=-7 / 2 gives AL 0xFD (-3) and AH 0xFF
                    // (-1).
                    if (a == 0) { Interrupt(0); break; }
                    if (Word)
                    {
                        int n = (regs.DX << 16) | regs.AX;
                        long q = (long)n / (short)a;
                        if (q > short.MaxValue || q < short.MinValue) { Interrupt(0); break; }
                        regs.DX = (ushort)(n % (short)a);
                        regs.AX = (ushort)q;
                    }
                    else
                    {
                        int n = (short)regs.AX;
                        int q = n / (sbyte)a;
                        if (q > sbyte.MaxValue || q < sbyte.MinValue) { Interrupt(0); break; }
                        regs.AH = (byte)(n % (sbyte)a);
                        regs.AL = (byte)q;
                    }
                    break;
            }
        }

        /// <summary>
        /// FE: INC/DEC of a byte r/m operand.
        /// </summary>
        private void GRP4()
        {
            int a = regs.FetchedValue & Mask;
            // FE with a reg field other than 0 or 1 leaves StoredValue untouched.
            if (DI.modRM.REG == 0)
                regs.StoredValue = IncDec(a, 1);
            else if (DI.modRM.REG == 1)
                regs.StoredValue = IncDec(a, -1);
        }

        /// <summary>
        /// FF: INC, DEC, CALL near, CALL far, JMP near, JMP far, PUSH (reg 7 acts as PUSH too).
        /// </summary>
        private void GRP5()
        {
            // The fetched 16-bit value is the target offset, or the value to increment, decrement
            // or push. For far forms, the segment is the word after the offset at
            // EffectiveAddress+2.
            int a = regs.FetchedValue & 0xFFFF;
            int ea = DI.EffectiveAddress;
            switch (DI.modRM.REG)
            {
                case 0: regs.StoredValue = IncDec(a, 1); break;
                case 1: regs.StoredValue = IncDec(a, -1); break;
                // IP already points past the instruction, so this pushes the return address.
                case 2: Push(IP); IP = (ushort)a; break;
                case 3:
                    // CS is pushed before IP so that a far RET pops IP first and then CS.
                    Push(regs.CS);
                    Push(IP);
                    IP = (ushort)a;
                    regs.CS = Memory.ReadMemoryW((uint)ea + 2);
                    break;
                case 4: IP = (ushort)a; break;
                case 5:
                    IP = (ushort)a;
                    regs.CS = Memory.ReadMemoryW((uint)ea + 2);
                    break;
                default: Push(a); break;
            }
        }

        private void IMUL()
        {
            // 69/6B: reg = r/m * immediate (signed)
            int imm = DI.OpCode == 0x6B ? (sbyte)DI.immediate8 : (short)DI.immediate16;
            // Both factors are signed. The product goes to the reg-field word register, and CF/OF
            // are set when it does not fit 16 signed bits: 0x4000*2=0x8000 sets them.
            int p = (short)(regs.FetchedValue & 0xFFFF) * imm;
            SetReg(DI.modRM.getRegister(DataSize.Bits16), p);
            regs.CF = regs.OF = p != (short)p;
        }

        private void DAA()
        {
            // The high adjustment tests the AL and CF from before the low adjustment. For example,
            // AL=0x9A (0x45+0x55) becomes 0xA0 and then 0x00 with CF set, which reads as decimal
            // 100.
            int al = regs.AL;
            bool cf = regs.CF;
            if ((al & 0x0F) > 9 || regs.AF)
            {
                regs.AL = (byte)(al + 6);
                regs.AF = true;
            }
            else
                regs.AF = false;
            if (al > 0x99 || cf)
            {
                regs.AL = (byte)(regs.AL + 0x60);
                regs.CF = true;
            }
            else
                regs.CF = false;
            SetSZP8(regs.AL);
        }

        private void DAS()
        {
            // Mirrors DAA with subtraction. For example, AL=0x0F (0x10-0x01) becomes 0x09 with AF
            // set and CF clear.
            int al = regs.AL;
            bool cf = regs.CF;
            if ((al & 0x0F) > 9 || regs.AF)
            {
                regs.AL = (byte)(al - 6);
                regs.AF = true;
            }
            else
                regs.AF = false;
            if (al > 0x99 || cf)
            {
                regs.AL = (byte)(regs.AL - 0x60);
                regs.CF = true;
            }
            else
                regs.CF = false;
            SetSZP8(regs.AL);
        }

        /// <summary>
        /// The BCD and ASCII adjusts always work on AL, so SZP is taken from a byte whatever the
        /// instruction's operand size.
        /// </summary>
        void SetSZP8(int v)
        {
            regs.ZF = (v & 0xFF) == 0;
            regs.SF = (v & 0x80) != 0;
            regs.PF = Parity(v);
        }

        private void AAA()
        {
            // For example, AL=0x0B and AH=0 give AL 0x11, masked to 0x01, with AH 1: the unpacked
            // digits "11". Flags other than AF and CF are left as they were.
            if ((regs.AL & 0x0F) > 9 || regs.AF)
            {
                regs.AL = (byte)(regs.AL + 6);
                regs.AH = (byte)(regs.AH + 1);
                regs.AF = regs.CF = true;
            }
            else
                regs.AF = regs.CF = false;
            regs.AL &= 0x0F;
        }

        private void AAS()
        {
            if ((regs.AL & 0x0F) > 9 || regs.AF)
            {
                regs.AL = (byte)(regs.AL - 6);
                regs.AH = (byte)(regs.AH - 1);
                regs.AF = regs.CF = true;
            }
            else
                regs.AF = regs.CF = false;
            regs.AL &= 0x0F;
        }

        private void AAM()
        {
            // The immediate is the base, so a base of 0 raises vector 0 like a divide error.
            if (DI.immediate8 == 0)
            {
                Interrupt(0);
                return;
            }
            int al = regs.AL;
            // For example, AL=0x3F (63) with base 10 gives AH 6 and AL 3.
            regs.AH = (byte)(al / DI.immediate8);
            regs.AL = (byte)(al % DI.immediate8);
            SetSZP8(regs.AL);
        }

        private void AAD()
        {
            // For example, AH=6 and AL=3 with base 10 give AL 0x3F and AH 0. A result above 255
            // keeps only its low byte.
            regs.AL = (byte)(regs.AL + regs.AH * DI.immediate8);
            regs.AH = 0;
            SetSZP8(regs.AL);
        }

        /// <summary>
        /// CBW sign-extends AL into AX (0x80 becomes 0xFF80). CWD fills DX with AX's sign bit, and
        /// SALC sets AL to 0xFF or 0 from CF.
        /// </summary>
        private void CBW() { regs.AX = (ushort)(sbyte)regs.AL; }
        private void CWD() { regs.DX = (ushort)((regs.AX & 0x8000) != 0 ? 0xFFFF : 0); }
        private void SALC() { regs.AL = (byte)(regs.CF ? 0xFF : 0); }

        #endregion

        #region Moves, stack and flags

        private void MOV()
        {
            var ins = DI.CpuInstruction;
            // Every MOV form goes through the operand kinds, and segment-register moves use the
            // SEG kind.
            WriteOperand(ins.Opr1, ReadOperand(ins.Opr2));
        }

        private void XCHG()
        {
            // The ModRM form swaps the reg-field register with the r/m operand, and the new r/m
            // value is left for write-back. The 90-97 forms swap AX with the register named in
            // Opr2.
            if (DI.modRM != null)
            {
                RegisterField r = DI.modRM.getRegister(DI.CpuInstruction.DataSize);
                int t = regs.FetchedValue & Mask;
                regs.StoredValue = GetReg(r);
                SetReg(r, t);
                return;
            }
            RegisterField other = RegisterOf(DI.CpuInstruction.Opr2).Value;
            int ax = regs.AX;
            regs.AX = (ushort)GetReg(other);
            SetReg(other, ax);
        }

        private void LEA()
        {
            // LEA stores the computed offset, not the memory contents.
            SetReg(DI.modRM.getRegister(DataSize.Bits16), regs.AddressRelative);
        }

        private void LDS()
        {
            // The offset comes from the fetched word, and the segment from the word after it.
            SetReg(DI.modRM.getRegister(DataSize.Bits16), regs.FetchedValue);
            regs.DS = Memory.ReadMemoryW((uint)DI.EffectiveAddress + 2);
        }

        private void LES()
        {
            SetReg(DI.modRM.getRegister(DataSize.Bits16), regs.FetchedValue);
            regs.ES = Memory.ReadMemoryW((uint)DI.EffectiveAddress + 2);
        }

        private void XLAT()
        {
            // Physical keeps only 16 bits of BX+AL, so the table index wraps inside the segment.
            regs.AL = Memory.ReadMemory(Physical(DI.DataSegment, regs.BX + regs.AL));
        }

        void PushOperand()
        {
            var opr = DI.CpuInstruction.Opr1;
            int v;
            // 6A pushes a sign-extended byte, so 0xFF is stored as 0xFFFF.
            if (DI.OpCode == 0x6A)
                v = (sbyte)DI.immediate8;
            else if (opr == OperatorType.SP)
                v = regs.SP - 2; // the 8086 pushes SP as it is after the decrement
            else
                v = opr == OperatorType.I16 ? DI.immediate16 : ReadOperand(opr);
            Push(v);
        }

        void PopOperand()
        {
            // The ModRM form (8F) leaves the popped word for write-back into the r/m operand. The
            // other forms need a segment or register kind in Opr1.
            if (DI.modRM != null)
            {
                regs.StoredValue = Pop();
                return;
            }
            var opr = DI.CpuInstruction.Opr1;
            ushort v = Pop();
            if (SegmentOf(opr) >= 0)
                SetSeg(SegmentOf(opr), v);
            else
                SetReg(RegisterOf(opr).Value, v);
        }

        private void PUSHA()
        {
            // The SP pushed is the value from before the first push. The order is AX, CX, DX, BX,
            // SP, BP, SI, DI.
            int sp = regs.SP;
            Push(regs.AX); Push(regs.CX); Push(regs.DX); Push(regs.BX);
            Push(sp); Push(regs.BP); Push(regs.SI); Push(regs.DI);
        }

        private void POPA()
        {
            // POPA pops in reverse order and discards the saved SP word.
            regs.DI = Pop(); regs.SI = Pop(); regs.BP = Pop(); Pop();
            regs.BX = Pop(); regs.DX = Pop(); regs.CX = Pop(); regs.AX = Pop();
        }

        private void PUSHF() { Push(regs.getFlags()); }
        private void POPF() { regs.setFlags(Pop()); }

        /// <summary>
        /// LAHF copies the low byte of FLAGS. SAHF replaces that byte with AH and keeps the high
        /// byte.
        /// </summary>
        private void LAHF() { regs.AH = (byte)regs.getFlags(); }

        private void SAHF()
        {
            regs.setFlags((ushort)((regs.getFlags() & 0xFF00) | regs.AH));
        }

        private void ENTER()
        {
            // The nesting level is taken modulo 32, and immediate16 is the number of local bytes.
            // For example, ENTER 8,0 pushes BP, sets BP to the new SP and subtracts 8 from SP.
            int level = DI.immediate8 & 0x1F;
            Push(regs.BP);
            int frame = regs.SP;
            // Levels above 1 copy level-1 outer frame pointers, walking down from the old BP, and
            // then push the new frame pointer.
            for (int i = 1; i < level; i++)
            {
                regs.BP -= 2;
                Push(ReadW(regs.SS, regs.BP));
            }
            if (level > 0)
                Push(frame);
            regs.BP = (ushort)frame;
            regs.SP -= DI.immediate16;
        }

        private void LEAVE()
        {
            regs.SP = regs.BP;
            regs.BP = Pop();
        }

        private void BOUND()
        {
            // The bounds are signed words, the lower from the fetched word and the upper from the
            // next. For example, index 10 with bounds 0..9 raises vector 5.
            short index = (short)GetReg(DI.modRM.getRegister(DataSize.Bits16));
            short lower = (short)regs.FetchedValue;
            short upper = (short)Memory.ReadMemoryW((uint)DI.EffectiveAddress + 2);
            if (index < lower || index > upper)
                Interrupt(5);
        }

        private void CLC() { regs.CF = false; }
        private void STC() { regs.CF = true; }
        private void CMC() { regs.CF = !regs.CF; }
        private void CLD() { regs.DF = false; }
        private void STD() { regs.DF = true; }
        private void CLI() { regs.IF = false; }
        private void STI() { regs.IF = true; }

        private void NOP() { }

        /// <summary>
        /// No 8087 is fitted, so coprocessor instructions do nothing (their ModRM is decoded).
        /// </summary>
        private void ESC() { }

        /// <summary>
        /// No TEST pin is wired, so WAIT never waits.
        /// </summary>
        private void WAIT() { }

        /// <summary>
        /// Stops the run loop; PC is left after the HLT.
        /// </summary>
        private void HLT() { regs.CpuStopped = true; }

        #endregion

        #region Jumps, calls and interrupts

        void JumpIf(bool condition)
        {
            // The byte displacement is sign-extended and is relative to the next instruction, so
            // 0xFE (-2) loops back onto a two-byte jump.
            if (condition)
                JumpRelative((sbyte)DI.immediate8);
        }

        private void JO() { JumpIf(regs.OF); }
        private void JNO() { JumpIf(!regs.OF); }
        private void JC() { JumpIf(regs.CF); }
        private void JNC() { JumpIf(!regs.CF); }
        private void JZ() { JumpIf(regs.ZF); }
        private void JNZ() { JumpIf(!regs.ZF); }
        /// <summary>
        /// JA and JNA use the unsigned conditions (CF, ZF). JL, JNL, JG and JNG compare SF with OF,
        /// which are the signed conditions.
        /// </summary>
        private void JNA() { JumpIf(regs.CF || regs.ZF); }
        private void JA() { JumpIf(!regs.CF && !regs.ZF); }
        private void JS() { JumpIf(regs.SF); }
        private void JNS() { JumpIf(!regs.SF); }
        private void JP() { JumpIf(regs.PF); }
        private void JNP() { JumpIf(!regs.PF); }
        private void JL() { JumpIf(regs.SF != regs.OF); }
        private void JNL() { JumpIf(regs.SF == regs.OF); }
        private void JNG() { JumpIf(regs.ZF || regs.SF != regs.OF); }
        private void JG() { JumpIf(!regs.ZF && regs.SF == regs.OF); }

        /// <summary>
        /// CX is decremented before the test, and the decrement changes no flags. LOOPZ and LOOPNZ
        /// also require ZF set or clear.
        /// </summary>
        private void LOOP() { regs.CX--; JumpIf(regs.CX != 0); }
        private void LOOPZ() { regs.CX--; JumpIf(regs.CX != 0 && regs.ZF); }
        private void LOOPNZ() { regs.CX--; JumpIf(regs.CX != 0 && !regs.ZF); }
        private void JCXZ() { JumpIf(regs.CX == 0); }

        private void JMP()
        {
            switch (DI.OpCode)
            {
                // E9 and EB are relative jumps. The remaining form takes an absolute offset from
                // immediate16 and a segment from Pointer2.
                case 0xE9: JumpRelative((short)DI.immediate16); break;
                case 0xEB: JumpRelative((sbyte)DI.immediate8); break;
                default:
                    IP = DI.immediate16;
                    regs.CS = DI.Pointer2;
                    break;
            }
        }

        private void CALL()
        {
            // E8 pushes the address of the next instruction and then jumps relative.
            if (DI.OpCode == 0xE8)
            {
                Push(IP);
                JumpRelative((short)DI.immediate16);
                return;
            }
            // 9A: the return address is CS:IP, with CS pushed first.
            Push(regs.CS);
            Push(IP);
            IP = DI.immediate16;
            regs.CS = DI.Pointer2;
        }

        private void RETN()
        {
            IP = Pop();
            // C2 also releases immediate16 bytes of arguments after popping IP.
            if (DI.OpCode == 0xC2)
                regs.SP += DI.immediate16;
        }

        private void RET()
        {
            // The pops run in reverse of a far CALL's pushes, and CA releases immediate16 bytes.
            IP = Pop();
            regs.CS = Pop();
            if (DI.OpCode == 0xCA)
                regs.SP += DI.immediate16;
        }

        private void INT() { Interrupt(DI.immediate8); }
        private void INT1() { Interrupt(1); }
        private void INT3() { Interrupt(3); }
        /// <summary>
        /// INTO raises vector 4 only when OF is set.
        /// </summary>
        private void INTO() { if (regs.OF) Interrupt(4); }

        private void IRET()
        {
            // IRET undoes Interrupt in reverse order: IP, then CS, then FLAGS, which restores IF
            // and TF.
            IP = Pop();
            regs.CS = Pop();
            regs.setFlags(Pop());
        }

        #endregion

        #region I/O

        private void IN()
        {
            // The port is DX when Opr2 names DX, otherwise the immediate byte, which gives ports
            // 0-255.
            ushort port = DI.CpuInstruction.Opr2 == OperatorType.DX ? regs.DX : DI.immediate8;
            if (Word)
                regs.AX = iOPort.ReadIOPort(port);
            else
                regs.AL = (byte)iOPort.ReadIOPort(port);
        }

        private void OUT()
        {
            ushort port = DI.CpuInstruction.Opr2 == OperatorType.DX ? regs.DX : DI.immediate8;
            iOPort.WriteIOPort(port, Word ? regs.AX : regs.AL);
        }

        #endregion

        #region String instructions

        int StringStep(bool word)
        {
            // With DF set, SI and DI move downward by the element size.
            int size = word ? 2 : 1;
            return regs.DF ? -size : size;
        }

        /// <summary>
        /// Runs one string operation, or with a REP prefix repeats it CX times. CMPS and SCAS
        /// (compares) stop early under REPE (F3) when ZF clears and under REPNE (F2) when ZF sets.
        /// </summary>
        void StringOp(Action step, bool compares)
        {
            // For example, REPE CMPSB with CX=3 and strings differing at the second byte runs two
            // steps, leaves CX=1 and stops. Here RepeatMode.REP stands for the F3 prefix. CX is
            // tested before each step, so CX=0 performs none.
            if (DI.RepeatMode == RepeatMode.NONE)
            {
                step();
                return;
            }
            while (regs.CX != 0)
            {
                step();
                regs.CX--;
                if (compares && (DI.RepeatMode == RepeatMode.REP ? !regs.ZF : regs.ZF))
                    break;
            }
        }

        int ReadString(ushort segment, int offset, bool word)
        {
            return word ? ReadW(segment, offset) : Memory.ReadMemory(Physical(segment, offset));
        }

        void WriteString(ushort segment, int offset, int value, bool word)
        {
            if (word)
                WriteW(segment, offset, (ushort)value);
            else
                Memory.WriteMemory(Physical(segment, offset), (byte)value);
        }

        void Movs(bool word)
        {
            StringOp(() =>
            {
                // The source is DataSegment:SI, which honours a segment override. The destination
                // is always ES:DI. The casts wrap SI and DI at 16 bits.
                WriteString(regs.ES, regs.DI, ReadString(DI.DataSegment, regs.SI, word), word);
                regs.SI = (ushort)(regs.SI + StringStep(word));
                regs.DI = (ushort)(regs.DI + StringStep(word));
            }, false);
        }

        void Cmps(bool word)
        {
            StringOp(() =>
            {
                // Only the flags of source minus destination are kept, and the difference is
                // discarded.
                SubFlags(ReadString(DI.DataSegment, regs.SI, word), ReadString(regs.ES, regs.DI, word), 0);
                regs.SI = (ushort)(regs.SI + StringStep(word));
                regs.DI = (ushort)(regs.DI + StringStep(word));
            }, true);
        }

        void Stos(bool word)
        {
            StringOp(() =>
            {
                // STOS stores AL or AX at ES:DI, and only DI advances.
                WriteString(regs.ES, regs.DI, word ? regs.AX : regs.AL, word);
                regs.DI = (ushort)(regs.DI + StringStep(word));
            }, false);
        }

        void Lods(bool word)
        {
            StringOp(() =>
            {
                // LODS loads from DataSegment:SI into AL or AX, and only SI advances.
                int v = ReadString(DI.DataSegment, regs.SI, word);
                if (word) regs.AX = (ushort)v; else regs.AL = (byte)v;
                regs.SI = (ushort)(regs.SI + StringStep(word));
            }, false);
        }

        void Scas(bool word)
        {
            StringOp(() =>
            {
                // The flags come from AL or AX minus the element at ES:DI, which the repeat loop
                // then checks through ZF.
                SubFlags(word ? regs.AX : regs.AL, ReadString(regs.ES, regs.DI, word), 0);
                regs.DI = (ushort)(regs.DI + StringStep(word));
            }, true);
        }

        void Ins(bool word)
        {
            StringOp(() =>
            {
                // The port value read from DX is written as a byte or a word, so a byte form keeps
                // only its low 8 bits.
                WriteString(regs.ES, regs.DI, iOPort.ReadIOPort(regs.DX), word);
                regs.DI = (ushort)(regs.DI + StringStep(word));
            }, false);
        }

        void Outs(bool word)
        {
            StringOp(() =>
            {
                // The element read from DataSegment:SI goes to port DX, and SI advances.
                iOPort.WriteIOPort(regs.DX, (ushort)ReadString(DI.DataSegment, regs.SI, word));
                regs.SI = (ushort)(regs.SI + StringStep(word));
            }, false);
        }

        /// <summary>
        /// Each mnemonic selects the byte (false) or word (true) form of the shared string
        /// routines.
        /// </summary>
        private void MOVSB() { Movs(false); }
        private void MOVSW() { Movs(true); }
        private void CMPSB() { Cmps(false); }
        private void CMPSW() { Cmps(true); }
        private void STOSB() { Stos(false); }
        private void STOSW() { Stos(true); }
        private void LODSB() { Lods(false); }
        private void LODSW() { Lods(true); }
        private void SCASB() { Scas(false); }
        private void SCASW() { Scas(true); }
        private void INSB() { Ins(false); }
        private void INSW() { Ins(true); }
        private void OUTSB() { Outs(false); }
        private void OUTSW() { Outs(true); }

        #endregion
    }
}
