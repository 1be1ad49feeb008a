namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910;

/// <summary>
/// The chip's inner state after the floooh chips ay38910.h: three tone counters, the noise
/// generator (17-bit shift register), the envelope generator and the sample output with its DC
/// adjustment. Tick is called tick_hz times a second; tones and noise step every 8 ticks and the
/// envelope every 16, so a tone toggles after 8 * period ticks.
/// </summary>
public class State
{
    /// <summary>
    /// Volume table from ayumi (logarithmic, 16 steps).
    /// </summary>
    static readonly float[] _ay38910_volumes = {
        0.0f, 0.00999465934234f, 0.0144502937362f, 0.0210574502174f, 0.0307011520562f, 0.0455481803616f,
        0.0644998855573f, 0.107362478065f, 0.126588845655f, 0.20498970016f, 0.292210269322f, 0.372838941024f,
        0.492530708782f, 0.635324635691f, 0.805584802014f, 1.0f };

    /// <summary>
    /// The 16 envelope shapes, 32 steps each (register 13: CONTINUE ATTACK ALTERNATE HOLD).
    /// </summary>
    static readonly byte[][] _ay38910_shapes = BuildShapes();

    public byte addr;
    public ay38910Registers regs = new ay38910Registers();
    public float sample;

    internal int tick;
    internal ay38910Tone[] tone = { new ay38910Tone(), new ay38910Tone(), new ay38910Tone() };
    internal ay38910Noise noise = new ay38910Noise();
    internal ay38910Env env = new ay38910Env();
    ay38910ChipType type;
    int sample_period;
    int sample_counter;
    float mag;
    float dcadj_sum;
    uint dcadj_pos;
    float[] dcadj_buf = new float[Consts.AY38910_DCADJ_BUFLEN];

    static byte[][] BuildShapes()
    {
        byte[] down = new byte[16], up = new byte[16], zero = new byte[16], top = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            down[i] = (byte)(15 - i);
            up[i] = (byte)i;
            top[i] = 15;
        }
        byte[] Join(byte[] a, byte[] b) => [.. a, .. b];
        byte[][] shapes = new byte[16][];
        for (int i = 0; i < 4; i++)
        {
            shapes[i] = Join(down, zero);          // 0 0 X X
            shapes[4 + i] = Join(up, zero);        // 0 1 X X
        }
        shapes[8] = Join(down, down);
        shapes[9] = Join(down, zero);
        shapes[10] = Join(down, up);
        shapes[11] = Join(down, top);
        shapes[12] = Join(up, up);
        shapes[13] = Join(up, top);
        shapes[14] = Join(up, down);
        shapes[15] = Join(up, zero);
        return shapes;
    }

    public void init(ay38910Description desc)
    {
        type = desc.type;
        regs = new ay38910Registers();
        addr = 0;
        tick = 0;
        noise = new ay38910Noise { rng = 1 };
        env = new ay38910Env();
        tone = new[] { new ay38910Tone(), new ay38910Tone(), new ay38910Tone() };
        // Fixed point with factor 1/16 keeps the fraction of ticks per sample.
        sample_period = desc.tick_hz * Consts.AY38910_FIXEDPOINT_SCALE / desc.sound_hz;
        sample_counter = sample_period;
        mag = desc.magnitude;
        dcadj_sum = 0;
        dcadj_pos = 0;
        dcadj_buf = new float[Consts.AY38910_DCADJ_BUFLEN];
        update_values();
        restart_env_shape();
    }

    public void Reset()
    {
        addr = 0;
        tick = 0;
        for (byte i = 0; i < Consts.AY38910_NUM_REGISTERS; i++)
            regs.write_reg(i, 0);
        update_values();
        restart_env_shape();
    }

    /// <summary>
    /// Copies the registers into the generators; a period of 0 counts as 1, and a set enable bit
    /// means the tone or noise is off for that channel.
    /// </summary>
    public void update_values()
    {
        for (int i = 0; i < Consts.AY38910_NUM_CHANNELS; i++)
        {
            ay38910Tone chn = tone[i];
            chn.period = (ushort)((regs.read_reg((byte)(2 * i + 1)) << 8) | regs.read_reg((byte)(2 * i)));
            if (chn.period == 0)
                chn.period = 1;
            chn.tone_disable = (uint)(regs.enable >> i) & 1;
            chn.noise_disable = (uint)(regs.enable >> (3 + i)) & 1;
        }
        noise.period = regs.read_reg((byte)Registers.AY38910_REG_PERIOD_NOISE);
        if (noise.period == 0)
            noise.period = 1;
        env.period = (ushort)((regs.read_reg((byte)Registers.AY38910_REG_ENV_PERIOD_COARSE) << 8) | regs.read_reg((byte)Registers.AY38910_REG_ENV_PERIOD_FINE));
        if (env.period == 0)
            env.period = 1;
    }

    /// <summary>
    /// Starts the envelope shape from its first step; shapes without CONTINUE, or with HOLD, stop
    /// at their last step.
    /// </summary>
    public void restart_env_shape()
    {
        byte shape = regs.read_reg((byte)Registers.AY38910_REG_ENV_SHAPE_CYCLE);
        env.shape_holding = false;
        env.shape_counter = 0;
        env.shape_hold = (shape & Consts.AY38910_ENV_CONTINUE) == 0 || (shape & Consts.AY38910_ENV_HOLD) != 0;
        env.shape_state = _ay38910_shapes[shape & 15][0];
    }

    float _ay38910_dcadjust(float s)
    {
        dcadj_sum -= dcadj_buf[dcadj_pos];
        dcadj_sum += s;
        dcadj_buf[dcadj_pos] = s;
        dcadj_pos = (dcadj_pos + 1) & (Consts.AY38910_DCADJ_BUFLEN - 1);
        return s - dcadj_sum / Consts.AY38910_DCADJ_BUFLEN;
    }

    /// <summary>
    /// One chip tick; returns true when a new sample is in `sample`.
    /// </summary>
    public bool Tick()
    {
        tick++;
        if ((tick & 7) == 0)
        {
            foreach (ay38910Tone chn in tone)
            {
                if (++chn.counter >= chn.period)
                {
                    chn.counter = 0;
                    chn.bit ^= 1;
                }
            }
            if (++noise.counter >= noise.period)
            {
                noise.counter = 0;
                noise.bit ^= 1;
                if (noise.bit != 0)
                {
                    // 17-bit shift register; the input is bit 0 XOR bit 3 (bit 0 is the output).
                    noise.rng ^= ((noise.rng & 1) ^ ((noise.rng >> 3) & 1)) << 17;
                    noise.rng >>= 1;
                }
            }
        }

        if ((tick & 15) == 0)
        {
            if (++env.counter >= env.period)
            {
                env.counter = 0;
                if (!env.shape_holding)
                {
                    env.shape_counter = (byte)((env.shape_counter + 1) & 0x1F);
                    if (env.shape_hold && env.shape_counter == 0x1F)
                        env.shape_holding = true;
                }
                env.shape_state = _ay38910_shapes[regs.read_reg((byte)Registers.AY38910_REG_ENV_SHAPE_CYCLE) & 15][env.shape_counter];
            }
        }

        sample_counter -= Consts.AY38910_FIXEDPOINT_SCALE;
        if (sample_counter <= 0)
        {
            sample_counter += sample_period;
            float sm = 0.0f;
            for (int i = 0; i < Consts.AY38910_NUM_CHANNELS; i++)
            {
                ay38910Tone chn = tone[i];
                byte amp = regs.read_reg((byte)((int)Registers.AY38910_REG_AMP_A + i));
                // Bit 4 hands the volume to the envelope.
                float vol = (amp & 0x10) == 0 ? _ay38910_volumes[amp & 0x0F] : _ay38910_volumes[env.shape_state];
                uint vol_enable = (chn.bit | chn.tone_disable) & ((noise.rng & 1) | chn.noise_disable);
                if (vol_enable != 0)
                    sm += vol;
            }
            sample = _ay38910_dcadjust(sm) * mag;
            return true;
        }
        return false;
    }
}

/// <summary>
/// The 16 registers; `enable` is register 7 (the mixer).
/// </summary>
public class ay38910Registers
{
    byte[] reg = new byte[Consts.AY38910_NUM_REGISTERS];

    public byte enable => reg[(int)Registers.AY38910_REG_ENABLE];

    public byte read_reg(byte address)
    {
        return reg[address & 0x0F];
    }

    public void write_reg(byte address, byte value)
    {
        reg[address & 0x0F] = value;
    }
}

internal class ay38910Tone
{
    internal ushort period;
    internal ushort counter;
    internal uint bit;
    internal uint tone_disable;
    internal uint noise_disable;
}

internal class ay38910Noise
{
    internal ushort period;
    internal ushort counter;
    internal uint rng;
    internal uint bit;
}

internal class ay38910Env
{
    internal ushort period;
    internal ushort counter;
    internal bool shape_holding;
    internal bool shape_hold;
    internal byte shape_counter;
    internal byte shape_state;
}
