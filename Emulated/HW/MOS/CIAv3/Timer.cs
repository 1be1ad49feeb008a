/*
 * Models one interval timer. The 16-bit latch is written a byte at a time, and the counter is an
 * int that State.OnClockC decrements and reloads through Counter and LoadLatch. Reads add the
 * cycles counted by State.TimerIdle while this timer's count bit is set in dwDelay. Writing the
 * high byte to a stopped timer queues a load from the latch.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.CIAv3;

class TimerRegs
{
    internal TimerType timerType;
    internal int iCounter;
    internal int iLatch;
    public TimerRegs()
    {
    }
}
class Timer
{
    State ciaState;
    internal TimerRegs regs = new TimerRegs();

    public Timer(State ct, TimerType tt)
    {
        regs.timerType = tt;
        ciaState = ct;
    }

    internal void Reset()
    {
        regs.iCounter = 0;
        // After reset the latch is 0xffff and the counter is 0, so a load before any write gives
        // 0xffff.
        regs.iLatch = 0xffff;
    }
    public int Counter { get { return regs.iCounter; } set { regs.iCounter = value; } }

    internal void OnTimerIdleFire()
    {
        ciaState.SetBusy();
    }
    internal void InitTimers()
    {
        ciaState.TimerIdle.SetOnFire(OnTimerIdleFire);
    }
    /// <summary>
    /// Returns the dwDelay bit that means this timer counts on this cycle.
    /// </summary>
    uint getMask()
    {
        switch (regs.timerType)
        {
            case TimerType.TIMER_A:
                return 0x08;
            case TimerType.TIMER_B:
                return 0x80;
            default:
                return 0x00;
        }
   }
    internal byte ReadTimerLow()
    {
        // Only the low 8 bits of the sum are returned; e.g. counter 0x1234 plus 5 idle cycles
        // reads 0x39.
        return ((ciaState.TimerIdle.IsCounting() && (ciaState.dwDelay & getMask()) != 0) ? (byte)(regs.iCounter + ciaState.TimerIdle.ReadCounter()) : (byte)regs.iCounter);
    }
    internal void WriteTimerLow(byte bValue)
    {
        // Replaces bits 0-7 of the latch only; the counter is unchanged.
        regs.iLatch = (int)((regs.iLatch & ~0xff) | bValue);
    }
    internal byte ReadTimerHigh()
    {
        return ((ciaState.TimerIdle.IsCounting() && (ciaState.dwDelay & getMask()) != 0) ? 
            (byte)((regs.iCounter + ciaState.TimerIdle.ReadCounter()) >> 8) : (byte)(regs.iCounter >> 8));
    }
    internal void WriteTimerHigh(byte bValue)
    {
        // e.g. with a latch of 0xffff, writing 0x12 gives 0x12ff.
        regs.iLatch = (regs.iLatch & 0xff) | (bValue << 8);
        switch (regs.timerType)
        {
        case TimerType.TIMER_A:
            // Only a stopped timer loads. 0x0100 (A) or 0x0400 (B) becomes the reload bit on the
            // next shift, so the counter takes the latch on the second OnClockC.
            if ((ciaState.bCRA & 0x01) == 0)
            {
                ciaState.dwDelay |= 0x0100;
                ciaState.NewDelayOrFeed();
            }
            break;
        case TimerType.TIMER_B:
            if ((ciaState.bCRB & 0x01) == 0)
            {
                ciaState.dwDelay |= 0x0400;
                ciaState.NewDelayOrFeed();
            }
            break;
        }
    }
    internal void LoadLatch()
    {
        regs.iCounter = regs.iLatch;
    }
    internal bool IsRunning()
    {
        switch (regs.timerType)
        {
            case TimerType.TIMER_A:
                if ((ciaState.bCRA & 0x01) != 0)
                    return true;
                break;
            case TimerType.TIMER_B:
                if ((ciaState.bCRB & 0x01) != 0)
                    return true;
                break;
        }
        return false;
    }
    internal void Clock(Memory.InterruptInfo ii)
    {
    }
}
