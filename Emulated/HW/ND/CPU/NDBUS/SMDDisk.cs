/*
 * Holds the state of an SMD disk controller and its drives. SMDDisk carries one drive's geometry
 * and ready flags. ControllerRegs owns an array of them, one per unit, built at construction with
 * a common disk type, along with the controller's enable bits, error flags, transfer registers and
 * flip-flops. SetSelectedUnit turns a unit number into selectedDisk, and ReadStatusRegister packs
 * the flags and the selected drive's state into one 16-bit word. The controller type given to the
 * constructor fixes which flip-flop features are reported as present.
 */
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    internal class SMDDisk
    {
        internal enum DiskType
        {
            Disk_38_MB,
            Disk_75_MB,
            Disk_150_MB,
            Disk_288_MB,
            Disk_474_MB,
            Disk_515_MB,
            Disk_825_MB
        }
        internal bool diskUnitNotReady;
        internal bool onCylinder;
        internal bool diskIsWriteProtected;
        internal int bytesPrSector;
        internal int headsPrCylinder;
        internal int sectorsPrTrack;
        internal int maxCylinders;
        internal int MAX_WORDCOUNT;
        public SMDDisk()
        {
            // The defaults match the 38 MB geometry: 5 heads x 18 sectors x 411 cylinders x 1024
            // bytes is 37,877,760 bytes.
            bytesPrSector = 1024;
            headsPrCylinder = 5;
            sectorsPrTrack = 18;
            maxCylinders = 411;
            MAX_WORDCOUNT = 4095; // 2^12- 1 the wordcounter is 12 bit
        }
        /// <summary>
        /// Changes heads, sectors and cylinders only; bytesPrSector stays at 1024 and the ready,
        /// cylinder and protect flags are untouched. A value outside the seven cases leaves the
        /// geometry as it was.
        /// </summary>
        public void SetDiskType(DiskType dt)
        {
            switch (dt)
            {
                case DiskType.Disk_38_MB:
                    this.headsPrCylinder = 5;
                    this.sectorsPrTrack = 18;
                    this.maxCylinders = 411;
                    break;
                case DiskType.Disk_75_MB:
                    this.headsPrCylinder = 5;
                    this.sectorsPrTrack = 18;
                    this.maxCylinders = 823;
                    break;
                case DiskType.Disk_150_MB:
                    this.headsPrCylinder = 10;
                    this.sectorsPrTrack = 18;
                    this.maxCylinders = 823;
                    break;
                case DiskType.Disk_288_MB:
                    this.headsPrCylinder = 19;
                    this.sectorsPrTrack = 18;
                    this.maxCylinders = 823;
                    break;
                case DiskType.Disk_474_MB:
                    this.headsPrCylinder = 20;
                    this.sectorsPrTrack = 24;
                    this.maxCylinders = 842;
                    break;
                case DiskType.Disk_515_MB:
                    this.headsPrCylinder = 24;
                    this.sectorsPrTrack = 26;
                    this.maxCylinders = 711;
                    break;
                case DiskType.Disk_825_MB:
                    this.headsPrCylinder = 16;
                    this.sectorsPrTrack = 44;
                    this.maxCylinders = 1024;
                    break;
            }
        }
    }
    internal class ControllerRegs
    {
        internal ControllerType controllerType = ControllerType.ECC_DISC_CONTR;
        internal bool interruptEnabled;
        internal bool errorInterruptEnabled;
        internal bool active;
        internal bool testMode;
        internal bool marginalRecovery;
        internal bool readyForTransfer;
        internal byte selectedUnit;
        internal int blockAddressI;
        internal int blockAddressII;
        internal ushort coreAddress;
        internal ushort coreAddressHiBits;
        internal ushort wordCounter;
        internal ushort wordCounterHI;
        internal ushort eccControl;
        internal ushort eccControlHI;
        internal ushort eccPatternRegister;
        internal ushort eccCount;

        internal bool hardwareError;
        internal bool illegalLoad;
        internal bool timeOut;
        internal bool comparerError;
        internal bool addressMismatch;
        internal bool writeProtectError;
        internal bool seekError;

        internal int seekCompleteBits;

        internal bool wcwFlipFlop;
        internal bool wcrFlipFlop;
        internal bool wcEccwFlipFlop;
        internal bool mawFlipFlop;
        internal bool marFlipFlop;
        internal bool CWRBit;
        internal DeviceOperation deviceOperation;

        /// <summary>
        /// One entry per unit, with the index equal to the unit number; the length is the maxunits
        /// passed to the constructor.
        /// </summary>
        internal SMDDisk[] disks;
        /// <summary>
        /// Null when no unit is selected or the selected number has no drive.
        /// </summary>
        internal SMDDisk selectedDisk;
        public enum DeviceOperation
        {
            ReadTransfer,
            WriteTransfer,
            ReadParityTransfer,
            CompareTransfer,
            InitiateSeek,
            WriteFormat,
            SeekCompleteSearch,
            ReturnToZeroSeek,
            RunECCOperation,
            SelectRelease,
        }

        internal void ClearErrors()
        {
            hardwareError = false;
            illegalLoad = false;
            timeOut = false;
            comparerError = false;
            addressMismatch = false;
            writeProtectError = false;
            seekError = false;
        }

        /// <summary>
        /// CWRBit is not among these flip-flops and keeps its value.
        /// </summary>
        internal void ClearFlipFlops()
        {
            wcwFlipFlop = false;
            wcEccwFlipFlop = false;
            wcrFlipFlop = false;
            mawFlipFlop = false;
            marFlipFlop = false;
        }
        /// <summary>
        /// Leaves active, testMode, the address, word-count and ECC registers and selectedUnit as
        /// they were. With selectedDisk null, the status word reports not ready (0x2000) until a
        /// unit is selected again.
        /// </summary>
        internal void Reset()
        {
            this.interruptEnabled = false;
            this.errorInterruptEnabled = false;
            this.readyForTransfer = false;
            this.ClearErrors();
            this.ClearFlipFlops();
            this.selectedDisk = null;
        }
        /// <summary>
        /// Bit 0 is interrupt enable, bit 1 error interrupt enable, bit 2 active, bit 3 ready for
        /// transfer, bit 8 address mismatch, bit 10 compare error, bit 14 on cylinder and bit 15
        /// CWRBit. Example: interrupts enabled, ready, and a selected unit on cylinder give 0x0001
        /// | 0x0008 | 0x4000 = 0x4009.
        /// </summary>
        internal ushort ReadStatusRegister()
        {
            ushort status = 0;
            if (interruptEnabled)
                status |= 0x0001;
            if (errorInterruptEnabled)
                status |= 0x0002;
            if (active)
                status |= 0x0004;
            if (readyForTransfer)
                status |= 0x0008;
            if (hardwareError)
                status |= 0x0010;
            if (illegalLoad)
                status |= 0x0020;
            if (timeOut)
                status |= 0x0040;
            if (hardwareError)
                status |= 0x0080;
            if (addressMismatch)
                status |= 0x0100;
            if (comparerError)
                status |= 0x0400;
            // With no selected drive, bit 13 (not ready) is set; otherwise bits 13 and 14 come
            // from that drive's own flags.
            if (selectedDisk != null)
            {
                if (selectedDisk.diskUnitNotReady)
                    status |= 0x2000;
                if (selectedDisk.onCylinder)
                    status |= 0x4000;
            }
            else
                status |= 0x2000;

            if (CWRBit)
                status |= 0x8000;
            return status;
        }
        /// <summary>
        /// Every unit gets its own SMDDisk of the same default type, so a unit can later be given
        /// another type through GetDisk and SetDiskType. A maxunits of 0 gives an empty array, and
        /// then every selection leaves selectedDisk null.
        /// </summary>
        public ControllerRegs(ControllerType type, int maxunits, SMDDisk.DiskType defaultDiskType = SMDDisk.DiskType.Disk_38_MB)
        {
            this.controllerType = type;
            this.disks = new SMDDisk[maxunits];
            for (int I = 0; I < maxunits; I++)
            {
                this.disks[I] = new SMDDisk();
                this.disks[I].SetDiskType(defaultDiskType);
            }
            this.UpdateConfigForController();
        }
        /// <summary>
        /// Negative or too-large unit numbers give null rather than throwing.
        /// </summary>
        public SMDDisk GetDisk(int unit)
        {
            if ((unit >= 0) && (unit < this.disks.Length))
                return this.disks[unit];
            else
                return null;
        }

        /// <summary>
        /// selectedUnit keeps the requested number even when it is out of range, while selectedDisk
        /// is cleared first so an earlier drive never stays selected. For example, with four
        /// drives, unit 5 leaves selectedDisk null.
        /// </summary>
        internal void SetSelectedUnit(byte unit)
        {
            this.selectedDisk = null;
            this.selectedUnit = unit;
            if (selectedUnit < disks.Length)
                this.selectedDisk = disks[selectedUnit];
        }
        public bool HAVE_COREMEMORY_FLIPFLOP { get; private set; }
        public bool HAVE_WORDCOUNTRER_FLIPFLOP { get; private set; }
        public bool HAVE_MEMORYADDRESS_FLIPFLOP { get; private set; }
        public bool HAVE_ECC_FLIPFLOP { get; private set; }

        /// <summary>
        /// BIG_DISC_CONTR and ECC_DISC_CONTR report none of the four flip-flop features, and the
        /// two SMD controllers report all four; any other type leaves them at their default false.
        /// </summary>
        private void UpdateConfigForController()
        {
            switch (this.controllerType)
            {
                case ControllerType.BIG_DISC_CONTR:
                    HAVE_COREMEMORY_FLIPFLOP = false;
                    HAVE_WORDCOUNTRER_FLIPFLOP = false;
                    HAVE_MEMORYADDRESS_FLIPFLOP = false;
                    HAVE_ECC_FLIPFLOP = false;
                    break;
                case ControllerType.ECC_DISC_CONTR:
                    HAVE_COREMEMORY_FLIPFLOP = false;
                    HAVE_WORDCOUNTRER_FLIPFLOP = false;
                    HAVE_MEMORYADDRESS_FLIPFLOP = false;
                    HAVE_ECC_FLIPFLOP = false;
                    break;
                case ControllerType.SMD_10MHZ_CONTR:
                case ControllerType.SMD_15MHZ_CONTR:
                    HAVE_COREMEMORY_FLIPFLOP = true;
                    HAVE_WORDCOUNTRER_FLIPFLOP = true;
                    HAVE_MEMORYADDRESS_FLIPFLOP = true;
                    HAVE_ECC_FLIPFLOP = true;
                    break;
            }
        }
    }
}
