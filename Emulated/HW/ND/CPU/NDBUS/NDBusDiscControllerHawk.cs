/*
 * Emulates a disc controller on the ND bus with eight registers. Read returns the core address,
 * block address, a sector counter and a status word made from the flag fields, and Write loads the
 * core address, block address, word count and control word. A control word with the activate bit
 * set runs ExecuteGo at once: it turns the block address into a stream position, moves all words
 * between the attached image and memory through the base DMA helpers, and then queues ReadEnd.
 * After IODELAY_HDD Clock calls, ReadEnd marks the transfer complete, and the base raises
 * InterruptLevel if device-ready interrupts are enabled. IDENT turns off both interrupt enables.
 */
using Emulated.HW.Common.IO;
using Emulated.Lib;
using System;
using System.Linq;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusDiscControllerHawk : NDBusDeviceBase
    {
        /// <summary>
        /// Chosen by bits 11 and 12 of the control word.
        /// </summary>
        internal enum DeviceOperation
        {
            ReadTransfer = 0,
            WriteTransfer = 1,
            ReadParity = 2,
            Compare = 3,
        }
        /// <summary>
        /// Register offsets 0 to 7; even offsets are read and odd ones are loaded.
        /// </summary>
        internal enum Register
        {
            ReadCoreAddress = 0,
            LoadCoreAddress = 1,
            ReadSectorCounter = 2,
            LoadBlockAddress = 3,
            ReadStatusRegister = 4,
            LoadControlWord = 5,
            ReadBlockAddress = 6,
            LoadWordCounterRegister = 7,
        }

        /// <summary>
        /// Flags that make up the status word in Read; testMode and fixedDrive are only stored.
        /// </summary>
        bool interruptOnDeviceReady;
        bool interruptOnError;
        bool deviceActive;
        bool deviceReadyForTransfer;
        bool transferComplete;
        bool transferOn;
        bool onCylinder = true;
        bool writeFormat;

        bool testMode;
        bool fixedDrive;
        bool compareError;
        bool hardwareError;

        /// <summary>
        /// Geometry used for the block number: 30 sectors per track and two heads per cylinder.
        /// </summary>
        int sectorsPrTrack = 30;
        int headsPrCylinder = 2;
        /// <summary>
        /// Low part of the memory address; it goes up by one per word moved, so reading it after a
        /// transfer shows where the transfer stopped.
        /// </summary>
        uint coreAddress;
        /// <summary>
        /// Loaded word count; ExecuteGo counts down a copy, so this register keeps the loaded
        /// value.
        /// </summary>
        ushort wordCounter;
        long sectorCounter;
        uint blockAddress;
        /// <summary>
        /// Bits 5 and 6 of the control word, placed above the 16-bit core address as memory address
        /// bits 16 and 17.
        /// </summary>
        uint blockAddressHiBits;
        /// <summary>
        /// The same two control-word bits as blockAddressHiBits, used here to pick the unit slot.
        /// </summary>
        byte selectedUnit;
        DeviceOperation deviceOperation;

        /// <summary>
        /// Thumbwheel 0 or 1 picks the bus address base and ident code; both use 8 registers and
        /// interrupt level 11. Any other value throws.
        /// </summary>
        public NDBusDiscControllerHawk(byte thumbwheel, byte maxunits = 4) : base("Disk", maxunits) 
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("0500"); 
                    NDBusAddressLength = 8;
                    InterruptLevel = 11;
                    IdentCode = (ushort)Numeric.ParseIntValue("01");
                    break;
                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("0510");
                    NDBusAddressLength = 8;
                    InterruptLevel = 11;
                    IdentCode = (ushort)Numeric.ParseIntValue("05");
                    break;
                default:
                    throw new Exception($"Unexpected thumbweel code {thumbwheel} in {MemoryName}");
            }

            SetMemoryName("Hawk Disk Controller " + Numeric.Num2Str(thumbwheel+1, 4, true));
        }





        /// <summary>
        /// Clears the same registers and errors as control-word bit 0x10, but leaves the interrupt
        /// enables and the activate flag as they are.
        /// </summary>
        public override void Reset()
        {
            coreAddress = 0;
            blockAddress = 0;
            blockAddressHiBits = 0;
            wordCounter = 0;
            compareError = false;
            hardwareError = false;
            deviceReadyForTransfer = true;

        }

        /// <summary>
        /// Both interrupt enables are turned off before the base clears the pending bit, so
        /// answering IDENT also stops ReadEnd from requesting the next interrupt.
        /// </summary>
        internal override ushort IDENT(ushort level)
        {
            interruptOnDeviceReady = false;
            interruptOnError = false;
            return base.IDENT(level);
        }
        public override ushort Read(int address)
        {
            // The address is cast straight to Register, so it must already be an offset 0 to 7;
            // any other value matches no case, reads as 0 and is ignored on write.
            Register r = (Register)address;
            ushort readvalue = 0;
            switch (r)
            {
                case Register.ReadCoreAddress:
                    readvalue = (ushort)coreAddress;
                    break;
                case Register.ReadSectorCounter:
                    readvalue = (ushort)sectorCounter;
                    break;
                case Register.ReadStatusRegister:
                    // Example: device-ready interrupt enabled, ready for transfer and on cylinder
                    // gives 0x01 | 0x08 | 0x4000 = 0x4009. Either error also sets 0x10.
                    if (interruptOnDeviceReady )
                        readvalue |= 0x01;
                    if (interruptOnError)
                        readvalue |= 0x02;
                    if (deviceActive)
                        readvalue |= 0x04;
                    if (deviceReadyForTransfer)
                        readvalue |= 0x08;
                    if (compareError || hardwareError)
                        readvalue |= 0x10;
                    if (hardwareError)
                        readvalue |= 0x80;
                    if (compareError)
                        readvalue |= 0x400;
                    if (transferComplete)
                        readvalue |= 0x1000;
                    if (transferOn)
                        readvalue |= 0x2000;
                    if (onCylinder)
                        readvalue |= 0x4000;
                    if (writeFormat)
                        readvalue |= 0x8000;
;                    break;
                case Register.ReadBlockAddress:
                    readvalue = (ushort)blockAddress;
                    break;
            }
            return readvalue;
        }

        public override void Write(int address, ushort value)
        {
            Register r = (Register)address;
            switch (r)
            {
                case Register.LoadCoreAddress:
                    coreAddress = value;
                    break;
                case Register.LoadBlockAddress:
                    // W3 Block Address Register - Load "Block address and FX:User Program / Operator"

                    blockAddress = (ushort)(value & 0x7fff);
                    fixedDrive = (value & 0x8000)!=0;
                    break;
                case Register.LoadControlWord:
                    // ND_12541_PDPCP_Jan74_EN11_HawkDriver_HardwareDescription.pdf
                    // Page 4
                    // XXWXFTEXHAX6
                    // AX - Device Add. AX AY
                    // H - hardware error reset
                    // A1 - Device activate
                    // T - Test Mode
                    // E - Error Interrupt Enable
                    // X6 - Operation Code
                    //  W - write format
                    bool wasInterruptOnDeviceReady = interruptOnDeviceReady;
                    // Only a change of this bit from off to on raises an interrupt straight away;
                    // writing it again while it is already on does not.
                    interruptOnDeviceReady = (value & 0x01) != 0;
                    if (interruptOnDeviceReady && ! wasInterruptOnDeviceReady)
                        GenerateInterrupt(InterruptLevel, true);



                    interruptOnError = (value & 0x02) != 0;
                    deviceActive = (value & 0x04) != 0;
                    testMode = (value & 0x08) != 0;


                    // The reset bit is handled before the unit bits and the go step, so a word
                    // with both 0x10 and 0x04 set runs from block 0 and core address 0.
                    if ((value & 0x10) != 0)
                    {
                        coreAddress = 0;
                        blockAddress = 0;
                        blockAddressHiBits = 0;
                        wordCounter = 0;
                        compareError = false;
                        hardwareError = false;
                        deviceReadyForTransfer = true;

                    }
                    // Example: 0x0825 has bits 0 and 2 set, (0x0825 >> 5) & 3 = 1 for unit 1, and
                    // (0x0825 >> 11) & 3 = 1 for WriteTransfer.
                    blockAddressHiBits = (uint)((value >> 5) & 3);
                    selectedUnit = (byte)((value >> 5) & 3);

                    deviceOperation = (DeviceOperation) ((value >>11) & 3);
                    writeFormat = (value & 0x8000) != 0;

                    onCylinder = true;
                    // fake it for now as we are not using the intergrated drive
                    if (deviceActive)
                        ExecuteGo();
                    break;

                case Register.LoadWordCounterRegister:
                    wordCounter = value;
                    break;
                case Register.ReadCoreAddress:
                case Register.ReadSectorCounter:
                case Register.ReadStatusRegister:
                case Register.ReadBlockAddress:
                    break;



            }
        }

        /// <summary>
        /// Convert from CHS fasktstall adress to LBA
        /// </summary>
        private long ConvertCHStoLBA(uint cylinder, uint head, uint sector)
        {
            if ( cylinder ==0 && head ==0 && sector==0)
                return 0;
            // Example: cylinder 2, head 1, sector 5 gives (2*2+1)*30+5 = 155.
            return ((cylinder * headsPrCylinder + head) * sectorsPrTrack) + sector;
        }
        /// <summary>
        /// Block address fields: bits 0 to 4 are the sector, bit 5 is the head and bits 8 to 14 are
        /// the cylinder; bits 6 and 7 are ignored.
        /// </summary>
        private void ExecuteGo()
        {
            uint sector = (uint)(blockAddress & 31);
            uint head = (uint)((blockAddress >> 5)&1);
            uint cylinder = (uint)(blockAddress>>8) & 127;
            uint fxuser_flag_bit = (blockAddress >> 15) & 1;

            long block_address = ConvertCHStoLBA(cylinder, head, sector);
            // Each block spans 256 stream positions: block address 0x0225 gives sector 5, head 1,
            // cylinder 2, LBA 155 and position 39,680.
            long position = block_address * 256;

            int wordcounter = wordCounter;  // Temp remember 
            transferComplete = false;

            hardwareError = false;
            // With no image on the unit it returns without setting an error or queueing
            // completion, so no interrupt follows.
            if (GetIODevice( selectedUnit) == null)
            {
                Log($"No disk attached to {selectedUnit}");
                return;
            }

            Log($"Executing command {deviceOperation} on drive {selectedUnit} blockAddress {blockAddress:X4]} lba {block_address} wc {wordcounter} [MEM: {Numeric.Num2Str(coreAddress | (blockAddressHiBits << 16))}] [sector {sector} cylinder {cylinder} surface {head}] => position {position}");

            // A failed seek sets hardwareError but raises no interrupt, even when error interrupts
            // are enabled.
            if (! StreamSeek(selectedUnit, position))
            {
                onCylinder = false;
                hardwareError = true;
                return;
            }
            onCylinder = true;
            int val;

            switch (deviceOperation)
            {
                case NDBusDiscControllerHawk.DeviceOperation.ReadTransfer:
                    transferOn = true;
                    for (; wordcounter > 0; wordcounter--)
                    {
                        val = StreamReadWord(selectedUnit);

                        // A failed word raises the error interrupt at once, with no delay, and
                        // leaves transferOn set and transferComplete clear.
                        if (val == -1)
                        {
                            // Read failed
                            hardwareError = true;
                            if (interruptOnError)
                                GenerateInterrupt(InterruptLevel);
                            return;
                        }
                        // Shift binds tighter than OR, so the memory address is coreAddress with
                        // bits 16 and 17 taken from the control word.
                        DMAWrite(coreAddress | blockAddressHiBits << 16, (ushort)val);
                        coreAddress++;
                    }

                    // Completion comes only after every word has moved; ReadEnd gets the unit
                    // number but does not use it.
                    QueueIODelay(IODELAY_HDD, ReadEnd, selectedUnit, InterruptLevel);
                    break;
                case NDBusDiscControllerHawk.DeviceOperation.WriteTransfer:
                    // With write format set, nothing is written and no completion is queued.
                    if (writeFormat)
                    {
                        Log($"Starting WRITE FORMAT on drive position {position}");
                        break;
                    }
                    transferOn = true;

                    for (; wordcounter > 0; wordcounter--)
                    {
                        val = DMARead(coreAddress | blockAddressHiBits<<16);

                        if (! StreamWriteWord( selectedUnit,(ushort) val))
                        {
                            // Write failed
                            hardwareError = true;
                            if (interruptOnError)
                                GenerateInterrupt(InterruptLevel);
                            return;
                        }
                        coreAddress++;
                    }
                    QueueIODelay(IODELAY_HDD, ReadEnd, selectedUnit, InterruptLevel);

                    break;
                // Read parity moves no data; it only schedules completion.
                case NDBusDiscControllerHawk.DeviceOperation.ReadParity:
                    Log($"Starting READ PARITY on drive position {position}");
                    QueueIODelay(IODELAY_HDD, ReadEnd, selectedUnit, InterruptLevel);

                    break;
                case NDBusDiscControllerHawk.DeviceOperation.Compare:
                    Log($"Starting COMPARE on drive position {position}");
                    compareError = false;

                    for (; wordcounter > 0; wordcounter--)
                    {
                        // Compare adds the upper address bits as read and write do; a failed disk
                        // read gives -1 and counts as a mismatch.
                        val = StreamReadWord(selectedUnit);
                        if (DMARead(coreAddress | blockAddressHiBits << 16) != val)
                        {
                            compareError = true;
                            if (interruptOnError)
                                GenerateInterrupt(InterruptLevel);
                            return;
                        }
                        coreAddress++;

                    }
                    QueueIODelay(IODELAY_HDD, ReadEnd, selectedUnit, InterruptLevel);

                    break;


            }
        }
        /// <summary>
        /// Ends the operation. Its return value tells Clock whether to raise InterruptLevel, so the
        /// interrupt happens only when device-ready interrupts are enabled.
        /// </summary>
        internal bool ReadEnd(int drive)
        {
            transferComplete = true;
            transferOn = false;


            deviceActive = false;

            if (interruptOnDeviceReady)
                return true; ;


            return false;
        }
    }
}
