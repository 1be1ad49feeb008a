using System;
using Emulated.HW.Common.SCSI;
using Emulated.HW.Memory;
using Emulated.HW.NCR.SCSI.NCR5386;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    /// <summary>
    /// Emulated ND-100 bus SCSI controller: bus registers either hold local DMA state or pass
    /// straight through to an emulated NCR 5386 chip, and chip interrupts are gated by the
    /// controller's own enable bit.
    /// </summary>
    public class NDBusDiscControllerSCSI : NDBusDeviceBase
    {
        /* This ND-250 defined the 1024 bytes as a sector, where the NCR5386 uses 512 byte per sector
         * To complicate this, the ND100 has no block mode DMA that could `override` the bus, so each
         * byte going to and from the device must be DMA handled and flow control implemented via the
         * waiting state client variables.
         * ----------------------------------------
         * To EASIER the read/write DMA flow, the driver could define a Sector or Buffer (building block) size 
         * of more than one single byte. This could speed up the DMA transfer to a more effective block transport mode
         */
        private const int DataBufferSize = 1024;
        private NCR5386SCSI ncr5386;
        private SCSIBus scsi_bus;
        private SCSIHDD hdd1;
        private long bootPosition;

        private Registers regs = new Registers();
        private readonly int BUFFER_MAX = DataBufferSize - 1;

        public NDBusDiscControllerSCSI(byte thumbwheel, byte maxunits = 8) : base("SCSI Bus", maxunits)
        {

            // Only the low two thumbwheel bits pick the bus slot, so 0x00, 0x04, 0x08 and 0x0C all
            // land on the same base address and ident code; any value above 0x0F throws.
            switch (thumbwheel)
            {
                case 0x00:
                case 0x04:
                case 0x08:
                case 0x0C:
                    this.NDBusAddressBase = Numeric.ParseIntValue("144300"); // ND-60.106.03/UD-1401-30M.0.0590ba44
                    this.IdentCode = (ushort)Numeric.ParseIntValue("140440");
                    this.SetMemoryName($"SCSI Bus 1. TW2=0x{thumbwheel:x2}");
                    break;
                case 0x1:
                case 0x5:
                case 0x9:
                case 0xD:
                    this.NDBusAddressBase = Numeric.ParseIntValue("144400"); // ND-60.158.01_REV.D/DYNATEM ADDR_SKIS.3ee1175a
                    this.IdentCode = (ushort)Numeric.ParseIntValue("140441");
                    this.SetMemoryName($"SCSI Bus 2. TW2=0x{thumbwheel:x2}");
                    break;
                case 0x2:
                case 0x6:
                case 0xA:
                case 0xE:
                    this.NDBusAddressBase = Numeric.ParseIntValue("144500"); // ND-60.106.03/UD-1401-30M.0.0590ba44
                    this.IdentCode = (ushort)Numeric.ParseIntValue("140442");
                    this.SetMemoryName($"SCSI Bus 3. TW2=0x{thumbwheel:x2}");
                    break;
                case 0x3:
                case 0x7:
                case 0xB:
                case 0xF:
                    this.NDBusAddressBase = Numeric.ParseIntValue("144600"); // ND-60.158.01_REV.D/DYNATEM ADDR_SKIS.3ee1175a
                    this.IdentCode = (ushort)Numeric.ParseIntValue("140443");
                    this.SetMemoryName($"SCSI Bus 4. TW2=0x{thumbwheel:x2}");
                    break;
                default:
                    // MemoryName has not been set on this path yet, so the message shows whatever
                    // the base class had before SetMemoryName.
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {this.MemoryName}");
            }
            // The controller is always SCSI ID 7; this must be set before the NCR 5386 is built,
            // because the chip receives regs.TW1 as a value at construction.
            this.SetSCSIIdNumber(7); // Controller ID
            scsi_bus = new SCSIBus();
            // The drive (ID 0) reads the image attached to unit 0.
            hdd1 = new SCSIHDD(scsi_bus, 0);
            this.ncr5386 = new NCR5386SCSI(scsi_bus, regs.TW1);
            this.ncr5386.OnInterrupt += this.Ncr5386_OnInterrupt;
            // 0x3F covers offsets 0x00 to 0x3F, which spans the highest register, WTCL at 0x3D.
            this.NDBusAddressLength = 0x3F; // 63
            this.InterruptLevel = 11;
        }

        private void Ncr5386_OnInterrupt(byte intr)
        {
            // Any interrupt code other than 1 clears the pending flag, so the chip can both raise
            // and drop the line through this handler.
            this.regs.InterruptFromNCR5386 = (intr == 1);
            // The bus interrupt follows the chip only while the driver has interrupts enabled; the
            // pending flag is still kept so the status register shows it.
            this.SetInterruptStatus(this.regs.InterruptFromNCR5386 && this.regs.interruptEnabled);
        }

        public void SetSCSIIdNumber(ushort tw1)
        {
            regs.TW1 = tw1;
        }

        public override void Reset()
        {
            regs.Clear();
            ncr5386.DeviceReset();
        }

        internal override ushort IDENT(ushort level)
        {
            // Reading the ident code acknowledges the interrupt by disabling further ones until
            // the driver writes the control word again.
            regs.interruptEnabled = false;
            return base.IDENT(level);
        }

        public override void Clock(InterruptInfo ii)
        {
            // The base device runs before the SCSI bus so that queued I/O delays complete before
            // bus phases advance in the same tick.
            base.Clock(ii);
            scsi_bus.Clock();
        }

        /// <summary>
        /// ND-60.158.01_REV.D/DYNATEM ADDR_SKIS p. 42 Address selection logic, NDBus To SCSI HW
        /// EXITCODE = Suffixes (+1 for alignment to word read/write addresses 
        /// 0x00 = 0x01 = Read ND Address register LSB - Write ND register LSB etc
        /// 0x02 = 0x03 = Read write data register spewcifying the actual data for the SCSI HW control subsystem
        ///               NCR 5386 Base address is 0x8c
        ///               Write Control register 
        /// ND-60.158.01-REV_A Pink_SKSI_Interface_Disk_And_HSD_Tape_Controller_1979.pdf page 17
        /// </summary>
        public override ushort Read(int address)
        {
            // Each bus offset maps directly onto the Register enum, so an offset not listed there
            // falls through the switch and reads as 0.
            Register reg = (Register)address;
            ushort result = 0;

            switch (reg)
            {
                case Register.RLMAR: //38xx -> 22xx 
                    result = regs.MemoryAddressLSB;
                    // In test mode every LSB read advances the 24-bit memory address, so repeated
                    // reads walk through memory.
                    if (regs.testMode)
                        regs.IncrementMarRegister();
                    break;
                case Register.REDAT: // Read write data register
                    result = regs.ReadWriteData;
                    break;
                case Register.RSTAU: // Status register follows the REGISTER order
                    // Bits not set here (0x0010, 0x0080, 0x0800, 0x8000) always read as 0 but are
                    // still decoded in the log text below.
                    if (regs.interruptEnabled)
                        result |= 0x0001;
                    if (regs.active)
                        result |= 0x0004;
                    if (regs.readyForTransfer)
                        result |= 0x0008;
                    if (regs.resetOnSCSIBus)
                        result |= 0x0020;
                    if (ncr5386.ChipDisabled())
                        result |= 0x0040;
                    if (regs.DataRequestFromNCR5386)
                        result |= 0x0100; //BR1L
                    if (regs.InterruptFromNCR5386)
                        result |= 0x0200; //INT
                    if (regs.DataAcknowledgeToNCR5386)
                        result |= 0x0400; //BA1L
                    if (regs.SCSI_BSY)
                        result |= 0x1000;
                    if (regs.SCSI_REQ)
                        result |= 0x2000;
                    if (regs.SCSI_ACK)
                        result |= 0x4000;

                    // The string is built only for the log and does not change the returned value.
                    string rr = "";
                    if ((result & 0x0001) != 0) rr += "[Interrupt Enabled] ";
                    if ((result & 0x0004) != 0) rr += "[Active] ";
                    if ((result & 0x0008) != 0) rr += "[Ready For Transfer] ";
                    if ((result & 0x0010) != 0) rr += "[Hardware Error] ";
                    if ((result & 0x0020) != 0) rr += "[Reset on SCSI bus] ";
                    if ((result & 0x0040) != 0) rr += "[NCR 5386 disabled] ";
                    if ((result & 0x0080) != 0) rr += "[Single ended SCSI driver selected] ";
                    if ((result & 0x0100) != 0) rr += "[Data request from NCR 5386] ";
                    if ((result & 0x0200) != 0) rr += "[Interrupt from NCR 5386] ";
                    if ((result & 0x0400) != 0) rr += "[Data acknowledge to NCR 5386] ";
                    if ((result & 0x0800) != 0) rr += "[BERROR (ND-100 Bus DMA error) ";
                    if ((result & 0x1000) != 0) rr += "[BSY from the SCSI bus] ";
                    if ((result & 0x2000) != 0) rr += "[REQ from the SCSI bus] ";
                    if ((result & 0x4000) != 0) rr += "[ACK from the SCSI bus] ";
                    if ((result & 0x8000) != 0) rr += "[Differential SCSI receivers selected] ";
                    this.Log("Reading StatusRegister = " + rr);
                    break;
                case Register.RHMAR:
                    result = regs.MemoryAddressMSB;
                    break;
                case Register.RXWC_HI:
                    result = regs.ExternalWordcountMSB;
                    break;
                case Register.RXWC:
                    result = regs.ExternalWordcountLSB;
                    break;
                case Register.RNDAT:
                    // The chip register index is taken as the bus offset minus 0x20, halved; for
                    // example RTCL at 0x3C gives (0x3C-0x20)/2 = 14.
                    result = (ushort)ncr5386.Read(0);
                    break;
                case Register.RNCOM:
                    result = (ushort)ncr5386.Read(1);
                    break;
                case Register.RNCNT:
                    result = (ushort)ncr5386.Read(2);
                    break;
                case Register.RDESI:
                    result = (ushort)ncr5386.Read(3);
                    break;
                case Register.RAUXS:
                    result = (ushort)ncr5386.Read(4);
                    break;
                case Register.ROIDN:
                    result = (ushort)ncr5386.Read(5);
                    break;
                case Register.RITRG:
                    result = (ushort)ncr5386.Read(6);
                    // Reading this chip register also clears the local pending interrupt, which
                    // sets status bit 0x0200 back to 0.
                    regs.InterruptFromNCR5386 = false;
                    break;
                case Register.RSOUI:
                    result = (ushort)ncr5386.Read(7);
                    break;
                case Register.RDIST:
                    result = (ushort)ncr5386.Read(9);
                    break;
                case Register.RTCM:
                    result = (ushort)ncr5386.Read(12);
                    break;
                case Register.RTC2:
                    result = (ushort)ncr5386.Read(13);
                    break;
                case Register.RTCL:
                    result = (ushort)ncr5386.Read(14);
                    break;
            }
            Logger.Log($"{MemoryName}: Read from {reg} value {Numeric.Num2Str(result)}");
            return result;
        }

        public override void Write(int address, ushort value)
        {
            // Writes use odd offsets, one above the matching read register.
            Register reg = (Register)address;
            Logger.Log($"{MemoryName}: Write to {reg} value {Numeric.Num2Str(value)}");
            switch (reg)
            {
                case Register.WLMAR:
                    regs.MemoryAddressLSB = value;
                    break;
                case Register.WRDAT:
                    // This write loads ReadWriteData, which test mode DMA writes send to memory
                    // and REDAT reads back.
                    regs.ReadWriteData = value;
                    break;
                case Register.WCONT: //Differs from 60166 (ND-250) where after a write word 2 is loaded with a skew 
                    string wwm = "";
                    if ((value & 0x0001) != 0) wwm += "[Enabled Interrupt] ";
                    if ((value & 0x0004) != 0) wwm += "[Active] ";
                    if ((value & 0x0008) != 0) wwm += "[Test mode] ";
                    if ((value & 0x0010) != 0) wwm += "[Device clear] ";
                    if ((value & 0x0020) != 0) wwm += "[ND-100 DMA enable] ";
                    if ((value & 0x0040) != 0) wwm += "[Write ND-100 Memory] ";
                    if ((value & 0x0400) != 0) wwm += "[Reset SCSI to bus] ";
                    Log($"Writing ControlWord 0x{value:X4}=> {wwm}");

                    // Each write replaces every mode flag, so a bit left clear in a later write
                    // turns that mode off.
                    regs.interruptEnabled = (value & 0x0001) != 0;
                    regs.active = (value & 0x0004) != 0;
                    regs.testMode = (value & 0x0008) != 0;
                    regs.DMAEnable = (value & 0x0020) != 0;
                    regs.WriteNDMemory = (value & 0x0040) != 0;
                    // Test mode runs exactly one word transfer for each control word write, at the
                    // address held in the registers at that moment.
                    if (regs.testMode)
                    {
                        Log($"Executing DMA in TEST mode. DMA Enabled = {regs.DMAEnable}");
                        // The MSB only ever holds 8 bits (see WHMAR and IncrementMarRegister), so
                        // the address is at most 24 bits; for example MSB 0x01 and LSB 0x2345 give
                        // 0x012345.
                        UInt32 dmaAddress = (UInt32)((regs.MemoryAddressMSB << 16) | regs.MemoryAddressLSB);
                        if (regs.WriteNDMemory)
                        {
                            var data = regs.ReadWriteData;
                            Log("DMA Write to " + Numeric.Num2Str(dmaAddress) + " value " + Numeric.Num2Str(data));
                            DMAWrite(dmaAddress, data);
                        }
                        else
                        {
                            regs.ReadWriteData = (ushort)DMARead(dmaAddress);
                            Log("DMA Read from " + Numeric.Num2Str(dmaAddress) + " value " + Numeric.Num2Str(regs.ReadWriteData));
                        }
                    }

                    // Device clear runs after the test-mode transfer, so a control word with both
                    // bits set transfers at the old address and then zeroes it.
                    if ((value & 0x0010) != 0) // Clear device
                    {
                        regs.MemoryAddressLSB = 0;
                        regs.MemoryAddressMSB = 0;
                        regs.readyForTransfer = true;
                    }
                    // This flag is reloaded on every control write, so status bit 0x0020 reports
                    // only the most recent control word.
                    regs.resetOnSCSIBus = (value & 0x0400 /*1024*/) != 0;
                    if (regs.resetOnSCSIBus)
                    {
                        this.ncr5386.InitiateResetSCSIBus();
                        regs.readyForTransfer = true;
                    }
                    // Go takes priority: while active, the immediate interrupt is skipped and
                    // completion comes from ReadEnd after the queued delay.
                    if (regs.active)
                        this.ExecuteGo();
                    else if (regs.interruptEnabled && regs.readyForTransfer)
                        SetInterruptStatus(true);
                    break;
                case Register.WHMAR:
                    // Only 8 address bits are kept; higher bits in the written value are dropped.
                    regs.MemoryAddressMSB = (ushort)(value & 0xff);
                    break;
                case Register.WNDAT:
                    ncr5386.Write(0, (byte)value);
                    break;
                case Register.WNCOM:
                    ncr5386.Write(1, (byte)value);
                    break;
                case Register.WNCNT:
                    ncr5386.Write(2, (byte)value);
                    break;
                case Register.WDESI:
                    ncr5386.Write(3, (byte)value);
                    break;
                case Register.WAUXS:
                    ncr5386.Write(4, (byte)value);
                    break;
                case Register.WOIDN:
                    ncr5386.Write(5, (byte)value);
                    break;
                case Register.WTCM:
                    ncr5386.Write(12, (byte)value);
                    break;
                case Register.WTC2:
                    ncr5386.Write(13, (byte)value);
                    break;
                case Register.WTCL:
                    ncr5386.Write(14, (byte)value);
                    break;
            }
        }

        public override bool AttachFile(byte unit, string fileName, bool cache = true, bool read_only = true, byte[]? data = null)
        {
            bool attached = base.AttachFile(unit, fileName, cache, read_only, data);
            if (unit == 0)
                hdd1.Image = GetIODevice(unit);
            return attached;
        }

        /// <summary>
        /// The bootstrap is read through the SCSI target: each word comes from a READ(6) of the
        /// block that holds it.
        /// </summary>
        public override bool StreamSeek(byte unit, long file_pos, bool extend_file = false)
        {
            bootPosition = file_pos;
            return unit == 0 && hdd1.Image != null;
        }

        public override int StreamReadWord(byte unit)
        {
            long block = bootPosition / SCSIHDD.BlockSize;
            byte[] read6 = { (byte)SCSICommands.SC_READ_6, (byte)((block >> 16) & 0x1F), (byte)(block >> 8), (byte)block, 1, 0 };
            if (unit != 0 || !hdd1.ExecuteCommand(read6))
                return -1;
            int offset = (int)(bootPosition % SCSIHDD.BlockSize);
            bootPosition += 2;
            return (hdd1.Data[offset] << 8) | hdd1.Data[offset + 1];
        }

        private void ResetSCSIBus()
        {
            ncr5386.InitiateResetSCSIBus();
        }

        private void ExecuteGo()
        {
            // After IODELAY_HDD the queue calls ReadEnd with drive 0, and ReadEnd's result decides
            // whether the interrupt is raised.
            this.QueueIODelay(IODELAY_HDD, this.ReadEnd, 0, InterruptLevel);
        }
        /// <summary>
        /// Completion marks the controller ready and idle. It requests an interrupt only if
        /// interrupts were enabled and the chip has one pending, and either way interrupts end up
        /// disabled.
        /// </summary>
        internal bool ReadEnd(int drive)
        {
            regs.readyForTransfer = true;
            regs.active = false;
            if (regs.interruptEnabled)
            {
                regs.interruptEnabled = false;
                if (regs.InterruptFromNCR5386)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when the byte has an even number of set bits, for example 0x03 (two bits)
        /// gives true and 0x07 gives false.
        /// </summary>
        internal bool CheckParityEven(byte data)
        {
            int bitCount = 0;
            for (int bitI = 0; bitI < 8; bitI++)
                if ((data & (1 << bitI)) != 0)
                    bitCount++;
            return ((bitCount % 2) == 0);
        }

        internal enum Register
        {
            RLMAR = 0x00,// SCSI Device Read Local Memory Address
            WLMAR = 0x01, // SCSI Device Write Local Memory Address
            REDAT = 0x02, // Read External Data Register
            WRDAT = 0x03, // Write External Data Register
            RSTAU = 0x04, // Status Read Register
            WCONT = 0x05, // SCSI Device Write Control Word
            RHMAR = 0x06, // SCSI Device Read Host Memory Address
            WHMAR = 0x07, // SCSI Device Write Host Memory Address
            RXWC_HI = 0x08, // Read External Word Counter Hi
            NOT_USED_09 = 0x09,
            RXWC = 0x0A, // Read External Word Counter
            RNDAT = 0x20, // 		SCSI Device Read Normal Mode DATA Register
            WNDAT = 0x21, // 		SCSI Device Write Normal Mode DATA Register
            RNCOM = 0x22, // 		SCSI Device Read Normal Mode COM Register
            WNCOM = 0x23, // 		SCSI Device Write Normal Mode COM Register
            RNCNT = 0x24, // 		SCSI Device Read Normal Mode Control  Reg
            WNCNT = 0x25, // 		SCSI Device Write Normal Mode Control Reg
            RDESI = 0x26, // 		SCSI Device Read DEsignate Mode Select Reg
            WDESI = 0x27, // 		SCSI Device Write DESignate  Mode Select Reg
            RAUXS = 0x28, // 		SCSI Device Read Auxillary Status Register
            WAUXS = 0x29, // 		SCSI Device Write Auxillary Status Register
            ROIDN = 0x2A, // 		SCSI Device Read Own ID Register
            WOIDN = 0x2B, // 		SCSI Device Write Own ID Register
            RITRG = 0x2C, // 		SCSI Device Read Initiator to Target Register
            NOT_USED_2D = 0x2D,
            RSOUI = 0x2E, // 		SCSI Device Read Software Reset
            RDIST = 0x32, // 		SCSI Device Read Ditributor Status
            RTCM = 0x38, // 		SCSI Device Read Timeout Control M (Middle)
            WTCM = 0x39, // 		SCSI Device Write Timeout Control M (Middle)
            RTC2 = 0x3A, // 		SCSI Device Read Timeout Counter H (High)
            WTC2 = 0x3B, // 		SCSI Device Write Timeout Counter H (High)
            RTCL = 0x3C, // 		SCSI Device Read Timeout Counter L (Low)
            WTCL = 0x3D, // 		SCSI Device Write Timeout Counter L (Low)
        }

        private class Registers
        {
            internal ushort TW1;
            public ushort MemoryAddressLSB;
            public ushort MemoryAddressMSB;
            internal ushort ReadWriteData;
            internal bool interruptEnabled;
            internal bool active;
            internal bool testMode;
            internal bool readyForTransfer;
            internal bool resetOnSCSIBus;
            internal bool DataRequestFromNCR5386;
            internal bool InterruptFromNCR5386;
            internal bool DataAcknowledgeToNCR5386;
            internal bool DMAEnable;
            internal bool WriteNDMemory;
            internal ushort ExternalWordcountMSB;
            internal ushort ExternalWordcountLSB;
            internal bool ProgrammedIDMode;
            internal byte OwnIDDestinationID;
            internal bool PassParityOption;
            internal bool OwnIDRegisterWritten;
            internal bool SCSI_ATN;
            internal bool SCSI_BSY;
            internal bool SCSI_REQ;
            internal bool SCSI_ACK;
            /// <summary>
            /// Increments as one 24-bit counter, so a carry out of the LSB moves into the MSB and
            /// 0xFFFFFF wraps to 0.
            /// </summary>
            internal void IncrementMarRegister()
            {
                int address = (this.MemoryAddressMSB << 16) | this.MemoryAddressLSB;
                address++;
                this.MemoryAddressLSB= (ushort)(address & 0xffff);
                this.MemoryAddressMSB = (ushort)((address >> 16) & 0xff);
            }
            public Registers()
            {
                this.Clear();
            }

            /// <summary>
            /// TW1, resetOnSCSIBus, the request and acknowledge flags, and the SCSI line bits are
            /// not cleared here, so the controller ID survives Reset.
            /// </summary>
            internal void Clear()
            {
                this.MemoryAddressLSB = 0;
                this.MemoryAddressMSB = 0;
                this.ReadWriteData = 0;
                this.interruptEnabled = false;
                this.active = false;
                this.testMode = false;
                this.readyForTransfer = false;
                DMAEnable = false;
                WriteNDMemory = false;
                InterruptFromNCR5386 = false;
                ExternalWordcountLSB = 0;
                ExternalWordcountMSB = 0;
                OwnIDDestinationID = 0;
                ProgrammedIDMode = false;
                PassParityOption = false;
                OwnIDRegisterWritten = false;
            }

        }
    }
}
