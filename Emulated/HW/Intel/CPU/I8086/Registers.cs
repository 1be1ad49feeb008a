/*
 * Models the 8086 register file for the emulator. AX, BX, CX and DX are each stored as one 16-bit
 * value, and their 8-bit low and high views are computed by masking and shifting. The index,
 * pointer and segment registers sit alongside them, and nine flags are kept as separate booleans.
 * setFlags and getFlags translate between those booleans and a packed 16-bit flags word using the
 * FLAG_ bit indices. Scratch fields hold per-instruction values and are reset by
 * ClearExecutingTempRegs, which ResetRegs calls last after zeroing registers and base-class state;
 * the constructor runs ResetRegs, so a new instance starts in the reset state.
 */
using System;

namespace Emulated.HW.Intel.CPU.I8086
{
    public class Registers : Common.CPU.RegistersBase
    {
        /// <summary>
        /// Each FLAG_ field is a bit index, not a mask. setFlags and getFlags both shift 1 by it,
        /// so changing one moves that flag in both directions at once.
        /// </summary>
        internal int FLAG_UNUSED_1 = 1;
        internal int FLAG_CF = 0;
        internal int FLAG_PF = 2;
        internal int FLAG_UNUSED_3 = 3;
        internal int FLAG_AF = 4;
        internal int FLAG_UNUSED_5 = 5;
        internal int FLAG_ZF = 6;
        internal int FLAG_SF = 7;
        internal int FLAG_TF = 8;
        internal int FLAG_IF = 9;
        internal int FLAG_DF = 10;
        internal int FLAG_OF = 11;

        /// <summary>
        /// Scratch values for the instruction being executed; ClearExecutingTempRegs resets all of
        /// them except AddressAbsolute.
        /// </summary>
        public int FetchedValue;
        public int StoredValue;
        public int AddressAbsolute;
        public int AddressRelative;
        public string FetchedName = string.Empty;

        public Registers()
        {
            ResetRegs();
        }

        // Main registers
        public UInt16 AX { get; set; }
        /// <summary>
        /// The byte views keep no storage of their own. Reading masks or shifts the 16-bit
        /// register, and writing rebuilds it while keeping the other half: with AX = 0x1234,
        /// setting AH to 0xAB gives AX = 0xAB34, and AL still reads 0x34.
        /// </summary>
        public byte AL
        {
            get
            {
                return (byte)(AX & 0x00FF);
            }
            set
            {
                AX = (UInt16)((AX & 0xFF00) | (value & 0x00FF));
            }
        }
        public byte AH
        {
            get
            {
                return (byte)((AX >> 8) & 0x00FF);
            }
            set
            {
                AX = (UInt16)((AX & 0x00FF) | ((value & 0x00FF) << 8));
            }
        }
        public UInt16 BX { get; set; }
        public byte BL
        {
            get
            {
                return (byte)(BX & 0x00FF);
            }
            set
            {
                BX = (UInt16)((BX & 0xFF00) | (value & 0x00FF));
            }
        }
        public byte BH
        {
            get
            {
                return (byte)((BX >> 8) & 0x00FF);
            }
            set
            {
                BX = (UInt16)((BX & 0x00FF) | ((value & 0x00FF) << 8));
            }
        }
        public UInt16 CX { get; set; }
        public byte CL
        {
            get
            {
                return (byte)(CX & 0x00FF);
            }
            set
            {
                CX = (UInt16)((CX & 0xFF00) | (value & 0x00FF));
            }
        }
        public byte CH
        {
            get
            {
                return (byte)((CX >> 8) & 0x00FF);
            }
            set
            {
                CX = (UInt16)((CX & 0x00FF) | ((value & 0x00FF) << 8));
            }
        }
        public UInt16 DX { get; set; }
        public byte DL
        {
            get
            {
                return (byte)(DX & 0x00FF);
            }
            set
            {
                DX = (UInt16)((DX & 0xFF00) | (value & 0x00FF));
            }
        }
        public byte DH
        {
            get
            {
                return (byte)((DX >> 8) & 0x00FF);
            }
            set
            {
                DX = (UInt16)((DX & 0x00FF) | ((value & 0x00FF) << 8));
            }

        }

        public UInt16 SI { get; set; }
        public UInt16 DI { get; set; }
        public UInt16 BP { get; set; }
        public UInt16 SP { get; set; }
        public UInt16 CS { get; set; }
        public UInt16 DS { get; set; }
        public UInt16 ES { get; set; }
        public UInt16 SS { get; set; }
        /// <summary>
        /// IP is the base class PC: the CPU fetches at CS:PC, so both names read the same value.
        /// </summary>
        public int IP { get { return (int)PC; } set { PC = (uint)value; } }

        // Flags registers
        public bool OF { get; set; }
        public bool DF { get; set; }
        public bool IF { get; set; }
        public bool TF { get; set; }
        public bool SF { get; set; }
        public bool ZF { get; set; }
        public bool AF { get; set; }
        public bool PF { get; set; }
        public bool CF { get; set; }

        /// <summary>
        /// Unpacks a flags word into the nine booleans, ignoring every bit not named by a FLAG_
        /// index. For example, 0x0041 sets CF (bit 0) and ZF (bit 6) and clears the other seven.
        /// </summary>
        public void setFlags(UInt16 flags)
        {
            OF = ((flags & (1 << FLAG_OF)) != 0);
            DF = ((flags & (1 << FLAG_DF)) != 0);
            IF = ((flags & (1 << FLAG_IF)) != 0);
            TF = ((flags & (1 << FLAG_TF)) != 0);
            SF = ((flags & (1 << FLAG_SF)) != 0);
            ZF = ((flags & (1 << FLAG_ZF)) != 0);
            AF = ((flags & (1 << FLAG_AF)) != 0);
            PF = ((flags & (1 << FLAG_PF)) != 0);
            CF = ((flags & (1 << FLAG_CF)) != 0);
        }

        /// <summary>
        /// Packs the booleans back into a word with bit 1 always set regardless of input. After
        /// setFlags(0) this returns 0x0002 rather than 0, so a round trip through setFlags and
        /// getFlags does not keep that bit.
        /// </summary>
        public UInt16 getFlags()
        {
            return (UInt16)((OF == true ? (1 << FLAG_OF) : 0) |
                            (DF == true ? (1 << FLAG_DF) : 0) |
                            (IF == true ? (1 << FLAG_IF) : 0) |
                            (TF == true ? (1 << FLAG_TF) : 0) |
                            (SF == true ? (1 << FLAG_SF) : 0) |
                            (ZF == true ? (1 << FLAG_ZF) : 0) |
                            (AF == true ? (1 << FLAG_AF) : 0) |
                            (PF == true ? (1 << FLAG_PF) : 0) |
                            (1 << FLAG_UNUSED_1) |
                            (CF == true ? (1 << FLAG_CF) : 0));
        }
        /// <summary>
        /// Renders the flags in the order O D I T S Z A P C, uppercase when set and lowercase when
        /// clear, so with only ZF and CF set the result is oditsZapC.
        /// </summary>
        internal string CalculateFlagsAsString()
        {
            return $"{(OF == true ? "O" : "o")}" +
                         $"{(DF == true ? "D" : "d")}" +
                         $"{(IF == true ? "I" : "i")}" +
                         $"{(TF == true ? "T" : "t")}" +
                         $"{(SF == true ? "S" : "s")}" +
                         $"{(ZF == true ? "Z" : "z")}" +
                         $"{(AF == true ? "A" : "a")}" +
                         $"{(PF == true ? "P" : "p")}" +
                         $"{(CF == true ? "C" : "c")}";
        }

        public DecodedInstruction CurrentInstruction { get; internal set; }

        /// <summary>
        /// Builds a snapshot for display. IP is taken from the base-class PC cast to ushort, so any
        /// bits above 16 are dropped, and the flag letters come from CalculateFlagsAsString.
        /// </summary>
        public override Common.CPU.RegisterInfo GetRegisterInfo()
        {
            Common.CPU.RegisterInfo ri = new Common.CPU.RegisterInfo();
            ri.Flags = CalculateFlagsAsString();
            ri.AddRegister(new Common.CPU.RegisterDetail("IP", (ushort)PC));
            ri.AddRegister(new Common.CPU.RegisterDetail("AX", AX));
            ri.AddRegister(new Common.CPU.RegisterDetail("BX", BX));
            ri.AddRegister(new Common.CPU.RegisterDetail("CX", CX));
            ri.AddRegister(new Common.CPU.RegisterDetail("DX", DX));
            ri.AddRegister(new Common.CPU.RegisterDetail("SI", SI));
            ri.AddRegister(new Common.CPU.RegisterDetail("DI", DI));
            ri.AddRegister(new Common.CPU.RegisterDetail("BP", BP));
            ri.AddRegister(new Common.CPU.RegisterDetail("SP", SP));
            ri.AddRegister(new Common.CPU.RegisterDetail("CS", CS));
            ri.AddRegister(new Common.CPU.RegisterDetail("DS", DS));
            ri.AddRegister(new Common.CPU.RegisterDetail("ES", ES));
            ri.AddRegister(new Common.CPU.RegisterDetail("SS", SS));
            return ri;
        }

        /// <summary>
        /// StoredValue resets to -1, while the other scratch values reset to zero, null or empty.
        /// </summary>
        public void ClearExecutingTempRegs()
        {
            CurrentInstruction = null;
            AddressRelative = 0;
            FetchedValue = 0;
            FetchedName = String.Empty;
            StoredValue = -1;
        }

        /// <summary>
        /// Zeroes the general, index and pointer registers, DS, ES, SS and IP, and sets CS to
        /// 0xFFFF. It then clears all nine flags and resets the base-class PC, IRQ flags, cycle
        /// count, and crashed and stopped states.
        /// </summary>
        public void ResetRegs()
        {
            AX = 0;
            BX = 0;
            CX = 0;
            DX = 0;
            SI = 0;
            DI = 0;
            BP = 0;
            SP = 0;

            //https://en.wikipedia.org/wiki/X86_memory_segmentation
            CS = 0xFFFF; // default Boot JMP Location segment
            DS = 0x0000;
            ES = 0x0000;
            SS = 0x0000;
            IP = 0x0000;

            setFlags(0); // Flags are all cleared

            PC = 0;
            ClearAllIrqFlags();
            Cycles = 0;
            Crashed = false;
            CpuStopped = false;

            ClearExecutingTempRegs();
        }

    }
}
