/*
 * Emulates the sound chip's three voices and their mono mix. Write splits register addresses 0 to
 * 20 into seven fields per voice and stores the master volume. Clock must run once per CPU cycle:
 * it advances every voice's oscillator, noise register and envelope, then uses sample_counter to
 * decide whether this cycle also produces an output sample. Read exposes voice 3's waveform and
 * envelope so software can sample them.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.SID
{
    /// <summary>
    /// The SID: three voices (24-bit phase accumulator, triangle/saw/pulse/noise waveforms,
    /// ADSR envelope) mixed with the master volume. Each Clock is one CPU cycle; every
    /// clock_rate/sample_rate cycles it puts a sample in [-1..+1] into InterruptInfo.
    /// </summary>
    public class MOS6581 : IOMemoryBase
    {
        /// <summary>
        /// Cycles per envelope step for the 16 attack values; decay and release use the same
        /// table, and their slower steps at the low levels make them three times as long.
        /// </summary>
        static readonly ushort[] rate_periods = { 9, 32, 63, 95, 149, 220, 267, 313, 392, 977, 1954, 3126, 3907, 11720, 19532, 31251 };

        /// <summary>
        /// Per-voice state: freq is added to the 24-bit accumulator every cycle, and control holds
        /// gate (0x01), test (0x08) and the four waveform selects 0x10 to 0x80 used by Wave.
        /// </summary>
        class Voice
        {
            public ushort freq;
            public ushort pulse_width;
            public byte control;
            public byte attack_decay;
            public byte sustain_release;
            public uint accumulator;
            public uint noise = 0x7FFFF8;
            public _m6581_env_state_t env_state;
            public byte envelope;
            public int rate_counter;
            public int exp_counter;

            /// <summary>
            /// Each selected waveform yields 12 bits and the results are ANDed, so selecting
            /// several gives their bitwise AND; with no waveform bit set the output is 0, not
            /// 0xFFF.
            /// </summary>
            public int Wave()
            {
                int wave = 0xFFF;
                bool any = false;
                if ((control & 0x10) != 0)
                {
                    // Inverting when bit 23 is set makes bits 22..11 rise in the first half of the
                    // cycle and fall in the second, e.g. 0x400000 gives 0x800 and 0xC00000 gives
                    // 0x7FF.
                    uint tri = ((accumulator & 0x800000) != 0) ? ~accumulator : accumulator;
                    wave &= (int)((tri >> 11) & 0xFFF);
                    any = true;
                }
                if ((control & 0x20) != 0)
                {
                    wave &= (int)(accumulator >> 12);
                    any = true;
                }
                if ((control & 0x40) != 0)
                {
                    // High while the top 12 bits reach pulse_width: 0x800 is high half the time,
                    // and 0 keeps it high throughout.
                    wave &= ((accumulator >> 12) >= pulse_width) ? 0xFFF : 0;
                    any = true;
                }
                if ((control & 0x80) != 0)
                {
                    // Spreads register bits 22, 20, 16, 13, 11, 7, 4 and 2 onto output bits 11 to
                    // 4, leaving the low four bits zero.
                    wave &= (int)(((noise >> 11) & 0x800) | ((noise >> 10) & 0x400) | ((noise >> 7) & 0x200) | ((noise >> 5) & 0x100)
                                 | ((noise >> 4) & 0x080) | ((noise >> 1) & 0x040) | ((noise << 1) & 0x020) | ((noise << 2) & 0x010));
                    any = true;
                }
                return any ? wave : 0;
            }

            public void Clock()
            {
                if ((control & 0x08) != 0)
                {
                    // TEST holds the oscillator at zero.
                    accumulator = 0;
                }
                else
                {
                    uint old = accumulator;
                    // Masking to 24 bits wraps the phase; a larger freq wraps sooner, so pitch is
                    // proportional to freq.
                    accumulator = (accumulator + freq) & 0xFFFFFF;
                    // The noise register shifts when bit 19 rises.
                    if ((old & 0x080000) == 0 && (accumulator & 0x080000) != 0)
                    {
                        uint bit = ((noise >> 22) ^ (noise >> 17)) & 1;
                        noise = ((noise << 1) | bit) & 0x7FFFFF;
                    }
                }
                ClockEnvelope();
            }

            void ClockEnvelope()
            {
                int period;
                // Any state other than these three, FROZEN included, leaves the envelope
                // unchanged.
                switch (env_state)
                {
                    case _m6581_env_state_t.M6581_ENV_ATTACK:
                        period = rate_periods[attack_decay >> 4];
                        break;
                    case _m6581_env_state_t.M6581_ENV_DECAY:
                        period = rate_periods[attack_decay & 15];
                        break;
                    case _m6581_env_state_t.M6581_ENV_RELEASE:
                        period = rate_periods[sustain_release & 15];
                        break;
                    default:
                        return;
                }
                // One step per period cycles: attack nibble 0 gives 9 cycles per step, so 255
                // steps take 2295 cycles.
                if (++rate_counter < period)
                {
                    return;
                }
                rate_counter = 0;
                if (env_state == _m6581_env_state_t.M6581_ENV_ATTACK)
                {
                    // Attack skips the exponential divider and hands over to decay on reaching
                    // 0xFF.
                    envelope++;
                    if (envelope == 0xFF)
                    {
                        env_state = _m6581_env_state_t.M6581_ENV_DECAY;
                    }
                    return;
                }
                // Decay and release slow down as the level falls.
                int exp_period = envelope >= 93 ? 1 : envelope >= 54 ? 2 : envelope >= 26 ? 4 : envelope >= 14 ? 8 : envelope >= 6 ? 16 : 30;
                if (++exp_counter < exp_period)
                {
                    return;
                }
                exp_counter = 0;
                if (env_state == _m6581_env_state_t.M6581_ENV_DECAY)
                {
                    // Decay stops at the sustain level, the sustain nibble times 0x11 (nibble 8
                    // gives 0x88), and stays in DECAY there.
                    if (envelope > (sustain_release >> 4) * 0x11)
                    {
                        envelope--;
                    }
                }
                else if (envelope > 0)
                {
                    envelope--;
                }
                // Once FROZEN, later cycles skip the envelope until the gate turns on again.
                if (envelope == 0 && env_state == _m6581_env_state_t.M6581_ENV_RELEASE)
                {
                    env_state = _m6581_env_state_t.M6581_ENV_FROZEN;
                }
            }

            public void WriteControl(byte value)
            {
                // Only a change of bit 0 against the stored control starts attack or release;
                // rewriting the same gate leaves the envelope alone, and a new attack resumes from
                // the current level rather than from zero.
                bool gate_on = (value & 1) != 0 && (control & 1) == 0;
                bool gate_off = (value & 1) == 0 && (control & 1) != 0;
                control = value;
                if (gate_on)
                {
                    env_state = _m6581_env_state_t.M6581_ENV_ATTACK;
                    rate_counter = 0;
                }
                else if (gate_off)
                {
                    env_state = _m6581_env_state_t.M6581_ENV_RELEASE;
                    rate_counter = 0;
                }
            }
        }

        Voice[] voices = new Voice[3];
        /// <summary>
        /// Low nibble scales the mix; bit 7 removes voice 3 from it.
        /// </summary>
        byte volume;
        byte last_write;
        readonly int clock_rate;
        readonly int sample_rate;
        /// <summary>
        /// Gains sample_rate each cycle and emits a sample whenever it passes clock_rate, keeping
        /// the remainder, so at the defaults a sample comes about every 22.3 cycles without drift.
        /// </summary>
        int sample_counter;

        public MOS6581(uint start_address, uint length, int clockRate = 985248, int sampleRate = 44100) : base(start_address, length, "SID")
        {
            clock_rate = clockRate;
            sample_rate = sampleRate;
            Reset();
        }

        /// <summary>
        /// New Voice objects return every voice field, including the noise register, to its initial
        /// value; last_write is kept.
        /// </summary>
        public override void Reset()
        {
            for (int i = 0; i < 3; i++)
            {
                voices[i] = new Voice();
            }
            volume = 0;
            sample_counter = 0;
        }

        public override byte Read(uint address)
        {
            switch (address & 0x1F)
            {
                case 0x19:
                case 0x1A:
                    // No paddles connected.
                    return 0xFF;
                case 0x1B:
                    return (byte)(voices[2].Wave() >> 4);
                case 0x1C:
                    return voices[2].envelope;
            }
            // The other registers are write-only and read back the last written value.
            return last_write;
        }

        public override void Write(uint address, byte value)
        {
            int reg = (int)(address & 0x1F);
            last_write = value;
            if (reg < 21)
            {
                // Each voice owns seven consecutive registers: register 9 is voice 1 (9 / 7),
                // field 2 (9 % 7), the pulse width low byte.
                Voice v = voices[reg / 7];
                switch (reg % 7)
                {
                    case 0: v.freq = (ushort)((v.freq & 0xFF00) | value); break;
                    case 1: v.freq = (ushort)((v.freq & 0x00FF) | (value << 8)); break;
                    case 2: v.pulse_width = (ushort)((v.pulse_width & 0xF00) | value); break;
                    case 3: v.pulse_width = (ushort)((v.pulse_width & 0x0FF) | ((value & 0x0F) << 8)); break;
                    case 4: v.WriteControl(value); break;
                    case 5: v.attack_decay = value; break;
                    case 6: v.sustain_release = value; break;
                }
            }
            else if (reg == 0x18)
            {
                // Other registers from 21 up only update last_write.
                volume = value;
            }
        }

        public override void Clock(InterruptInfo ii)
        {
            for (int i = 0; i < 3; i++)
            {
                voices[i].Clock();
            }
            sample_counter += sample_rate;
            if (sample_counter < clock_rate)
            {
                return;
            }
            sample_counter -= clock_rate;

            int mix = 0;
            for (int i = 0; i < 3; i++)
            {
                // Bit 7 of the volume register cuts voice 3 from the output.
                if (i == 2 && (volume & 0x80) != 0)
                {
                    continue;
                }
                // Subtracting 0x800 centres the 12-bit wave on zero (-2048..2047) before the
                // 0..255 envelope scales it.
                mix += (voices[i].Wave() - 0x800) * voices[i].envelope;
            }
            ii.SoundSampleReady = true;
            // Dividing by 15 * 3 * 0x800 * 255 maps the largest mix at full volume to about ±1;
            // with voice 3 removed the peak is two thirds. The integer product stays far below the
            // int limit.
            ii.SoundSample = mix * (volume & 15) / (15f * 3 * 0x800 * 255);
        }
    }
}
