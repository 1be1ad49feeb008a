/*
 * Emulates a time-of-day clock that keeps the current time and the alarm as frame counts at 50
 * frames per second, not as live BCD registers. The BCD fields are rebuilt from the count on reads
 * and on writes. tick_timer adds one frame every 19656 calls, flips AM/PM at 12 hours, wraps 13
 * hours back to 1 hour, and requests an interrupt when the count and the AM/PM flag match the
 * alarm. Reading hours freezes a copy of all fields until tenths is read, and writing tenths
 * starts a halted clock.
 */
namespace Emulated.HW.MOS.CIA
{

    /// <summary>
    /// Time of Day values, kept as BCD.
    /// 
    ///  The following describes hour format for the Time of Day clock:
    ///
    /// Bit 7: 0 = AM, 1 = PM 
    /// Bits   6-5: Unused 
    /// Bit 4: 10-hour bit 
    /// </summary>
    internal class TimeOfDayStructure
    {
        /// <summary>
        /// Time fields in BCD, so 0x59 means 59.
        /// </summary>
        public uint seconds;
        public uint minutes;
        public uint tenths;

        /// <summary>
        /// While true, tick_timer does not advance the count; Reset sets it and a tenths write
        /// clears it.
        /// </summary>
        public bool halt;
        public uint hours;

        /// <summary>
        /// Set by reading hours; while set, tenths, seconds and minutes are read from the snapshot,
        /// and reading tenths clears it.
        /// </summary>
        public bool latched;
        /// <summary>
        /// 0 for AM or 0x80 for PM; kept out of hours and out of the frame count, and ORed back in
        /// when hours is read.
        /// </summary>
        public byte ampm_flag;

        /// <summary>
        /// The BCD fields become frames at 50 per second, with one tenth as 5 frames: 01:02:03.4
        /// gives 180000 + 6000 + 150 + 20 = 186170. AM/PM is not counted.
        /// </summary>
        internal uint CalculateFramesFromTimeOfDay()
        {
            return (BCD2Hex(hours) * 60 * 60 * 50) + (BCD2Hex(minutes) * 60 * 50) + (BCD2Hex(seconds) * 50) + (BCD2Hex(tenths) * 5);
        }

        /// <summary>
        /// The reverse of CalculateFramesFromTimeOfDay. Frames in a partial tenth are dropped, so 7
        /// leftover frames give tenth 1.
        /// </summary>
        internal void CalculateTimeOfDayFromFrames(uint vicFrames, uint clockRate)
        {
            const uint maxFramesPrHour = 60 * 60 * 50;
            const uint maxFramesPrMinute = 60 * 50;
            const uint maxFramesPrSecond = 50;

            // 186170 frames gives hour 1, and the remainder 6170 gives minute 2, second 3, tenth 4.
            uint calculatedHour = vicFrames / maxFramesPrHour;
            vicFrames -= (calculatedHour * maxFramesPrHour);

            uint calculatedMinute = vicFrames / maxFramesPrMinute;
            vicFrames -= (calculatedMinute * maxFramesPrMinute);

            uint calculatedSeconds = vicFrames / maxFramesPrSecond;
            vicFrames -= (calculatedSeconds * maxFramesPrSecond);

            // The remainder here is below 50, so tenths falls in 0..9.
            uint calculatedTenths = vicFrames / 5;

            hours = Hex2BCD(calculatedHour);
            minutes = Hex2BCD(calculatedMinute);
            seconds = Hex2BCD(calculatedSeconds);
            tenths = Hex2BCD(calculatedTenths);
        }

        private uint BCD2Hex(uint bcd)
        {
            // 0x59 gives 59.
            return (((bcd & 0xff) >> 4) * 10) + (bcd & 15);
        }

        /// <summary>
        /// Tens go in the high nibble and units in the low nibble: 12 gives 0x12.
        /// </summary>
        private uint Hex2BCD(uint hex)
        {
            return ((hex / 10) << 4) + (hex % 10);
        }

    }

    internal class TimeOfDay
    {
        const uint PAL_cycles_pr_frame = (63 * 312); // 19656;
        const uint NTSC_cycles_pr_frame = (65 * 252); //16380;

        /// <summary>
        /// Current time in frames. Once tick_timer reaches the 13-hour mark, it keeps the count
        /// from 1 hour up to just under 13 hours.
        /// </summary>
        uint timeOfDateCycleCount;
        /// <summary>
        /// Alarm time in the same frame units; it starts at 0 and is not cleared by Reset.
        /// </summary>
        uint alarmCycleCount;
        TimeOfDayStructure alarmValues = new();
        TimeOfDayStructure timeOfDayValues = new TimeOfDayStructure();
        /// <summary>
        /// Snapshot of the time fields taken when hours is read.
        /// </summary>
        TimeOfDayStructure timeOfDayLatch = new();

        uint timeOfDateClockRate;
        bool pendingIrq;

        uint cycles_pr_frame = PAL_cycles_pr_frame;
        /// <summary>
        /// CPU cycles since the last frame step.
        /// </summary>
        uint cpu_cycle_count;

        public TimeOfDay()
        {
            Reset();
        }

        internal void Reset()
        {

            //allow boot, avoid false forward on time;
            timeOfDateCycleCount = 60 * 60 * 50;

            timeOfDayValues.latched = false;
            // The clock stays stopped after reset until tenths is written.
            timeOfDayValues.halt = true;
            timeOfDayValues.ampm_flag = 0;
            timeOfDateClockRate = 50;
            pendingIrq = false;
            cpu_cycle_count = 0;

        }




        /// <summary>
        /// setAlarm picks whether the write goes to the alarm or to the clock. Each write first
        /// rebuilds the BCD fields from the stored frame count, so fields not written keep their
        /// values. It then replaces one field and converts back: at 186170 (01:02:03.4), writing
        /// seconds 0x30 gives 01:02:30.4, which is 187520 frames.
        /// </summary>
        internal void SetTod(byte value, bool setAlarm, TimeOfDayRegister register)
        {
            if (setAlarm)
            {
                alarmValues.CalculateTimeOfDayFromFrames(alarmCycleCount, timeOfDateClockRate);

                switch (register)
                {
                    case TimeOfDayRegister.Tenths:
                        // Tenths keep the low nibble; seconds and minutes keep 7 bits, enough for
                        // BCD 0x59.
                        alarmValues.tenths = (value & 0x0Fu);
                        break;
                    case TimeOfDayRegister.Seconds:
                        alarmValues.seconds = (value & 0b01111111u);
                        break;
                    case TimeOfDayRegister.Minutes:
                        alarmValues.minutes = (value & 0b01111111u);
                        break;
                    case TimeOfDayRegister.Hours:
                        // Bits 0..4 are the BCD hour; bit 7 (PM) goes to the AM/PM flag.
                        alarmValues.hours = (value & 0b00011111u);
                        alarmValues.ampm_flag = (byte)(value & 0x80);
                        break;
                    default:
                        break;
                }
                // The alarm fires on an exact frame match, so the alarm resolves to multiples of 5
                // frames, one tenth.
                alarmCycleCount = alarmValues.CalculateFramesFromTimeOfDay();

            }
            else
            {
                //reset counting, recalculate frames based on current tod without changes.
                timeOfDayValues.CalculateTimeOfDayFromFrames(timeOfDateCycleCount, timeOfDateClockRate);


                switch (register)
                {
                    case TimeOfDayRegister.Tenths:
                        timeOfDayValues.tenths = (value & 0x0Fu);
                        break;
                    case TimeOfDayRegister.Seconds:
                        timeOfDayValues.seconds = (value & 0b01111111u);
                        break;
                    case TimeOfDayRegister.Minutes:
                        timeOfDayValues.minutes = (value & 0b01111111u);
                        break;
                    case TimeOfDayRegister.Hours:
                        timeOfDayValues.hours = (value & 0b00011111u);
                        timeOfDayValues.ampm_flag = (byte)(value & 0x80);
                        break;
                    default:
                        break;
                }


                // The PM bit written with hours lives only in ampm_flag, so this count covers one
                // 12-hour phase.
                timeOfDateCycleCount = timeOfDayValues.CalculateFramesFromTimeOfDay();

                //start writer as soon the tenths value is set, all other registers can be manipulated while clock runs.
                if (register == TimeOfDayRegister.Tenths)
                    timeOfDayValues.halt = false;
            }
        }



        /// <summary>
        /// Reading hours takes the snapshot; reading seconds or minutes afterwards does not release
        /// it, only reading tenths does.
        /// </summary>
        internal byte ReadTod(TimeOfDayRegister register)
        {
            switch (register)
            {
                case TimeOfDayRegister.Tenths:
                    if (timeOfDayValues.latched)
                    {
                        timeOfDayValues.latched = false;
                        return (byte)timeOfDayLatch.tenths;
                    }
                    else
                    {
                        timeOfDayValues.CalculateTimeOfDayFromFrames(timeOfDateCycleCount, timeOfDateClockRate);

                        return (byte)timeOfDayValues.tenths;

                    }
                case TimeOfDayRegister.Seconds:
                    if (timeOfDayValues.latched)
                        return (byte)timeOfDayLatch.seconds;
                    else
                    {
                        timeOfDayValues.CalculateTimeOfDayFromFrames(timeOfDateCycleCount, timeOfDateClockRate);
                        return (byte)timeOfDayValues.seconds;
                    }
                case TimeOfDayRegister.Minutes:
                    if (timeOfDayValues.latched)
                    {
                        return (byte)timeOfDayLatch.minutes;
                    }
                    else
                    {
                        timeOfDayValues.CalculateTimeOfDayFromFrames(timeOfDateCycleCount, timeOfDateClockRate);
                        return (byte)timeOfDayValues.minutes;
                    }
                case TimeOfDayRegister.Hours:
                    // While halted the fields are not rebuilt, so the snapshot copies whatever was
                    // last computed or written.
                    if (!timeOfDayValues.halt)
                        timeOfDayValues.CalculateTimeOfDayFromFrames(timeOfDateCycleCount, timeOfDateClockRate);

                    timeOfDayValues.latched = true;
                    timeOfDayLatch.tenths = timeOfDayValues.tenths;
                    timeOfDayLatch.seconds = timeOfDayValues.seconds;
                    timeOfDayLatch.minutes = timeOfDayValues.minutes;
                    timeOfDayLatch.hours = timeOfDayValues.hours;
                    timeOfDayLatch.ampm_flag = timeOfDayValues.ampm_flag;
                    // BCD hour in bits 0..4 with the PM flag in bit 7.
                    return (byte)(timeOfDayLatch.hours | timeOfDayLatch.ampm_flag);
                default:
                    // Registers not handled here read as 0.
                    return 0;
            }
        }

        internal bool IrqRequest()
        {
            return pendingIrq;
        }

        internal void ClearIrqRequest()
        {
            pendingIrq = false;
        }

        /// <summary>
        /// Called once per CPU cycle; the frame count moves once every 19656 calls.
        /// </summary>
        internal void tick_timer()
        {
            cpu_cycle_count++;
            if (cpu_cycle_count < PAL_cycles_pr_frame)
                return;

            cpu_cycle_count = 0;
            //tick clock
            if (!timeOfDayValues.halt)
            {
                //1 frame = 1/50 or 1/60 s (PAL or NTSC)
                timeOfDateCycleCount++;

                //frames per half day at 50Hz

                if (timeOfDateCycleCount == (12 * 60 * 60 * 50) ) 
                {
                    // Reaching 12 hours of frames toggles between AM and PM.
                    timeOfDayValues.ampm_flag ^= 0x80;
                }
                // 12:59:59.9 goes on to 1 o'clock.
                if (timeOfDateCycleCount == (13 * 60 * 60 * 50))
                    timeOfDateCycleCount = 60 * 60 * 50;

                // Compared after the AM/PM flip and the wrap to 1 o'clock, so an alarm at 12:00:00.0
                // or 1:00:00.0 matches the time just reached.
                if (alarmCycleCount == timeOfDateCycleCount && alarmValues.ampm_flag == timeOfDayValues.ampm_flag)
                    pendingIrq = true;
            }
        }

		/// <summary>
		/// Bit 7 of control register A clear selects the 60 Hz values and set selects the 50 Hz
		/// values; the PAL frame constant and rate 50 go together.
		/// </summary>
		internal void SetClockRate(byte timerA_control_register)
		{
            if ((timerA_control_register & 0x80) == 0)
            {
                cycles_pr_frame = NTSC_cycles_pr_frame;
                timeOfDateClockRate = 60;


            }
            else
            {
                cycles_pr_frame = PAL_cycles_pr_frame;
                timeOfDateClockRate = 50;
            }
            
        }
    }
}
