using Emulated.HW.Zilog.CPU.Z80;
using Emulated.HW.Common.CPU;
using System.Collections.Generic;
using Emulated.HW.Memory;
using Emulated.Lib;
using Emulated.HW.Motorola.CPU.MC6809;
using SDL2;

namespace Emulated.HW.TikiData.RTC
{
    // class to represent real-time clock

    public class ctcParams
    {
        /// <summary>
        /// Per-channel state of one counter/timer channel.
        /// </summary>
        internal bool interrupt;
        internal bool enable;
        internal int cntin;
        internal int cntOut;
        internal bool use4MHz;    // convenience, saves comparing source to MHZ_4
        internal int count;
        internal bool writeTk;    // next write to channel is time constant?
        internal byte timeConst;
        /// <summary>
        /// The prescaler: 1 in counter mode, 16 or 256 in timer mode.
        /// </summary>
        internal int scale;       // 1, 16 or 256 (time const is actually a 7-bit value, -2 .. 128)

        public ctcParams(bool bInterrupt, bool bEnable, int icnt, bool bUse4MHz, int iCount, bool bWriteTk, byte btimeConst, int iScale)
        {
            interrupt = bInterrupt;
            enable = bEnable;
            cntin = cntOut = icnt;
            use4MHz = bUse4MHz;
            count = iCount;
            writeTk = bWriteTk;
            timeConst = btimeConst;
            scale = iScale;
        }

    }
    public class TikiCtc
    {
        // Vectors for CTC channels 0, 1, 2, 3
        const byte CTCVectorStart = 0x10;   //0x10, 0x12, 0x14, 0x16
        const byte MAX_CHANNELS = 4;
        // CPU
        CpuZ80 z80cpu;

        ctcParams[] ctcparams = new ctcParams[MAX_CHANNELS];

        public TikiCtc(CpuBase cpu)
        {
            ctcparams[0] = new ctcParams(false, false, 2, false, 0x00, false, 0x00, 0x00);
            ctcparams[1] = new ctcParams(false, false, 2, false, 0x00, false, 0x00, 0x00);
            ctcparams[2] = new ctcParams(false, false, 1, false, 0x00, false, 0x00, 0x00);
            ctcparams[3] = new ctcParams(false, false, 1, false, 0x00, false, 0x00, 0x00);
            this.z80cpu = (CpuZ80)cpu;
        }

        public void writeCtc(byte channel, byte value)
        {
            if (channel >= MAX_CHANNELS)
                return;

            ctcParams cip = ctcparams[channel];
            // A control word with bit 2 set makes the next write to the same channel its time
            // constant, which also enables the channel. Otherwise a write with bit 0 clear is the
            // interrupt vector, not a control word; the vectors stay those of updateCTC.
            if (cip.writeTk)
            {
                cip.writeTk = false;
                cip.timeConst = value;
                cip.enable = true;
            }
            else if ((value & 0x01) != 0)
            {
                cip.interrupt = ((value & 0x80) != 0);
                // Bit 6 selects counter mode, driven by the channel input at scale 1; otherwise
                // timer mode on the system clock, with bit 5 choosing a prescale of 256 or 16.
                if ((value & 0x40) != 0)
                {
                    cip.use4MHz = false;
                    cip.scale = 1;
                }
                else
                {
                    cip.use4MHz = true;
                    cip.scale = ((value & 0x20) != 0) ? 0x100 : 0x10;
                }
                cip.writeTk = ((value & 0x04) != 0);
                // Bit 1 set holds the channel disabled.
                cip.enable = ((value & 0x02) == 0);
            }
            recalcCtc();
        }

        // Recalc CTC timings
        internal void recalcCtc()
        {
            // Channels are chained: channel 2 counts the output of channel 0, and channel 3 the
            // output of channel 2; each input is taken in the loop after its source period is
            // recomputed.
            for (int i = 0; i < MAX_CHANNELS; i++)
            {
                ctcParams cip = ctcparams[i];
                if (i == 2)
                    cip.cntin = ctcparams[0].cntOut;
                else if (i == 3)
                    cip.cntin = ctcparams[2].cntOut;
                // Period in cycles; for example a time constant of 10 in timer mode with prescale
                // 16 gives 160, and a time constant of 0 counts as 256.
                cip.cntOut = ((cip.timeConst == 0 ? 256 : cip.timeConst) * cip.scale * (cip.use4MHz ? 1 : cip.cntin));
                cip.count = cip.cntOut;
            }
        }

        // Read CTC channel data
        public byte readCtc(byte channel)
        {
            if (channel >= MAX_CHANNELS)
                return 0x00;
            int unit = ctcparams[channel].scale * (ctcparams[channel].use4MHz ? 1 : ctcparams[channel].cntin);
            if (unit == 0)
                return 0x00;
            // Returns the down-counter: the remaining count in units of the prescaled input, from
            // the time constant down to 1 (256 reads as 0).
            return (byte)((ctcparams[channel].count + unit - 1) / unit);
        }

        // Update CTC
        public void updateCTC(int cycles)
        {

            for (int i = 0; i < MAX_CHANNELS; i++)
            {
                ctcParams cip2 = ctcparams[i];
                if (cip2.enable)
                {
                    cip2.count -= cycles;
                }
                // When the count runs out it is reloaded by the period, which keeps any overshoot;
                // a disabled channel is reloaded too, once its count is at or below zero.
                if (cip2.count <= 0)
                {
                    //trigger interrupt
                    cip2.count += cip2.cntOut;
                    if (cip2.interrupt)
                    {
                        // Vectors are 0x10 plus twice the channel number: 0x10, 0x12, 0x14, 0x16.
                        sbyte vector = (sbyte)(CTCVectorStart + i * 2);
                        z80cpu.regs.InterruptData = (new List<byte>() { (byte)vector });
                        z80cpu.SetIrqFlag(IrqType.IRQ);
                    }
                }
            }
        }

        // Get derived count for debugging - or speed changes
        public int getCtc(byte channel)
        {
            if (channel >= MAX_CHANNELS)
                return 0;
            return ctcparams[channel].cntOut;
        }
    }
}
