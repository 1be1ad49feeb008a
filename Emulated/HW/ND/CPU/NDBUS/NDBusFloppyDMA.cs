/*
 * Emulates a floppy controller on the ND bus that takes its work from a command block in CPU
 * memory. The CPU loads the block address through the two pointer registers, then writes a control
 * word with the execute bit set. ExecuteFloppyGo reads the block by DMA, seeks in the selected
 * drive's image, and copies words between image and memory for reads and writes. It then writes a
 * result block back. Completion is signalled later by ReadEnd, which marks the controller ready,
 * stores the final status with the error code and raises the interrupt. The interrupt line always
 * follows interruptEnabled AND readyForTransfer.
 */
using Emulated.HW.Common;
using Emulated.HW.Common.IO;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusFloppyDMA : NDBusDeviceBase
    {
        /// <summary>
        /// Register offsets within the eight-word bus window; offsets 1 and 6 have no behaviour.
        /// </summary>
        internal enum Register
        {
            ReadData = 0,
            NotUsed1 = 1,
            ReadStatusRegister1 = 2,
            LoadControlWord = 3,
            ReadStatusRegister2 = 4,
            LoadPointerHigh = 5,
            NotUsed6 = 6,
            LoadPointerLow = 7
        }
        /// <summary>
        /// ReadEnd shifts these values left by 9 into status word 1. The only codes assigned in
        /// this class are TRANSFER_OK, CRC_ERROR and TRACK_OUT_OF_RANGE.
        /// </summary>
        internal enum ErrorCode
        {
            TRANSFER_OK = 0,
            CRC_ERROR = 5,
            SECTOR_NOT_FOUND = 6,
            TRACK_NOT_FOUND = 7,
            TRACK_OUT_OF_RANGE = 24,
            NO_BOOTSTRAP_FOUND_ON_DISKETTE = 40,
            WRONG_BOOTSTRAP = 41
        }
        /// <summary>
        /// Decoded from the low six bits of the command block's first word. ReadData and WriteData
        /// move data and ReadFormat sets format bits; the remaining functions only log before
        /// completing.
        /// </summary>
        internal enum FloppyFunction
        {
            ReadData = 0,
            WriteData = 1,
            FindEOF = 2,
            WriteEOF = 5,
            FormatFloppy = 33,
            ReadFormat = 34,
            ReadDeletedRecord = 35,
            WriteDeletedRecord = 36,
            CopyFloppy = 44,
            FormatTrack = 45,
            CheckFloppy = 46,
            IdentifyFloppy = 56
        }
        /// <summary>
        /// Bit masks of status register 1. CalculateStatusRegister1 sets only bits 1 to 4, plus bit
        /// 15.
        /// </summary>
        private const int RSR1_NotUsed0 = 0x0001;
        private const int RSR1_InterruptEnabled = 0x0002;
        private const int RSR1_DeviceActive = 0x0004;
        private const int RSR1_DeviceReadyForTransfer = 0x0008;
        private const int RSR1_InclusiveOrBitsInReg2 = 0x0010;
        private const int RSR1_DeletedRecord = 0x0020;
        private const int RSR1_RetryOnController = 0x0040;
        private const int RSR1_HardError = 0x0080;

        /// <summary>
        /// Control-word bits. When test mode and execute are both set, bits 9 and up carry the test
        /// number.
        /// </summary>
        private const int WCWD_NotUsed0 = 0x0001;
        private const int WCWD_EnableInterrupt = 0x0002;
        private const int WCWD_ActivateAutoload = 0x0004;
        private const int WCWD_TestMode = 0x0008;
        private const int WCWD_DeviceClear = 0x0010;
        private const int WCWD_EnableStreamer = 0x0020;
        private const int WCWD_ExecuteCommand = 0x0100;

        /// <summary>
        /// Format bits merged into status word 2 by ReadFormat; the drive number occupies that
        /// word's high byte.
        /// </summary>
        private const int RSR2_BytesPrSector0 = 0x0001;
        private const int RSR2_BytesPrSector1 = 0x0002;
        private const int RSR2_DoubleSided = 0x0004;
        private const int RSR2_DoubleDensity = 0x0008;

        /// <summary>
        /// Set to -1 by a device clear; ExecuteFloppyGo overwrites it from every command word it
        /// decodes.
        /// </summary>
        private int selectedDrive = 0;
        private bool interruptEnabled = false;
        private bool autoloadActivated = false;
        private bool testmodeEnabled = false;
        private bool streamerEnabled = false;
        private bool active = false;
        private bool readyForTransfer = false;
        /// <summary>
        /// Shared between ExecuteFloppyGo and the later ReadEnd. It is reset to TRANSFER_OK only
        /// when a command finds an attached drive.
        /// </summary>
        private ErrorCode errorCode = ErrorCode.TRANSFER_OK;
        private FloppyFunction command = FloppyFunction.ReadData;
        /// <summary>
        /// Together with pointerLO forms the 32-bit command block address. ExecuteFloppyGo and
        /// ReadEnd each rebuild it, so loading a new pointer before ReadEnd runs moves where the
        /// final status is written.
        /// </summary>
        private uint pointerHI = 0;
        private uint pointerLO = 0;
        private uint readFormat = 0;

        /// <summary>
        /// Thumbwheel 0 or 1 selects one of two eight-register windows, each with its own ident
        /// code, both on interrupt level 11; other values throw.
        /// </summary>
        public NDBusFloppyDMA(byte thumbwheel, byte maxunits = 4) : base("Floppy DMA", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("01560");
                    NDBusAddressLength = 8;
                    IdentCode = (ushort)Numeric.ParseIntValue("021");
                    InterruptLevel = 11;
                    break;

                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("01570");
                    NDBusAddressLength = 8;
                    IdentCode = (ushort)Numeric.ParseIntValue("022");
                    InterruptLevel = 11;
                    break;

                default:
                    throw new Exception($"Unexpected thumbweel code {thumbwheel} in {MemoryName}");
            }
            SetMemoryName("Floppy DMA " + Numeric.Num2Str((ushort)thumbwheel, 4, true));
        }

        public override void Reset()
        {

        }

        /// <summary>
        /// Offset 0 always reads 1, offset 2 returns the live status word, and offsets without a
        /// case read 0.
        /// </summary>
        public override UInt16 Read(int address)
        {
            Register regAddr = (Register)address;
            ushort result = 0;

            switch (regAddr)
            {
                case Register.ReadData:
                    result = 1;
                    break;

                case Register.ReadStatusRegister1:
                    {
                        result = CalculateStatusRegister1();
                    }
                    break;
                case Register.ReadStatusRegister2:
                    {
                        result = CalculateStatusRegister1();
                    }
                    break;
                    
            }
            return result;
        }
        /// <summary>
        /// Built from the live flags at the moment of the call, with bit 15 always set. For
        /// example, interrupts enabled and ready for transfer give 0x800A.
        /// </summary>
        private ushort CalculateStatusRegister1()
        {
            ushort val = 0;
            if (interruptEnabled) val |= RSR1_InterruptEnabled;
            if (active) val |= RSR1_DeviceActive;
            if (readyForTransfer) val |= RSR1_DeviceReadyForTransfer;
            if (InclusiveOrRegister2() > 0) val |= RSR1_InclusiveOrBitsInReg2;
            val |= 0x8000;
            return val;
        }
        /// <summary>
        /// Not sure this is actually used
        /// </summary>
        /// <returns></returns>
        private int InclusiveOrRegister2()
        {
            return 0;
        }

        /// <summary>
        /// Only offsets 3, 5 and 7 have an effect; writes to any other offset are ignored.
        /// </summary>
        public override void Write(int address, ushort value)
        {
            Register regAddr = (Register)address;

            switch (regAddr)
            {
                case Register.LoadControlWord:
                    // Each control word replaces the interrupt, autoload and test flags rather
                    // than adding to them.
                    interruptEnabled = ((value & WCWD_EnableInterrupt) != 0);
                    autoloadActivated = ((value & WCWD_ActivateAutoload) != 0);
                    testmodeEnabled = ((value & WCWD_TestMode) != 0);
                    // A device clear deselects the drive and marks the controller ready. If the
                    // same word enables interrupts, the next line therefore raises the interrupt.
                    if ((value & WCWD_DeviceClear) != 0)
                    {
                        selectedDrive = -1;
                        readyForTransfer = true;
                    }
                    SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
                    streamerEnabled = ((value & WCWD_EnableStreamer) != 0);

                    //other functions are TEST. Only autolaod is implemented params

                    if (autoloadActivated)
                    {
                        // Autoload takes precedence: when its bit is set, the execute bit in the
                        // same word is ignored.
                        ExecuteAutoload();
                    }
                    else if ((value & WCWD_ExecuteCommand) != 0)
                    {
                        // Among execute requests, test mode wins over the streamer, which wins
                        // over a normal floppy command. For a test, bits 9 and up become the test
                        // number, so 0x0508 runs test 2.
                        if (testmodeEnabled)
                        {
                            ExecuteTest(value >> 9);
                        }
                        else if (streamerEnabled)
                        {
                            ExecuteStreamerGo();
                        }
                        else
                        {
                            ExecuteFloppyGo();
                        }

                    }

                    break;
                case Register.LoadPointerHigh:
                    // Loading either pointer half starts nothing; only a control word does.
                    pointerHI = value;
                    break;
                case Register.LoadPointerLow:
                    pointerLO = value;
                    break;
                default:
                    break;
                
            }
        }

        /// <summary>
        /// Only writes a log entry: no transfer takes place and no completion is queued.
        /// </summary>
        private void ExecuteAutoload()
        {
            Log("Executing Autoload");
        }

        private void ExecuteTest(int test)
        {
            Log($"Executing test {test}");
        }
        /// <summary>
        /// Reads the command block at the pointer address, decodes it and runs the command against
        /// the drive's image. If no device is attached at the decoded drive number, nothing happens
        /// at all, not even a status write.
        /// </summary>
        private void ExecuteFloppyGo()
        {
            //Get DMA numbers

            uint bytesPrSector = 512; // Normal density
            readFormat = 0;
            UInt16 status1 = 0;
            UInt16 status2 = 0;
            // Block layout: word 0 is the command and word 1 the sector number. Words 2 and 3 hold
            // the memory address (8 high bits, then the low word), and words 4 and 5 the floppy
            // count, with bit 15 of word 4 as the distribute flag. Words 6 to 11 receive the
            // results.
            UInt32 dmaBase = pointerLO | (pointerHI << 16);
            UInt32 command = (UInt32)DMARead(dmaBase + 0);
            UInt32 sectorCounter = (UInt32)DMARead(dmaBase + 1);
            UInt32 computerMemoryHiBits = (UInt32)(DMARead(dmaBase + 2) & 0xFF);
            UInt32 computerMemoryLoWord = (UInt32)DMARead(dmaBase + 3);
            computerMemoryLoWord |= (computerMemoryHiBits << 16);
            UInt32 computerMemory = computerMemoryLoWord;
            UInt32 floppyMemoryHiBits = (UInt32)DMARead(dmaBase + 4);
            bool distributeSectors = (floppyMemoryHiBits & 0x8000) != 0;
            floppyMemoryHiBits &= 0x00FF;
            UInt32 floppyMemoryLoWord = (UInt32)DMARead(dmaBase + 5);
            UInt32 floppyMemory = (UInt32)((floppyMemoryHiBits << 16) | floppyMemoryLoWord);

            // Command bits 0 to 5 are the function, bits 6 and 7 the drive, and bits 8 and 9 the
            // sector size code. For example, 0x0140 means ReadData on drive 1 with 256-byte
            // sectors.
            this.command = (FloppyFunction)(command & 0x3F);
            selectedDrive = (byte)((command >> 6) & 0x3);
            UInt32 sectorSize = ((command >> 8) & 3);
            byte driveID = (byte)selectedDrive;
            IODevice? device = GetIODevice(driveID);

            if (device != null)
            {
                // Size code 0 means 512 bytes, 1 means 256, 2 means 128 and 3 means 1024.
                switch (sectorSize)
                {
                    case 0:
                        bytesPrSector = 512;
                        break;
                    case 1:
                        bytesPrSector = 256;
                        break;
                    case 2:
                        bytesPrSector = 128;
                        break;
                    case 3:
                        bytesPrSector = 1024;
                        break;
                
                }
                long driveCapacity = device.FileLength;

                // The sector number times the sector size gives the byte offset into the image, so
                // sector 10 with 512-byte sectors seeks to 5120.
                uint calculatedOffset = sectorCounter * bytesPrSector;
                // With the distribute flag set, the count is used directly as a word count.
                // Without it, the count is in sectors: for example, 3 sectors of 256 bytes give
                // 384 words.
                uint wordCount = floppyMemory;
                // Without the distribute flag the word count for the loops is the
                // floppy count times words per sector, so 2 with 512-byte sectors gives 512 words.
                if (!distributeSectors)
                {
                    //in case it is a single density floppy
                    wordCount *= (bytesPrSector / 2);
                }

                errorCode = ErrorCode.TRANSFER_OK;               

                try
                {
                    // The controller is marked not ready and the interrupt dropped before any
                    // image access. Status reads therefore show not-ready until ReadEnd runs.
                    readyForTransfer = false;
                    SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
                    // A failed seek records TRACK_OUT_OF_RANGE and returns at once. The result
                    // block is not written and ReadEnd is not queued, so the ready flag and
                    // interrupt set here are the only completion signal.
                    if (!StreamSeek(driveID, calculatedOffset, false))
                    {
                        errorCode = ErrorCode.TRACK_OUT_OF_RANGE;
                        active = false;
                        readyForTransfer = true;
                        SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
                        return;
                    }

                    status1 = 0;
                    // Status word 2 carries the drive number in its high byte, so drive 2 gives
                    // 0x0200.
                    status2 = (UInt16)(driveID << 8);
                    int wordsTransferred = 0;

                    switch (this.command)
                    {
                        case FloppyFunction.ReadData:
                            {
                                while (wordCount > 0)
                                {
                                    // A return of -1 means the word could not be read. The
                                    // transfer stops with CRC_ERROR, and the words already copied
                                    // stay in memory.
                                    int data = this.StreamReadWord(driveID);

                                    if (data == -1)
                                    {
                                        errorCode = ErrorCode.CRC_ERROR;
                                        active = false;
                                        readyForTransfer = true;
                                        SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
                                        return;
                                    }

                                    // The memory address advances one word per transfer, so on
                                    // exit it points just past the last word copied.
                                    DMAWrite(computerMemory, (UInt16)data);

                                    computerMemory += 1;
                                    wordCount -= 1;
                                    wordsTransferred++;
                                }

                                // Completion is deferred by IODELAY_FLOPPY, and the interrupt
                                // follows only when ReadEnd runs.
                                QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);

                            }
                            break;

                        // Mirrors the read loop: words come from memory by DMA and go into the
                        // image, and a failed image write ends the command with CRC_ERROR.
                        case FloppyFunction.WriteData:
                            {
                                while (wordCount > 0)
                                {
                                    int data = this.DMARead(computerMemory);

                                    if (!StreamWriteWord(driveID, (UInt16)data))
                                    {
                                        errorCode = ErrorCode.CRC_ERROR;
                                        active = false;
                                        readyForTransfer = true;
                                        SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
                                        return;
                                    }
                                    computerMemory += 1;

                                    wordCount -= 1;
                                    wordsTransferred++;
                                }
                                QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            }
                            break;

                        // These functions only log the computed position and then complete through
                        // ReadEnd, without touching the image.
                        case FloppyFunction.FindEOF:
                            Log($"Starting FindEOF on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.WriteEOF:
                            Log($"Starting WriteEOF on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.FormatFloppy:
                            Log($"Starting FormatFloppy on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.ReadFormat:
                            // Only the image size decides the format bits. Exactly 315392 bytes
                            // leaves them clear, 1261568 bytes or more sets all four (0x000F), and
                            // any other size also leaves them clear. With drive 1 and a large
                            // image, status word 2 becomes 0x010F.
                            if (driveCapacity == 315392)
                            {
                                //FH Single density
                                readFormat |= 0;
                            }
                            else if (driveCapacity >= 1261568)
                            {
                                //FH Double density, DD
                                readFormat |= RSR2_BytesPrSector0 | RSR2_BytesPrSector1 | RSR2_DoubleSided | RSR2_DoubleDensity;
                            }
                            status2 |= (ushort)readFormat;
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.ReadDeletedRecord:
                            Log($"Starting ReadDeletedRecord on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.WriteDeletedRecord:
                            Log($"Starting WriteDeletedRecord on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.CopyFloppy:
                            Log($"Starting CopyFloppy on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.FormatTrack:
                            Log($"Starting FormatTrack on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        case FloppyFunction.CheckFloppy:
                            Log($"Starting CheckFloppy on drive position {calculatedOffset}");
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;
                        default:
                            QueueIODelay(IODELAY_FLOPPY, ReadEnd, driveID, this.InterruptLevel);
                            break;

                    }
                    // This status is taken right after dispatch, so it still shows not ready.
                    // ReadEnd later overwrites word 6 with the final value.
                    status1 = CalculateStatusRegister1();

                    DMAWrite(dmaBase + 6, status1);
                    DMAWrite(dmaBase + 7, status2);
                    // Words 8 and 9 hold the memory address after the transfer (8 high bits, then
                    // the low word), and words 10 and 11 hold the number of words moved. Commands
                    // that move no data report 0 words.
                    DMAWrite(dmaBase + 8, (UInt16)((computerMemory >> 16) & 0xFF));
                    DMAWrite(dmaBase + 9, (UInt16)(computerMemory & 0xFFFF));
                    DMAWrite(dmaBase + 10, (UInt16)((wordsTransferred >> 16) & 0xFF));
                    DMAWrite(dmaBase + 11, (UInt16)(wordsTransferred & 0xFFFF));
                }
                catch (Exception e)
                {
                    // An exception during the command is logged at ERROR level and not rethrown.
                    // readyForTransfer stays false unless ReadEnd was queued before the throw.
                    Logger.Log(e.ToString(), Logger.LogLevel.ERROR, 0, false);
                }
            }
        }

        private void ExecuteStreamerGo()
        {
        }

        /// <summary>
        /// Runs when the queued delay expires for every command that reaches completion. It marks
        /// the controller idle and ready, rewrites word 6 with the status plus the error code in
        /// bits 9 and up (code 5 would add 0x0A00), and raises the interrupt if enabled.
        /// </summary>
        internal bool ReadEnd(int drive)
        {
            active = false;
            readyForTransfer = true;
            UInt32 dmaBase = pointerLO | (pointerHI << 16);
            ushort status1 = (ushort)(CalculateStatusRegister1() | (int)errorCode << 9);
            DMAWrite(dmaBase + 6, status1);
            SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
            return false;
        }
        internal bool AutoLoadEnd(int drive)
        {
            active = false;
            readyForTransfer = true;
            SetInterruptStatus(this.interruptEnabled && this.readyForTransfer);
            return false;
        }

        /// <summary>
        /// Clears the interrupt-enable flag before the base class builds the ident reply, so status
        /// bit 1 reads clear after identification.
        /// </summary>
        internal override ushort IDENT(ushort level)
        {
            interruptEnabled = false;
            return base.IDENT(level);
        }
    }
}
