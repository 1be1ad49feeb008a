
/*
 * One 16-bit interval timer with its control register and a 32-bit delay pipeline. The chip's tick
 * code sets request bits in pip and shifts them down one stage per cycle, so a count, load or
 * one-shot request acts one or two cycles after it is made. _m6526_tick_timer runs first each
 * cycle and acts on stage 0: it decrements, detects underflow, stops one-shot timers and reloads
 * from the latch. The caller then refills the pipeline from the control register and shifts it.
 */
namespace Emulated.HW.MOS.CIA
{
    using System;

    internal class m6526_timer
    {
        /// <summary>
        /// Byte offsets in pip: count requests use bits 0-7, one-shot requests 8-15 and load
        /// requests 16-23. The shift masks with 0x7F7F7F7F, so no bit crosses into the group below.
        /// </summary>
        public const byte PIP_TIMER_COUNT = 0;
        public const byte PIP_TIMER_ONESHOT = 8;
        public const byte PIP_TIMER_LOAD = 16;

        /// <summary>
        /// 16 bit counter latch
        /// </summary>
        internal UInt16 latch;
        /// <summary>
        /// Current count, returned by reads of the low and high timer registers.
        /// </summary>
        internal UInt16 counter;
        internal byte cr;    /* CRA/CRB register */
        /// <summary>
        /// Level that flips on every underflow; the PB6/PB7 merge shows it in toggle mode, and a
        /// rising start bit sets it.
        /// </summary>
        internal bool t_bit;
        /// <summary>
        /// True only in the cycle where the timer underflows; it drives the interrupt bit and timer
        /// B chaining.
        /// </summary>
        internal bool t_out;
        internal UInt32 pip; /* pipeline stages */

        public m6526_timer()
        {
            // The latch starts at 0xFFFF, so a load before any latch write gives the longest
            // period.
            latch = 0xFFFF;
            counter = 0;
            cr = 0;
            t_bit = false;
            t_out = false;
            pip = 0;
        }

        private bool BitSet(byte bit, byte register)
        {
            return ((register & (1 << bit)) != 0);
        }
        private bool BitClear(byte bit, byte register)
        {
            return ((register & (1 << bit)) == 0);

        }
        // control register: start bit
        internal bool TIMER_STARTED(byte register)
        {
            return BitSet(0, register);
        }

        internal bool PBON(byte register)
        {
            return BitSet(1, register);
        }
        internal bool OUTMODE_TOGGLE(byte register)
        {
            return BitSet(2, register);
        }

        internal bool RUNMODE_ONESHOT(byte register)
        {
            return BitSet(3, register);
        }

        internal bool FORCE_LOAD(byte register)
        {
            return BitSet(4, register);
        }

        // input is PHI2
        internal bool TA_INMODE_PHI2(byte register)
        {
            return BitClear(5, register);
        }

        internal bool TA_SPMODE_OUTPUT(byte register)
        {
            return BitSet(6, register);
        }

        internal bool TA_TODIN_50HZ(byte register)
        {
            return BitSet(7, register);
        }

        // control register B input modes (bits 5-6)
        internal bool TB_INMODE_PHI2(byte register)
        {
            // Bits 5-6 of control register B pick the count source: 00 the clock, 01 CNT, 10 timer
            // A underflow, 11 timer A underflow with CNT.
            return (register & 0x60) == 0;
        }

        internal bool TB_INMODE_CNT(byte register)
        {
            var a = (32);
            var b = register & 0x60;
            return ((32) == (register & 0x60));
        }

        internal bool TB_INMODE_TA(byte register)
        {
            var b = (64);
            var a = register & 0x60;
            return ((64) == (register & 0x60));
        }

        internal bool TB_INMODE_TACNT(byte register)
        {
            var b = (96);
            var a = register & 0x60;
            return ((96) == (register & 0x60));
        }

        internal bool TB_ALARM_ALARM(byte register)
        {
            return (register & (1 << 7)) != 0;
        }

        /// <summary>
        /// set bit in pipeline
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="pos"></param>
        internal void pip_set(UInt16 offset, UInt16 pos)
        {
            var inter = ((offset + pos));
            pip |= ((uint)1 << inter);
        }

        internal void pip_clr(UInt16 offset, UInt16 pos)
        {
            var interr = ((offset + pos));
            pip &= ~((uint)1 << interr);
        }

        /// <summary>
        /// Clears all 8 stages of one request group.
        /// </summary>
        internal void pip_reset(short offset)
        {
            UInt32 mask = (UInt32)(0xff << offset);
            pip = pip & ~(mask);
        }

        internal bool pip_test(ushort offset, ushort pos)
        {
            var inter = ((offset + pos));
            return ((pip & ((uint)1 << inter)) != 0);
        }

        internal void _m6526_tick_timer()
        {
            // A count request at stage 0 means decrement this cycle; 0 wraps to 0xFFFF.
            if (pip_test(m6526_timer.PIP_TIMER_COUNT, 0))
            {
                counter -= 1;
            }
            // Underflow needs the counter at 0 and a count request still at stage 1. Counter 1
            // with both stages set decrements to 0 and sets t_out in the same cycle.
            t_out = (counter == 0) & pip_test(m6526_timer.PIP_TIMER_COUNT, 1);
            if (t_out)
            {
                t_bit = !t_bit;
                // Either the live one-shot bit or one delayed through the pipeline stops the timer
                // by clearing the start bit.
                if (RUNMODE_ONESHOT(cr) || pip_test(m6526_timer.PIP_TIMER_ONESHOT, 0))
                {
                    byte mask = 0x1;
                    cr &= (byte)~(mask);
                }
                // Setting stage 0 makes the reload below happen in this same cycle.
                pip_set(m6526_timer.PIP_TIMER_LOAD, 0);
            }
            if (pip_test(m6526_timer.PIP_TIMER_LOAD, 0))
            {
                counter = latch;
                // Dropping the next stage's count request keeps the freshly loaded value from
                // being decremented in the following cycle.
                pip_clr(m6526_timer.PIP_TIMER_COUNT, 1);
            }
        }

        /// <summary>
        /// The whole byte is stored, including force-load bit 4; the pipeline tick acts on that bit
        /// and clears it.
        /// </summary>
        internal void _m6526_write_cr(byte data)
        {
            bool start = (data & 1) != 0;
            if (!TIMER_STARTED(cr) && start)
            {
                /* a beauty 6526 hardware bug on the rising edge of start */
                t_bit = true;
            }
            cr = data;
        }


    }
}
