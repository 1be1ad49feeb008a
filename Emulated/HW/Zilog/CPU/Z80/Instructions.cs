/*
 * Builds the Z80 instruction set as seven 256-entry tables of Instruction objects, each with a
 * T-state count, a mnemonic, an operand display mode and a closure that runs the instruction. The
 * closures share the Registers, MachineMemory and IOPorts passed to the constructor, and each one
 * decodes its own operands by fetching from PC. The constructor fills every table once. The caller
 * picks the table from the prefix bytes, invokes Op and adds the returned extra T-states to
 * TStates. Shared ALU and flag helpers compute F, including the undocumented bits 3 and 5, and
 * keep MEMPTR up to date, because BIT n,(HL) reads MEMPTR back.
 */
using Emulated.HW.Common.CPU;
using Emulated.HW.Common.Memory;
using System.Numerics;

namespace Emulated.HW.Zilog.CPU.Z80
{
    /// <summary>
    /// The Z80 instruction set: seven tables of 256 entries each (unprefixed, CB, DD, ED, FD,
    /// DD CB, FD CB). An opcode without a documented meaning behaves as on the chip where that is
    /// known (DD/FD in front of an opcode that does not use HL is ignored) and as a NOP otherwise.
    /// Each Op runs with PC already past the opcode and its prefixes and reads its operands from PC.
    /// </summary>
    public class Instructions
    {
        /// <summary>
        /// Indexed by the opcode byte. BuildMain assigns all 256 slots, because every x/y/z branch
        /// produces an entry.
        /// </summary>
        public Instruction[] RootInstructions = new Instruction[256];
        public Instruction[] CBInstructions = new Instruction[256];
        public Instruction[] DDInstructions = new Instruction[256];
        /// <summary>
        /// Every slot starts as an 8 T-state NOP. Only 0x40-0x7F and the sixteen block opcodes are
        /// replaced with real instructions.
        /// </summary>
        public Instruction[] EDInstructions = new Instruction[256];
        public Instruction[] FDInstructions = new Instruction[256];
        /// <summary>
        /// Indexed by the fourth byte of DD CB d op, not by the displacement d.
        /// </summary>
        public Instruction[] DDCBInstructions = new Instruction[256];
        public Instruction[] FDCBInstructions = new Instruction[256];

        /// <summary>
        /// Instance copies of the enum values, so code holding an Instructions object can name the
        /// modes without the enum type.
        /// </summary>
        public AddressingMode IMM = AddressingMode.IMM;
        public AddressingMode REL = AddressingMode.REL;
        public AddressingMode RELS = AddressingMode.RELS;
        public AddressingMode IMX = AddressingMode.IMX;

        /// <summary>
        /// State read and written by every closure in every table. The closures hold this object,
        /// so they work on whatever these references point to at run time.
        /// </summary>
        private readonly Registers regs;
        private readonly MachineMemory mem;
        private readonly IOPorts io;
        private readonly CpuDebugger debugger;

        /// <summary>
        /// Masks for F: C carry, N subtract, P parity/overflow, X undocumented bit 3, H half carry,
        /// Y undocumented bit 5, Z zero, S sign.
        /// </summary>
        const byte FC = 0x01, FN = 0x02, FP = 0x04, FX = 0x08, FH = 0x10, FY = 0x20, FZ = 0x40, FS = 0x80;

        // Mode 0 is HL, 1 is IX (DD prefix), 2 is IY (FD prefix).
        static readonly string[] PairName = { "HL", "IX", "IY" };
        /// <summary>
        /// Indexed by the cc field, in the same order that Cond tests it: 0-1 test Z, 2-3 test C,
        /// 4-5 test P/V, 6-7 test S.
        /// </summary>
        static readonly string[] CondName = { "NZ", "Z", "NC", "C", "PO", "PE", "P", "M" };
        /// <summary>
        /// Indexed by the y field of the ALU opcodes, in the same order as the cases of Alu, so the
        /// name and the operation always match.
        /// </summary>
        static readonly string[] AluName = { "ADD A,", "ADC A,", "SUB ", "SBC A,", "AND ", "XOR ", "OR ", "CP " };
        /// <summary>
        /// Same order as the cases in Rot. Index 6 is the SLL form, which shifts a 1 into bit 0.
        /// </summary>
        static readonly string[] RotName = { "RLC", "RRC", "RL", "RR", "SLA", "SRA", "SLL", "SRL" };

        public Instructions(Registers r, MachineMemory memory, IOPorts ioPorts, CpuDebugger dbg)
        {
            regs = r;
            mem = memory;
            io = ioPorts;
            debugger = dbg;
            // DD and FD come from the same builder as the root table. The closures capture m, so
            // each table works on HL, IX or IY as set here.
            BuildMain(RootInstructions, 0);
            BuildMain(DDInstructions, 1);
            BuildMain(FDInstructions, 2);
            BuildCB();
            BuildIndexCB(DDCBInstructions, 1);
            BuildIndexCB(FDCBInstructions, 2);
            BuildED();
        }

        #region helpers

        /// <summary>
        /// F is exposed as a byte so that the flag arithmetic can mix it freely with the F* masks.
        /// The cast back stores the raw bits.
        /// </summary>
        private byte F
        {
            get { return (byte)regs.F; }
            set { regs.F = (Registers.Flags)value; }
        }

        private ushort PC
        {
            get { return (ushort)regs.PC; }
            set { regs.PC = value; }
        }

        /// <summary>
        /// Reads the byte at PC and advances PC with 16-bit wraparound, so a fetch at 0xFFFF leaves
        /// PC at 0x0000.
        /// </summary>
        private byte Fetch()
        {
            byte b = mem.ReadMemory(PC);
            PC = (ushort)(PC + 1);
            return b;
        }

        /// <summary>
        /// The low byte goes into a local first, so the two fetches happen in stream order. The
        /// bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        private ushort FetchW()
        {
            byte lo = Fetch();
            return (ushort)(lo | (Fetch() << 8));
        }

        private byte Rd(ushort address) => mem.ReadMemory(address);
        private void Wr(ushort address, byte value) => mem.WriteMemory(address, value);

        /// <summary>
        /// Little-endian word read. The high-byte address wraps, so a read at 0xFFFF takes its high
        /// byte from 0x0000.
        /// </summary>
        private ushort RdW(ushort address) => (ushort)(Rd(address) | (Rd((ushort)(address + 1)) << 8));

        private void WrW(ushort address, ushort value)
        {
            Wr(address, (byte)value);
            Wr((ushort)(address + 1), (byte)(value >> 8));
        }

        /// <summary>
        /// Decrements SP before each write, with the high byte stored first. With SP=0x8000,
        /// pushing 0x1234 stores 0x12 at 0x7FFF and 0x34 at 0x7FFE and leaves SP=0x7FFE, which is
        /// the layout that Pop reads back.
        /// </summary>
        private void Push(ushort value)
        {
            regs.SP--;
            Wr(regs.SP, (byte)(value >> 8));
            regs.SP--;
            Wr(regs.SP, (byte)value);
        }

        private ushort Pop()
        {
            ushort v = RdW(regs.SP);
            regs.SP += 2;
            return v;
        }

        /// <summary>
        /// Public so code outside the tables can save PC on the stack through the same Push.
        /// </summary>
        public void PushProgramCounter()
        {
            Push(PC);
        }

        /// <summary>
        /// Shared by RET, RET cc, RETN and RETI. MEMPTR ends equal to the popped return address.
        /// </summary>
        public void PopProgramCounter()
        {
            PC = Pop();
            regs.MEMPTR = PC;
        }

        /// <summary>
        /// Clears regs.Q. No instruction in this class writes Q, so only callers of this method
        /// change it here.
        /// </summary>
        public void ResetQ()
        {
            regs.Q = 0;
        }

        /// <summary>
        /// m=1 selects IX, m=2 selects IY, and any other value selects HL.
        /// </summary>
        private ushort Idx(int m) => m == 1 ? regs.IX : m == 2 ? regs.IY : regs.HL;

        /// <summary>
        /// In mode 0 the pair is written as H and L separately, because only those two registers
        /// are set here.
        /// </summary>
        private void SetIdx(int m, ushort v)
        {
            if (m == 1) regs.IX = v;
            else if (m == 2) regs.IY = v;
            else { regs.H = (byte)(v >> 8); regs.L = (byte)v; }
        }

        /// <summary>Register r (0-7 = B C D E H L - A); H and L are IXH/IXL or IYH/IYL in mode 1/2.</summary>
        private byte GetR(int r, int m)
        {
            switch (r)
            {
                case 0: return regs.B;
                case 1: return regs.C;
                case 2: return regs.D;
                case 3: return regs.E;
                // In DD/FD mode, register 4 is the high byte of IX or IY. For IX=0x1234 it returns
                // 0x12.
                case 4: return m == 0 ? regs.H : (byte)(Idx(m) >> 8);
                case 5: return m == 0 ? regs.L : (byte)Idx(m);
                default: return regs.A;
            }
        }

        private void SetR(int r, int m, byte v)
        {
            switch (r)
            {
                case 0: regs.B = v; break;
                case 1: regs.C = v; break;
                case 2: regs.D = v; break;
                case 3: regs.E = v; break;
                // Replaces only one half of the index pair. With IX=0x1234, writing 0xAB to IXH
                // gives 0xAB34, and writing it to IXL gives 0x12AB.
                case 4: if (m == 0) regs.H = v; else SetIdx(m, (ushort)((Idx(m) & 0xFF) | (v << 8))); break;
                case 5: if (m == 0) regs.L = v; else SetIdx(m, (ushort)((Idx(m) & 0xFF00) | v)); break;
                default: regs.A = v; break;
            }
        }

        /// <summary>The address of (HL), or of (IX+d)/(IY+d) with d read from PC.</summary>
        private ushort MemAddr(int m)
        {
            if (m == 0) return regs.HL;
            // Adds d as a signed byte. IX=0x1000 with d=0xFE gives 0x0FFE. Because d is fetched
            // here, this must run before any later operand is fetched. In mode 0 nothing is
            // fetched and MEMPTR is left unchanged.
            ushort a = (ushort)(Idx(m) + (sbyte)Fetch());
            regs.MEMPTR = a;
            return a;
        }

        /// <summary>Register pair rp (0-3 = BC DE HL SP); HL is IX/IY in mode 1/2.</summary>
        private ushort GetRP(int p, int m)
        {
            switch (p)
            {
                case 0: return regs.BC;
                case 1: return regs.DE;
                case 2: return Idx(m);
                default: return regs.SP;
            }
        }

        private void SetRP(int p, int m, ushort v)
        {
            switch (p)
            {
                case 0: regs.B = (byte)(v >> 8); regs.C = (byte)v; break;
                case 1: regs.D = (byte)(v >> 8); regs.E = (byte)v; break;
                case 2: SetIdx(m, v); break;
                default: regs.SP = v; break;
            }
        }

        /// <summary>
        /// Odd cc values test for a set flag and even values for a clear one. PO/PE use P/V, and
        /// P/M use the sign bit.
        /// </summary>
        private bool Cond(int cc)
        {
            byte f = F;
            switch (cc)
            {
                case 0: return (f & FZ) == 0;
                case 1: return (f & FZ) != 0;
                case 2: return (f & FC) == 0;
                case 3: return (f & FC) != 0;
                case 4: return (f & FP) == 0;
                case 5: return (f & FP) != 0;
                case 6: return (f & FS) == 0;
                default: return (f & FS) != 0;
            }
        }

        /// <summary>
        /// Copies S, Y and X straight from the value and adds Z for zero. For 0x28 it gives 0x28 (Y
        /// and X set). For 0x00 it gives only FZ.
        /// </summary>
        private static byte SZXY(byte v) => (byte)((v & (FS | FY | FX)) | (v == 0 ? FZ : 0));
        /// <summary>
        /// Gives FP when the low byte has an even number of one bits. 0x03 (two bits) gives FP;
        /// 0x07 (three bits) gives 0.
        /// </summary>
        private static byte Parity(int v) => (byte)((BitOperations.PopCount((uint)(v & 0xFF)) & 1) == 0 ? FP : 0);

        /// <summary>
        /// The port's value is truncated to a byte. Port numbers are always 16 bits; several
        /// instructions put A or B in the high byte.
        /// </summary>
        private byte In(ushort port) => (byte)io.ReadIOPort(port);
        private void Out(ushort port, byte value) => io.WriteIOPort(port, value);

        #endregion

        #region ALU

        /// <summary>
        /// op follows AluName. NEG also calls it with op 2 after clearing A.
        /// </summary>
        private void Alu(int op, byte v)
        {
            int a = regs.A;
            // The incoming carry. It is used only by ADC and SBC; the other cases ignore it or
            // zero it.
            int c = F & FC;
            int r;
            switch (op)
            {
                case 0: // ADD
                case 1: // ADC
                    if (op == 0) c = 0;
                    r = a + v + c;
                    regs.A = (byte)r;
                    // H is bit 4 of a^v^r, C is bit 8 of r, and overflow means both operands had
                    // the same sign and the result's sign differs. For A=0x7F plus 0x01: r=0x80,
                    // so S, H and P/V are set and C is clear.
                    F = (byte)(SZXY((byte)r) | ((a ^ v ^ r) & FH) | ((r >> 8) & FC) | ((((a ^ ~v) & (a ^ r)) & 0x80) != 0 ? FP : 0));
                    break;
                case 2: // SUB
                case 3: // SBC
                case 7: // CP
                    if (op != 3) c = 0;
                    // r can go negative. Its two's-complement bit 8 is then 1, which gives the
                    // borrow. For 0x10 minus 0x20, r=-16, so C is set and A becomes 0xF0.
                    r = a - v - c;
                    byte res = (byte)r;
                    // Overflow for subtraction means the operands had different signs and the
                    // result's sign differs from A. N is always set.
                    byte f = (byte)((res & FS) | (res == 0 ? FZ : 0) | ((a ^ v ^ r) & FH) | ((r >> 8) & FC) | FN | ((((a ^ v) & (a ^ r)) & 0x80) != 0 ? FP : 0));
                    // CP takes the undocumented bits 3 and 5 from the operand, the others from the result.
                    f |= (byte)((op == 7 ? v : res) & (FX | FY));
                    F = f;
                    // CP computes the same flags as SUB but leaves A as it was.
                    if (op != 7) regs.A = res;
                    break;
                case 4: // AND
                    regs.A = (byte)(a & v);
                    // AND sets H. AND, XOR and OR all clear N and C, and set P/V from parity.
                    F = (byte)(SZXY(regs.A) | FH | Parity(regs.A));
                    break;
                case 5: // XOR
                    regs.A = (byte)(a ^ v);
                    F = (byte)(SZXY(regs.A) | Parity(regs.A));
                    break;
                default: // OR
                    regs.A = (byte)(a | v);
                    F = (byte)(SZXY(regs.A) | Parity(regs.A));
                    break;
            }
        }

        /// <summary>
        /// Carry is preserved and N cleared. H is set when the low nibble was 0xF. Overflow occurs
        /// only for 0x7F to 0x80.
        /// </summary>
        private byte Inc8(byte v)
        {
            byte r = (byte)(v + 1);
            F = (byte)((F & FC) | SZXY(r) | ((v & 0x0F) == 0x0F ? FH : 0) | (v == 0x7F ? FP : 0));
            return r;
        }

        /// <summary>
        /// Carry is preserved and N set. H means a borrow out of the low nibble, which happens when
        /// it was 0. Overflow occurs only for 0x80 to 0x7F.
        /// </summary>
        private byte Dec8(byte v)
        {
            byte r = (byte)(v - 1);
            F = (byte)((F & FC) | SZXY(r) | FN | ((v & 0x0F) == 0 ? FH : 0) | (v == 0x80 ? FP : 0));
            return r;
        }

        /// <summary>
        /// S, Z and P/V are kept. H is the carry out of bit 11, read as bit 12 of a^v^r. C is bit
        /// 16. X and Y come from bits 11 and 13 of the result. For 0x0FFF plus 1, H is set and C is
        /// clear.
        /// </summary>
        private ushort Add16(ushort a, ushort v)
        {
            int r = a + v;
            regs.MEMPTR = (ushort)(a + 1);
            F = (byte)((F & (FS | FZ | FP)) | (((a ^ v ^ r) >> 8) & FH) | ((r >> 16) & FC) | ((r >> 8) & (FX | FY)));
            return (ushort)r;
        }

        private ushort Adc16(ushort a, ushort v)
        {
            int r = a + v + (F & FC);
            regs.MEMPTR = (ushort)(a + 1);
            // Unlike ADD HL, ADC sets S from bit 15 and Z from the whole 16-bit result, and
            // computes a 16-bit overflow.
            F = (byte)(((r >> 8) & (FS | FX | FY)) | ((r & 0xFFFF) == 0 ? FZ : 0) | (((a ^ v ^ r) >> 8) & FH) | ((r >> 16) & FC)
                | ((((a ^ ~v) & (a ^ r)) & 0x8000) != 0 ? FP : 0));
            return (ushort)r;
        }

        /// <summary>
        /// Same layout as Adc16 but with N set and subtraction overflow. A negative r gives C
        /// through its bit 16.
        /// </summary>
        private ushort Sbc16(ushort a, ushort v)
        {
            int r = a - v - (F & FC);
            regs.MEMPTR = (ushort)(a + 1);
            F = (byte)(((r >> 8) & (FS | FX | FY)) | ((r & 0xFFFF) == 0 ? FZ : 0) | (((a ^ v ^ r) >> 8) & FH) | ((r >> 16) & FC) | FN
                | ((((a ^ v) & (a ^ r)) & 0x8000) != 0 ? FP : 0));
            return (ushort)r;
        }

        /// <summary>The CB rotates and shifts: RLC RRC RL RR SLA SRA SLL SRL.</summary>
        private byte Rot(int op, byte v)
        {
            int c = F & FC;
            int r, nc;
            switch (op)
            {
                // nc is the bit shifted out and becomes the new carry. H and N are cleared, and S,
                // Z, P, X and Y come from the result. SRA 0x81 gives 0xC0 with C=1. SLL 0x80 gives
                // 0x01 with C=1.
                case 0: nc = v >> 7; r = (v << 1) | nc; break;
                case 1: nc = v & 1; r = (v >> 1) | (nc << 7); break;
                case 2: nc = v >> 7; r = (v << 1) | c; break;
                case 3: nc = v & 1; r = (v >> 1) | (c << 7); break;
                case 4: nc = v >> 7; r = v << 1; break;
                case 5: nc = v & 1; r = (v >> 1) | (v & 0x80); break;
                case 6: nc = v >> 7; r = (v << 1) | 1; break;
                default: nc = v & 1; r = v >> 1; break;
            }
            byte res = (byte)r;
            F = (byte)(SZXY(res) | Parity(res) | nc);
            return res;
        }

        /// <summary>BIT b: bits 3 and 5 come from xy (the register, or the high byte of the address).</summary>
        private void Bit(int b, byte v, byte xy)
        {
            // Z and P/V are both set when the tested bit is 0. S is set only when bit 7 is tested
            // and found set. H is always set and C is kept.
            bool set = (v & (1 << b)) != 0;
            F = (byte)((F & FC) | FH | (set ? 0 : (FZ | FP)) | (b == 7 && set ? FS : 0) | (xy & (FX | FY)));
        }

        /// <summary>
        /// Adds or subtracts 0x06 and/or 0x60, depending on H, N, C and the value of A. After an
        /// ADD that leaves A=0x9A with H and C clear, diff becomes 0x66, so A becomes 0x00 with Z,
        /// H and C set.
        /// </summary>
        private void Daa()
        {
            int a = regs.A;
            byte f = F;
            int diff = 0;
            byte c = (byte)(f & FC);
            if ((f & FH) != 0 || (a & 0x0F) > 9) diff = 0x06;
            if (c != 0 || a > 0x99) { diff |= 0x60; c = FC; }
            byte h;
            if ((f & FN) != 0)
            {
                // After a subtraction, H stays set only when it was set and the low nibble is
                // below 6.
                h = (byte)((f & FH) != 0 && (a & 0x0F) < 6 ? FH : 0);
                a -= diff;
            }
            else
            {
                h = (byte)((a & 0x0F) > 9 ? FH : 0);
                a += diff;
            }
            regs.A = (byte)a;
            // N passes through unchanged, so a following DAA still knows whether the last
            // operation was a subtraction.
            F = (byte)(SZXY(regs.A) | Parity(regs.A) | h | (f & FN) | c);
        }

        #endregion

        /// <summary>
        /// When no mode is given it is inferred from the mnemonic, in this order: "nn", then "+d"
        /// or a lowercase e, then a lowercase n. Register names are uppercase, so only the operand
        /// placeholders match. Checking "nn" first keeps "LD HL,(nn)" from being read as IMM.
        /// </summary>
        private static Instruction Entry(int t, string mnemonic, Func<byte, byte> op, AddressingMode? mode = null)
        {
            AddressingMode am = mode ?? (mnemonic.Contains("nn") ? AddressingMode.IMX
                : mnemonic.Contains("+d") || mnemonic.Contains('e') ? AddressingMode.REL
                : mnemonic.Contains('n') ? AddressingMode.IMM : AddressingMode.None);
            return new Instruction(t, mnemonic, op, am);
        }

        /// <summary>
        /// The unprefixed table (m = 0), or the DD/FD table with HL, H, L and (HL) taken as IX/IY,
        /// IXH/IYH, IXL/IYL and (IX+d)/(IY+d). A prefix costs 4 T-states more, an index
        /// displacement 8 more.
        /// </summary>
        private void BuildMain(Instruction[] t, int m)
        {
            string hl = PairName[m];
            // Slot 6 is the memory operand. In DD/FD mode, slots 4 and 5 become the halves of the
            // index register.
            string[] rn = m == 0 ? new[] { "B", "C", "D", "E", "H", "L", "(HL)", "A" }
                : new[] { "B", "C", "D", "E", hl + "H", hl + "L", "(" + hl + "+d)", "A" };
            string[] rp = { "BC", "DE", hl, "SP" };
            string[] rp2 = { "BC", "DE", hl, "AF" };
            // Extra cost of the DD/FD prefix and of the displacement byte. Both are zero in the
            // unprefixed table.
            int px = m == 0 ? 0 : 4;            // prefix
            int dx = m == 0 ? 0 : 8;            // displacement

            for (int op = 0; op < 256; op++)
            {
                // Splits the opcode into fields as 2-3-3 bits. For 0x4A (01 001 010): x=1, y=1,
                // z=2, which decodes to LD C,D. p and q are the high and low bits of y.
                int x = op >> 6, y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
                Instruction ins = null;
                switch (x)
                {
                    case 0:
                        switch (z)
                        {
                            case 0:
                                // The closures capture variables declared inside the loop body, so
                                // each entry keeps its own y, z and p. No lambda captures op, the
                                // for variable, which is shared across iterations.
                                if (y == 0) ins = Entry(4 + px, "NOP", _ => 0);
                                else if (y == 1) ins = Entry(4 + px, "EX AF,AF'", _ => { ExAF(); return 0; });
                                else if (y == 2) ins = Entry(8 + px, "DJNZ e", _ => { sbyte e = (sbyte)Fetch(); regs.B--; if (regs.B != 0) { PC = (ushort)(PC + e); regs.MEMPTR = PC; return 5; } return 0; });
                                else if (y == 3) ins = Entry(12 + px, "JR e", _ => { sbyte e = (sbyte)Fetch(); PC = (ushort)(PC + e); regs.MEMPTR = PC; return 0; });
                                else { int cc = y - 4; ins = Entry(7 + px, "JR " + CondName[cc] + ",e", _ => { sbyte e = (sbyte)Fetch(); if (Cond(cc)) { PC = (ushort)(PC + e); regs.MEMPTR = PC; return 5; } return 0; }); }
                                break;
                            case 1:
                                // For p=2, SetRP writes HL, IX or IY according to the captured m.
                                if (q == 0) { int pp = p; ins = Entry(10 + px, "LD " + rp[p] + ",nn", _ => { SetRP(pp, m, FetchW()); return 0; }); }
                                else { int pp = p; ins = Entry(11 + px, "ADD " + hl + "," + rp[p], _ => { SetIdx(m, Add16(Idx(m), GetRP(pp, m))); return 0; }); }
                                break;
                            case 2:
                                switch (y)
                                {
                                    // MEMPTR gets A in its high byte and (C+1)&0xFF in its low
                                    // byte. With A=0x12 and BC=0x40FF it becomes 0x1200; the low
                                    // byte does not carry into the high byte.
                                    case 0: ins = Entry(7 + px, "LD (BC),A", _ => { Wr(regs.BC, regs.A); regs.MEMPTR = (ushort)((regs.A << 8) | ((regs.C + 1) & 0xFF)); return 0; }); break;
                                    case 1: ins = Entry(7 + px, "LD A,(BC)", _ => { regs.A = Rd(regs.BC); regs.MEMPTR = (ushort)(regs.BC + 1); return 0; }); break;
                                    case 2: ins = Entry(7 + px, "LD (DE),A", _ => { Wr(regs.DE, regs.A); regs.MEMPTR = (ushort)((regs.A << 8) | ((regs.E + 1) & 0xFF)); return 0; }); break;
                                    case 3: ins = Entry(7 + px, "LD A,(DE)", _ => { regs.A = Rd(regs.DE); regs.MEMPTR = (ushort)(regs.DE + 1); return 0; }); break;
                                    // The 16-bit loads and stores leave MEMPTR at the operand
                                    // address plus 1.
                                    case 4: ins = Entry(16 + px, "LD (nn)," + hl, _ => { ushort a = FetchW(); WrW(a, Idx(m)); regs.MEMPTR = (ushort)(a + 1); return 0; }); break;
                                    case 5: ins = Entry(16 + px, "LD " + hl + ",(nn)", _ => { ushort a = FetchW(); SetIdx(m, RdW(a)); regs.MEMPTR = (ushort)(a + 1); return 0; }); break;
                                    // Same MEMPTR rule as LD (BC),A, with the low byte of nn+1.
                                    // With A=0x12 and nn=0x40FF it becomes 0x1200.
                                    case 6: ins = Entry(13 + px, "LD (nn),A", _ => { ushort a = FetchW(); Wr(a, regs.A); regs.MEMPTR = (ushort)((regs.A << 8) | ((a + 1) & 0xFF)); return 0; }); break;
                                    default: ins = Entry(13 + px, "LD A,(nn)", _ => { ushort a = FetchW(); regs.A = Rd(a); regs.MEMPTR = (ushort)(a + 1); return 0; }); break;
                                }
                                break;
                            case 3:
                                {
                                    int pp = p;
                                    // 16-bit INC and DEC leave every flag unchanged and wrap, so
                                    // 0xFFFF+1 gives 0x0000.
                                    if (q == 0) ins = Entry(6 + px, "INC " + rp[p], _ => { SetRP(pp, m, (ushort)(GetRP(pp, m) + 1)); return 0; });
                                    else ins = Entry(6 + px, "DEC " + rp[p], _ => { SetRP(pp, m, (ushort)(GetRP(pp, m) - 1)); return 0; });
                                }
                                break;
                            case 4:
                            case 5:
                                {
                                    int r = y;
                                    bool inc = z == 4;
                                    string mn = (inc ? "INC " : "DEC ") + rn[r];
                                    // The address is computed once, so the read and the write hit
                                    // the same byte, and d is fetched only once. DD 34 d costs
                                    // 11+4+8=23 T-states.
                                    if (r == 6) ins = Entry(11 + px + dx, mn, _ => { ushort a = MemAddr(m); byte v = Rd(a); Wr(a, inc ? Inc8(v) : Dec8(v)); return 0; });
                                    else ins = Entry(4 + px, mn, _ => { byte v = GetR(r, m); SetR(r, m, inc ? Inc8(v) : Dec8(v)); return 0; });
                                }
                                break;
                            case 6:
                                {
                                    int r = y;
                                    // The order matters: MemAddr fetches d first, then Fetch reads
                                    // n, matching DD 36 d n. The indexed form costs 10+4+5=19
                                    // T-states rather than using dx.
                                    if (r == 6) ins = Entry(10 + px + (m == 0 ? 0 : 5), "LD " + rn[r] + ",n", _ => { ushort a = MemAddr(m); Wr(a, Fetch()); return 0; });
                                    else ins = Entry(7 + px, "LD " + rn[r] + ",n", _ => { SetR(r, m, Fetch()); return 0; });
                                }
                                break;
                            default:
                                switch (y)
                                {
                                    // These rotates change only C, X and Y (from the new A) and
                                    // clear H and N. S, Z and P/V are kept, which is how they
                                    // differ from the CB rotates.
                                    case 0: ins = Entry(4 + px, "RLCA", _ => { byte a = regs.A; int c = a >> 7; regs.A = (byte)((a << 1) | c); RotAFlags(c); return 0; }); break;
                                    case 1: ins = Entry(4 + px, "RRCA", _ => { byte a = regs.A; int c = a & 1; regs.A = (byte)((a >> 1) | (c << 7)); RotAFlags(c); return 0; }); break;
                                    case 2: ins = Entry(4 + px, "RLA", _ => { byte a = regs.A; int c = a >> 7; regs.A = (byte)((a << 1) | (F & FC)); RotAFlags(c); return 0; }); break;
                                    case 3: ins = Entry(4 + px, "RRA", _ => { byte a = regs.A; int c = a & 1; regs.A = (byte)((a >> 1) | ((F & FC) << 7)); RotAFlags(c); return 0; }); break;
                                    case 4: ins = Entry(4 + px, "DAA", _ => { Daa(); return 0; }); break;
                                    // CPL sets H and N. X and Y come from the complemented A.
                                    case 5: ins = Entry(4 + px, "CPL", _ => { regs.A = (byte)~regs.A; F = (byte)((F & (FS | FZ | FP | FC)) | FH | FN | (regs.A & (FX | FY))); return 0; }); break;
                                    // SCF clears H and N.
                                    case 6: ins = Entry(4 + px, "SCF", _ => { F = (byte)((F & (FS | FZ | FP)) | FC | (regs.A & (FX | FY))); return 0; }); break;
                                    // CCF moves the old carry into H and then inverts C. With C=1
                                    // before, the result is C=0 and H=1.
                                    default: ins = Entry(4 + px, "CCF", _ => { byte f = F; F = (byte)(((f & (FS | FZ | FP | FC)) ^ FC) | ((f & FC) != 0 ? FH : 0) | (regs.A & (FX | FY))); return 0; }); break;
                                }
                                break;
                        }
                        break;
                    case 1:
                        // 0x76 sits in the slot that would decode as LD (HL),(HL). It is caught
                        // first, in every table built here.
                        if (op == 0x76)
                        {
                            // PC is left on the HALT byte; an interrupt moves it on (CpuZ80.UnhaltIfHalted).
                            ins = Entry(4 + px, "HALT", _ => { PC = (ushort)(PC - 1); regs.IsHalted = true; regs.CpuStopped = true; return 0; });
                        }
                        else
                        {
                            // When one operand is (IX+d) or (IY+d), the other register is plain H
                            // or L and not IXH or IXL. That is why SetR and GetR get 0 here and
                            // the name comes from the string. DD 66 d is LD H,(IX+d).
                            int d = y, s = z;
                            // The displacement fetch in MemAddr runs before Rd, which is the
                            // stream order. The indexed forms cost 7+4+8=19 T-states.
                            if (s == 6) ins = Entry(7 + px + dx, "LD " + (m == 0 ? rn[d] : "BCDEHL-A".Substring(d, 1)) + "," + rn[6], _ => { SetR(d, 0, Rd(MemAddr(m))); return 0; });
                            else if (d == 6) ins = Entry(7 + px + dx, "LD " + rn[6] + "," + (m == 0 ? rn[s] : "BCDEHL-A".Substring(s, 1)), _ => { Wr(MemAddr(m), GetR(s, 0)); return 0; });
                            else ins = Entry(4 + px, "LD " + rn[d] + "," + rn[s], _ => { SetR(d, m, GetR(s, m)); return 0; });
                        }
                        break;
                    case 2:
                        {
                            int k = y, s = z;
                            // The memory form of the ALU operations. In DD/FD mode, rn[6] is
                            // "(IX+d)" or "(IY+d)" and MemAddr fetches d.
                            if (s == 6) ins = Entry(7 + px + dx, AluName[k] + rn[s], _ => { Alu(k, Rd(MemAddr(m))); return 0; });
                            else ins = Entry(4 + px, AluName[k] + rn[s], _ => { Alu(k, GetR(s, m)); return 0; });
                        }
                        break;
                    default:
                        // x=3 covers jumps, calls, stack, I/O and the prefix slots. BuildMainX3
                        // returns an entry for every z and y.
                        ins = BuildMainX3(op, y, z, p, q, m, hl, rp2, px);
                        break;
                }
                t[op] = ins;
            }
        }

        /// <summary>
        /// Sets only C, X and Y and clears H and N. c must be 0 or 1, because it is ORed straight
        /// into FC.
        /// </summary>
        private void RotAFlags(int c)
        {
            F = (byte)((F & (FS | FZ | FP)) | (regs.A & (FX | FY)) | c);
        }

        /// <summary>
        /// Swaps A and F with their shadow copies as a unit. EXX does not touch them.
        /// </summary>
        private void ExAF()
        {
            byte a = regs.A; regs.A = regs.A1; regs.A1 = a;
            Registers.Flags f = regs.F; regs.F = regs.F1; regs.F1 = f;
        }

        private Instruction BuildMainX3(int op, int y, int z, int p, int q, int m, string hl, string[] rp2, int px)
        {
            switch (z)
            {
                case 0:
                    // A taken return adds 6 T-states, giving 11. When the condition is false the
                    // cost is 5.
                    return Entry(5 + px, "RET " + CondName[y], _ => { if (Cond(y)) { PopProgramCounter(); return 6; } return 0; });
                case 1:
                    if (q == 0)
                    {
                        // AF is handled separately because SetRP with p=3 would set SP. The high
                        // byte goes to A and the low byte to F.
                        if (p == 3) return Entry(10 + px, "POP AF", _ => { ushort v = Pop(); regs.A = (byte)(v >> 8); F = (byte)v; return 0; });
                        // BuildMainX3's parameters are new for each call, so each closure keeps
                        // its own p and m.
                        return Entry(10 + px, "POP " + rp2[p], _ => { SetRP(p, m, Pop()); return 0; });
                    }
                    switch (p)
                    {
                        case 0: return Entry(10 + px, "RET", _ => { PopProgramCounter(); return 0; });
                        case 1: return Entry(4 + px, "EXX", _ => { Exx(); return 0; });
                        // PC is loaded from the register itself without reading memory, and MEMPTR
                        // is not changed.
                        case 2: return Entry(4 + px, "JP (" + hl + ")", _ => { PC = Idx(m); return 0; });
                        default: return Entry(6 + px, "LD SP," + hl, _ => { regs.SP = Idx(m); return 0; });
                    }
                case 2:
                    // MEMPTR takes the target whether or not the jump happens. The cost is 10
                    // T-states either way, since the closure returns 0.
                    return Entry(10 + px, "JP " + CondName[y] + ",nn", _ => { ushort a = FetchW(); regs.MEMPTR = a; if (Cond(y)) PC = a; return 0; });
                case 3:
                    switch (y)
                    {
                        case 0: return Entry(10 + px, "JP nn", _ => { ushort a = FetchW(); regs.MEMPTR = a; PC = a; return 0; });
                        // Slot CB holds a placeholder, with no prefix cost added even in the DD
                        // and FD tables.
                        case 1: return Entry(4, "NOP", _ => 0);     // CB prefix, decoded by CpuZ80
                        // A forms the high byte of the port and n the low byte. A=0x12 with n=0xFE
                        // writes to port 0x12FE and leaves MEMPTR at 0x12FF.
                        case 2: return Entry(11 + px, "OUT (n),A", _ => { byte n = Fetch(); Out((ushort)((regs.A << 8) | n), regs.A); regs.MEMPTR = (ushort)((regs.A << 8) | ((n + 1) & 0xFF)); return 0; });
                        // The port is computed before A is overwritten. Flags are not changed.
                        case 3: return Entry(11 + px, "IN A,(n)", _ => { byte n = Fetch(); ushort port = (ushort)((regs.A << 8) | n); regs.A = In(port); regs.MEMPTR = (ushort)(port + 1); return 0; });
                        // The old stack word is read before the register is written over it.
                        // MEMPTR ends as the value that came from the stack.
                        case 4: return Entry(19 + px, "EX (SP)," + hl, _ => { ushort v = RdW(regs.SP); WrW(regs.SP, Idx(m)); SetIdx(m, v); regs.MEMPTR = v; return 0; });
                        // Always swaps DE with HL. It ignores m, so it behaves the same in the DD
                        // and FD tables.
                        case 5: return Entry(4 + px, "EX DE,HL", _ => { byte d = regs.D, e = regs.E; regs.D = regs.H; regs.E = regs.L; regs.H = d; regs.L = e; return 0; });
                        // DI and EI set both interrupt flip-flops at once.
                        case 6: return Entry(4 + px, "DI", _ => { regs.IFF1 = regs.IFF2 = false; return 0; });
                        default: return Entry(4 + px, "EI", _ => { regs.IFF1 = regs.IFF2 = true; return 0; });
                    }
                case 4:
                    // After FetchW, PC already holds the return address, which is what gets
                    // pushed. A taken call adds 7, giving 17.
                    return Entry(10 + px, "CALL " + CondName[y] + ",nn", _ => { ushort a = FetchW(); regs.MEMPTR = a; if (Cond(y)) { Push(PC); PC = a; return 7; } return 0; });
                case 5:
                    if (q == 0)
                    {
                        if (p == 3) return Entry(11 + px, "PUSH AF", _ => { Push(regs.AF); return 0; });
                        return Entry(11 + px, "PUSH " + rp2[p], _ => { Push(GetRP(p, m)); return 0; });
                    }
                    if (p == 0) return Entry(17 + px, "CALL nn", _ => { ushort a = FetchW(); regs.MEMPTR = a; Push(PC); PC = a; return 0; });
                    // With q=1, p=1 to 3 are the DD, ED and FD prefix bytes. They are placeholders
                    // like CB.
                    return Entry(4, "NOP", _ => 0);                 // DD, ED, FD prefixes, decoded by CpuZ80
                case 6:
                    return Entry(7 + px, AluName[y] + "n", _ => { Alu(y, Fetch()); return 0; });
                default:
                    // The target is y*8, from 0x00 to 0x38, so y=7 is named "RST 38H". The pushed
                    // PC is the address after the RST byte.
                    return Entry(11 + px, "RST " + (y * 8).ToString("X2") + "H", _ => { Push(PC); PC = (ushort)(y * 8); regs.MEMPTR = PC; return 0; });
            }
        }

        /// <summary>
        /// Swaps BC, DE and HL with their shadow registers. A and F stay as they are.
        /// </summary>
        private void Exx()
        {
            byte t;
            t = regs.B; regs.B = regs.B1; regs.B1 = t;
            t = regs.C; regs.C = regs.C1; regs.C1 = t;
            t = regs.D; regs.D = regs.D1; regs.D1 = t;
            t = regs.E; regs.E = regs.E1; regs.E1 = t;
            t = regs.H; regs.H = regs.H1; regs.H1 = t;
            t = regs.L; regs.L = regs.L1; regs.L1 = t;
        }

        /// <summary>
        /// Built only for HL (m=0). The register forms cost 8 T-states. The (HL) forms cost 15, or
        /// 12 for BIT.
        /// </summary>
        private void BuildCB()
        {
            string[] rn = { "B", "C", "D", "E", "H", "L", "(HL)", "A" };
            for (int op = 0; op < 256; op++)
            {
                int x = op >> 6, y = (op >> 3) & 7, r = op & 7;
                string mn;
                Func<byte, byte> fn;
                int t;
                switch (x)
                {
                    case 0:
                        mn = RotName[y] + " " + rn[r];
                        t = r == 6 ? 15 : 8;
                        // The (HL) forms read and write the same address, with no displacement
                        // fetch.
                        fn = r == 6 ? (_ => { Wr(regs.HL, Rot(y, Rd(regs.HL))); return 0; }) : (_ => { SetR(r, 0, Rot(y, GetR(r, 0))); return 0; });
                        break;
                    case 1:
                        mn = "BIT " + y + "," + rn[r];
                        t = r == 6 ? 12 : 8;
                        // BIT n,(HL) takes X and Y from the high byte of MEMPTR. The register form
                        // takes them from the tested value itself.
                        fn = r == 6 ? (_ => { Bit(y, Rd(regs.HL), (byte)(regs.MEMPTR >> 8)); return 0; }) : (_ => { byte v = GetR(r, 0); Bit(y, v, v); return 0; });
                        break;
                    case 2:
                        mn = "RES " + y + "," + rn[r];
                        t = r == 6 ? 15 : 8;
                        fn = r == 6 ? (_ => { Wr(regs.HL, (byte)(Rd(regs.HL) & ~(1 << y))); return 0; }) : (_ => { SetR(r, 0, (byte)(GetR(r, 0) & ~(1 << y))); return 0; });
                        break;
                    default:
                        mn = "SET " + y + "," + rn[r];
                        t = r == 6 ? 15 : 8;
                        fn = r == 6 ? (_ => { Wr(regs.HL, (byte)(Rd(regs.HL) | (1 << y))); return 0; }) : (_ => { SetR(r, 0, (byte)(GetR(r, 0) | (1 << y))); return 0; });
                        break;
                }
                // CB opcodes have no operand bytes after them, so the mode is given as None rather
                // than inferred.
                CBInstructions[op] = Entry(t, mn, fn, AddressingMode.None);
            }
        }

        /// <summary>
        /// DD CB d op and FD CB d op. CpuZ80 has moved PC past all four bytes, so d is at PC-2.
        /// Apart from BIT, the result is also copied into register r when r is not (HL).
        /// </summary>
        private void BuildIndexCB(Instruction[] table, int m)
        {
            // Slot 6 is empty, because r=6 means only the memory operand is affected.
            string[] rn = { "B", "C", "D", "E", "H", "L", "", "A" };
            string ix = "(" + PairName[m] + "+d)";
            for (int op = 0; op < 256; op++)
            {
                int x = op >> 6, y = (op >> 3) & 7, r = op & 7;
                // The suffix names the register that also gets the result. DD CB d 06 is RLC
                // (IX+d), and DD CB d 00 is RLC (IX+d),B.
                string suffix = r == 6 ? "" : "," + rn[r];
                string mn;
                // calc takes the old byte and returns the new one. It is null for BIT, which
                // writes nothing back.
                Func<byte, int> calc;   // new value from old value, or -1 for BIT
                switch (x)
                {
                    case 0: mn = RotName[y] + " " + ix + suffix; calc = v => Rot(y, (byte)v); break;
                    case 1: mn = "BIT " + y + "," + ix; calc = null; break;
                    case 2: mn = "RES " + y + "," + ix + suffix; calc = v => v & ~(1 << y); break;
                    default: mn = "SET " + y + "," + ix + suffix; calc = v => v | (1 << y); break;
                }
                Func<byte, int> c = calc;
                // BIT costs 20 T-states and the other operations 23. The mode is RELS, so the
                // displacement is shown from the byte before the opcode.
                table[op] = Entry(c == null ? 20 : 23, mn, _ =>
                {
                    // In DD CB d op, once PC is past all four bytes, op is at PC-1 and d at PC-2.
                    // With IY=0x2000 and d=0x05 the address is 0x2005.
                    ushort a = (ushort)(Idx(m) + (sbyte)Rd((ushort)(PC - 2)));
                    regs.MEMPTR = a;
                    byte v = Rd(a);
                    if (c == null)
                    {
                        // For the indexed BIT, X and Y come from the high byte of the computed
                        // address.
                        Bit(y, v, (byte)(a >> 8));
                        return 0;
                    }
                    byte res = (byte)c(v);
                    Wr(a, res);
                    // The copy goes to the plain register (m=0), so r=4 means H and not IXH.
                    if (r != 6) SetR(r, 0, res);
                    return 0;
                }, AddressingMode.RELS);
            }
        }

        private void BuildED()
        {
            string[] rn = { "B", "C", "D", "E", "H", "L", "", "A" };
            string[] rp = { "BC", "DE", "HL", "SP" };
            // Fills every ED slot first, so opcodes never assigned later are 8 T-state NOPs and no
            // slot is null.
            for (int op = 0; op < 256; op++)
                EDInstructions[op] = Entry(8, "NOP", _ => 0, AddressingMode.None);

            // Only 0x40-0x7F are decoded in this loop. The block instructions are added below.
            for (int op = 0x40; op < 0x80; op++)
            {
                int y = (op >> 3) & 7, z = op & 7, p = y >> 1, q = y & 1;
                Instruction ins;
                switch (z)
                {
                    case 0:
                        // With y=6 the byte is read and flags are set, but no register is written.
                        // C is kept; H and N are cleared.
                        ins = Entry(12, y == 6 ? "IN (C)" : "IN " + rn[y] + ",(C)", _ =>
                        {
                            byte v = In(regs.BC);
                            regs.MEMPTR = (ushort)(regs.BC + 1);
                            if (y != 6) SetR(y, 0, v);
                            F = (byte)((F & FC) | SZXY(v) | Parity(v));
                            return 0;
                        });
                        break;
                    case 1:
                        // With y=6 the value sent is 0 instead of a register.
                        ins = Entry(12, "OUT (C)," + (y == 6 ? "0" : rn[y]), _ => { Out(regs.BC, y == 6 ? (byte)0 : GetR(y, 0)); regs.MEMPTR = (ushort)(regs.BC + 1); return 0; });
                        break;
                    case 2:
                        // These use HL only; the ED table has no index form.
                        if (q == 0) ins = Entry(15, "SBC HL," + rp[p], _ => { SetIdx(0, Sbc16(regs.HL, GetRP(p, 0))); return 0; });
                        else ins = Entry(15, "ADC HL," + rp[p], _ => { SetIdx(0, Adc16(regs.HL, GetRP(p, 0))); return 0; });
                        break;
                    case 3:
                        // Pairs are decoded from p for every q, so ED 63 and ED 6B repeat the HL
                        // loads at 20 T-states.
                        if (q == 0) ins = Entry(20, "LD (nn)," + rp[p], _ => { ushort a = FetchW(); WrW(a, GetRP(p, 0)); regs.MEMPTR = (ushort)(a + 1); return 0; });
                        else ins = Entry(20, "LD " + rp[p] + ",(nn)", _ => { ushort a = FetchW(); SetRP(p, 0, RdW(a)); regs.MEMPTR = (ushort)(a + 1); return 0; });
                        break;
                    case 4:
                        // Computed as 0 minus A through SUB. A=0x01 gives 0xFF with C and N set.
                        // A=0x80 gives 0x80 with P/V set.
                        ins = Entry(8, "NEG", _ => { byte v = regs.A; regs.A = 0; Alu(2, v); return 0; });
                        break;
                    case 5:
                        // RETI is RETN as far as the CPU goes: both copy IFF2 back to IFF1.
                        ins = Entry(14, y == 1 ? "RETI" : "RETN", _ => { regs.IFF1 = regs.IFF2; PopProgramCounter(); return 0; });
                        break;
                    case 6:
                        {
                            // y&3 maps 0 and 1 to Mode0, 2 to Mode1 and 3 to Mode2. ED 46, 4E, 66
                            // and 6E give IM 0; ED 56 and 76 give Mode1; ED 5E and 7E give Mode2.
                            // The mnemonic shows the enum's integer value.
                            InterruptMode im = (y & 3) switch { 2 => InterruptMode.Mode1, 3 => InterruptMode.Mode2, _ => InterruptMode.Mode0 };
                            ins = Entry(8, "IM " + (int)im, _ => { regs.InterruptMode = im; return 0; });
                        }
                        break;
                    default:
                        switch (y)
                        {
                            // LD I,A and LD R,A leave the flags unchanged.
                            case 0: ins = Entry(9, "LD I,A", _ => { regs.I = regs.A; return 0; }); break;
                            case 1: ins = Entry(9, "LD R,A", _ => { regs.R = regs.A; return 0; }); break;
                            case 2: ins = Entry(9, "LD A,I", _ => { regs.A = regs.I; LdAIRFlags(); return 0; }); break;
                            case 3: ins = Entry(9, "LD A,R", _ => { regs.A = regs.R; LdAIRFlags(); return 0; }); break;
                            case 4:
                                // RRD with A=0x12 and (HL)=0x34 leaves (HL)=0x23 and A=0x14. The
                                // high nibble of A never changes.
                                ins = Entry(18, "RRD", _ =>
                                {
                                    ushort a = regs.HL; byte v = Rd(a);
                                    Wr(a, (byte)((regs.A << 4) | (v >> 4)));
                                    regs.A = (byte)((regs.A & 0xF0) | (v & 0x0F));
                                    RxdFlags(a);
                                    return 0;
                                });
                                break;
                            case 5:
                                // RLD with A=0x12 and (HL)=0x34 leaves (HL)=0x42 and A=0x13.
                                ins = Entry(18, "RLD", _ =>
                                {
                                    ushort a = regs.HL; byte v = Rd(a);
                                    Wr(a, (byte)((v << 4) | (regs.A & 0x0F)));
                                    regs.A = (byte)((regs.A & 0xF0) | (v >> 4));
                                    RxdFlags(a);
                                    return 0;
                                });
                                break;
                            // ED 77 and ED 7F become 8 T-state NOPs.
                            default: ins = Entry(8, "NOP", _ => 0); break;
                        }
                        break;
                }
                EDInstructions[op] = ins;
            }

            // Block instructions: A0-A3 (increment), A8-AB (decrement), B0-B3 and B8-BB repeat.
            string[] names = { "LD", "CP", "IN", "OT" };
            // op = 0x80 | y<<3 | z. y=4 z=0 is 0xA0 (LDI), y=5 z=1 is 0xA9 (CPD), y=6 z=2 is 0xB2
            // (INIR), y=7 z=3 is 0xBB (OTDR).
            for (int y = 4; y < 8; y++)
            {
                for (int z = 0; z < 4; z++)
                {
                    int op = 0x80 | (y << 3) | z;
                    // An even y steps HL (and DE) up, and an odd y steps them down. y of 6 or 7
                    // gives the repeating forms.
                    int step = (y & 1) == 0 ? 1 : -1;
                    bool repeat = y >= 6;
                    int kind = z;
                    // The non-repeating output forms are named OUTI and OUTD. The repeating forms
                    // follow the names table, giving OTIR and OTDR.
                    string mn = z == 3 && !repeat ? "OUT" + (step > 0 ? "I" : "D")
                        : names[kind] + (step > 0 ? "I" : "D") + (repeat ? "R" : "");
                    // kind, step and repeat are declared inside the loop body, so each closure
                    // keeps its own values. Base cost is 16 T-states; Block adds 5 when it
                    // repeats.
                    EDInstructions[op] = Entry(16, mn, _ => Block(kind, step, repeat), AddressingMode.None);
                }
            }
        }

        private void LdAIRFlags()
        {
            F = (byte)((F & FC) | SZXY(regs.A) | (regs.IFF2 ? FP : 0));
        }

        /// <summary>
        /// C is kept, H and N are cleared, and S, Z, X, Y and P come from the new A. MEMPTR is left
        /// at HL+1.
        /// </summary>
        private void RxdFlags(ushort a)
        {
            F = (byte)((F & FC) | SZXY(regs.A) | Parity(regs.A));
            regs.MEMPTR = (ushort)(a + 1);
        }

        /// <summary>
        /// One step of LDI/LDD/CPI/CPD/INI/IND/OUTI/OUTD; a repeating form moves PC back onto
        /// itself while it has more to do and then takes 5 T-states more.
        /// </summary>
        private byte Block(int kind, int step, bool repeat)
        {
            // HL is read once. Both its next value and the memory access come from this snapshot.
            ushort hl = regs.HL;
            bool again = false;
            switch (kind)
            {
                case 0: // LDI/LDD
                    {
                        byte v = Rd(hl);
                        Wr(regs.DE, v);
                        // SetRP indexes 1, 2 and 0 are DE, HL and BC, all in mode 0. BC is
                        // decremented with wraparound, so BC=0 becomes 0xFFFF.
                        SetRP(1, 0, (ushort)(regs.DE + step));
                        SetRP(2, 0, (ushort)(hl + step));
                        SetRP(0, 0, (ushort)(regs.BC - 1));
                        // X is bit 3 of byte+A, and Y is bit 1 of it, shifted up to bit 5. A byte
                        // of 0x02 with A=0 gives n=2, so Y is set and X is clear.
                        int n = v + regs.A;
                        // P/V stays set while BC is not zero. H and N are cleared, and S, Z and C
                        // are kept.
                        F = (byte)((F & (FS | FZ | FC)) | (regs.BC != 0 ? FP : 0) | (n & FX) | ((n << 4) & FY));
                        again = regs.BC != 0;
                    }
                    break;
                case 1: // CPI/CPD
                    {
                        byte v = Rd(hl);
                        // The comparison works like CP without carry: only H comes from it, and C
                        // is kept from before.
                        int r = regs.A - v;
                        byte h = (byte)((regs.A ^ v ^ r) & FH);
                        SetRP(2, 0, (ushort)(hl + step));
                        SetRP(0, 0, (ushort)(regs.BC - 1));
                        regs.MEMPTR = (ushort)(regs.MEMPTR + step);
                        // The undocumented X and Y come from the result minus the half-carry,
                        // using bits 3 and 1 as in LDI.
                        int n = r - (h != 0 ? 1 : 0);
                        F = (byte)((F & FC) | FN | h | ((byte)r & FS) | ((byte)r == 0 ? FZ : 0) | (regs.BC != 0 ? FP : 0) | (n & FX) | ((n << 4) & FY));
                        // The repeating form stops when BC reaches 0 or when A matches the byte
                        // read.
                        again = regs.BC != 0 && (byte)r != 0;
                    }
                    break;
                case 2: // INI/IND
                    {
                        // The port uses BC before B is decremented, and MEMPTR is that BC plus
                        // step.
                        byte v = In(regs.BC);
                        regs.MEMPTR = (ushort)(regs.BC + step);
                        Wr(hl, v);
                        regs.B--;
                        SetRP(2, 0, (ushort)(hl + step));
                        // k is the byte read plus (C+step)&0xFF. With C=0xFF and step=1 that term
                        // is 0.
                        IoBlockFlags(v, v + ((regs.C + step) & 0xFF));
                        again = regs.B != 0;
                    }
                    break;
                default: // OUTI/OUTD
                    {
                        byte v = Rd(hl);
                        // B is decremented before the output, so the port's high byte is the new
                        // B.
                        regs.B--;
                        Out(regs.BC, v);
                        regs.MEMPTR = (ushort)(regs.BC + step);
                        SetRP(2, 0, (ushort)(hl + step));
                        // k uses L after HL has already been stepped.
                        IoBlockFlags(v, v + regs.L);
                        again = regs.B != 0;
                    }
                    break;
            }
            if (repeat && again)
            {
                // PC moves back over the two bytes ED op, so the same instruction runs again.
                // MEMPTR then becomes the address of its second byte.
                PC = (ushort)(PC - 2);
                regs.MEMPTR = (ushort)(PC + 1);
                return 5;
            }
            return 0;
        }

        /// <summary>
        /// S, Z, X and Y come from B. N copies bit 7 of the transferred byte. H and C are set when
        /// k exceeds 255. P is the parity of (k&amp;7)^B. For a byte of 0xF0, k=0x110 and B=1: H
        /// and C are set, P is clear.
        /// </summary>
        private void IoBlockFlags(byte v, int k)
        {
            byte b = regs.B;
            F = (byte)(SZXY(b) | ((v & 0x80) != 0 ? FN : 0) | (k > 255 ? (FH | FC) : 0) | Parity((k & 7) ^ b));
        }

        /// <summary>
        /// Every table as "prefix opcode  T-states  mnemonic", one line each.
        /// </summary>
        public List<string> DumpOpCodes()
        {
            // The tables are listed in a fixed order: root, CB, DD, ED, FD, DD CB, FD CB.
            List<string> ret = new List<string>();
            (string, Instruction[])[] tables =
            {
                ("", RootInstructions), ("CB ", CBInstructions), ("DD ", DDInstructions), ("ED ", EDInstructions),
                ("FD ", FDInstructions), ("DD CB ", DDCBInstructions), ("FD CB ", FDCBInstructions)
            };
            foreach ((string prefix, Instruction[] table) in tables)
            {
                // Every slot is non-null, since each builder fills all 256, so the loop reads
                // TStates and Mnemonic without checks.
                for (int i = 0; i < table.Length; i++)
                {
                    // The prefix and hex opcode are padded to 10 characters, and the T-states are
                    // right-aligned in 3 characters. For example: "ED B0" padded, then " 16
                    // LDIR".
                    ret.Add($"{prefix}{i:X2}".PadRight(10) + $"{table[i].TStates,3}  {table[i].Mnemonic}");
                }
            }
            return ret;
        }
    }
}
