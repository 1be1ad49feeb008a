/*
 * Emulates a PIO floppy controller on the ND bus. The CPU moves sector data one word at a time
 * through a 1024-word circular buffer, reading and writing it with eight registers. Writing a
 * control word with any bit set in its high byte starts a drive command through ExecuteGo.
 * ExecuteGo does the transfer against the attached IODevice at once, then queues a delayed
 * completion callback (ReadEnd, SeekEnd or RecalibrateEnd) that clears busy and sets the
 * completion flags. The drive address register must be loaded first, because the sector size and
 * sectors per track it sets are used by every command to check the sector and compute the disk
 * offset. Deleted-sector marks are kept only in an in-memory table, apart from the disk image.
 */
using System;
using Emulated.HW.Common.IO;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS {
    /// <summary>
    /// Support for 2D-4 PIO floppy NDBus Interface Hardware
    /// 
    /// </summary>
    public class NDBusFloppyPIO : NDBusDeviceBase {

        /// <summary>
        /// These RSR1 flags occupy the low byte of the value returned for ReadStatusRegister1, and
        /// Read sets each one from its matching bool field on every read.
        /// </summary>
        const int RSR1_NotUsed = 1 << 0;            // RSR, RSR1 or Bit0
        const int RSR1_InterruptEnabled = 1 << 1;   // RSR, RSR1 or Bit1
        const int RSR1_DeviceBusy = 1 << 2;         // RSR, RSR1 or Bit2
        const int RSR1_DeviceReadyForTransfer = 1 << 3;     // RSR, RSR1 or Bit3
        const int RSR1_InclusiveOrBitsInReg2 = 1 << 4;      // RSR, RSR1 or Bit4
        const int RSR1_DeleteRecord = 1 << 5;       // RSR, RSR1 or Bit5
        const int RSR1_ReadWriteComplete = 1 << 6;  // RSR, RSR1 or Bit6
        const int RSR1_SeekComplete = 1 << 7;       // RSR, RSR1 or Bit7
        const int RSR1_TimeOut = 1 << 8;            // RSR, RSR1 or Bit8

        /// <summary>
        /// In the control word, the low byte holds mode flags that are evaluated on every write.
        /// Each bit from 8 to 15 selects the DriveCommand whose enum value is the bit number minus
        /// 8.
        /// </summary>
        const int WCWD_NotUsed0 = 1 << 0;   //  Bit0
        const int WCWD_EnableInterrupt = 1 << 1;    //  Bit1
        const int WCWD_Autoload = 1 << 2;           //  Bit2
        const int WCWD_TestMode = 1 << 3;           //  Bit3
        const int WCWD_DeviceClear = 1 << 4;        //  Bit4
        const int WCWD_ClearInterfaceBufferAddress = 1 << 5;    //  Bit5
        const int WCWD_EnableTimeout = 1 << 6;      //  Bit6
        const int WCWD_NotUsed7 = 1 << 7;           //  Bit7
        const int WCWD_FormatTrack = 1 << 8;        // CWD, Bit8
        const int WCWD_WriteData = 1 << 9;          // CWD, Bit9
        const int WCWD_WriteDeletedData = 1 << 10;  // CWD, Bit10
        const int WCWD_ReadID = 1 << 11;            // CWD, Bit11
        const int WCWD_ReadData = 1 << 12;          // CWD, Bit12
        const int WCWD_Seek = 1 << 13;              // CWD, Bit13
        const int WCWD_Recalibrate = 1 << 14;       // CWD, Bit14
        const int WCWD_ControlReset = 1 << 15;      // CWD, Bit15

        // A read from the STATUS2 register will return the 
        const int RSR2_DriveNotReady = 1 << 8;      // RSR, RSR2 or Bit0
        /// <summary>
        /// The RSR2 flags sit in bits 8 to 14 of the word built by CalcRSR2, so the low byte of
        /// status register 2 is always zero.
        /// </summary>
        const int RSR2_WriteProtect = 1 << 9;       // RSR, RSR2 or Bit1
        const int RSR2_NotUsed10 = 1 << 10;          // RSR, RSR2 or Bit2
        const int RSR2_SectorMissing = 1 << 11;     // RSR, RSR2 or Bit3
        const int RSR2_CRCError = 1 << 12;          // RSR, RSR2 or Bit4
        const int RSR2_NotUsed13 = 1 << 13;        // RSR, RSR2 or Bit5
        const int RSR2_DataOverrun = 1 << 14;       // RSR, RSR2 or Bit6

        /// <summary>
        /// Shared by CPU register transfers and by drive commands. Every access advances
        /// bufferPointer through the BUFFER_MAX mask, so the pointer wraps; for example, 1023 + 1
        /// becomes 0.
        /// </summary>
        ushort[] DataBuffer;
        int bufferPointer;

        const int DataBufferSize = 1024;
        /// <summary>
        /// Works as a wrap mask only because DataBufferSize is a power of two.
        /// </summary>
        private readonly int BUFFER_MAX = (DataBufferSize - 1);

        int loadDriveAddress;
        /// <summary>
        /// Set to -1 by Device Clear or by the drive-disable bit; ExecuteGo then reports drive not
        /// ready.
        /// </summary>
        int selectedDrive;
        /// <summary>
        /// A value from 0 to 3, taken from bits 14-15 of a drive address load; it chooses the
        /// sector geometry.
        /// </summary>
        int selectedFormat;
        int sector, track;
        /// <summary>
        /// When set, ReadEnd advances sector after each read or write completes.
        /// </summary>
        bool sectorAutoIncrement;
        bool interruptEnabled;
        bool testmodeEnabled;
        /// <summary>
        /// A value of 0 means the next test data read fills the high byte of the current word; 1
        /// means it fills the low byte and then advances the pointer.
        /// </summary>
        int testmodeByte;
        byte testByte;

        /// <summary>
        /// These flags make up status register 1. ExecuteGo clears the completion flags when a
        /// command starts, and the completion callbacks set them again.
        /// </summary>
        bool busy;
        bool readyForTransfer;
        bool deletedRecord;
        bool rwComplete;
        bool seekComplete;
        DriveCommand command;

        /// <summary>
        /// Both stay 0 until WriteDriveAddress loads a format. With sectors_pr_track at 0, every
        /// command is rejected as sector missing, because the sector is first forced to at least 1.
        /// </summary>
        int bytes_pr_sector;
        int sectors_pr_track;
        /// <summary>
        /// Tracks run from 0 to 76, and head stepping in WriteDriveAddress clamps to that range.
        /// </summary>
        private const int max_tracks = 77;

        /// <summary>
        /// Error flags read back through CalcRSR2. ClearAllErrorFlags resets them on Device Clear
        /// and at the start of every command.
        /// </summary>
        bool rsr2sectorMissing;
        bool rsr2FloppyWriteProtected;
        bool rsr2DriveNotReady;

        /// <summary>
        /// Refreshed from the device's read_only flag each time a command reaches a present drive.
        /// </summary>
        bool floppyIsWriteProtected = true;

        /// <summary>
        /// Indexed [sector, track]; sectors 1 to 26 and tracks 0 to 76 fit within its bounds.
        /// WriteDeletedData sets marks, WriteData and FormatTrack clear them, and ReadID and
        /// ReadData consult them.
        /// </summary>
        bool[,] DeletedSector = new bool[100, 100];

        /// <summary>
        /// Autoload copies these bytes into the data buffer one byte per word, each byte landing in
        /// the word's low byte. The table fits well within the 1024-word buffer.
        /// </summary>
        byte[] floppy_boot = {
            0xb1, 0x8d, 0x0A, 0x30, 0x30, 0x36, 0x30, 0x30, 0x30, 0x8d, 0x0A, 0xb1, 0x36, 0xb4, 0x33, 0xb1,
            0x36, 0x21, 0x0c, 0x00, 0x00, 0xb3, 0xf1, 0x00, 0xb2, 0x03, 0xd2, 0x40, 0xa8, 0x00, 0xf1, 0xff,
            0x08, 0x1b, 0x40, 0x1a, 0xa8, 0x02, 0xa8, 0x03, 0xf3, 0x31, 0xa8, 0x1a, 0x48, 0x16, 0xcc, 0x69,
            0xf1, 0x00, 0xf2, 0x03, 0xc3, 0xb0, 0x68, 0x12, 0xb2, 0x03, 0xf3, 0x32, 0xa8, 0x11, 0xcc, 0x4d,
            0x68, 0x0e, 0xb3, 0xfc, 0xf3, 0x00, 0x4c, 0x00, 0x0c, 0x00, 0xcd, 0x07, 0xcc, 0x7d, 0xb3, 0xfc,
            0xd0, 0x05, 0xd0, 0x0d, 0xa8, 0x23, 0x00, 0x00, 0x00, 0x11, 0x00, 0x05, 0x00, 0x02, 0x48, 0x1d,
            0xe8, 0xc3, 0xf2, 0x0d, 0xb8, 0x14, 0xf2, 0x0a, 0xb8, 0x12, 0xf2, 0x45, 0xb8, 0x10, 0xf2, 0x52,
            0xb8, 0x0e, 0xb8, 0x0d, 0xf2, 0x4f, 0xb8, 0x0b, 0xf2, 0x52, 0xb8, 0x09, 0xf2, 0x20, 0xb8, 0x07,
            0xcc, 0x7e, 0xb8, 0x05, 0xf2, 0x20, 0xb8, 0x03, 0xd2, 0x08, 0xa8, 0xc6, 0xe8, 0xc6, 0xfa, 0x9d,
            0xa8, 0xfe, 0xcc, 0x75, 0xe8, 0xc5, 0xcc, 0x62, 0x48, 0x04, 0xf1, 0xfb, 0x08, 0x49, 0xf1, 0x30,
            0xeb, 0x73, 0x48, 0x4e, 0xeb, 0x75, 0x00, 0x00, 0x00, 0x00, 0xeb, 0x72, 0xfa, 0x9d, 0xa8, 0xfe,
            0xfa, 0xa5, 0xa8, 0x0a, 0x08, 0x07, 0xeb, 0x74, 0xfa, 0x45, 0xa8, 0xf2, 0x08, 0x04, 0xf3, 0x33,
            0xa8, 0xcf, 0x00, 0x00, 0x00, 0x00, 0x48, 0x3d, 0xeb, 0x73, 0xeb, 0x72, 0xfa, 0x9d, 0xa8, 0xfe,
            0x48, 0x39, 0xeb, 0x77, 0x48, 0x38, 0xeb, 0x73, 0xeb, 0x72, 0xfa, 0x15, 0xa8, 0xfe, 0xfa, 0x25,
            0xa8, 0x20, 0xf1, 0x20, 0xeb, 0x73, 0xb8, 0x32, 0xf2, 0x21, 0x70, 0x2e, 0xc4, 0x2e, 0xa8, 0x04,
            0xcc, 0x4d, 0x08, 0x16, 0xa8, 0xf9, 0xb8, 0x1d, 0xcc, 0x6b, 0xb8, 0x1b, 0xcc, 0x6f, 0xcc, 0x41,
            0xb8, 0x18, 0xcc, 0x29, 0x09, 0x00, 0xcd, 0x03, 0xcc, 0x87, 0xc0, 0x07, 0xa8, 0xfa, 0xb8, 0x11,
            0xcd, 0x8d, 0xb3, 0x07, 0xeb, 0x70, 0x70, 0x19, 0xc0, 0x05, 0xd2, 0x00, 0xaa, 0x01, 0x00, 0x00,
            0x08, 0xd1, 0xeb, 0x74, 0x08, 0xd0, 0x40, 0x04, 0xa8, 0xbb, 0xf3, 0x34, 0xa8, 0x99, 0x00, 0x00,
            0xeb, 0x70, 0xdd, 0x08, 0xcc, 0x6e, 0xeb, 0x70, 0x70, 0x08, 0xcb, 0x35, 0xcc, 0x62, 0xc0, 0x01,
            0x40, 0x00, 0x01, 0x00, 0x10, 0x00, 0x00, 0x7f, 0x00, 0xff, 0x10, 0x14, 0xcc, 0x41, 0x50, 0x13,
            0xeb, 0x70, 0x70, 0x12, 0xc4, 0x35, 0xa8, 0xfd, 0x08, 0x0c, 0x68, 0x0f, 0xb1, 0x07, 0x68, 0x0e,
            0xb0, 0x05, 0x60, 0x0c, 0xdc, 0x83, 0xcb, 0x29, 0xa8, 0xf4, 0x48, 0x03, 0x50, 0x02, 0xcc, 0x62,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x0a, 0x00, 0x7f, 0x00, 0x30, 0x00, 0x08, 0x54, 0xd4, 0x00, 0x00,
            0xf1, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Thumbwheel 0 or 1 selects one of two base addresses and ident codes; both use interrupt
        /// level 11 and an 8-address window. Any other value throws before the memory name is set.
        /// </summary>
        public NDBusFloppyPIO(byte thumbwheel, byte maxunits = 4) : base("Floppy", maxunits) {

            this.DataBuffer = new ushort[DataBufferSize];

            switch (thumbwheel) {
                case 0:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01560");
                    this.NDBusAddressLength = 8;
                    this.IdentCode = (ushort)Numeric.ParseIntValue("021");
                    this.InterruptLevel = 11;
                    break;
                case 1:
                    base.NDBusAddressBase = Numeric.ParseIntValue("01570");
                    this.NDBusAddressLength = 8;
                    this.IdentCode = (ushort)Numeric.ParseIntValue("022");
                    this.InterruptLevel = 11;
                    break;
                default:
                    throw new Exception($"Unexpected thumbweel code {thumbwheel} in {base.MemoryName}");
            }
            SetMemoryName("Floppy PIO " + Numeric.Num2Str(thumbwheel, 4, true));
        }

        /// <summary>
        /// Resets only the buffer pointer, the ready flag and the test byte phase. Drive, geometry,
        /// track, sector and the error flags keep their values.
        /// </summary>
        public override void Reset() {
            bufferPointer = 0;
            readyForTransfer = true;
            testmodeByte = 0;
        }

        /// <summary>
        /// Direct access by CPU on PIO to read from device
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public override ushort Read(int address) {
            // The address is cast straight to Register, so 0 to 7 map onto its members in declared
            // order. Even values are the read registers, and any other value falls through the
            // switch and returns 0.
            Register nreg = (Register)address;
            ushort val = 0;

            switch (nreg) {
                case Register.ReadDataBuffer:
                    // Each data read consumes one word and moves the pointer on, so successive
                    // reads walk through the sector the last ReadData placed in the buffer.
                    val = DataBuffer[bufferPointer];
                    bufferPointer = (bufferPointer + 1) & BUFFER_MAX;
                    break;
                case Register.ReadStatusRegister1:
                // Status register 1 is rebuilt from the flags on every read, and reading it does
                // not clear any of them.
                if (interruptEnabled)     // RSR, RSR1 or Bit1
                    val |= RSR1_InterruptEnabled;
                if (busy)                 // RSR, RSR1 or Bit2
                    val |= RSR1_DeviceBusy;
                if (readyForTransfer)     // RSR, RSR1 or Bit3
                    val |= RSR1_DeviceReadyForTransfer;
                // Bit 4 summarizes register 2: it is set whenever any RSR2 error flag is set.
                if (CalcRSR2() > 0)       // RSR, RSR1 or Bit4
                    val |= RSR1_InclusiveOrBitsInReg2;
                if (deletedRecord)        // RSR, RSR1 or Bit5
                    val |= RSR1_DeleteRecord;
                if (rwComplete)           // RSR, RSR1 or Bit6
                    val |= RSR1_ReadWriteComplete;
                if (seekComplete)         // RSR, RSR1 or Bit7
                    val |= RSR1_SeekComplete;
                int nback = bufferPointer;
                if (0 != (nback & RSR1_InterruptEnabled) &&
                    0 != (nback & RSR1_ReadWriteComplete))      // RSR, RSR1 or Bit9
                    val |= RSR2_WriteProtect;
                if (0 != (nback & RSR1_InterruptEnabled) &&
                    0 != (nback & RSR1_SeekComplete))      // RSR, RSR1 or Bit10
                    val |= RSR2_NotUsed10;
                if (0 != (nback & RSR1_InterruptEnabled) &&
                    0 != (nback & RSR1_TimeOut))      // RSR, RSR1 or Bit11
                    val |= RSR2_SectorMissing;
                break;
                case Register.ReadStatusRegister2:
                    val = CalcRSR2();
                    break;
                case Register.ReadTestData:
                    // A test data read always returns 0 and instead stores testByte into the
                    // buffer. The first read puts it in the high byte of the current word. The
                    // second puts it in the low byte and advances the pointer, so two reads fill
                    // one word.
                    if (testmodeEnabled) {
                        int n = bufferPointer;
                        ushort v = DataBuffer[n];
                        if (testmodeByte > 0) {
                            v = (ushort)((v & 0xFF00) | testByte);
                            DataBuffer[bufferPointer] = v;
                            bufferPointer = (bufferPointer + 1) & BUFFER_MAX;
                            testmodeByte = 0;
                        } else {
                            v = (ushort)((v & 0xFF) | (testByte << 8));
                            DataBuffer[bufferPointer] = v;
                            testmodeByte++;
                        }
                    }
                    break;
            }
            return val;
        }
        
        /// <summary>
        /// The result is nonzero exactly when at least one of the three error flags is set, and
        /// Read relies on that for RSR1 bit 4.
        /// </summary>
        ushort CalcRSR2() {
            ushort val = 0;
            if (rsr2DriveNotReady)
                val |= RSR2_DriveNotReady;
            if (rsr2FloppyWriteProtected)
                val |= RSR2_WriteProtect;
            if (rsr2sectorMissing)
                val |= RSR2_SectorMissing;
            return val;
        }
        /// <summary>
        /// Called on Device Clear and at the start of every ExecuteGo, so the error bits describe
        /// only the most recent command.
        /// </summary>
        void ClearAllErrorFlags() {
            rsr2sectorMissing = false;
            rsr2FloppyWriteProtected = false;
            rsr2DriveNotReady = false;
        }

        public override void Write(int address, ushort value) {
            Register nreg = (Register)address;
            switch (nreg) {

                case Register.WriteDataBuffer:
                    // The CPU fills a sector this way before issuing WriteData, which takes its
                    // words from the current pointer.
                    DataBuffer[bufferPointer] = value;
                    bufferPointer = (bufferPointer + 1) & BUFFER_MAX;
                    break;

                case Register.WriteControlWord:
                    // Every control word overwrites the interrupt enable and test mode flags, so
                    // each write must repeat the bits it wants to keep.
                    interruptEnabled = (value & WCWD_EnableInterrupt) != 0;
                    testmodeEnabled = (value & WCWD_TestMode) != 0;

                    // Autoload.  Hard coded floppy load to buffer
                    // This code comes from the microcode and is meant to skip
                    // typing it out and avoid using sip assembly pips to load
                    // floppy OS.
                    // Floppy hardware PIO.
                    if ((value & WCWD_Autoload) != 0) {
                        // Autoload positions at track 0, sector 1, resets the pointer to 0 and
                        // overwrites the start of the buffer with the bootstrap bytes.
                        track = 0;
                        sector = 1;
                        bufferPointer = 0;
                        readyForTransfer = true;
                        for (int i = 0; i < floppy_boot.Length; i++)
                            DataBuffer[i] = floppy_boot[i];
                    }

                    // Device Clear.  Reset interface.
                    if ((value & WCWD_DeviceClear) != 0) {
                        // Device Clear deselects the drive, so the drive address must be loaded
                        // again before the next command can find a device.
                        selectedDrive = -1;
                        bufferPointer = 0;
                        readyForTransfer = true;
                        ClearAllErrorFlags();
                    }

                    // Clear Interface Buffer Address
                    if ((value & WCWD_ClearInterfaceBufferAddress) != 0) {
                        bufferPointer = 0;
                        readyForTransfer = true;
                    }

                    // Autoload, Device Clear and Clear Buffer Address are handled above, so a
                    // command in the same word sees their effects. The loop overwrites command for
                    // each set bit, so the highest set bit wins. For example, 0x1200 gives d =
                    // 0x12 with bits 1 and 4 set, and the command becomes ReadData.
                    if ((value & 0xFF00) != 0) {
                        busy = true;
                        int d = (value >> 8) & 0xFF;
                        for (int i = 0; i < 8; i++) {
                            if ((d & (1 << i)) != 0) {
                                command = (DriveCommand)i;
                            }
                        }
                        ExecuteGo(command);
                    }

                    // After a command starts this is usually false, because ExecuteGo clears
                    // readyForTransfer. It stays true only when ExecuteGo returns early after
                    // setting readyForTransfer, as for sector missing or write protect.
                    SetInterruptStatus(readyForTransfer && interruptEnabled);

                    break;

                case Register.WriteDriveAddress:
                    // Based upon floppy_150.12m source code
                    // There is a bit WLOAD which states wether or not to load the various
                    // values from the DriveAddress register or treat it as a 
                    if ((value & 1) != 0) {
                        // In the load form, bits 1-2 go to loadDriveAddress, bits 8-9 select the
                        // drive and bits 14-15 select the format.
                        loadDriveAddress = (value >> 1) & 3;    // 0=address, 1=track, 2=sector, 3=reset track & sector to 1
                        selectedDrive = (value >> 8) & 3;
                        selectedFormat = (value >> 14) & 3;

                        // Bit 11 deselects the drive even though bits 8-9 were just loaded.
                        if ((value & 0x800) != 0) {     // Drive disable
                            selectedDrive = -1;// Drive disabled (busy)
                        }

                        // Formats 0 and 1 share the 128-byte, 26-sector geometry. Each case keeps
                        // bytes_pr_sector times sectors_pr_track as the track size in bytes.
                        switch(selectedFormat) {
                            case 0:
                            case 1: bytes_pr_sector = 128; sectors_pr_track = 26; break;
                            case 2: bytes_pr_sector = 256; sectors_pr_track = 15; break;
                            case 3: bytes_pr_sector = 512; sectors_pr_track = 8; break;
                        }
                    } else {
                        // In the step form, bits 8-14 give the step count and bit 15 the
                        // direction. For example, track 70 stepping inward by 10 reaches 80, which
                        // is clamped to 76.
                        int ntracks = (value >> 8) & 0x7F;
                        if (((value >> 15) & 1) == 1) {
                            track += ntracks;               // Step Inward
                        } else {
                            track -= ntracks;               // Step Outward 
                        }
                        if (track < 0) track = 0;
                        if (track > max_tracks - 1) track = max_tracks - 1;
                    }
                    break;

                case Register.WriteSector:
                    // In test mode, the high byte of the value sets the byte that test data reads
                    // store, and the sector is left unchanged.
                    if (testmodeEnabled) {
                        testByte = (byte)((value >> 8) & 0xFF);
                    } else {
                        // The sector comes from bits 8-14 and auto-increment from bit 15. A value
                        // of 0 is accepted here, and ExecuteGo raises it to 1.
                        sector = (value >> 8) & 0x7F;
                        sectorAutoIncrement = (value >> 15) != 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// The data returned from drive
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bufferPointer"></param>
        /// <returns></returns>
        ushort SetBit911(ushort value, int bufferPointer) {
            if ((bufferPointer & RSR1_InterruptEnabled) != 0) {
                if ((bufferPointer & RSR1_ReadWriteComplete) != 0)
                    value |= RSR2_WriteProtect;
                if ((bufferPointer & RSR1_SeekComplete) != 0)
                    value |= RSR2_NotUsed10;
                if ((bufferPointer & RSR1_TimeOut) != 0)
                    value |= RSR2_SectorMissing;
            }
            return value;
        }

        /// <summary>
        /// Runs the whole transfer synchronously against the stream for the selected drive. Only
        /// the completion is delayed, through QueueIODelay. Every early return leaves an error flag
        /// set and busy cleared.
        /// </summary>
        void ExecuteGo(DriveCommand command) {
            ClearAllErrorFlags();
            try {
                int dataWord, wordsLeft, cnt;
                byte drive;
                int wpos;
                // The sector size is given in bytes but the stream moves words; for example, 512
                // bytes means 256 words.
                wordsLeft = (bytes_pr_sector) / 2;
                cnt = 0;
                readyForTransfer = false;
                rwComplete = false;
                seekComplete = false;
                deletedRecord = false;
                // For example, with format 3 (8 sectors) sector 0 becomes 1 and is accepted, while
                // sector 9 sets sector missing and returns.
                if (sector <= 0) sector = 1;        // No sector 0 !
                if (sector > sectors_pr_track) {
                    rsr2sectorMissing = true;
                    readyForTransfer = true;
                    busy = false;
                    return;
                }

                drive = (byte)selectedDrive;
                IODevice nd = GetIODevice(drive);
                // On this path readyForTransfer stays false, because it was cleared just above.
                if(nd == null || selectedDrive < 0) {
                    rsr2DriveNotReady = true;
                    busy = false;
                    return;
                }

                floppyIsWriteProtected = nd.read_only;
                // Offset of the sector start, in the units of bytes_pr_sector. For example, with
                // 512-byte sectors, 8 per track, track 2 and sector 3: 2*512 + 2*4096 = 9216.
                wpos = (((sector - 1) * bytes_pr_sector) + (track * (bytes_pr_sector * sectors_pr_track)));

                switch (command) {
                    case DriveCommand.FormatTrack:
                        if (floppyIsWriteProtected) {
                            rsr2FloppyWriteProtected = true;
                            busy = false;
                            readyForTransfer = true;
                            return;
                        }

                        // Formatting starts at the track start and fills every sector of the
                        // track with the 0xDEAD fill word.
                        wpos = track * (bytes_pr_sector * sectors_pr_track);
                        // Formatting ignores sector and starts at the first sector of the current
                        // track.
                        if (!StreamSeek(drive, wpos, false)) {
                            Logger.Log("Unable to seek floppy", Logger.LogLevel.ERROR);
                            rsr2sectorMissing = true;
                            busy = false;
                            readyForTransfer = true;
                            return;
                        }
                        for (int sct = 1; sct <= sectors_pr_track; sct++) {
                            wordsLeft = bytes_pr_sector / 2;

                            while (wordsLeft > 0) {
                                dataWord = 0xDEAD;
                                if (!StreamWriteWord(drive, (ushort)dataWord)) {
                                    Logger.Log($"IO error during [FORMAT] Track={track} Sector={sector}", Logger.LogLevel.ERROR);
                                    rsr2DriveNotReady = true;
                                    busy = false;
                                    return;
                                }
                                wordsLeft--;
                            }
                            // A freshly formatted sector is no longer marked deleted.
                            SetSectorAsDeleted(sct, track, false);
                        }
                        QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(ReadEnd), drive, InterruptLevel);
                        break;


                    case DriveCommand.WriteData:
                        if (floppyIsWriteProtected) {
                            rsr2FloppyWriteProtected = true;
                            busy = false;
                            readyForTransfer = true;
                            return;
                        }
                        if (sector <= 0) {
                            rsr2sectorMissing = true;
                            busy = false;
                            return;
                        }

                        // The sector's words are taken from the buffer starting at the current
                        // pointer, so the CPU should clear the buffer address before filling it.
                        if (!StreamSeek(drive, wpos, false)) {
                            Logger.Log("Unable to seek floppy", Logger.LogLevel.ERROR);
                            rsr2sectorMissing = true;
                            busy = false;
                            return;
                        }

                        while (wordsLeft > 0) {
                            dataWord = DataBuffer[bufferPointer];
                            bufferPointer = (bufferPointer + 1) & BUFFER_MAX;
                            if (!StreamWriteWord(drive, (ushort)dataWord)) {
                                Logger.Log("IO error during write", Logger.LogLevel.ERROR);
                                rsr2DriveNotReady = true;
                                busy = false;
                                return;
                            }
                            cnt++;
                            wordsLeft--;
                        }
                        // An ordinary write removes any deleted mark on this sector.
                        SetSectorAsDeleted(sector, track, false);
                        QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(ReadEnd), drive, InterruptLevel);
                        break;


                    case DriveCommand.WriteDeletedData:
                        if (floppyIsWriteProtected) {
                            rsr2FloppyWriteProtected = true;
                            busy = false;
                            readyForTransfer = true;
                            return;
                        }
                        if (sector <= 0) {
                            rsr2sectorMissing = true;
                            busy = false;
                            return;
                        }
                        // The mark is set before the seek, so it stays set even if the seek or a
                        // word write fails.
                        SetSectorAsDeleted(sector, track, true);

                        if (!StreamSeek(drive, wpos, false)) {
                            Logger.Log("Unable to seek floppy", Logger.LogLevel.ERROR);
                            rsr2sectorMissing = true;
                            busy = false;
                            return;
                        }

                        while (wordsLeft > 0) {
                            dataWord = DataBuffer[bufferPointer];
                            bufferPointer = (bufferPointer + 1) & BUFFER_MAX;
                            if (!StreamWriteWord(drive, (ushort)dataWord)) {
                                Logger.Log("IO error during write", Logger.LogLevel.ERROR);
                                rsr2DriveNotReady = true;
                                busy = false;
                                return;
                            }
                            wordsLeft--;
                        }
                        QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(ReadEnd), drive, InterruptLevel);
                        break;


                    case DriveCommand.ReadID:
                        // WriteDeletedData command writes a "bad ID" to first 32 bits of track 
                        //
                        // After wdd command
                        // 00 20 40 60 79 99 A9 C9 E9 29
                        // 39 53 62 75 88 98 AD C2 D7 E8
                        //
                        // step 0060  0xFF00  0xFF02  wdd format track 
                        // step 5999  0x0030  0x004F  read track 7f
                        // step 6051  0x8004  0x00C2  read track 1
                        // step recal
                        // step 12270  0xFF00  0xFF02  wdd format track 
                        //
                        // step 12719  0x0030  0x004F  read track 7f
                        // step 12771  0x8004  0x00C2  read track 1
                        if (SectorIsDeleted(sector, track)) {
                            // A deleted sector returns this fixed pair. Otherwise the track and
                            // sector go in the high bytes; for example, track 5, sector 3 gives
                            // 0x0500 and 0x0300. The pointer resets so the CPU reads the ID words
                            // first.
                            DataBuffer[0] = 0xFF00;
                            DataBuffer[1] = 0xFF02;
                        } else {
                            DataBuffer[0] = (ushort)((track << 8) | 0);  // Bit1=Inclusize Or Bits in register 2 - file corruption if set?
                            DataBuffer[1] = (ushort)(sector << 8);      // Track & Sector Id
                        }
                        bufferPointer = 0;
                        QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(ReadEnd), drive, InterruptLevel);
                        break;


                    case DriveCommand.ReadData:
                        // The seek happens before the sector check, so a failed seek is reported
                        // first.
                        if (!StreamSeek(drive, wpos, false)) {
                            Logger.Log("Unable to seek floppy", Logger.LogLevel.ERROR);
                            rsr2sectorMissing = true;
                            busy = false;
                            return;
                        }
                        if (sector <= 0) {
                            rsr2sectorMissing = true;
                            busy = false;
                            return;
                        }
                        // Reading a deleted sector still transfers its data and only flags RSR1
                        // bit 5.
                        if (SectorIsDeleted(sector, track)) {
                            deletedRecord = true;
                        }

                        while (wordsLeft > 0) {
                            dataWord = StreamReadWord(drive);
                            // StreamReadWord signals failure with -1, which cannot be a valid
                            // 16-bit word.
                            if (dataWord == -1) {
                                Logger.Log("IO error during read", Logger.LogLevel.ERROR);
                                rsr2DriveNotReady = true;
                                busy = false;
                                return;
                            }
                            cnt++;
                            DataBuffer[bufferPointer] = (ushort)dataWord;
                            bufferPointer = (bufferPointer + 1) & BUFFER_MAX;
                            wordsLeft--;
                        }
                        QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(ReadEnd), drive, InterruptLevel);
                        break;

                    case DriveCommand.Seek:
                    if (sector <= 0) {
                        rsr2sectorMissing = true;
                    }
                    // Seek only positions the stream at wpos; SeekEnd completes it later.
                    if (!StreamSeek(drive, wpos, false)) {
                        rsr2sectorMissing = true;
                        busy = false;
                        return;
                    }
                    QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(SeekEnd), drive, InterruptLevel);
                    break;


                case DriveCommand.Recalibrate:
                    // Recalibrate runs only if the geometry and drive checks above passed, and it
                    // resets the position without touching the stream.
                    track = 0;
                    sector = 1;
                    QueueIODelay(IODELAY_FLOPPY, new IODelayedDelegate(RecalibrateEnd), drive, InterruptLevel);
                    break;

                case DriveCommand.ControlReset:
                    // ControlReset ends the command with no delayed callback, so readyForTransfer
                    // stays false from the start of ExecuteGo.
                    busy = false;
                    break;
                default:
                    break;
                }
            } catch (Exception ex) {
                // The exception is logged and swallowed, so the flags keep whatever values they
                // had when it was thrown.
                Logger.Log(ex.ToString(), Logger.LogLevel.ERROR);
            }
        }

        /// <summary>
        /// The mark lives only in memory and is never written into the disk image.
        /// </summary>
        void SetSectorAsDeleted(int sector, int track, bool flag = true) {
            DeletedSector[sector, track] = flag;
        }

        bool SectorIsDeleted(int sector, int track) {
            return DeletedSector[sector, track];
        }

        /// <summary>
        /// Completion for format, write, read ID and read. With auto-increment, sector 26 of 26
        /// becomes 27, and the next command then reports sector missing. The result is simply
        /// interruptEnabled.
        /// </summary>
        internal bool ReadEnd(int drive) {
            busy = false;
            readyForTransfer = true;
            rwComplete = true;
            if (sectorAutoIncrement && sector <= sectors_pr_track) {
                sector++;
            }
            if (interruptEnabled) return true;
            return false;
        }

        /// <summary>
        /// Signals seek complete like SeekEnd and returns interruptEnabled.
        /// </summary>
        internal bool RecalibrateEnd(int drive) {
            busy = false;
            readyForTransfer = true;
            seekComplete = true;
            if (interruptEnabled) return true;
            return false;
        }

        /// <summary>
        /// Completion for Seek. It sets seekComplete rather than rwComplete, so RSR1 bit 7
        /// distinguishes it from data commands.
        /// </summary>
        internal bool SeekEnd(int drive) {
            busy = false;
            readyForTransfer = true;
            seekComplete = true;
            if (interruptEnabled) return true;
            return false;
        }

        /// <summary>
        /// Identifying the device disables interrupts, so the CPU must write a control word with
        /// bit 1 again to get further interrupts.
        /// </summary>
        internal override ushort IDENT(ushort level) {
            interruptEnabled = false;
            return base.IDENT(level);
        }


        /// <summary>
        /// Values 0 to 7 match control word bits 8 to 15 in order. The decode loop only assigns
        /// values 0 to 7, so it never produces None.
        /// </summary>
        internal enum DriveCommand {
            FormatTrack,
            WriteData,
            WriteDeletedData,
            ReadID,
            ReadData,
            Seek,
            Recalibrate,
            ControlReset,
            None
        }

        /// <summary>
        /// Member values equal the register address passed to Read and Write. Reads take the even
        /// values and writes the odd ones.
        /// </summary>
        internal enum Register {
            ReadDataBuffer,
            WriteDataBuffer,
            ReadStatusRegister1,
            WriteControlWord,
            ReadStatusRegister2,
            WriteDriveAddress,
            ReadTestData,
            WriteSector
        }
    }
}
