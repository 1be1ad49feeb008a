/*
 * Emulates a real-time clock that counts Clock calls down from a reload value and flags ready each
 * time the count runs out. When interrupts are enabled, each expiry also requests an interrupt on
 * the device's level. The program acknowledges by writing the clear register, and IDENT reloads
 * the count and disables interrupts. Three thumbwheel settings place the clock at different
 * addresses and ident codes, all on level 13.
 */
using System;

using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS
{
    public class NDBusRTC : NDBusDeviceBase
    {
        internal enum Register
        {
            ReadDataRegister = 0,
            ClearRealTimeClockCounter = 1,
            ReadStatusRegister = 2,
            WriteControlWord = 3,
        }

        /// <summary>
        /// Reload value for the countdown, counted in Clock calls; it is the only value
        /// DivisionNumberN is given here.
        /// </summary>
        readonly int TICKS_20ms = 10550;

        ushort rtc_status;
        int rtc_counter;

        int DivisionNumberN;
        UInt16 register1;
        bool InterruptEnabled;
        bool ExternalHoldEnabled;
        bool ExternalHoldSignal;
        bool ReadyForTransfer;
        bool ClockCountingStarted;
        bool DebuggerIsAttached;


        internal enum SelectedFrequency
        {
            Stop = 0,
            uSec100 = 1,
            uSec10 = 2,
            uSec1 = 3,
        }

        SelectedFrequency selectedFrequency;

        public NDBusRTC(byte thumbwheel, byte maxunits = 0) : base("RTC", maxunits)
        {
            switch (thumbwheel)
            {
                case 0:
                    NDBusAddressBase = Numeric.ParseIntValue("010");
                    NDBusAddressLength = 4;
                    IdentCode = (UInt16)Numeric.ParseIntValue("01");
                    InterruptLevel = 13;
                    break;
                case 1:
                    NDBusAddressBase = Numeric.ParseIntValue("014");
                    NDBusAddressLength = 4;
                    IdentCode = (UInt16)Numeric.ParseIntValue("02");
                    InterruptLevel = 13;
                    break;
                case 2:
                    NDBusAddressBase = Numeric.ParseIntValue("020");
                    NDBusAddressLength = 4;
                    IdentCode = (UInt16)Numeric.ParseIntValue("06");
                    InterruptLevel = 13;
                    break;
                default:
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {MemoryName}");
            }

            SetMemoryName("RTC " + Numeric.Num2Str(thumbwheel + 1, 4, true));
        }

        public override void Reset()
        {
            rtc_status = 0;
            rtc_counter = 0;
            // Reset leaves rtc_counter at zero, so the very next Clock call expires at once and
            // reloads. After that, with 10550 loaded, the 10550th following call expires.
            // InterruptEnabled and ReadyForTransfer are not touched.
            DivisionNumberN = TICKS_20ms;
        }

        public override void Clock(InterruptInfo ii)
        {
            rtc_counter--;

            // The test is <= 0, so a counter left at zero by Reset, which drops to -1, still
            // expires.
            if (rtc_counter <= 0)
            {
                ReadyForTransfer = true;
                if (InterruptEnabled)
                    GenerateInterrupt(InterruptLevel, true);
                ClearClockTicks();
            }

            // The base Clock runs after the countdown on every call, whether or not the counter
            // expired.
            base.Clock(ii);
        }

        private void ClearClockTicks()
        {
            rtc_counter = DivisionNumberN;
        }

        public override UInt16 Read(int address)
        {
            Register reg = (Register)address;
            UInt16 data = 0;

            switch (reg)
            {
                case Register.ReadDataRegister:
                    // Returns the ticks left before the next expiry, not the ticks elapsed.
                    data = (UInt16)rtc_counter;
                    break;
                case Register.ReadStatusRegister:
                    if (InterruptEnabled) data |= 0x0001;
                    if (ReadyForTransfer) data |= 0x0008;
                    break;
            }

            return data;
        }

        public override void Write(int address, UInt16 value)
        {
            Register reg = (Register)address;
            switch (reg)
            {
                // Any value written here acts as the acknowledge: the countdown restarts at full
                // length, ready drops and the interrupt request is withdrawn.
                case Register.ClearRealTimeClockCounter:
                    ClearClockTicks();
                    ReadyForTransfer = false;
                    SetInterruptStatus(InterruptEnabled && ReadyForTransfer);
                    break;
                case Register.WriteControlWord:
                    // Setting bit 0 only enables: a ready that is already pending raises no
                    // interrupt until the next expiry. Clearing bit 0 also withdraws any pending
                    // request.
                    if ((value & 0x0001) != 0)
                        InterruptEnabled = true;
                    else
                    {
                        InterruptEnabled = false;
                        SetInterruptStatus(false);
                    }
                    // Bit 13 clears ready without touching the interrupt request or the counter.
                    if ((value & 0x2000) != 0)
                        ReadyForTransfer = false;
                    break;
            }
        }

        internal void ClearRTC()
        {
            // Drops only the ready flag; the counter, the enable and any interrupt request stay as
            // they are.
            ReadyForTransfer = false;
        }

        internal override UInt16 IDENT(UInt16 level)
        {
            // The count restarts in full, and interrupts stay off until a control word sets bit 0
            // again.
            ClearClockTicks();
            InterruptEnabled = false;
            return base.IDENT(level);
        }
    }
}
