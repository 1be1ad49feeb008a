
/*
 * A down counter with a one-time callback. Clock first runs and drops any action set by SetOnFire,
 * then decrements while counting and stops at zero.
 */
namespace Emulated.HW.MOS.CIAv3
{
    internal class CIATimer
    {
        System.Action nextClockAction;
        bool bIsCounting;
        int cnt;

        public CIATimer()
        {
            bIsCounting = false;
            this.cnt = 0;

        }

        internal void Clock()
        {
            if (nextClockAction != null)
            {
                nextClockAction.Invoke();
                // The action is cleared after running, so each SetOnFire call fires at most once.
                nextClockAction = null;
            }
            if (bIsCounting)
            {
                this.cnt--;
                // Counting stops only on an exact zero: a start value of 3 stops after three
                // clocks.
                if (cnt == 0)
                {
                    bIsCounting = false;
                }
            }



        }

        internal void SetOnFire(System.Action onPCNextClock)
        {
            nextClockAction = onPCNextClock;
        }

        internal void StopCounter()
        {
            this.bIsCounting = false;
        }

        internal bool IsCounting()
        {
            return this.bIsCounting;
        }

        internal int ReadCounter()
        {
            return this.cnt;
        }

        internal void StartCounter(int startValue)
        {
            this.bIsCounting = true;
            this.cnt = startValue;

        }
    }
}
