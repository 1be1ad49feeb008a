/*
 * Emulates the register set of an HDLC interface on the ND bus. The CPU reads and writes word
 * registers by offset, and the values are kept in a private Registers object. Read builds a status
 * word from the stored transmit flags or returns a stored register. Write decodes control words
 * into flags and fields and logs them. Reset and the device clear bit of the DMA command both go
 * through Registers.Clear. The constructor needs a thumbwheel of 1 to 5, which fixes the bus
 * address base and the ident code.
 */
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS {
    /// <summary>
    /// Register handling only: reads and writes are logged, and no data is sent or received.
    /// </summary>
    public class NDBusHDLC : NDBusDeviceBase {
        /// <summary>
        /// One Registers instance lives as long as the device; Reset and device clear call into it
        /// rather than replacing it.
        /// </summary>
        Registers regs = new Registers();
        
        
        public NDBusHDLC(byte thumbwheel, byte maxunits = 1) : base("HDLC DATA PIO", maxunits) {
            // Thumbwheel 1 to 5 gives addresses 01640 to 01740 in steps of 020 and ident codes
            // 0150 to 0154; for example, 3 gives 01700 and 0152. Any other value, 0 included,
            // throws.
            switch (thumbwheel) {
                case 1:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01640");
                    this.IdentCode = (ushort)Numeric.ParseIntValue("0150");
                    break;
                case 2:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01660");
                    this.IdentCode = (ushort)Numeric.ParseIntValue("0151");
                    break;
                case 3:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01700");
                    this.IdentCode = (ushort)Numeric.ParseIntValue("0152");
                    break;
                case 4:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01720");
                    this.IdentCode = (ushort)Numeric.ParseIntValue("0153");
                    break;
                case 5:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01740");
                    this.IdentCode = (ushort)Numeric.ParseIntValue("0154");
                    break;
                default:
                    throw new System.Exception($"Unexpected thumbwheel code {thumbwheel} in {base.MemoryName}");
            }
            // Interrupt level and address length are the same for all five settings, and 16 covers
            // the sixteen Register offsets.
            this.InterruptLevel = 12;
            this.NDBusAddressLength = 16;
            // The name uses thumbwheel + 1, so thumbwheel 1 is shown as unit 2.
            SetMemoryName("HDLC DATA PIO " + Numeric.Num2Str(thumbwheel + 1, 4, true));
        }

        public override void Reset() {
            regs.Clear();
        }

        public override ushort Read(int address) {
            // The offset is cast straight to Register, so offsets 0 to 15 each name one register.
            Register nreg = (Register)address;
            ushort val = 0;

            // Only three offsets return stored values; any other offset, including write-side ones
            // such as WritePCR, returns 0.
            switch (nreg) {
                case Register.ReadRxDR:
                    // The cast keeps only the low 16 bits of receivedData.
                    val = (ushort)regs.receivedData;
                    break;
                case Register.ReadTxSR:
                    // TxAB and TxGA both map to bit 2, so the status read cannot tell them apart.
                    if (regs.TSOM) val |= (1<<0);
                    if (regs.TEOM) val |= (1<<1);
                    if (regs.TxAB) val |= (1<<2);
                    if (regs.TxGA) val |= (1<<2);
                    // Bits 3 to 6 of this status word are never set.
                    if (regs.TxU) val |= (1<<7);
                    break;
                case Register.ReadDMAAddress:
                    val = regs.DMAAddressLO;
                    break;
                case Register.WritePCR:
                    break;
                case Register.ReadStatusRegister:
                    break;
                case Register.WriteSAR:
                    break;
                case Register.ReadCl:
                    break;
                case Register.WriteTxDr:
                    break;
            }

            // Every register read is logged, including offsets that return 0.
            Log($"Read from {nreg} value {Numeric.Num2Str(val, 4, false)}");

            return val;
        }

        public override void Write(int address, ushort value) {
            Register nreg = (Register)address;

            // The write is logged before it is decoded, so offsets the switch ignores still show
            // in the log.
            Log($"Write to {nreg} value {Numeric.Num2Str(value, 4, false)}");
            switch (nreg) {
                case Register.WritePCR:
                    // Bits 0..2 pick the CRC mode; bits 3..7 are single flags.
                    regs.CrcSel = value & 0x07;
                    regs.IdleMode = (value & (1 << 3)) != 0;
                    regs.SelAMode = (value & (1 << 4)) != 0;
                    regs.StripGo = (value & (1 << 5)) != 0;
                    regs.ProtoSelect = (value & (1 << 6)) != 0;
                    regs.AllPartiesAddress = (value & (1 << 7)) != 0;
                    // The log text always names ProtoSelect as 0 or 1, while the other flags
                    // appear only when set.
                    string s = "";
                    s += $"CrcSel[{regs.CrcSel}] ";
                    if (regs.IdleMode) s += "[IdleMode] ";
                    if (regs.SelAMode) s += "[SelAMode] ";
                    if (regs.StripGo) s += "[StripGo] ";
                    if (regs.ProtoSelect) s += "[ProtoSelect 1] ";
                    if (!regs.ProtoSelect) s += "[ProtoSelect 0] ";
                    if (regs.AllPartiesAddress) s += "[AllPartiesAddress] ";
                    Log("Writing WritePCR = " + s);
                    break;
                case Register.WriteTxDr:
                    regs.outputData = value;
                    break;
                case Register.WriteTxCW:
                    // Each write replaces all four transmit flags that ReadTxSR reports back; TxGA
                    // is written from bit 3 here but reads back as bit 2.
                    regs.TSOM = (value & (1 << 0)) != 0;
                    regs.TEOM = (value & (1 << 1)) != 0;
                    regs.TxAB = (value & (1 << 2)) != 0;
                    regs.TxGA = (value & (1 << 3)) != 0;
                    break;
                case Register.WriteDMAAddress:
                    // Only the low address word is kept here; the bank bits come from
                    // WriteDMACommand.
                    regs.DMAAddressLO = value;
                    break;
                case Register.WriteDMACommand:
                    // Device clear runs before the command bits are stored, so the command in the
                    // same word is still kept.
                    if((value & (1<<5))!=0) {
                        Log("WriteDMACommand: DeviceClear");
                        regs.Clear();
                    }
                    // Command in bits 8..10, bank bits in bits 0..1.
                    regs.DMACommand = (DMACommands)((value >> 8) & 0x7);
                    regs.DMABankBits = value & 0x3;
                    break;
            }    
        }

        /// <summary>
        /// Passes straight to the base and changes no state of its own.
        /// </summary>
        internal override ushort IDENT(ushort level) {
            return base.IDENT(level);
        }

        /// <summary>
        /// Plain field holder shared by Read and Write; every field starts at its default of zero
        /// or false.
        /// </summary>
        private class Registers {
            internal int receivedData;
            internal int CrcSel;
            internal bool IdleMode;
            internal bool SelAMode;
            internal bool StripGo;
            internal bool ProtoSelect;
            internal bool AllPartiesAddress;
            internal int SyncAddressRegister;
            internal ushort outputData;
            internal bool TSOM;
            internal bool TEOM;
            internal bool TxAB;
            internal bool TxGA;
            internal bool TxU;
            internal ushort DMAAddressLO;
            internal DMACommands DMACommand;
            internal int DMABankBits;

            /// <summary>
            /// Reset and device clear call this; it changes no register.
            /// </summary>
            internal void Clear() {

            }
        }

        /// <summary>
        /// The order gives the offset: even offsets are reads and odd ones are writes, so each name
        /// also tells the direction.
        /// </summary>
        internal enum Register {
            ReadRxDR,           // 0000
            WritePCR,           // 0001
            ReadStatusRegister, // 0010
            WriteSAR,           // 0011
            ReadCl,             // 0100
            WriteTxDr,          // 0101
            ReadTxSR,           // 0110
            WriteTxCW,          // 0111
            ReadR10,            // 1000    - Nothing in microcode
            WriteR11,           // 1001    - Nothing in microcode
            ReadR12,            // 1010    - Nothing in microcode
            WriteR13,           // 1011    - Nothing in microcode
            ReadDMAAddress,     // 1100    - Nothing in microcode
            WriteDMAAddress,    // 1101    - Nothing in microcode
            ReadR16,            // 1110    - Nothing in microcode
            WriteDMACommand,    // 1111    - Nothing in microcode
        }
    }
}
