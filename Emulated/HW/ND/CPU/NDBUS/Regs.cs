/*
 * Holds the register state of a disk controller that addresses blocks by cylinder, head and
 * sector. Its methods decode a control word into flags, assemble the status word, and pack or
 * unpack the block address. The memory address is loaded and read back in two steps, with two
 * flip-flops choosing which half each access reaches. Reading the status register resets both
 * flip-flops, so a driver can read status first to start a known sequence. Clear, DeviceClear and
 * ClearErrors reset overlapping subsets of the fields, and none of them touches the geometry
 * fields.
 */
namespace Emulated.HW.ND.CPU.NDBUS
{
    internal class Regs
    {
        /// <summary>
        /// Runs Clear, so readyForTransfer starts false despite its initializer.
        /// </summary>
        public Regs()
        {
            Clear();
        }
        /// <summary>
        /// Decoded from control-word bits 11 to 13.
        /// </summary>
        internal enum DeviceOperation
        { 
            ReadTransfer = 0,
            WriteTransfer = 1,
            ReadParity = 2,
            Compare = 3,
            Seek = 4,
            WriteFormat = 5,
            LoadAdditionalControlBits = 6,
            ReturnToZeroSeek = 7
        }
        /// <summary>
        /// TO_ZERO shares the value 1 with SeekOut.
        /// </summary>
        internal enum SeekDirection
        { 
            SeekIn  = 0,
            TO_ZERO = SeekOut,
            SeekOut = 1
        }

        internal bool    writeProtectError = false;
        internal bool timeOut = false;
        internal bool seekError = false;
        internal bool addressMismatch = false;
        internal bool parityError = false;
        internal bool compareError = false;
        internal bool dmaError = false;
        internal int     badTracks = 0;
        internal bool    interruptEnabled = false;
        internal bool    errorInterruptEnabled = false;
        internal bool    active = false;
        internal bool    testMode = false;
        internal bool    badTrack = false;
        internal bool    readyForTransfer = true;
        internal byte           selectedUnit = 0;
        internal DeviceOperation deviceOperation = DeviceOperation.ReadTransfer;
        internal ushort wordCounter = 0;
        internal bool    memoryAddressWriteFF = false;
        internal bool    memoryAddressReadFF  = false;
        internal ushort memoryAddress = 0;
        internal ushort memoryAddressHiBits = 0;
        internal ushort blockAddress = 0;
        internal ushort sectorCounter = 0;
        internal int    sector = 0;
        internal int    cylinder = 0;
        internal int    head = 0;
        internal bool   transferComplete = false;
        internal bool   onCylinder = false;

        internal SeekDirection seekDirection = SeekDirection.SeekIn;

        internal int bytesPrSector = 1024;
        internal int headsPrCylinder = 8;
        internal int sectorsPrTrack = 17;
        internal int maxCylinders = 1024;
        internal int MAX_WORDCOUNT = 5000;

        /// <summary>
        /// Resets control and address state but keeps the error flags, sector, cylinder, head and
        /// geometry. DeviceClear is the method that also clears errors and the position.
        /// </summary>
        internal void Clear()
        {
            interruptEnabled = false;
            errorInterruptEnabled = false;
            active = false;
            testMode = false;
            readyForTransfer = false;
            wordCounter = 0;
            selectedUnit = 0;
            deviceOperation = DeviceOperation.ReadTransfer;
            memoryAddress = 0;
            memoryAddressHiBits = 0;
            blockAddress = 0;
            sectorCounter = 0;
            ClearFlipFlops();
        }
        internal void ClearFlipFlops()
        {
            memoryAddressWriteFF = false;
            memoryAddressReadFF = false;
        }
        internal void DeviceClear()
        {
            active = false;
            selectedUnit = 0;
            memoryAddress = 0;
            memoryAddressHiBits = 0;
            blockAddress = 0;
            wordCounter = 0;
            sector = 0;
            cylinder = 0;
            head = 0;
            readyForTransfer = false;
            ClearFlipFlops();
            ClearErrors();
        }
        internal void ClearErrors()
        {
            writeProtectError = false;
            timeOut = false;
            seekError = false;
            addressMismatch = false;
            parityError = false;
            compareError = false;
            dmaError = false;
        }
        /// <summary>
        /// True when any of the seven error flags is set; the result drives status bit 4.
        /// </summary>
        internal bool ErrorFlag()
        {
            if (writeProtectError) return true;
            if (timeOut) return true;
            if (seekError) return true;
            if (addressMismatch) return true;
            if (parityError) return true;
            if (compareError) return true;
            if (dmaError) return true;
            return false;
        }
        /// <summary>
        /// The first write after the flip-flop is cleared stores the value's low 8 bits as the high
        /// part, and the next write stores the full low word; after that the two alternate. Writing
        /// 0x0012 and then 0x3456 gives high bits 0x12 and low word 0x3456.
        /// </summary>
        internal void LoadMemoryAddress(ushort value)
        {
            if (!memoryAddressWriteFF)
            {
                memoryAddressHiBits = (byte)((int)value & 0xFF);
            }
            else
            {
                memoryAddress = value;
            }
            memoryAddressWriteFF = !memoryAddressWriteFF;
        }
        /// <summary>
        /// Bits 0 to 4 are the sector and bits 5 to 15 the cylinder, so 0x0123 gives sector 3,
        /// cylinder 9.
        /// </summary>
        internal void LoadBlockAddress(ushort value)
        {
            blockAddress = value;
            sector = blockAddress & 0x1F;
            cylinder = (blockAddress >> 5) & 0x7FF;
        }
        /// <summary>
        /// Inverse of LoadBlockAddress, rebuilt from the current sector and cylinder: sector 3 and
        /// cylinder 9 give 0x0123 again. The head is not part of the block address.
        /// </summary>
        internal void SetBlockAddress()
        {
            blockAddress = (ushort)((sector & 0x1F) | ((cylinder & 0x7FF) << 5));
        }

        /// <summary>
        /// Bits 0 to 3 set the interrupt, error-interrupt, active and test flags. Bits 5 to 8 give
        /// the head, bit 9 the unit, bits 11 to 13 the operation, and bit 15 marks a bad track. For
        /// example, 0x2005 enables interrupts, sets active and selects Seek.
        /// </summary>
        internal void LoadControlWord(ushort value)
        {
            readyForTransfer = true;
            interruptEnabled = ((value & 0x0001) != 0);
            errorInterruptEnabled = ((value & 0x0002) != 0);
            active = ((value & 0x0004) != 0);
            testMode = ((value & 0x0008) != 0);
            head = (byte)((value >> 5) & 0x000F);
            selectedUnit = (byte)((value >> 9) & 0x0001);
            deviceOperation = (DeviceOperation)((value >> 11) & 0x0007);
            if ((value & 0x000E) == 0)
                seekDirection = SeekDirection.SeekIn;
            else
                seekDirection = SeekDirection.SeekOut;

            badTrack = ((value & 0x8000) != 0);

            //Hack to indicate OnTrack
            // Should be more active with actual seek times
            onCylinder = true;

            // Device clear is applied last, so it overrides this word's active, head and ready
            // settings and also clears the errors.
            if ((value & 0x0010) != 0)
                DeviceClear();
        }
        /// <summary>
        /// Bits 0 to 3 echo the control flags, bit 4 is the summary error flag, bits 5 to 11 are
        /// the individual errors, and bit 14 is onCylinder. Active, ready and on-cylinder together
        /// read as 0x400C.
        /// </summary>
        internal ushort ReadStatusRegister()
        {
            ushort state = 0;
            if (interruptEnabled)       state |= 0x0001;
            if (errorInterruptEnabled)  state |= 0x0002;
            if (active)                 state |= 0x0004;
            if (readyForTransfer)       state |= 0x0008;
            if (ErrorFlag())            state |= 0x0010;
            if (writeProtectError)      state |= 0x0020;
            if (timeOut)                state |= 0x0040;
            if (seekError)              state |= 0x0080;
            if (addressMismatch)        state |= 0x0100;
            if (parityError)            state |= 0x0200;
            if (compareError)           state |= 0x0400;
            if (dmaError)               state |= 0x0800;
            if (onCylinder)             state |= 0x4000;

            memoryAddressReadFF = false;
            memoryAddressWriteFF = false;

            return state;
        }
        /// <summary>
        /// Reads back in the opposite order to writes: the low word first, then the high bits,
        /// alternating from there.
        /// </summary>
        internal ushort ReadMemoryAddress()
        {
            ushort val = 0;
            if (!memoryAddressReadFF)
            {
                val = memoryAddress;
            }
            else
            {
                val = memoryAddressHiBits;
            }
            memoryAddressReadFF = !memoryAddressReadFF;
            return val;
        }
    }
}
