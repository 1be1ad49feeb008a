/*
 * Models one timer of this chip version against a shared State. cia_timer_bump counts down through
 * cia_timer_update and calls cia_timer_underflow at zero. Underflow ORs the timer's irq bit into
 * cia.ics, updates interrupts and passes the latch to cia_timer_update. On timer A, underflow can
 * also bump timer B and clock the serial shifter kept in State.
 */
namespace Emulated.HW.MOS.CIAv2;


class CiaTimer
{
    internal ushort latch;
    internal ushort count;
    internal byte mode;
    internal byte irq;
    emu_timer timer;

    State cia;
    internal WhichTimer whichTimer;

    public CiaTimer(State state, WhichTimer which_timer)
    {
        cia = state;
        whichTimer = which_timer;
    }

    internal void cia_timer_update(int new_count)
    {
    }
    bool is_timer_active(emu_timer timer)
    {
        return false;
    }
    void cia_timer_underflow()
    {
        // The rightmost five bits can be set and it has 5 ICR options, TA, TB, TOD Alarm, SDR, or FLAG
        cia.ics |= irq; /* ,= cause of interrupt */
        cia.cia_update_interrupts();

        // Mode bit 3 set clears mode bit 0 on underflow; e.g. mode 0x09 becomes 0x08.
        if ((mode & 0x08) != 0)
        {
            mode &= 0xfe;
        }
        cia_timer_update(latch);

        /* emulate a shift register that's clocked by timer A */
        if (whichTimer == WhichTimer.TIMER_A)
        {
            /* timer B count signal from timer A */
            if (
                (cia.timerB.mode & 0x41) == 0x41 && (cia.serial.cnt != 0 || ((cia.timerB.mode & 32) == 0)))
            {
                // Runs when timer B's mode has both bits of 0x41 set and either serial cnt is
                // nonzero or mode bit 5 is clear; e.g. 0x41 always bumps, 0x61 only while cnt is
                // set.
                cia.timerB.cia_timer_bump();
            }

            // Shifting needs timer A (irq 0x01) with mode bit 6 set and a byte in progress or
            // loaded; cnt flips on each pass, so one bit goes out every second underflow.
            if (irq == 0x01 && (mode & 0x40) != 0)
            {
                if (cia.serial.shift != 0 || cia.serial.loaded != 0)
                {
                    if (cia.serial.cnt != 0)
                    {
                        // At shift count zero the sdr byte moves into the shifter and loaded is
                        // cleared.
                        if (cia.serial.shift == 0)
                        {
                            cia.serial.loaded = 0;
                            cia.serial.serial = cia.serial.sdr;
                        }
                        if ((cia.serial.serial & 0x80) != 0)
                        {
                            cia.serial.sp = 1;
                        }
                        else
                        {
                            cia.serial.sp = 0;
                        }
                        cia.serial.shift++;
                        cia.serial.serial <<= 1;
                        cia.serial.cnt = 0;
                    }
                    else
                    {
                        cia.serial.cnt = 1;
                        // After the eighth bit, ICR bit 3 is raised.
                        if (cia.serial.shift == 8)
                        {
                            cia.ics |= 0x08;
                            cia.cia_update_interrupts();
                        }
                    }
                }
            }
        }
    }

    internal void cia_timer_bump()
    {
        cia_timer_update(-1);
        if (count == 0)
        {
            cia_timer_underflow();
        }
        else
        {
            cia_timer_update(count - 1);
        }
    }

    internal ushort cia_get_timer()
    {
        return 0;
    }
}
