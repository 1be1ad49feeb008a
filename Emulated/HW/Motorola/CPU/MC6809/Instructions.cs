/*
 * Implements the instruction set of a 6809-style CPU emulator. Three tables map opcode bytes to
 * Instruction records that carry a handler delegate and an addressing mode: one table for plain
 * opcodes and one each for bytes listed behind 0x10 and 0x11. For each instruction,
 * CalculateAbsoluteAddress must run first. It consumes the operand bytes at PC, clears the
 * per-instruction trace fields, and leaves either an immediate value in FetchedValue or an
 * effective address in AddressAbsolute. The handler then reads through Fetch or FetchW and writes
 * through Store or StoreW, which pick their behaviour from the mode of regs.fetchedInstruction,
 * and it updates flags in the shared Registers object. Stack helpers, push/pull, interrupt entry
 * and RTI share one frame layout in which the stacked E flag records whether all registers were
 * saved.
 */
using Emulated.Lib;
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using System;
using System.Collections.Generic;
using System.Linq;
using static Emulated.HW.Motorola.CPU.MC6809.Instructions;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Emulated.HW.Motorola.CPU.MC6809
{
    /// <summary>
    /// One instance is bound to a single Registers and MachineMemory pair, and every handler,
    /// addressing helper and stack helper in the class works on those two fields. Every public byte
    /// handler here returns 0.
    /// </summary>
    public class Instructions
    {
        /// <summary>
        /// Each value is the address of a two-byte vector; Reset, FIRQ, IRQ, NMI, SWI, SWI2 and
        /// SWI3 each load the new PC with ReadMemoryW from their matching address.
        /// </summary>
        public enum InterrupVectors
        {
            RESET = 0xFFFE,
            NMI = 0xFFFC,
            SWI = 0xFFFA,
            IRQ = 0xFFF8,
            FIRQ = 0xFFF6,
            SWI2 = 0xFFF4,
            SWI3 = 0xFFF2,
        }

        #region Double Accumulator Operations
        /// <summary>
        /// Adds a 16-bit operand to D in a uint so the carry out of bit 15 lands in bit 16. V is
        /// set when both operands differ in sign from the result: D=0x7FFF plus 0x0001 gives
        /// 0x8000, (d^result)&amp;(input^result) is 0x8001, bit 15 is set, so V is set and C stays
        /// clear.
        /// </summary>
        public byte ADDD()
        {
            ushort input = FetchW();
            uint d = regs.D;
            uint result = d + input;
            regs.CC_C = (result & 0x10000) != 0;
            regs.CC_V = (((d ^ result) & (input ^ result)) & 0x8000) != 0;
            regs.D = (ushort)result;
            // N and Z come from the truncated 16-bit value, so 0xFFFF plus 0x0001 leaves D=0 with
            // Z and C set.
            SetNZW(regs.D);
            return 0;
        }
        /// <summary>
        /// Shares DoCMPW with CMPX, CMPY, CMPU and CMPS; D itself is left unchanged and only the
        /// flags reflect D minus the operand.
        /// </summary>
        public byte CMPD()
        {
            DoCMPW(regs.D);
            return 0;
        }
        /// <summary>
        /// Word loads clear V and set N and Z from the loaded value; because the operand comes from
        /// FetchW, the registered mode decides whether it is the prefetched immediate word or a
        /// word read at AddressAbsolute.
        /// </summary>
        public byte LDD()
        {
            regs.D = FetchW();
            regs.CC_V = false;
            SetNZW(regs.D);
            return 0;
        }
        /// <summary>
        /// N is taken from B first and A is then filled from that flag, so B=0x80 gives A=0xFF and
        /// D=0xFF80, while B=0x7F gives A=0x00. Z reflects B alone, not all of D.
        /// </summary>
        public byte SEX()
        {
            SetNZ(regs.B);
            regs.A = (byte)(regs.CC_N ? 0xFF : 0);
            return 0;
        }
        /// <summary>
        /// StoreW writes D at AddressAbsolute; the flags are then set from D exactly as a load
        /// would set them.
        /// </summary>
        public byte STD()
        {
            StoreW(regs.D);
            regs.CC_V = false;
            SetNZW(regs.D);
            return 0;
        }
        /// <summary>
        /// Subtracts in signed int so a borrow yields a negative value whose bit 16 is set in two's
        /// complement: D=0x0000 minus 0x0001 gives -1, so C is set and D becomes 0xFFFF. V is set
        /// when D and the operand differ in sign and the result's sign differs from D.
        /// </summary>
        public byte SUBD()
        {
            ushort input = FetchW();
            int result = regs.D - input;
            regs.CC_C = (result & 0x10000) != 0;
            regs.CC_V = (((regs.D ^ input) & (regs.D ^ result)) & 0x8000) != 0;
            regs.D = (ushort)result;
            SetNZW(regs.D);
            return 0;
        }
        #endregion

        // Accumulator implied operations
        #region Accumulator Operations
        public byte ADCA()
        {
            DoADC(ref regs.A);
            return 0;
        }
        public byte ADCB()
        {
            DoADC(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Shared by ADCA and ADCB; the accumulator is passed by ref so one body updates either
        /// register. The sum is built in a ushort so the carry out of bit 7 survives in bit 8 for
        /// C.
        /// </summary>
        private void DoADC(ref byte inout)
        {
            byte input = Fetch();
            ushort result = (ushort)(inout + input + (regs.CC_C ? 1 : 0));

            // H is the carry out of bit 3, found by adding the low nibbles plus the incoming
            // carry: 0x0F plus 0x01 gives 0x10, bit 4 is set, so H is set.
            byte nibblesum = (byte)((inout & 0x0f) + (input & 0x0f) + (regs.CC_C ? 1 : 0));
            regs.CC_H = BitTest(nibblesum, 4);
            // V is the carry into bit 7 XOR the carry out of bit 7. XORing both operands with the
            // result gives the carry into each bit, and XOR with result>>1 lines bit 8 up under
            // bit 7. Example 0x7F plus 0x01 is 0x80: 0x7F^0x01^0x80^0x40 is 0xBE, bit 7 set, so V
            // is set while C stays clear.
            regs.CC_V = BitTest((byte)(inout ^ input ^ result ^ (result >> 1)), 7);
            regs.CC_C = BitTestW(result, 8);
            // The byte cast drops the carry bit only after C has been read from it, so these lines
            // must stay in this order.
            inout = (byte)result;
            SetNZ(inout);
        }
        public byte ADDA()
        {
            DoADD(ref regs.A);
            return 0;
        }
        public byte ADDB()
        {
            DoADD(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Same as DoADC without the incoming carry. 0xFF plus 0x01 gives 0x100, so C and H are
        /// set, V is clear, and the accumulator becomes 0x00 with Z set.
        /// </summary>
        private void DoADD(ref byte inout)
        {
            byte input = Fetch();
            ushort result = (ushort)(inout + input);

            byte nibblesum = (byte)((inout & 0x0f) + (input & 0x0f));
            regs.CC_H = BitTest(nibblesum, 4);
            regs.CC_V = BitTest((byte)(inout ^ input ^ result ^ (result >> 1)), 7);
            regs.CC_C = BitTestW(result, 8);
            inout = (byte)result;
            SetNZ(inout);
        }

        public byte ANDA()
        {
            DoAND(ref regs.A);
            return 0;
        }
        public byte ANDB()
        {
            DoAND(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Logical operations clear V and leave C untouched, and N and Z follow the new
        /// accumulator; DoEOR and DoOR keep the same rule.
        /// </summary>
        private void DoAND(ref byte inout)
        {
            inout = (byte)(inout & Fetch());
            regs.CC_V = false;
            SetNZ(inout);
        }

        /// <summary>
        /// Memory forms of the shift, rotate and unary instructions share one pattern: Fetch reads
        /// the byte at AddressAbsolute, the shared Do routine edits a local copy, and Store writes
        /// it back to the same address.
        /// </summary>
        public byte ASR()
        {
            byte val = Fetch();
            DoASR(ref val);
            Store(val);
            return 0;
        }
        public byte ASRA()
        {
            DoASR(ref regs.A);
            return 0;
        }
        public byte ASRB()
        {
            DoASR(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Bit 0 goes to C and bit 7 is copied back into itself to keep the sign, so 0x81 becomes
        /// 0xC0 with C set. V is not changed.
        /// </summary>
        private void DoASR(ref byte inout)
        {
            regs.CC_C = BitTest(inout, 0);
            inout = (byte)((inout >> 1) | (inout & 0x80));
            SetNZ(inout);
        }


        public byte BITA()
        {
            DoBIT(regs.A);
            return 0;
        }
        public byte BITB()
        {
            DoBIT(regs.B);
            return 0;
        }
        private void DoBIT(byte input)
        {
            //unlike other bit test A isn't modified it's thrown away
            byte val = (byte)(input & Fetch());
            // As with AND, V is cleared and C is untouched; only N and Z describe the masked
            // value.
            regs.CC_V = false;
            SetNZ(val);
        }

        /// <summary>
        /// The memory form still reads the location through Fetch before overwriting it with zero.
        /// </summary>
        public byte CLR()
        {
            byte val = Fetch();
            DoCLR(ref val);
            Store(val);
            return 0;
        }
        public byte CLRA()
        {
            DoCLR(ref regs.A);
            return 0;
        }
        public byte CLRB()
        {
            DoCLR(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Sets a fixed flag pattern whatever the old value was: N, V and C clear, Z set.
        /// </summary>
        private void DoCLR(ref byte inout)
        {
            regs.CC_C = false;
            regs.CC_N = false;
            regs.CC_Z = true;
            regs.CC_V = false;
            inout = 0;
        }

        public byte CMPA()
        {
            DoCMP(regs.A);
            return 0;
        }
        public byte CMPB()
        {
            DoCMP(regs.B);
            return 0;
        }
        /// <summary>
        /// Computes input minus operand in int without storing it. A borrow makes the int negative,
        /// and its ushort cast has bit 8 set: 0x10 minus 0x20 is -16, read as 0xFFF0, so C and N
        /// are set and Z is clear. V uses the same carry-chain test as addition.
        /// </summary>
        private void DoCMP(byte input)
        {
            byte val = Fetch();
            int result = input - val;

            regs.CC_V = BitTest((byte)(input ^ val ^ result ^ (result >> 1)), 7);
            regs.CC_C = BitTestW((ushort)result, 8);
            SetNZ((byte)result);
        }

        public byte COM()
        {
            byte val = Fetch();
            DoCOM(ref val);
            Store(val);
            return 0;
        }
        public byte COMA()
        {
            DoCOM(ref regs.A);
            return 0;
        }
        public byte COMB()
        {
            DoCOM(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Complements every bit; C is always set and V always cleared, so 0x00 becomes 0xFF with N
        /// set.
        /// </summary>
        private void DoCOM(ref byte inout)
        {
            inout = (byte)~inout;
            regs.CC_C = true;
            regs.CC_V = false;
            SetNZ(inout);
        }

        /// <summary>
        /// Decimal adjust after an addition that used H and C. A correction of 6 or 0x60 is added
        /// to each digit, and C is set by bit 8 of the adjusted sum and stays set once set.
        /// </summary>
        public byte DAA()
        {
            // Works in a uint so the second correction can carry into bit 8. Trace with A=0x9A and
            // H and C clear: the low digit 0xA is above 9, so 6 is added, giving 0xA0. The high
            // digit 0x90 with a low digit above 9 meets the third test, so 0x60 is added, giving
            // 0x100. C is then set and A becomes 0x00 with Z set.
            uint Acc = regs.A;
            byte highorder = (byte)(Acc & 0xF0);
            byte loworder = (byte)(Acc & 0x0F);

            if (loworder > 9 || regs.CC_H)
            {
                Acc += 6;
            }
            // Both tests use the digits split off before the first correction, so adding 6 never
            // changes which branch the high digit takes.
            if ((highorder > 0x90) || regs.CC_C || ((highorder > 0x80) && (loworder > 9)))
            {
                Acc += 0x60;
            }
            regs.CC_C |= (Acc & 0x100) != 0;
            regs.A = (byte)Acc;
            SetNZ(regs.A);
            return 0;
        }

        public byte DEC()
        {
            byte val = Fetch();
            DoDEC(ref val);
            Store(val);
            return 0;
        }
        public byte DECA()
        {
            DoDEC(ref regs.A);
            return 0;
        }
        public byte DECB()
        {
            DoDEC(ref regs.B);
            return 0;
        }

        /// <summary>
        /// V is set only when the old value is 0x80, the one case where decrementing crosses from
        /// negative to positive (0x80 to 0x7F). C is not touched, and 0x00 wraps to 0xFF with N
        /// set.
        /// </summary>
        private void DoDEC(ref byte inout)
        {
            regs.CC_V = (inout == 0x80);
            inout--;
            SetNZ(inout);
        }

        public byte EORA()
        {
            DoEOR(ref regs.A);
            return 0;
        }
        public byte EORB()
        {
            DoEOR(ref regs.B);
            return 0;
        }
        private void DoEOR(ref byte inout)
        {
            inout = (byte)(inout ^ Fetch());
            regs.CC_V = false;
            SetNZ(inout);
        }

        public byte INC()
        {
            byte val = Fetch();
            DoINC(ref val);
            Store(val);
            return 0;
        }
        public byte INCA()
        {
            DoINC(ref regs.A);
            return 0;
        }
        public byte INCB()
        {
            DoINC(ref regs.B);
            return 0;
        }
        /// <summary>
        /// V is set only for 0x7F, which becomes 0x80; 0xFF wraps to 0x00 with Z set and C left as
        /// it was.
        /// </summary>
        private void DoINC(ref byte inout)
        {
            regs.CC_V = (inout == 0x7F);
            inout++;
            SetNZ(inout);
        }

        /// <summary>
        /// The operand comes through Fetch, so the immediate form uses the prefetched byte, while
        /// the direct, indexed and extended forms read memory at AddressAbsolute.
        /// </summary>
        public byte LDA()
        {
            regs.A = Fetch();
            regs.CC_V = false;
            SetNZ(regs.A);
            return 0;
        }
        public byte LDB()
        {
            regs.B = Fetch();
            regs.CC_V = false;
            SetNZ(regs.B);
            return 0;
        }

        /// <summary>
        /// Registered under the ASL opcodes and shares DoLSL with LSLA and LSLB, so the memory and
        /// accumulator shifts behave identically.
        /// </summary>
        public byte ASL()
        {
            byte val = Fetch();
            DoLSL(ref val);
            Store(val);
            return 0;
        }
        public byte LSLA()
        {
            DoLSL(ref regs.A);
            return 0;
        }
        public byte LSLB()
        {
            DoLSL(ref regs.B);
            return 0;
        }
        /// <summary>
        /// C receives the old bit 7, and V is set when bits 7 and 6 differ, which is when the shift
        /// changes the sign. 0x40 becomes 0x80 with V set and C clear; 0xC0 becomes 0x80 with C set
        /// and V clear.
        /// </summary>
        private void DoLSL(ref byte input)
        {
            regs.CC_C = BitTest(input, 7);
            regs.CC_V = (BitTest(input, 7) ^ BitTest(input, 6));
            input = (byte)(input << 1);
            SetNZ(input);
        }

        public byte LSR()
        {
            byte val = Fetch();
            DoLSR(ref val);
            Store(val);
            return 0;
        }
        public byte LSRA()
        {
            DoLSR(ref regs.A);
            return 0;
        }
        public byte LSRB()
        {
            DoLSR(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Zero is shifted into bit 7, so N always ends clear; old bit 0 goes to C and V is left
        /// unchanged. 0x01 becomes 0x00 with C and Z set.
        /// </summary>
        private void DoLSR(ref byte inout)
        {
            regs.CC_C = BitTest(inout, 0);
            inout = (byte)(inout >> 1);
            SetNZ(inout);
        }

        /// <summary>
        /// Places the unsigned 8x8 product in D. C is read after the assignment, so it is bit 7 of
        /// the new low byte: A=0x10 and B=0x08 give D=0x0080, B=0x80 and C set. Z covers all 16
        /// bits; N and V are not touched.
        /// </summary>
        public byte MUL()
        {
            regs.D = (ushort)(regs.A * regs.B);
            regs.CC_C = BitTest(regs.B, 7);
            regs.CC_Z = (regs.D == 0);
            return 0;
        }

        public byte NEG()
        {
            byte val = Fetch();
            DoNEG(ref val);
            Store(val);
            return 0;
        }
        public byte NEGA()
        {
            DoNEG(ref regs.A);
            return 0;
        }
        public byte NEGB()
        {
            DoNEG(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Negates through an int so the two's complement is taken before truncation. C is set for
        /// every nonzero input, and V only for 0x80, whose negation is 0x80 again. 0x01 becomes
        /// 0xFF with N and C set.
        /// </summary>
        private void DoNEG(ref byte inout)
        {
            int a = 0;
            a = a - inout;
            regs.CC_V = (inout == 0x80);
            regs.CC_C = (inout != 0);
            inout = (byte)(a);
            SetNZ(inout);
        }

        public byte ORA()
        {
            DoOR(ref regs.A);
            return 0;
        }
        public byte ORB()
        {
            DoOR(ref regs.B);
            return 0;
        }
        private void DoOR(ref byte inout)
        {
            inout = (byte)(inout | Fetch());
            regs.CC_V = false;
            SetNZ(inout);
        }

        public byte ROL()
        {
            byte val = Fetch();
            DoROL(ref val);
            Store(val);
            return 0;
        }
        public byte ROLA()
        {
            DoROL(ref regs.A);
            return 0;
        }
        public byte ROLB()
        {
            DoROL(ref regs.B);
            return 0;
        }
        /// <summary>
        /// The old carry is saved before C is overwritten because it becomes the new bit 0. V uses
        /// the same bit-7-XOR-bit-6 test as DoLSL. With C set, 0x80 becomes 0x01 with both C and V
        /// set.
        /// </summary>
        private void DoROL(ref byte inout)
        {
            bool oldcarry = regs.CC_C;
            regs.CC_V = BitTest(inout, 7) ^ BitTest(inout, 6);
            regs.CC_C = BitTest(inout, 7);
            inout = (byte)(inout << 1);
            if (oldcarry)
            {
                inout |= 0x01;
            }
            SetNZ(inout);
        }

        public byte ROR()
        {
            byte val = Fetch();
            DoROR(ref val);
            Store(val);
            return 0;
        }
        public byte RORA()
        {
            DoROR(ref regs.A);
            return 0;
        }
        public byte RORB()
        {
            DoROR(ref regs.B);
            return 0;
        }
        /// <summary>
        /// The saved carry enters bit 7 and old bit 0 leaves into C; V is not changed. With C
        /// clear, 0x01 becomes 0x00 with C and Z set.
        /// </summary>
        private void DoROR(ref byte inout)
        {
            bool oldcarry = regs.CC_C;
            regs.CC_C = BitTest(inout, 0);
            inout = (byte)(inout >> 1);
            if (oldcarry)
            {
                inout |= 0x80;
            }
            SetNZ(inout);
        }

        public byte SBCA()
        {
            DoSBC(ref regs.A);
            return 0;
        }
        public byte SBCB()
        {
            DoSBC(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Subtracts the operand and the incoming carry in int; as in DoCMP, a borrow shows as bit
        /// 8 of the ushort cast. 0x00 minus 0x00 with C set gives -1, so the accumulator becomes
        /// 0xFF with C and N set.
        /// </summary>
        private void DoSBC(ref byte inout)
        {
            byte val2 = Fetch();
            int result = inout - val2 - (regs.CC_C ? 1 : 0);
            regs.CC_V = BitTest((byte)(inout ^ val2 ^ result ^ (result >> 1)), 7);
            regs.CC_C = BitTestW((ushort)result, 8);
            inout = (byte)result;
            SetNZ(inout);
        }

        /// <summary>
        /// Store skips the write when the mode is Inherent, but the flags are set from A in every
        /// case.
        /// </summary>
        public byte STA()
        {
            Store(regs.A);
            regs.CC_V = false;
            SetNZ(regs.A);
            return 0;
        }

        public byte STB()
        {
            Store(regs.B);
            regs.CC_V = false;
            SetNZ(regs.B);
            return 0;
        }

        public byte SUBA()
        {
            DoSUB(ref regs.A);
            return 0;
        }
        public byte SUBB()
        {
            DoSUB(ref regs.B);
            return 0;
        }
        /// <summary>
        /// Same arithmetic as DoCMP, but the truncated difference is written back. 0x80 minus 0x01
        /// gives 0x7F with V set, because the sign flipped from negative to positive, and C clear.
        /// </summary>
        private void DoSUB(ref byte inout)
        {
            byte input = Fetch();
            int result = inout - input;
            regs.CC_V = BitTest((byte)(inout ^ input ^ result ^ (result >> 1)), 7);
            regs.CC_C = BitTestW((ushort)result, 8);
            inout = (byte)result;
            SetNZ(inout);
        }

        public byte TST()
        {
            byte val = Fetch();
            DoTST(val);
            return 0;
        }
        public byte TSTA()
        {
            DoTST(regs.A);
            return 0;
        }
        public byte TSTB()
        {
            DoTST(regs.B);
            return 0;
        }
        /// <summary>
        /// Only N, Z and V change. The value is never written back, which is why the memory form
        /// TST does not call Store.
        /// </summary>
        private void DoTST(byte input)
        {
            regs.CC_V = false;
            SetNZ(input);
        }
        #endregion
        #region  Other Stuff



        #endregion
        #region H6309 Stuff
        public byte BAND() { return 0; }
        public byte BIAND() { return 0; }
        public byte BOR() { return 0; }
        public byte BIOR() { return 0; }
        public byte BEOR() { return 0; }
        public byte BIEOR() { return 0; }
        public byte LDBT() { return 0; }
        public byte STBT() { return 0; }

        #endregion
        #region Branching
        /// <summary>
        /// Each branch handler only decides whether to move PC. The target is already in
        /// AddressAbsolute, because CalculateAbsoluteAddress resolved the Relative or RelativeW
        /// offset and advanced PC past it.
        /// </summary>
        public byte BEQ()
        {
            DoBranch(regs.CC_Z);
            return 0;
        }
        public byte LBEQ()
        {
            DoLongBranch(regs.CC_Z);
            return 0;
        }
        public byte BNE()
        {
            DoBranch(!regs.CC_Z);
            return 0;
        }
        public byte LBNE()
        {
            DoLongBranch(!regs.CC_Z);
            return 0;
        }
        public byte BMI()
        {
            DoBranch(regs.CC_N);
            return 0;
        }
        public byte LBMI()
        {
            DoLongBranch(regs.CC_N);
            return 0;
        }
        public byte BPL()
        {
            DoBranch(!regs.CC_N);
            return 0;
        }
        public byte LBPL()
        {
            DoLongBranch(!regs.CC_N);
            return 0;
        }
        public byte BCS()
        {
            DoBranch(regs.CC_C);
            return 0;
        }
        public byte LBCS()
        {
            DoLongBranch(regs.CC_C);
            return 0;
        }
        public byte BCC()
        {
            DoBranch(!regs.CC_C);
            return 0;
        }
        public byte LBCC()
        {
            DoLongBranch(!regs.CC_C);
            return 0;
        }
        public byte BVS()
        {
            DoBranch(regs.CC_V);
            return 0;
        }
        public byte LBVS()
        {
            DoLongBranch(regs.CC_V);
            return 0;
        }
        public byte BVC()
        {
            DoBranch(!regs.CC_V);
            return 0;
        }
        public byte LBVC()
        {
            DoLongBranch(!regs.CC_V);
            return 0;
        }
        /// <summary>
        /// Signed tests treat N XOR V as "less than". After CMPA of 0x01 against 0x02 the result is
        /// -1 with N set and V clear, so BGT is not taken and BLT is.
        /// </summary>
        public byte BGT()
        {
            bool branch = !(regs.CC_Z | (regs.CC_N ^ regs.CC_V));
            DoBranch(branch);
            return 0;
        }
        public byte LBGT()
        {
            bool branch = !(regs.CC_Z | (regs.CC_N ^ regs.CC_V));
            DoLongBranch(branch);
            return 0;
        }
        public byte BGE()
        {
            bool branch = regs.CC_N == regs.CC_V;
            DoBranch(branch);
            return 0;
        }
        public byte LBGE()
        {
            bool branch = regs.CC_N == regs.CC_V;
            DoLongBranch(branch);
            return 0;
        }
        public byte BLE()
        {
            bool branch = regs.CC_Z | (regs.CC_N ^ regs.CC_V);
            DoBranch(branch);
            return 0;
        }
        public byte LBLE()
        {
            bool branch = regs.CC_Z | (regs.CC_N ^ regs.CC_V);
            DoLongBranch(branch);
            return 0;
        }
        public byte BLT()
        {
            DoBranch(regs.CC_N ^ regs.CC_V);
            return 0;
        }
        public byte LBLT()
        {
            DoLongBranch(regs.CC_N ^ regs.CC_V);
            return 0;
        }
        /// <summary>
        /// Unsigned tests use C and Z: BHI is taken only when neither flag is set, so after
        /// comparing 0x02 with 0x01 (no borrow, nonzero difference) it branches.
        /// </summary>
        public byte BHI()
        {
            bool branch = !(regs.CC_C | regs.CC_Z);
            DoBranch(branch);
            return 0;
        }
        public byte LBHI()
        {
            bool branch = !(regs.CC_C | regs.CC_Z);
            DoLongBranch(branch);
            return 0;
        }
        public byte BLS()
        {
            bool branch = regs.CC_C | regs.CC_Z;
            DoBranch(branch);
            return 0;
        }
        public byte LBLS()
        {
            bool branch = regs.CC_C | regs.CC_Z;
            DoLongBranch(branch);
            return 0;
        }

        /// <summary>
        /// PC already points past the offset when this runs. That address is pushed as the return
        /// address before PC jumps, and RTS pulls it back.
        /// </summary>
        public byte BSR()
        {
            StackPushWord(Stack.SystemStack, (ushort)regs.PC);
            regs.PC = regs.AddressAbsolute;
            return 0;
        }
        public byte LBSR()
        {
            StackPushWord(Stack.SystemStack, (ushort)regs.PC);
            regs.PC = regs.AddressAbsolute;
            return 0;
        }
        public byte BRA()
        {
            DoBranch(true);
            return 0;
        }
        public byte LBRA()
        {
            DoLongBranch(true);
            return 0;
        }
        public byte BRN()
        { 
            DoBranch(false);
            return 0;
        }
        public byte LBRN()
        {
            DoLongBranch(false);
            return 0;
        }

        /// <summary>
        /// DoBranch and DoLongBranch share the same body because the offset width was handled
        /// during address calculation. BRN and LBRN pass false, so they only consume their operand
        /// bytes.
        /// </summary>
        private void DoBranch(bool expression)
        {
            if (expression)
            {
                regs.PC = regs.AddressAbsolute;
            }
        }
        private void DoLongBranch(bool expression)
        {
            if (expression)
            {
                regs.PC = regs.AddressAbsolute;
            }
        }

        #endregion


















        /// <summary>
        /// Shared register file. Handlers read and write flags and registers here, and the
        /// addressing code also leaves its per-instruction results here: AddressAbsolute,
        /// FetchedValue, post and the stored-value trace.
        /// </summary>
        private Registers regs;
        /// <summary>
        /// Every operand read, store and stack transfer goes through this memory object.
        /// </summary>
        private MachineMemory Memory;
        #region Instruction Creation / Lookup
        /// <summary>
        /// Table of unprefixed opcodes keyed by the opcode byte; LookupInstruction reads it.
        /// </summary>
        public Dictionary<byte, Instruction> InstructionDictionary = new Dictionary<byte, Instruction>();
        /// <summary>
        /// DumpOpCodes lists these entries as 0x10 followed by the key byte;
        /// InstructionDictionary11 plays the same role for 0x11.
        /// </summary>
        public Dictionary<byte, Instruction> InstructionDictionary10 = new Dictionary<byte, Instruction>();
        public Dictionary<byte, Instruction> InstructionDictionary11 = new Dictionary<byte, Instruction>();


        /// <summary>
        /// The tables are filled once here. Their handler delegates are bound to this instance, so
        /// the Registers and memory passed in are the ones every instruction uses.
        /// </summary>
        public Instructions(Registers registers,MachineMemory mem)
        {
            regs = registers;
            this.Memory = mem;
            initializeInstructions();
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException when an opcode key is added twice, and the catch
        /// rethrows it unchanged, so a duplicate entry in initializeInstructions makes the
        /// constructor fail.
        /// </summary>
        void AddToDictionary(Instruction instr) {
            try {
                InstructionDictionary.Add((byte)instr.OpCode, instr);
            } catch (Exception) {

                throw;
            }
        }
        void AddToDictionary10(Instruction instr) {
            try {
                InstructionDictionary10.Add((byte)instr.OpCode, instr);
            } catch (Exception) {

                throw;
            }
        }
        void AddToDictionary11(Instruction instr) {
            try {
                InstructionDictionary11.Add((byte)instr.OpCode, instr);
            } catch (Exception) {

                throw;
            }
        }
        /// <summary>
        /// Returns null when the byte has no entry, so the caller decides how to treat an
        /// unregistered opcode; LookupInstruction10 and LookupInstruction11 behave the same for
        /// their tables.
        /// </summary>
        public Instruction? LookupInstruction(byte opcode)
        {
            if (InstructionDictionary.TryGetValue(opcode, out var value))
            {
                return value;
            }
            return null;
        }
        public Instruction? LookupInstruction10(byte opcode)
        {
            if (InstructionDictionary10.TryGetValue(opcode, out var value)) {
                return value;
            }
            return null;
        }
        public Instruction? LookupInstruction11(byte opcode)
        {
            if (InstructionDictionary11.TryGetValue(opcode, out var value)) {
                return value;
            }
            return null;
        }
        /// <summary>
        /// Produces one line per registered instruction in dictionary enumeration order: the
        /// unprefixed table first, then the two prefixed tables, followed by a count over all
        /// three. Entries whose IllegalOpcode is set get ILLEGAL appended, and names are padded to
        /// five characters so the columns line up.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            List<string> response = new List<string>();
            int count = 0;
            foreach (Instruction instr in InstructionDictionary.Values)
            {
                string line = $"OpCode: 0x{instr.OpCode:X2}   {instr.OpCodeName.PadRight(5,' ')}  Cycles:{instr.Cycles}";
                if (instr.IllegalOpcode)
                    line += " ILLEGAL";
                response.Add(line);
                count++;
            }
            foreach (Instruction instr in InstructionDictionary10.Values) {
                string line = $"OpCode: 0x10{instr.OpCode:X2} {instr.OpCodeName.PadRight(5, ' ')}  Cycles:{instr.Cycles}";
                if (instr.IllegalOpcode)
                    line += " ILLEGAL";
                response.Add(line);
                count++;
            }
            foreach (Instruction instr in InstructionDictionary11.Values) {
                string line = $"OpCode: 0x11{instr.OpCode:X2} {instr.OpCodeName.PadRight(5, ' ')}  Cycles:{instr.Cycles}";
                if (instr.IllegalOpcode)
                    line += " ILLEGAL";
                response.Add(line);
                count++;
            }
            response.Add($"Total number of implemented opcodes {count}");


            return response;
        }
        /// <summary>
        /// Most handlers are registered several times, once per addressing mode. A handler stays
        /// independent of mode because it reads and writes only through Fetch, FetchW, Store and
        /// StoreW, which look at the mode of the instruction being executed.
        /// </summary>
        internal void initializeInstructions()
        {
            // directmode byte
            AddToDictionary(new Instruction(0x00, "NEG", NEG, AdressingMode.Direct, 6, 2, false));
            // This row holds the direct-page forms of the unary memory operations; the 0x60 and
            // 0x70 rows register the same handlers for indexed and extended addressing.
            AddToDictionary(new Instruction(0x01, "OIM", OIM, AdressingMode.Direct, 6, 3, true));
            AddToDictionary(new Instruction(0x02, "AIM", AIM, AdressingMode.Direct, 6, 3, true));
            AddToDictionary(new Instruction(0x03, "COM", COM, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x04, "LSR", LSR, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x05, "EIM", EIM, AdressingMode.Direct, 6, 3, true));
            AddToDictionary(new Instruction(0x06, "ROR", ROR, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x07, "ASR", ASR, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x08, "ASL", ASL, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x09, "ROL", ROL, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x0A, "DEC", DEC, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x0B, "TIM", TIM, AdressingMode.Direct, 6, 2, true));
            AddToDictionary(new Instruction(0x0C, "INC", INC, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x0D, "TST", TST, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x0E, "JMP", JMP, AdressingMode.Direct, 3, 2, false));
            AddToDictionary(new Instruction(0x0F, "CLR", CLR, AdressingMode.Direct, 6, 2, false));
            //02x
            AddToDictionary(new Instruction(0x12, "NOP", NOP, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x13, "SYNC", SYNC, AdressingMode.Inherent, 2, 1, false));

            // RelativeW entries make CalculateAbsoluteAddress read a 16-bit offset; Relative
            // entries read an 8-bit one.
            AddToDictionary(new Instruction(0x16, "LBRA", LBRA, AdressingMode.RelativeW, 5, 3, false));
            AddToDictionary(new Instruction(0x17, "LBSR", LBSR, AdressingMode.RelativeW, 9, 3, false));


            AddToDictionary(new Instruction(0x19, "DAA", DAA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x1A, "ORCC", ORCC, AdressingMode.Immediate, 3, 2, false));

            AddToDictionary(new Instruction(0x1C, "ANDCC", ANDCC, AdressingMode.Immediate, 3, 2, false));
            AddToDictionary(new Instruction(0x1D, "SEX", SEX, AdressingMode.Inherent, 2, 1, false));
            // EXG and TFR are registered as Immediate, so their register postbyte is prefetched
            // and handed back by Fetch.
            AddToDictionary(new Instruction(0x1E, "EXG", EXG, AdressingMode.Immediate, 8, 2, false));
            AddToDictionary(new Instruction(0x1F, "TFR", TFR, AdressingMode.Immediate, 6, 2, false));
            AddToDictionary(new Instruction(0x20, "BRA", BRA, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x21, "BRN", BRN, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x22, "BHI", BHI, AdressingMode.Relative, 6, 2, false));
            AddToDictionary(new Instruction(0x23, "BLS", BLS, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x24, "BCC", BCC, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x25, "BCS", BCS, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x26, "BNE", BNE, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x27, "BEQ", BEQ, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x28, "BVC", BVC, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x29, "BVS", BVS, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x2A, "BPL", BPL, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x2B, "BMI", BMI, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x2C, "BGE", BGE, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x2D, "BLT", BLT, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x2E, "BGT", BGT, AdressingMode.Relative, 3, 2, false));
            AddToDictionary(new Instruction(0x2F, "BLE", BLE, AdressingMode.Relative, 3, 2, false));

            // The LEA entries use Indexed mode only for its address calculation; their handlers
            // copy AddressAbsolute and never read memory through Fetch.
            AddToDictionary(new Instruction(0x30, "LEAX", LEAX, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0x31, "LEAY", LEAY, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0x32, "LEAS", LEAS, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0x33, "LEAU", LEAU, AdressingMode.Indexed, 4, 2, false));
            // Push and pull take their register mask as an immediate byte, which the handlers
            // obtain with Fetch.
            AddToDictionary(new Instruction(0x34, "PSHS", PSHS, AdressingMode.Immediate, 5, 2, false));
            AddToDictionary(new Instruction(0x35, "PULS", PULS, AdressingMode.Immediate, 5, 2, false));
            AddToDictionary(new Instruction(0x36, "PSHU", PSHU, AdressingMode.Immediate, 5, 2, false));
            AddToDictionary(new Instruction(0x37, "PULU", PULU, AdressingMode.Immediate, 5, 2, false));
            AddToDictionary(new Instruction(0x39, "RTS", RTS, AdressingMode.Inherent, 5, 1, false));
            AddToDictionary(new Instruction(0x3A, "ABX", ABX, AdressingMode.Inherent, 3, 1, false));
            AddToDictionary(new Instruction(0x3B, "RTI", RTI, AdressingMode.Inherent, 6, 1, false));
            AddToDictionary(new Instruction(0x3C, "CWAI", CWAI, AdressingMode.Immediate, 22, 2, false)); 
            AddToDictionary(new Instruction(0x3D, "MUL", MUL, AdressingMode.Inherent, 11, 1, false));
            
            AddToDictionary(new Instruction(0x3F, "SWI", SWI, AdressingMode.Inherent, 19, 1, false));
            //64
            AddToDictionary(new Instruction(0x40, "NEGA", NEGA, AdressingMode.Inherent, 2, 1, false));

            AddToDictionary(new Instruction(0x43, "COMA", COMA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x44, "LSRA", LSRA, AdressingMode.Inherent, 2, 1, false));

            AddToDictionary(new Instruction(0x46, "RORA", RORA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x47, "ASRA", ASRA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x48, "LSLA", LSLA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x49, "ROLA", ROLA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x4A, "DECA", DECA, AdressingMode.Inherent, 2, 1, false));

            AddToDictionary(new Instruction(0x4C, "INCA", INCA, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x4D, "TSTA", TSTA, AdressingMode.Inherent, 2, 1, false));
             
            AddToDictionary(new Instruction(0x4F, "CLRA", CLRA, AdressingMode.Inherent, 2, 1, false));
            //0x50
            AddToDictionary(new Instruction(0x50, "NEGB", NEGB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x53, "COMB", COMB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x54, "LSRB", LSRB, AdressingMode.Inherent, 2, 1, false));
            
            AddToDictionary(new Instruction(0x56, "RORB", RORB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x57, "ASRB", ASRB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x58, "LSLB", LSLB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x59, "ROLB", ROLB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x5A, "DECB", DECB, AdressingMode.Inherent, 2, 1, false));

            AddToDictionary(new Instruction(0x5C, "INCB", INCB, AdressingMode.Inherent, 2, 1, false));
            AddToDictionary(new Instruction(0x5D, "TSTB", TSTB, AdressingMode.Inherent, 2, 1, false));
             
            AddToDictionary(new Instruction(0x5F, "CLRB", CLRB, AdressingMode.Inherent, 2, 1, false));
            //60
            AddToDictionary(new Instruction(0x60, "NEG", NEG, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x61, "OIM", OIM, AdressingMode.Indexed, 6, 3, true));
            AddToDictionary(new Instruction(0x62, "AIM", AIM, AdressingMode.Indexed, 7, 3, true)); //undocumented
            AddToDictionary(new Instruction(0x63, "COM", COM, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x64, "LSR", LSR, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x65, "EIM", EIM, AdressingMode.Indexed, 7, 3, true));
            AddToDictionary(new Instruction(0x66, "ROR", ROR, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x67, "ASR", ASR, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x68, "ASL", ASL, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x69, "ROL", ROL, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x6A, "DEC", DEC, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x6B, "TIM", TIM, AdressingMode.Indexed, 7, 3, true));
            AddToDictionary(new Instruction(0x6C, "INC", INC, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x6D, "TST", TST, AdressingMode.Indexed, 6, 2, false));
            AddToDictionary(new Instruction(0x6E, "JMP", JMP, AdressingMode.Indexed, 3, 2, false));
            AddToDictionary(new Instruction(0x6F, "CLR", CLR, AdressingMode.Indexed, 6, 2, false));
            //70
            AddToDictionary(new Instruction(0x70, "NEG", NEG, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x71, "OIM", OIM, AdressingMode.Extended, 7, 4, true));
            AddToDictionary(new Instruction(0x72, "AIM", AIM, AdressingMode.Extended, 7, 4, true));//undocumented
            AddToDictionary(new Instruction(0x73, "COM", COM, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x74, "LSR", LSR, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x75, "EIM", EIM, AdressingMode.Extended, 7, 4, true));
            AddToDictionary(new Instruction(0x76, "ROR", ROR, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x77, "ASR", ASR, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x78, "ASL", ASL, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x79, "ROL", ROL, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x7A, "DEC", DEC, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x7B, "TIM", TIM, AdressingMode.Extended, 7, 4, true));
            AddToDictionary(new Instruction(0x7C, "INC", INC, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x7D, "TST", TST, AdressingMode.Extended, 7, 3, false));
            AddToDictionary(new Instruction(0x7E, "JMP", JMP, AdressingMode.Extended, 4, 3, false));
            AddToDictionary(new Instruction(0x7F, "CLR", CLR, AdressingMode.Extended, 7, 3, false));
            //80    
            AddToDictionary(new Instruction(0x80, "SUBA", SUBA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x81, "CMPA", CMPA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x82, "SBCA", SBCA, AdressingMode.Immediate, 2, 2, false));
            // Word operands use the W modes so FetchW reads two bytes. The direct forms are
            // registered as plain Direct, which FetchW also serves with a word read.
            AddToDictionary(new Instruction(0x83, "SUBD", SUBD, AdressingMode.ImmediateW, 4, 2, false));
            AddToDictionary(new Instruction(0x84, "ANDA", ANDA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x85, "BITA", BITA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x86, "LDA", LDA, AdressingMode.Immediate, 2, 2, false));
            
            AddToDictionary(new Instruction(0x88, "EORA", EORA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x89, "ADCA", ADCA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x8A, "ORA", ORA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x8B, "ADDA", ADDA, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0x8C, "CMPX", CMPX, AdressingMode.ImmediateW, 4, 2, false));
            // BSR is registered as Relative, so its operand is an 8-bit offset even though it sits
            // among the immediate-mode entries.
            AddToDictionary(new Instruction(0x8D, "BSR", BSR, AdressingMode.Relative, 7, 2, false));
            AddToDictionary(new Instruction(0x8E, "LDX", LDX, AdressingMode.ImmediateW, 3, 2, false));
            //90
            AddToDictionary(new Instruction(0x90, "SUBA", SUBA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x91, "CMPA", CMPA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x92, "SBCA", SBCA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x93, "SUBD", SUBD, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x94, "ANDA", ANDA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x95, "BITA", BITA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x96, "LDA", LDA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x97, "STA", STA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x98, "EORA", EORA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x99, "ADCA", ADCA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x9A, "ORA", ORA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x9B, "ADDA", ADDA, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0x9C, "CMPX", CMPX, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0x9D, "JSR", JSR, AdressingMode.Direct, 7, 2, false));
            AddToDictionary(new Instruction(0x9E, "LDX", LDX, AdressingMode.Direct, 5, 2, false));
            // Word stores go through StoreW, which writes at AddressAbsolute for any non-inherent
            // mode, so these entries can use the byte-sized mode names.
            AddToDictionary(new Instruction(0x9F, "STX", STX, AdressingMode.Direct, 5, 2, false));
            //A0
            AddToDictionary(new Instruction(0xA0, "SUBA", SUBA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA1, "CMPA", CMPA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA2, "SBCA", SBCA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA3, "SUBD", SUBD, AdressingMode.IndexedW, 6, 2, false));
            AddToDictionary(new Instruction(0xA4, "ANDA", ANDA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA5, "BITA", BITA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA6, "LDA", LDA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA7, "STA", STA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA8, "EORA", EORA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xA9, "ADCA", ADCA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xAA, "ORA", ORA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xAB, "ADDA", ADDA, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xAC, "CMPX", CMPX, AdressingMode.IndexedW, 6, 2, false));
            AddToDictionary(new Instruction(0xAD, "JSR", JSR, AdressingMode.Indexed, 7, 2, false));
            AddToDictionary(new Instruction(0xAE, "LDX", LDX, AdressingMode.IndexedW, 5, 2, false));
            AddToDictionary(new Instruction(0xAF, "STX", STX, AdressingMode.Indexed, 5, 2, false));
            //b0
            AddToDictionary(new Instruction(0xB0, "SUBA", SUBA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB1, "CMPA", CMPA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB2, "SBCA", SBCA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB3, "SUBD", SUBD, AdressingMode.ExtendedW, 7, 3, false));
            AddToDictionary(new Instruction(0xB4, "ANDA", ANDA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB5, "BITA", BITA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB6, "LDA", LDA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB7, "STA", STA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB8, "EORA", EORA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xB9, "ADCA", ADCA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xBA, "ORA", ORA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xBB, "ADDA", ADDA, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xBC, "CMPX", CMPX, AdressingMode.ExtendedW, 7, 3, false));
            AddToDictionary(new Instruction(0xBD, "JSR", JSR, AdressingMode.Extended, 8, 3, false));
            AddToDictionary(new Instruction(0xBE, "LDX", LDX, AdressingMode.ExtendedW, 6, 3, false));
            AddToDictionary(new Instruction(0xBF, "STX", STX, AdressingMode.Extended, 6, 3, false));
            //C0
            AddToDictionary(new Instruction(0xC0, "SUBB", SUBB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xC1, "CMPB", CMPB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xC2, "SBCB", SBCB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xC3, "ADDD", ADDD, AdressingMode.ImmediateW, 4, 3, false));
            AddToDictionary(new Instruction(0xC4, "ANDB", ANDB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xC5, "BITB", BITB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xC6, "LDB", LDB, AdressingMode.Immediate, 2, 2, false));
 
            
            AddToDictionary(new Instruction(0xC8, "EORB", EORB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xC9, "ADCB", ADCB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xCA, "ORB", ORB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xCB, "ADDB", ADDB, AdressingMode.Immediate, 2, 2, false));
            AddToDictionary(new Instruction(0xCC, "LDD", LDD, AdressingMode.ImmediateW, 3, 3, false));
            // The handler registered here only sets regs.Crashed.
            AddToDictionary(new Instruction(0xCD, "HCF", HaltAndCatchFire, AdressingMode.Immediate, 5, 5, true));
            AddToDictionary(new Instruction(0xCE, "LDU", LDU, AdressingMode.ImmediateW, 3, 3, false));
            //D0
            AddToDictionary(new Instruction(0xD0, "SUBB", SUBB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD1, "CMPB", CMPB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD2, "SBCB", SBCB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD3, "ADDD", ADDD, AdressingMode.Direct, 6, 2, false));
            AddToDictionary(new Instruction(0xD4, "ANDB", ANDB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD5, "BITB", BITB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD6, "LDB", LDB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD7, "STB", STB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD8, "EORB", EORB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xD9, "ADCB", ADCB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xDA, "ORB", ORB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xDB, "ADDB", ADDB, AdressingMode.Direct, 4, 2, false));
            AddToDictionary(new Instruction(0xDC, "LDD", LDD, AdressingMode.Direct, 5, 2, false));
            AddToDictionary(new Instruction(0xDD, "STD", STD, AdressingMode.Direct, 5, 2, false));
            AddToDictionary(new Instruction(0xDE, "LDU", LDU, AdressingMode.Direct, 5, 2, false));
            AddToDictionary(new Instruction(0xDF, "STU", STU, AdressingMode.Direct, 5, 2, false));
            //E0
            AddToDictionary(new Instruction(0xE0, "SUBB", SUBB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE1, "CMPB", CMPB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE2, "SBCB", SBCB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE3, "ADDD", ADDD, AdressingMode.IndexedW, 6, 2, false));
            AddToDictionary(new Instruction(0xE4, "ANDB", ANDB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE5, "BITB", BITB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE6, "LDB", LDB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE7, "STB", STB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE8, "EORB", EORB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xE9, "ADCB", ADCB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xEA, "ORB", ORB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xEB, "ADDB", ADDB, AdressingMode.Indexed, 4, 2, false));
            AddToDictionary(new Instruction(0xEC, "LDD", LDD, AdressingMode.IndexedW, 5, 2, false));
            AddToDictionary(new Instruction(0xED, "STD", STD, AdressingMode.Indexed, 5, 2, false));
            AddToDictionary(new Instruction(0xEE, "LDU", LDU, AdressingMode.IndexedW, 5, 2, false));
            AddToDictionary(new Instruction(0xEF, "STU", STU, AdressingMode.Indexed, 5, 2, false));
            //F0
            AddToDictionary(new Instruction(0xF0, "SUBB", SUBB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF1, "CMPB", CMPB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF2, "SBCB", SBCB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF3, "ADDD", ADDD, AdressingMode.ExtendedW, 7, 3, false));
            AddToDictionary(new Instruction(0xF4, "ANDB", ANDB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF5, "BITB", BITB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF6, "LDB", LDB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF7, "STB", STB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF8, "EORB", EORB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xF9, "ADCB", ADCB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xFA, "ORB", ORB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xFB, "ADDB", ADDB, AdressingMode.Extended, 5, 3, false));
            AddToDictionary(new Instruction(0xFC, "LDD", LDD, AdressingMode.ExtendedW, 6, 3, false));
            AddToDictionary(new Instruction(0xFD, "STD", STD, AdressingMode.Extended, 6, 3, false));
            AddToDictionary(new Instruction(0xFE, "LDU", LDU, AdressingMode.ExtendedW, 6, 3, false));
            AddToDictionary(new Instruction(0xFF, "STU", STU, AdressingMode.Extended, 6, 3, false));

            // Entries from here on are found through LookupInstruction10. The long conditional
            // branches reuse the branch-test handlers with RelativeW offsets, while LBRA and LBSR
            // are in the unprefixed table.
            AddToDictionary10(new Instruction(0x21, "LBRN", LBRN, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x22, "LBHI", LBHI, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x23, "LBLS", LBLS, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x24, "LBCC", LBCC, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0X25, "LBCS", LBCS, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x26, "LBNE", LBNE, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x27, "LBEQ", LBEQ, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x28, "LBVC", LBVC, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0X29, "LBVS", LBVS, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x2A, "LBPL", LBPL, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0X2B, "LBMI", LBMI, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0X2C, "LBGE", LBGE, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0X2D, "LBLT", LBLT, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x2E, "LBGT", LBGT, AdressingMode.RelativeW, 5, 4, false));
            AddToDictionary10(new Instruction(0x2F, "LBLE", LBLE, AdressingMode.RelativeW, 5, 4, false));
            // SWI2 here and SWI3 in the next table push the full frame like SWI but leave the
            // interrupt masks alone.
            AddToDictionary10(new Instruction(0x3F, "SWI2", SWI2, AdressingMode.Inherent, 20, 2, false));
            AddToDictionary10(new Instruction(0x83, "CMPD", CMPD, AdressingMode.ImmediateW, 5, 4, false));
            AddToDictionary10(new Instruction(0x8C, "CMPY", CMPY, AdressingMode.ImmediateW, 5, 4, false));
            AddToDictionary10(new Instruction(0x8E, "LDY", LDY, AdressingMode.ImmediateW, 5, 4, false));
            AddToDictionary10(new Instruction(0x93, "CMPD", CMPD, AdressingMode.Direct, 7, 3, false));
            AddToDictionary10(new Instruction(0x9C, "CMPY", CMPY, AdressingMode.Direct, 6, 3, false));
            AddToDictionary10(new Instruction(0x9E, "LDY", LDY, AdressingMode.Direct, 6, 3, false));
            AddToDictionary10(new Instruction(0x9F, "STY", STY, AdressingMode.Direct, 6, 3, false));
            AddToDictionary10(new Instruction(0xA3, "CMPD", CMPD, AdressingMode.IndexedW, 7, 3, false));
            AddToDictionary10(new Instruction(0xAC, "CMPY", CMPY, AdressingMode.IndexedW, 7, 3, false));
            AddToDictionary10(new Instruction(0xAE, "LDY", LDY, AdressingMode.IndexedW, 6, 3, false));
            AddToDictionary10(new Instruction(0xAF, "STY", STY, AdressingMode.Indexed, 6, 3, false));
            AddToDictionary10(new Instruction(0xB3, "CMPD", CMPD, AdressingMode.ExtendedW, 8, 4, false));
            AddToDictionary10(new Instruction(0xBC, "CMPY", CMPY, AdressingMode.ExtendedW, 8, 4, false));
            AddToDictionary10(new Instruction(0xBE, "LDY", LDY, AdressingMode.ExtendedW, 7, 4, false));
            AddToDictionary10(new Instruction(0xBF, "STY", STY, AdressingMode.Extended, 7, 4, false));
            AddToDictionary10(new Instruction(0xCE, "LDS", LDS, AdressingMode.ImmediateW, 4, 4, false));
            AddToDictionary10(new Instruction(0xDE, "LDS", LDS, AdressingMode.Direct, 6, 3, false));
            AddToDictionary10(new Instruction(0xDF, "STS", STS, AdressingMode.Direct, 6, 3, false));
            AddToDictionary10(new Instruction(0xEE, "LDS", LDS, AdressingMode.IndexedW, 6, 3, false));
            AddToDictionary10(new Instruction(0xEF, "STS", STS, AdressingMode.Indexed, 6, 3, false));
            AddToDictionary10(new Instruction(0xFE, "LDS", LDS, AdressingMode.ExtendedW, 7, 4, false));
            AddToDictionary10(new Instruction(0xFF, "STS", STS, AdressingMode.Extended, 7, 4, false));

            // Entries found through LookupInstruction11, covering the U and S compares and SWI3.
            AddToDictionary11(new Instruction(0x3F, "SWI3", SWI3, AdressingMode.Inherent, 20, 2, false));
            AddToDictionary11(new Instruction(0x83, "CMPU", CMPU, AdressingMode.ImmediateW, 5, 4, false));
            AddToDictionary11(new Instruction(0x8C, "CMPS", CMPS, AdressingMode.ImmediateW, 5, 4, false));
            AddToDictionary11(new Instruction(0xA3, "CMPU", CMPU, AdressingMode.IndexedW, 7, 3, false));
            AddToDictionary11(new Instruction(0xAC, "CMPS", CMPS, AdressingMode.IndexedW, 7, 3, false));
            AddToDictionary11(new Instruction(0xB3, "CMPU", CMPU, AdressingMode.ExtendedW, 8, 4, false));
            AddToDictionary11(new Instruction(0xBC, "CMPS", CMPS, AdressingMode.ExtendedW, 8, 4, false));
            AddToDictionary11(new Instruction(0x93, "CMPU", CMPU, AdressingMode.Direct, 7, 3, false));
            AddToDictionary11(new Instruction(0x9C, "CMPS", CMPS, AdressingMode.Direct, 7, 3, false));


        }
        #endregion
        #region AddressingMode
        /// <summary>
        /// Must run after the opcode byte is read and before the handler. It consumes the operand
        /// bytes at PC and leaves either an immediate value in FetchedValue or an effective address
        /// in AddressAbsolute. The trace fields are cleared first so nothing from the previous
        /// instruction remains, and AddressAbsolute starts at 0xFFFF for modes that set no address.
        /// </summary>
        internal void CalculateAbsoluteAddress(AdressingMode adressingMode)
        {
            regs.AddressAbsolute = 0xFFFF;
            regs.post = 0;
            regs.FetchedValue = 0;
            regs.FetchedFlag = false;
            regs.StoredValue = 0;
            regs.StoredFlag = false;

            switch (adressingMode) {
                case AdressingMode.Inherent:
                    regs.FetchedValue = 0;
                    break;
                case AdressingMode.Immediate:
                    // Immediate operands are read here and PC moves past them, so handlers receive
                    // the value without touching memory again.
                    regs.FetchedValue = Memory.ReadMemory(regs.PC++);
                    break;
                case AdressingMode.ImmediateW:
                    // The word is read in place and PC is advanced by two afterwards, so the next
                    // instruction starts after the operand.
                    regs.FetchedValue = Memory.ReadMemoryW(regs.PC);
                    regs.PC += 2;
                    break;
                case AdressingMode.Direct:
                    byte val = Memory.ReadMemory(regs.PC++);
                    // Direct addresses take DP as the high byte: DP=0x20 with operand 0x45 gives
                    // 0x2045.
                    regs.AddressAbsolute = (ushort)((regs.DP << 8) | val);
                    break;
                case AdressingMode.Indexed:
                case AdressingMode.IndexedW:
                    // The postbyte is kept in regs.post for FindIndexedAddressAbsolute, which may
                    // consume further offset bytes at PC.
                    regs.post = Memory.ReadMemory(regs.PC++);
                    FindIndexedAddressAbsolute();
                    break;
                case AdressingMode.RelativeW:
                    ushort eword = Memory.ReadMemoryW(regs.PC);
                    regs.PC += 2;
                    // The offset is added after PC has moved past both offset bytes, so the target
                    // is relative to the next instruction; the short cast makes offsets of 0x8000
                    // and above go backwards.
                    regs.AddressAbsolute = (ushort)(regs.PC + (short)eword);
                    break;
                case AdressingMode.Relative:
                    byte eoffset = Memory.ReadMemory(regs.PC++);
                    // Extend8 sign-extends the offset: with PC at 0x1002 after the operand, offset
                    // 0xFE (-2) gives 0x1000.
                    regs.AddressAbsolute = (ushort)(regs.PC + Extend8(eoffset));
                    break;
                case AdressingMode.Extended:
                case AdressingMode.ExtendedW:
                    // Extended addresses are the two bytes after the opcode taken as an absolute
                    // address, with no DP involvement.
                    regs.AddressAbsolute = Memory.ReadMemoryW(regs.PC);
                    regs.PC += 2;
                    break;
                default:
                    break;
            }
            
        }

        /// <summary>
        /// Decodes regs.post into AddressAbsolute and adds extra cycles to regs.cycles. Bits 5 and
        /// 6 pick the index register through UpdatePostReg. When bit 7 is set, the low five bits
        /// pick the variant, and bit 4 among them adds one more level of indirection.
        /// </summary>
        private void FindIndexedAddressAbsolute()
        {
            // With bit 7 clear, the low five bits are a signed offset: post 0x1F on X adds
            // Extend5(0x1F), which is -1, so the address is X-1. This form adds 2 cycles, returns
            // early and never goes indirect.
            if ((regs.post & 0x80) == 0)
            {
                regs.cycles += 2;
                regs.AddressAbsolute = (ushort)(UpdatePostReg(regs.post, 0) + Extend5((byte)(regs.post & 0x1f)));
                return;
            }
            switch ((regs.post & 0x1F))
            {
                // These low-bit patterns are only logged. AddressAbsolute keeps the 0xFFFF set by
                // CalculateAbsoluteAddress, and execution continues to the indirect check below.
                case 0x07:
                case 0x0A:
                case 0x0E:
                case 0x0F:
                case 0x10:
                case 0x12:
                case 0x17:
                case 0x1A:
                case 0x1E:
                    Logger.Log($"Illegale POST value in IndexedAddress. Post = {regs.post:X2} PC = {regs.PC:X4}", Logger.LogLevel.always);
                    break;
                // Post-increment: the register is read first with a zero adjustment and then
                // bumped by one; 0x01 and 0x11 do the same by two.
                case 0x0:
                    regs.cycles += 3;
                    regs.AddressAbsolute = UpdatePostReg(regs.post, 0);
                    UpdatePostReg(regs.post, 1);
                    break;
                case 0x01:
                case 0x11:
                    regs.cycles += 4;
                    regs.AddressAbsolute = UpdatePostReg(regs.post, 0);
                    UpdatePostReg(regs.post, 2);
                    break;
                // Pre-decrement: UpdatePostReg subtracts before returning, so the decremented
                // value becomes the address.
                case 0x02:
                    regs.cycles += 3;
                    regs.AddressAbsolute = UpdatePostReg(regs.post, -1);
                    break;
                case 0x03:
                case 0x13:
                    regs.cycles += 4;
                    regs.AddressAbsolute = UpdatePostReg(regs.post, -2);
                    break;
                case 0x04:
                case 0x14:
                    regs.cycles += 1;
                    regs.AddressAbsolute = UpdatePostReg(regs.post, 0);
                    break;
                case 0x05:
                case 0x15:
                    regs.cycles += 2;
                    // Accumulator offsets are sign-extended, so B=0xFF means the index register
                    // minus one; A is handled the same way below.
                    regs.AddressAbsolute = (ushort)(Extend8(regs.B) + UpdatePostReg(regs.post, 0));
                    break;
                case 0x06:
                case 0x16:
                    regs.cycles += 2;
                    regs.AddressAbsolute = (ushort)(Extend8(regs.A) + UpdatePostReg(regs.post, 0));
                    break;
                case 0x08:
                case 0x18:
                    regs.cycles += 1;
                    // The 8-bit offset byte follows the postbyte, and PC advances past it while it
                    // is read.
                    regs.AddressAbsolute = (ushort)(Extend8(Memory.ReadMemory(regs.PC++)) + UpdatePostReg(regs.post, 0));
                    break;
                case 0x09:
                case 0x19:
                    regs.cycles += 3;
                    regs.AddressAbsolute = (ushort)(Memory.ReadMemoryW(regs.PC) + UpdatePostReg(regs.post, 0));
                    regs.PC += 2;
                    break;
                case 0x0B:
                case 0x1B:
                    regs.cycles += 5;
                    // D is added as an unsigned 16-bit offset, and the ushort cast wraps the sum.
                    regs.AddressAbsolute = (ushort)(regs.D + UpdatePostReg(regs.post, 0));
                    break;
                // PC-relative forms add the offset to PC after the offset bytes are consumed, so
                // the base is the address of the byte that follows them.
                case 0x0C:
                case 0x1C:
                    regs.cycles++;
                    regs.AddressAbsolute = (ushort)Extend8(Memory.ReadMemory(regs.PC++));
                    regs.AddressAbsolute = (ushort)(regs.AddressAbsolute + regs.PC);
                    break;
                case 0x0D:
                case 0x1D:
                    regs.cycles += 3;
                    regs.AddressAbsolute = Memory.ReadMemoryW(regs.PC);
                    regs.PC += 2;
                    regs.AddressAbsolute = (ushort)(regs.AddressAbsolute + regs.PC);
                    break;
                // Extended indirect: the word after the postbyte is the pointer, and the indirect
                // step below dereferences it.
                case 0x1F:
                    regs.cycles++;
                    regs.AddressAbsolute = Memory.ReadMemoryW(regs.PC);
                    regs.PC += 2;
                    break;
                default:
                    Logger.Log($"Unhandled indexed addressing postbyte. Post = {regs.post:X2} PC = {regs.PC:X4}", Logger.LogLevel.always);
                    return;
            }
            // Bit 7 is known to be set at this point, so this effectively tests bit 4; the address
            // found so far is replaced by the word stored there.
            if ((regs.post & 0x90) == 0x90)  // indirect addressing
            {
                regs.AddressAbsolute = Memory.ReadMemoryW(regs.AddressAbsolute);
            }
        }

        /// <summary>
        /// Adds val to the register chosen by postbyte bits 5 and 6 (0 X, 1 Y, 2 U, 3 S) and
        /// returns the new value; with val 0 it only reads. A negative val such as -1 becomes
        /// 0xFFFF in the ushort cast, and the 16-bit wrap turns the addition into a decrement.
        /// </summary>
        private ushort UpdatePostReg(byte p,int val = 0) {
            p = (byte)(p >> 5);
            p &= 3;
            switch (p) {
                case 0:
                    regs.X = (ushort)(regs.X + (ushort)val);
                    return regs.X;
                case 1:
                    regs.Y = (ushort)(regs.Y + (ushort)val);
                    return regs.Y;
                case 2:
                    regs.U = (ushort)(regs.U + (ushort)val);
                    return regs.U;
                case 3:
                    regs.S = (ushort)(regs.S + (ushort)val);
                    return regs.S;
                default:
                    Logger.Log($"Invalid index register in postbyte {p:X2}", Logger.LogLevel.always);
                    return 0;
            }
        }
        /// <summary>
        /// Returns an 8-bit operand according to the executing instruction's mode. Inherent and
        /// immediate return the value prefetched by CalculateAbsoluteAddress; memory modes read
        /// AddressAbsolute now and record the byte in FetchedValue. Word modes fall to the logged
        /// default, which returns whatever FetchedValue holds.
        /// </summary>
        internal byte Fetch()
        {
            switch (regs.fetchedInstruction.Instruction.Adressingmode)
            {
                case AdressingMode.Inherent:
                    regs.FetchedFlag = true;
                    return (byte)regs.FetchedValue;
                case AdressingMode.Immediate:
                    regs.FetchedFlag = true;
                    return (byte)regs.FetchedValue;
                case AdressingMode.Extended:
                case AdressingMode.Direct:
                case AdressingMode.Indexed:
                    regs.FetchedFlag = true;
                    regs.FetchedValue = Memory.ReadMemory(regs.AddressAbsolute);
                    return (byte)regs.FetchedValue;
                default:
                    Logger.Log($"Unexpected Fetch", Logger.LogLevel.always);
                    return (byte)regs.FetchedValue;
            }

        }
        /// <summary>
        /// Word counterpart of Fetch. Relative modes return the branch target itself rather than
        /// memory contents, and Direct is included so direct-page word instructions read two bytes
        /// at the DP address. Inherent returns FetchedValue, which CalculateAbsoluteAddress set to
        /// 0.
        /// </summary>
        internal ushort FetchW()
        {
            switch (regs.fetchedInstruction.Instruction.Adressingmode)
            {
                case AdressingMode.Inherent: //Illegal?
                    break;
                case AdressingMode.ImmediateW:
                    regs.FetchedFlag = true;
                    return (regs.FetchedValue);
                case AdressingMode.Relative:
                case AdressingMode.RelativeW:
                    regs.FetchedFlag = true;
                    return (ushort)regs.AddressAbsolute;
                case AdressingMode.ExtendedW:
                case AdressingMode.Direct:
                case AdressingMode.IndexedW:
                    regs.FetchedFlag = true;
                    regs.FetchedValue = Memory.ReadMemoryW(regs.AddressAbsolute);
                    return regs.FetchedValue;
                default:
                    Logger.Log($"Unexpected FetchW", Logger.LogLevel.always);

                    return regs.FetchedValue;
            }
            return regs.FetchedValue;
        }
        /// <summary>
        /// Writes at the address left by CalculateAbsoluteAddress, so a read-modify-write handler
        /// must call Fetch and Store within the same instruction. Inherent mode writes nothing,
        /// which lets accumulator forms share code with memory forms. StoredValue and StoredFlag
        /// are cleared first, so they only report a write that actually happened.
        /// </summary>
        internal void Store(byte value)
        {
            regs.StoredValue = 0;
            regs.StoredFlag = false;
            if (regs.fetchedInstruction.Instruction.Adressingmode != AdressingMode.Inherent)
            {
                Memory.WriteMemory(regs.AddressAbsolute, value);
                regs.StoredValue = value;
                regs.StoredFlag = true;
            }
        }
        /// <summary>
        /// Follows the same rules as Store for a 16-bit value written with WriteMemoryW.
        /// </summary>
        internal void StoreW(ushort value)
        {
            regs.StoredValue = 0;
            regs.StoredFlag = false;
            if (regs.fetchedInstruction.Instruction.Adressingmode != AdressingMode.Inherent)
            {
                Memory.WriteMemoryW(regs.AddressAbsolute, value);
                regs.StoredValue = value;
                regs.StoredFlag = true;
            }
        }



        /// <summary>
        /// Sign-extends a byte to short by filling the high byte when bit 7 is set: 0x80 gives
        /// -128, and 0x7F stays 127.
        /// </summary>
        public static short Extend8(byte b)
        {
            if ((b & 0x80) != 0)
            {
                return (short)(b | 0xff00);
            }
            return b;
        }
        /// <summary>
        /// Sign-extends a 5-bit offset: with bit 4 set the upper bits are filled, so 0x10 gives -16
        /// and 0x1F gives -1. The caller masks the input to five bits first.
        /// </summary>
        public static short Extend5(byte x)
        {
            if ((x & 0x10) != 0)
            {
                return (short)(x | 0xfff0);
            }
            return x;
        }
        #endregion
        #region Helper Routines
        /// <summary>
        /// Selects S or U as the pointer for the push and pull helpers, DoPush and DoPull.
        /// </summary>
        public enum Stack
        {
            SystemStack,
            UserStack
        }
        static bool BitTest(byte b, int n)
        {
            if ((b & (1 << n)) != 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tests bit n of a wider value; the code uses n = 8 to read carry from a widened result
        /// and n = 15 for the sign of a word.
        /// </summary>
        static bool BitTestW(uint w, int n)
        {
            if (((long)w & (1 << n)) != 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sets N from bit 7 and Z from a zero test; V and C are left to the calling operation.
        /// </summary>
        void SetNZ(byte b)
        {
            regs.CC_N = BitTest(b, 7);
            regs.CC_Z = b == 0;
        }
        void SetNZW(ushort w)
        {
            regs.CC_N = BitTestW(w, 15);
            regs.CC_Z = w == 0;
        }
        #endregion

        #region Stack Operations

        /// <summary>
        /// Pre-decrements the chosen pointer before writing, so it always points at the last byte
        /// pushed.
        /// </summary>
        private void StackPushByte(Stack stack, byte val)
        {
            switch (stack)
            {
                case Stack.SystemStack:
                    Memory.WriteMemory(--regs.S, val);
                    break;
                case Stack.UserStack:
                    Memory.WriteMemory(--regs.U, val);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Pushes the low byte first, which leaves the high byte at the lower address. With
        /// S=0x0100, pushing 0x1234 writes 0x34 at 0x00FF and 0x12 at 0x00FE and leaves S=0x00FE.
        /// StackPullWord reads high then low, which reverses this.
        /// </summary>
        private void StackPushWord(Stack stack, ushort val)
        {
            switch (stack)
            {
                case Stack.SystemStack:
                    Memory.WriteMemory(--regs.S, (byte)val);
                    Memory.WriteMemory(--regs.S, (byte)(val>>8));
                    break;
                case Stack.UserStack:
                    Memory.WriteMemory(--regs.U, (byte)val);
                    Memory.WriteMemory(--regs.U, (byte)(val >>8));

                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Reads and then post-increments, mirroring StackPushByte.
        /// </summary>
        private byte StackPullByte(Stack stack)
        {
            switch (stack)
            {
                case Stack.SystemStack:
                    return Memory.ReadMemory(regs.S++);
                case Stack.UserStack:
                    return Memory.ReadMemory(regs.U++);
                default:
                    return 0;
            }
        }
        private ushort StackPullWord(Stack stack)
        {
            ushort val = 0;
            switch (stack) {
                case Stack.SystemStack:
                    val = (ushort)(Memory.ReadMemory(regs.S++)<<8);
                    val += Memory.ReadMemory(regs.S++);
                    break;
                case Stack.UserStack:
                    val = (ushort)(Memory.ReadMemory(regs.U++) << 8);
                    val += Memory.ReadMemory(regs.U++);
                    break;
                default:
                    break;
            }
            return val;
        }

        public byte CMPS()
        {
            DoCMPW(regs.S);
            return 0;
        }

        public byte CMPU()
        {
            DoCMPW(regs.U);
            return 0;
        }

        public byte CMPX()
        {
            DoCMPW(regs.X);
            return 0;
        }

        public byte CMPY()
        {
            DoCMPW(regs.Y);
            return 0;
        }
        /// <summary>
        /// Subtracts in uint so a borrow wraps into bit 16: 0x0001 minus 0x0002 gives 0xFFFFFFFF,
        /// which sets C and N and clears Z. Nothing is written back, and V uses the same sign rule
        /// as SUBD.
        /// </summary>
        private void DoCMPW(ushort input)
        {
            ushort val = FetchW();
            uint result = (uint)input - (uint)val;

            regs.CC_Z = (result & 0xFFFF) == 0;
            regs.CC_N = (result & 0x8000) != 0;
            regs.CC_C = (result & 0x10000) != 0;
            regs.CC_V = (((input ^ val) & (input ^ result) & 0x8000) != 0);
        }

        /// <summary>
        /// LEAS and LEAU only load the effective address and leave every flag as it was, while LEAX
        /// and LEAY also set Z from the result.
        /// </summary>
        public byte LEAS()
        {
            regs.S = (ushort)regs.AddressAbsolute;
            return 0;
        }
        public byte LEAU()
        {
            regs.U = (ushort)regs.AddressAbsolute;
            return 0;
        }
        public byte LEAX()
        {
            regs.X = (ushort)regs.AddressAbsolute;
            regs.CC_Z = (regs.X == 0);
            return 0;
        }
        public byte LEAY()
        {
            regs.Y = (ushort)regs.AddressAbsolute;
            regs.CC_Z = (regs.Y == 0);
            return 0;
        }
        public byte LDS()
        {
            regs.S = FetchW();
            regs.CC_V = false;
            SetNZW(regs.S);
            return 0;
        }
        public byte LDU()
        {
            regs.U = FetchW();
            regs.CC_V = false;
            SetNZW(regs.U);
            return 0;
        }
        public byte LDX()
        {
            regs.X = FetchW();
            regs.CC_V = false;
            SetNZW(regs.X);
            return 0;
        }
        public byte LDY()
        {
            regs.Y = FetchW();
            regs.CC_V = false;
            SetNZW(regs.Y);
            return 0;
        }

        /// <summary>
        /// The mask byte comes from Fetch as an immediate, and DoPush and DoPull walk its bits.
        /// </summary>
        public byte PSHS()
        {
            DoPush(Stack.SystemStack, Fetch());
            return 0;
        }
        public byte PSHU()
        {
            DoPush(Stack.UserStack, Fetch());
            return 0;
        }
        public byte PULS()
        {
            DoPull(Stack.SystemStack, Fetch());
            return 0;
        }
        public byte PULU()
        {
            DoPull(Stack.UserStack, Fetch());
            return 0;
        }

        public byte STS()
        {
            StoreW(regs.S);
            regs.CC_V = false;
            SetNZW(regs.S);
            return 0;
        }
        public byte STU()
        {
            StoreW(regs.U);
            regs.CC_V = false;
            SetNZW(regs.U);
            return 0;
        }


        public byte STX()
        {
            StoreW(regs.X);
            regs.CC_V = false;
            SetNZW(regs.X);
            return 0;
        }

        public byte STY()
        {
            StoreW(regs.Y);
            regs.CC_V = false;
            SetNZW(regs.Y);
            return 0;
        }
        #endregion
        #region Helper Routines
        /// <summary>
        /// Adds B as an unsigned value, wrapping at 16 bits, and changes no flags.
        /// </summary>
        public byte ABX()
        {
            regs.X = (ushort)(regs.X + regs.B);
            return 0;
        }
        /// <summary>
        /// Pushes from bit 7 down to bit 0, PC first and CC last, so CC ends at the lowest address.
        /// Bit 6 names the other stack pointer: PSHS saves U and PSHU saves S. Mask 0x86 on S
        /// pushes PC, then B, then A.
        /// </summary>
        private void DoPush(Stack stack, byte w)
        {
            if (BitTest(w, 7))
            {
                StackPushWord(stack, (ushort)regs.PC);
            }
            if (BitTest(w, 6))
            {
                if (stack == Stack.SystemStack)
                {
                    StackPushWord(stack, regs.U);
                }
                else {
                    StackPushWord(stack, regs.S);
                }
            }
            if (BitTest(w, 5))
            {
                StackPushWord(stack, regs.Y);
            }
            if (BitTest(w, 4))
            {
                StackPushWord(stack, regs.X);
            }
            if (BitTest(w, 3))
            {
                StackPushByte(stack, regs.DP);
            }
            if (BitTest(w, 2))
            {
                StackPushByte(stack, regs.B);
            }
            if (BitTest(w, 1))
            {
                StackPushByte(stack, regs.A);
            }
            if (BitTest(w, 0))
            {
                StackPushByte(stack, regs.CalculateFlagsToByte());
            }
        }
        /// <summary>
        /// Pulls in the reverse bit order of DoPush, CC first and PC last, so pulling with the same
        /// mask restores exactly what was pushed. Setting bit 7 loads PC, which lets a pull act as
        /// a return.
        /// </summary>
        private void DoPull(Stack stack, byte selector)
        {
            if (BitTest(selector, 0))
            {
                regs.SetFlagsFromByte(StackPullByte(stack));
            }
            if (BitTest(selector, 1))
            {
                regs.A = StackPullByte(stack);
            }
            if (BitTest(selector, 2))
            {
                regs.B = StackPullByte(stack);
            }
            if (BitTest(selector, 3))
            {
                regs.DP = StackPullByte(stack);
            }
            if (BitTest(selector, 4))
            {
                regs.X = StackPullWord(stack);
            }
            if (BitTest(selector, 5))
            {
                regs.Y = StackPullWord(stack);
            }
            if (BitTest(selector, 6)) {
                if (stack == Stack.SystemStack) {
                    regs.U = StackPullWord(stack);
                }
                else {
                    regs.S = StackPullWord(stack);
                }
            }
            if (BitTest(selector, 7))
            {
                regs.PC = StackPullWord(stack);
            }
        }
        /// <summary>
        /// Builds a space-separated list of register names in bit order, with bit 6 shown as S on
        /// the user stack. Mask 0x86 gives "A B PC".
        /// </summary>
        public static string DecodePullPushPostByte(Stack s, byte b)
        {
            string str = "";
            string[] regs = { "CC", "A", "B", "DP", "X", "Y", "U", "PC"};
            if (s == Stack.UserStack)
            {
                regs[6] = "S";
            }
            for (int i = 0; i < 8; i++)
            {
                if (BitTest(b, i))
                {
                    if (str.Length > 0)
                    {
                        str += " ";
                    }
                    str += (regs[i]);

                }
            }
            return str;

        }

        #endregion

        #region Inter-register Operations




        public byte ADCR()
        {

            return 0;
        }
        public byte ADDR()
        {

            return 0;
        }
        public byte ANDR()
        {

            return 0;
        }

        public byte CMPR()
        {

            return 0;
        }
        public byte EORR()
        {

            return 0;
        }
        /// <summary>
        /// The upper nibble selects the first register and the lower nibble the second, using the
        /// codes of ReadWordRegister and ReadByteRegister. Both values are read before either is
        /// written, which makes the swap work. The word path runs only when both codes are 5 or
        /// less; otherwise the byte path runs, where a word code reads as 0 and is ignored as a
        /// destination.
        /// </summary>
        public byte EXG()
        {
            byte val = Fetch();

            byte regSelector1 = (byte)((val & 0xf0) >> 4);
            byte regSelector2 = (byte)(val & 0x0f);

            if (regSelector1 <= 5 && regSelector2 <= 5)
            {
                ushort temp = ReadWordRegister(regSelector1);
                ushort tempregSelector2 = ReadWordRegister(regSelector2);
                SetWordRegister(regSelector1, tempregSelector2);
                SetWordRegister(regSelector2, temp);

            }
            else
            {
                byte temp = ReadByteRegister(regSelector1);
                byte tempregSelector2 = ReadByteRegister(regSelector2);
                SetByteRegister(regSelector1, tempregSelector2);
                SetByteRegister(regSelector2, temp);
            }
            return 0;
        }

        public byte ORR()
        {

            return 0;
        }
        public byte SBCR()
        {

            return 0;
        }
        public byte SUBR()
        {

            return 0;
        }

        /// <summary>
        /// Copies the register in the upper nibble to the one in the lower nibble, using EXG's size
        /// rule: 0x89 copies A into B, and 0x12 copies X into Y. Flags change only when CC is the
        /// destination.
        /// </summary>
        public byte TFR()
        {
            byte val = Fetch();

            byte regSelector1 = (byte)((val & 0xf0) >> 4);
            byte regSelector2 = (byte)(val & 0x0f);

            if (regSelector1 <= 5 && regSelector2 <= 5)
            {
                ushort temp = ReadWordRegister(regSelector1);
                SetWordRegister(regSelector2, temp);
            }
            else
            {
                byte temp = ReadByteRegister(regSelector1);
                SetByteRegister(regSelector2, temp);
            }



            return 0;
        }

        public byte TFM()
        {

            return 0;
        }
        /// <summary>
        /// Codes 0x08 to 0x0B map to A, B, CC and DP. Writing CC goes through SetFlagsFromByte so
        /// the individual flag fields are updated; any other code is ignored.
        /// </summary>
        private void SetByteRegister(byte selector, byte val)
        {
            switch (selector)
            {
                case 0x08:
                    regs.A = val;
                    break;
                case 0x09:
                    regs.B = val;
                    break;
                case 0x0a:
                    regs.SetFlagsFromByte(val);
                    break;
                case 0x0b:
                    regs.DP = val;
                    break;
                default:
                    break;
            }
        }
        private byte ReadByteRegister(byte selector)
        {
            switch (selector)
            {
                case 0x08:
                    return regs.A;
                case 0x09:
                    return regs.B;
                case 0x0a:
                    return regs.CalculateFlagsToByte();
                case 0x0b:
                    return regs.DP;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Codes 0 to 5 map to D, X, Y, U, S and PC, and any other code reads as 0.
        /// </summary>
        private ushort ReadWordRegister(byte selector)
        {
            switch (selector)
            {
                case 0x00:
                    return regs.D;
                case 0x01:
                    return regs.X;
                case 0x02:
                    return regs.Y;
                case 0x03:
                    return regs.U;
                case 0x04:
                    return regs.S;
                case 0x05:
                    return (ushort)regs.PC;
                default:
                    return 0;
            }
        }


        private void SetWordRegister(byte selector, ushort val)
        {
            switch (selector)
            {
                case 0x00:
                    regs.D = val;
                    break;
                case 0x01:
                    regs.X = val;
                    break;
                case 0x02:
                    regs.Y = val;
                    break;
                case 0x03:
                    regs.U = val;
                    break;
                case 0x04:
                    regs.S = val;
                    break;
                case 0x05:
                    regs.PC = val;
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Formats both nibbles as register names for display. The table has sixteen names, so
        /// every nibble value maps to one: 0x89 formats as "A, B".
        /// </summary>
        public static string DecodeInterRegisterPostByte(byte b)
        {
            string[] regmap = { "D","X","Y","U","S","PC","W","V","A","B","CC","DP","0","0","E","F" };
            byte r1 = (byte)((b & 0xf0) >> 4);
            byte r2 = (byte)(b & 0x0f);
            return regmap[r1] + ", " + regmap[r2];
        }
        #endregion



        #region Other Opcodes
        public byte AIM()
        {

            return 0;
        }

        public byte EIM()
        {

            return 0;
        }

        public byte OIM()
        {

            return 0;
        }

        public byte TIM()
        {

            return 0;
        }

        /// <summary>
        /// Sets regs.Crashed and changes nothing else.
        /// </summary>
        public byte HaltAndCatchFire()
        {
            regs.Crashed = true;
            return 0;
        }

        /// <summary>
        /// Builds the current CC byte, ANDs the immediate into it and writes all flags back, so a
        /// zero bit in the operand clears that flag and a one bit leaves it as it was.
        /// </summary>
        public byte ANDCC()
        {
            byte val = Fetch();
            regs.SetFlagsFromByte((byte)(val & regs.CalculateFlagsToByte()));
            return 0;
        }

        /// <summary>
        /// The immediate byte is ANDed into CC, as in ANDCC, the entire state is pushed with E set
        /// and the CPU is marked as waiting. The interrupt entry points check that mark and push
        /// nothing more.
        /// </summary>
        public byte CWAI()
        {
            // Fetch returns the prefetched immediate because CWAI is registered with Immediate
            // mode.
            byte val = Fetch();
            regs.SetFlagsFromByte((byte)(val & regs.CalculateFlagsToByte()));
            // The flags are updated before the push, so the stacked CC already holds the ANDed
            // masks together with E.
            PushRegistersIRQ(true);
            regs.WaitingForCWAI = true;
            return 0;
        }

        public byte NOP()
        {

            return 0;
        }

        /// <summary>
        /// The OR counterpart of ANDCC: one bits in the operand set the matching flags, and zero
        /// bits leave them unchanged.
        /// </summary>
        public byte ORCC()
        {
            byte val = Fetch();
            regs.SetFlagsFromByte((byte)(val | regs.CalculateFlagsToByte()));
            return 0;
        }

        public byte JMP()
        {
            regs.PC = regs.AddressAbsolute;
            return 0;
        }

        /// <summary>
        /// Works like BSR, but the target comes from the direct, indexed or extended address. PC
        /// has already moved past the operand, so the pushed value is the return address.
        /// </summary>
        public byte JSR()
        {
            StackPushWord(Stack.SystemStack, (ushort)regs.PC);
            regs.PC = regs.AddressAbsolute;
            return 0;
        }

        /// <summary>
        /// CC is pulled first, and its restored E flag decides the frame size. With E set, A, B,
        /// DP, X, Y and U follow, in the reverse of the order PushRegistersIRQ pushed them;
        /// otherwise only PC follows CC, matching the short frame.
        /// </summary>
        public byte RTI()
        {
            regs.SetFlagsFromByte(StackPullByte(Stack.SystemStack));
            if (regs.CC_E)
            {
                regs.A = StackPullByte(Stack.SystemStack);
                regs.B = StackPullByte(Stack.SystemStack);
                regs.DP = StackPullByte(Stack.SystemStack);
                regs.X = StackPullWord(Stack.SystemStack);
                regs.Y = StackPullWord(Stack.SystemStack);
                regs.U = StackPullWord(Stack.SystemStack);
            }
            regs.PC = StackPullWord(Stack.SystemStack);

            return 0;
        }

        public byte RTS()
        {
            regs.PC = StackPullWord(Stack.SystemStack);
            return 0;
        }





        /// <summary>
        /// Sets both interrupt masks after ResetRegs and loads PC from the word at the reset
        /// vector; nothing is pushed.
        /// </summary>
        public byte Reset()
        {
            regs.ResetRegs();
            regs.CC_I = true;
            regs.CC_F = true;
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.RESET);
            return 0;
        }


        public byte FIRQ()
        {
            if (!regs.WaitingForCWAI)
            {
                PushRegistersIRQ(false);
            }
            regs.CC_I = true;
            regs.CC_F = true;
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.FIRQ);
            return 0;
        }
        public byte IRQ()
        {
            if (!regs.WaitingForCWAI)
            {
                PushRegistersIRQ(true);
            }
            regs.CC_I = true;
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.IRQ);
            return 0;
        }
        public byte NMI()
        {
            if (!regs.WaitingForCWAI)
            {
                PushRegistersIRQ(true);
            }
            regs.CC_I = true;
            regs.CC_F = true;
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.NMI);
            return 0;
        }
        public byte SWI()
        {
            PushRegistersIRQ(true);
            regs.CC_I = true;
            regs.CC_F = true;
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.SWI);
            return 0;
        }
        public byte SWI2()
        {
            PushRegistersIRQ(true);
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.SWI2);
            return 0;
        }
        public byte SWI3()
        {
            PushRegistersIRQ(true);
            regs.PC = Memory.ReadMemoryW((ushort)InterrupVectors.SWI3);
            return 0;
        }
        /// <summary>
        /// E is set or cleared before CC is pushed, so the stacked CC tells RTI how much to pull.
        /// The full frame is twelve bytes: PC, U, Y and X at two bytes each, then DP, B, A and CC.
        /// The short frame is PC then CC, three bytes. With S=0x0200, a full push leaves S=0x01F4,
        /// with CC stored at 0x01F4.
        /// </summary>
        private void PushRegistersIRQ(bool Entire)
        {
            if (Entire)
            {
                regs.CC_E = true;
                StackPushWord(Stack.SystemStack, (ushort)regs.PC);
                StackPushWord(Stack.SystemStack, regs.U);
                StackPushWord(Stack.SystemStack, regs.Y);
                StackPushWord(Stack.SystemStack, regs.X);
                StackPushByte(Stack.SystemStack, regs.DP);
                StackPushByte(Stack.SystemStack, regs.B);
                StackPushByte(Stack.SystemStack, regs.A);
                StackPushByte(Stack.SystemStack, regs.CalculateFlagsToByte());
            }
            else
            {
                regs.CC_E = false;
                StackPushWord(Stack.SystemStack, (ushort)regs.PC);
                StackPushByte(Stack.SystemStack, regs.CalculateFlagsToByte());
            }
        }
        /// <summary>
        /// Sets WaitingForSync and logs the event; no register or memory contents change here.
        /// </summary>
        public byte SYNC()
        {
            regs.WaitingForSync = true;
            Logger.Log($"Waiting for Sync", Logger.LogLevel.always);
            return 0;
        }

        #endregion

    }
}
