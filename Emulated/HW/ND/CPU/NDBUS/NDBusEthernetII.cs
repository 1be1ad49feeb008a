/*
 * Emulates an Ethernet II controller card on the ND bus as four registers plus an on-board RAM,
 * which is exposed to the bus base class through DeviceRAM. The constructor picks the bus address,
 * ident code and interrupt level from the thumbwheel setting. The CPU then drives the card by
 * writing control words to one register and polling another for status. A control word with both
 * reset and halt set queues ResetComplete after a delay and raises the interrupt at once. When
 * ResetComplete runs it clears reset and halt, so later status reads show neither bit.
 */
using Emulated.HW.Common;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusEthernetII : NDBusDeviceBase
    {
        /// <summary>
        /// Allocated once in the constructor and never replaced here; Reset leaves its contents
        /// untouched.
        /// </summary>
        private RAM? _deviceRam;
        private bool interruptEnabled = false;
        private bool ND_interrupt = false;
        private bool startOpcom = false;
        private bool reset = false;
        private bool halt = false;
        private bool powerLow = false;
        private bool disableCheckBit = false;
        /// <summary>
        /// Placed in the high byte of the status word on every status read; the constructor sets it
        /// and nothing else in this class changes it.
        /// </summary>
        private UInt16 memoryBank = 0;

        /// <summary>
        /// Offsets as passed to Read and Write. Reads at offsets 1 and 3 have no case and return 0,
        /// and writes at offsets 0, 1 and 2 are only logged.
        /// </summary>
        internal enum Register
        {
            ReadDataRegiser = 0,
            WriteDataBuffer = 1,
            ReadStatusRegister = 2,
            WriteControlWord = 3
        }

        /// <summary>
        /// Each accepted thumbwheel value 0 to 3 gives its own base address and ident code, all
        /// with a four-register window and interrupt level 12; any other value throws before any
        /// RAM is allocated.
        /// </summary>
        public NDBusEthernetII(byte thumbwheel, byte maxunits = 1) : base("Ethernet II", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("140360");
                    NDBusAddressLength = 4;
                    InterruptLevel = 12;
                    IdentCode = (ushort)Numeric.ParseIntValue("140034");
                    break;

                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("140364");
                    NDBusAddressLength = 4;
                    InterruptLevel = 12;
                    IdentCode = (ushort)Numeric.ParseIntValue("140035");
                    break;
                case 2:
                    NDBusAddressBase = Numeric.ParseIntValue("140370");
                    NDBusAddressLength = 4;
                    InterruptLevel = 12;
                    IdentCode = (ushort)Numeric.ParseIntValue("140036");
                    break;

                case 3:
                    NDBusAddressBase = Numeric.ParseIntValue("140374");
                    NDBusAddressLength = 4;
                    InterruptLevel = 12;
                    IdentCode = (ushort)Numeric.ParseIntValue("140037");
                    break;

                default:
                    throw new Exception($"Unexpected thumbweel code {thumbwheel} in {MemoryName}");
            }
            // Start with the 2. Mbyte bank
            memoryBank = 16;

            // Allocate the 2Mbyte start RAM
            uint totalRAM = (uint)(2 * 1024 * 1024);
            // But only make the bottom 512Kbytes of that RAM available
            // as memoryBank 0
            uint windowSize = (uint)(512 * 1024);

            // Both sizes are byte counts: 2,097,152 bytes are allocated and 524,288 of them form
            // the window.
            _deviceRam = new(totalRAM, windowSize, "ETHII_RAM");

            this.EnableInterruptLogging = true;

            this.DeviceRAM = _deviceRam;

            // The number in the display name is the thumbwheel value plus one, so setting 0
            // becomes unit 1.
            SetMemoryName("Ethernet II  3094 " + Numeric.Num2Str(thumbwheel + 1, 4, true));

        }

        /// <summary>
        /// Copies the device RAM byte by byte through ReadZ into one array and writes it to a fixed
        /// file. Any exception is caught and dropped, so the control-word write that triggered the
        /// dump carries on.
        /// </summary>
        private void DumpRamToFile()
        {
            try
            {
                byte[] ram = new byte[_deviceRam.Length];
                for (uint i = 0; i < _deviceRam.Length; i++)
                {
                    ram[i] = _deviceRam.ReadZ(i);
                }
                File.WriteAllBytes("D:\\ETHII.BIN", ram);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// DEBUG code
        /// Code assumes a WinDOW size of 512Kbytes
        /// </summary>
        private void LogResetVector()
        {
            // Reset (restart) vector is the first 4byte in memory
            byte[] restartVector = new byte[4];

            for(uint i=0;i< 4; i++)
            {
                restartVector[i] = _deviceRam.ReadZ(i);
            }
            // Combines the four bytes most significant first: bytes 00 01 02 00 give 0x00010200.
            int t = 0;
            for (int i = 0; i < 4; i++)
            {
                t <<= 8;
                t |= restartVector[i];
            }
            Log($"RESET. Vector = {t:X8}");

            DumpRamToFile();
        }

        /// <summary>
        /// Clears every control and status flag but leaves memoryBank and the RAM contents as they
        /// are.
        /// </summary>
        public override void Reset()
        {
            this.interruptEnabled = false;
            this.ND_interrupt = false;
            this.startOpcom = false;
            this.reset = false;
            this.halt = false;
            this.powerLow = false;
            this.disableCheckBit = false;
        }

        public override UInt16 Read(int address)
        {
            Register regAddr = (Register)address;
            UInt16 result = 0;

            switch (regAddr)
            {
                case Register.ReadDataRegiser:
                    // The data register reads as the constant 0xFF whatever the card's state.
                    result = 0xFF;
                    break;

                case Register.ReadStatusRegister:
                    // With memoryBank at 16 this contributes 0x1000, and the flags below use bits
                    // 0, 2, 4 and 5; halt and reset set together then read as 0x1030.
                    result |= (UInt16)(memoryBank << 8);
                    if (this.halt) result |= 0x0020;
                    if (this.reset) result |= 0x0010;
                    if (this.ND_interrupt) result |= 0x0004;
                    if (this.interruptEnabled) result |= 0x0001;

                    // Decodes the assembled word into a log line only; result is not changed by
                    // it.
                    string t = "";
                    if ((result & 0x0001) != 0) t += "[Interrupt Enabled onto ND-100 bus] ";
                    if ((result & 0x0004) != 0) t += "[Interrupt set for ND-100 on level 12] ";
                    if ((result & 0x0010) != 0) t += "[Reset Active] ";
                    if ((result & 0x0020) != 0) t += "[Halt] ";
                    if ((result & 0x0040) != 0) t += "[Memory is 512Kbytes] ";
                    if ((result & 0x0100) != 0) t += $"[Bank number {memoryBank}] ";
                    Log("Load ReadStatus = " + t);
                    break;
            }
            Log($"Read from {regAddr} value {Numeric.Num2Str(result, 4, false)}");
            return result;
        }

        public override void Write(int address, UInt16 value)
        {
            Register regAddr = (Register)address;
            string t = "";
            Log($" Write to {regAddr} value {Numeric.Num2Str(value, 4, false)}");
            switch (regAddr)
            {
                case Register.WriteDataBuffer:
                    break;
                case Register.WriteControlWord:
                    if ((value & 0x0001) != 0) t += "[Enable interrupt] ";
                    if ((value & 0x0004) != 0) t += "[ND Interrupt] ";
                    if ((value & 0x0008) != 0) t += "[Start OPCOM] ";
                    if ((value & 0x0010) != 0) t += "[Reset] ";
                    if ((value & 0x0020) != 0) t += "[Halt] ";
                    if ((value & 0x0040) != 0) t += "[Power low] ";
                    if ((value & 0x0100) != 0) t += "[Disable check bit] ";

                    Log("Load ControlWord = " + t);

                    // Every write rewrites all flags from the new word except reset, which can
                    // only be set here. Once latched it stays set until ResetComplete or Reset
                    // clears it, so later control words keep logging the reset vector.
                    this.interruptEnabled = ((value & 0x0001) != 0);
                    this.ND_interrupt = ((value & 0x0004) != 0);
                    this.startOpcom = ((value & 0x0008) != 0);
                    if ((value & 0x0010) != 0)
                    {
                        this.reset = true;
                    }
                    this.halt = ((value & 0x0020) != 0);
                    this.powerLow = ((value & 0x0040) != 0);
                    this.disableCheckBit = ((value & 0x0100) != 0);

                    if (this.reset)
                    {
                        LogResetVector();
                    }

                    // Reset and halt together queue ResetComplete with a delay of 20 at the card's
                    // interrupt level and raise the interrupt immediately. A reset without halt
                    // only logs the vector.
                    if (this.reset && this.halt)
                    {
                        // Only the soft-reset would set halt too
                        QueueIODelay(20, ResetComplete, 0, InterruptLevel);
                        // Tell the ND CPU that the reset was satisfied
                        SetInterruptStatus(true);
                    }

                    break;
            }
        }

        /// <summary>
        /// Runs when the queued delay expires and ends the reset by clearing reset and halt and
        /// setting startOpcom. The int argument is the 0 passed when queuing and is not used.
        /// </summary>
        private bool ResetComplete(int param)
        {
            this.reset = false;
            this.halt = false;
            this.startOpcom = true;

            return true;
        }

        /// <summary>
        /// Clears the card's interrupt-enable flag before the base class builds the ident reply, so
        /// status bit 0 reads clear after the CPU identifies the card.
        /// </summary>
        internal override ushort IDENT(ushort level)
        {
            interruptEnabled = false;
            return base.IDENT(level);
        }
    }
}
