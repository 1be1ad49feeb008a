/*
 * Turns a one-bit speaker level into a stream of float audio samples. beeper_init sets a
 * fixed-point down-counter from the CPU and output rates, and beeper_tick, called once per CPU
 * tick, emits a sample through the InterruptInfo each time that counter runs out. SetSound sets
 * the level the next sample reads, and each sample has its running mean removed before it is
 * scaled by the magnitude.
 */
using Emulated.HW.Memory;

namespace EmulatedMachines.Sinclair.ZXSpectrum.Chips
{
    public class Beeper
    {
        const int BEEPER_FIXEDPOINT_SCALE = 16;
        const int BEEPER_DCADJ_BUFLEN = 512;

        BeeperState beeperState = null;

        

        public Beeper()
        {
            beeperState = new BeeperState();
        }

        public void beeper_init(int cpu_tick_hz, int sound_hz, float magnitude)
        {
            this.beeperState.Clear();
            // Ticks per sample, times 16 so the fraction survives integer division; for example,
            // 3,500,000 Hz and 44,100 Hz give 56,000,000 / 44,100 = 1269, about 79.3 ticks.
            this.beeperState.period = cpu_tick_hz * BEEPER_FIXEDPOINT_SCALE / sound_hz;
            this.beeperState.counter = this.beeperState.period;
            this.beeperState.mag = magnitude;
        }

        /// <summary>
        /// Returns s minus the mean of the last 512 inputs: the oldest entry leaves the sum before
        /// s enters, and the position wraps by masking, which works because 512 is a power of two.
        /// </summary>
        float _beeper_dcadjust(float s)
        {
            this.beeperState.dcadj_sum -= this.beeperState.dcadj_buf[this.beeperState.dcadj_pos];
            this.beeperState.dcadj_sum += s;
            this.beeperState.dcadj_buf[this.beeperState.dcadj_pos] = s;
            this.beeperState.dcadj_pos = (this.beeperState.dcadj_pos + 1) & (BEEPER_DCADJ_BUFLEN - 1);
            return s - this.beeperState.dcadj_sum / BEEPER_DCADJ_BUFLEN;
        }


        public bool beeper_tick(InterruptInfo ii)
        {
            this.beeperState.counter -= BEEPER_FIXEDPOINT_SCALE;
            if (this.beeperState.counter <= 0)
            {
                // Adding the period rather than resetting keeps the overshoot, so the average
                // sample spacing stays exact.
                this.beeperState.counter += this.beeperState.period;
                this.beeperState.sample = _beeper_dcadjust(this.beeperState.state) * this.beeperState.mag;

                ii.SoundSampleReady = true;
                ii.SoundSample = this.beeperState.sample;

                return true;
            }
            return false;
        }

        internal void SetSound(bool soundOn)
        {
            // The level is stored as 1 or 0, so a sample is (level minus recent mean) times mag.
            this.beeperState.state = soundOn?1:0;
        }

        public class BeeperState
        {
            internal int state;         /* non-zero for high, 0 for low */
            internal int period;        /* in fixed-point with factor 1/16 */
            internal int counter;
            internal float mag;
            internal float sample;
            internal float dcadj_sum;
            internal uint dcadj_pos;
            internal float[] dcadj_buf = null;

            public BeeperState()
            {
                Clear();
            }

            internal void Clear()
            {
                this.state = 0;         /* non-zero for high, 0 for low */
                this.period = 0;        /* in fixed-point with factor 1/16 */
                this.counter = 0;
                this.mag = 0;
                this.sample = 0;
                this.dcadj_sum= 0;
                this.dcadj_buf = new float[BEEPER_DCADJ_BUFLEN];
            }
        }
    }
}
