/*
 * Emulates the sound generator as a memory-mapped I/O device: offset 0 latches a register address,
 * offset 1 reads or writes the selected register, and each Clock call advances the internal State.
 * Data writes are masked per register, then update_values refreshes the state, and the envelope
 * shape and I/O port registers trigger extra side effects. The constructor builds the description
 * and passes it to State.init before any other member can reach the state. When Tick reports a
 * finished sample, Clock hands it to the caller through InterruptInfo.
 */
namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910;

using Emulated.HW.Memory;

// General Instruments AY-3-8910 (PSG) emulation  

public class GI_AY_3_8910 : IOMemoryBase
{

    /// <summary>
    /// Bit masks for register numbers 0 to 15, applied to every data write; for example, writing
    /// 0xff while register 1 is selected stores 0x0f.
    /// </summary>
    public byte[] _ay38910_reg_mask = { 0xff, 0x0f, 0xff, 0x0f, 0xff, 0x0f, 0x1f, 0xff,
                      0x1f, 0x1f, 0x1f, 0xff, 0xff, 0x0f, 0xff, 0xff };

    /// <summary>
    /// Shared by Read, Write, Clock and Reset; it holds the latched address and the register file.
    /// </summary>
    State state;
    ay38910Description desc;


    /// <summary>
    /// The tick rate is half the CPU clock, truncated to int: a cpu_freq of 1,773,447 gives a
    /// tick_hz of 886,723. The chip type is fixed whatever the arguments.
    /// </summary>
    public GI_AY_3_8910(uint start_address, uint length, string name, float cpu_freq, int audio_hz = 44100, float volume = 0.5f) : base(start_address, length, name)
    {
        this.state = new State();
        this.desc = new ay38910Description();
        this.desc.type = ay38910ChipType.AY38910_TYPE_8912;
        this.desc.tick_hz = (int)(cpu_freq / 2);
        this.desc.sound_hz = audio_hz;
        this.desc.magnitude = volume;
        // init chip
        this.state.init(this.desc);
    }

    /// <summary>
    /// Called once per tick. ii is touched only when Tick returns true, so the sample-ready flag is
    /// never cleared here.
    /// </summary>
    public override void Clock(InterruptInfo ii)
    {
        if (this.state.Tick())
        {
            ii.SoundSample = this.state.sample;
            ii.SoundSampleReady = true;
        }
    }

    public override byte Read(uint address)
    {
        byte data = 0x00;
        // Offset 0 returns the selected register address, 1 returns the selected register (0xff
        // while the chip is deselected, as it then drives no data), and 2 always returns 0xff;
        // other offsets return 0.
        if (address < 16)
        {
            switch (address)
            {
                case 0:
                    {
                        return this.state.addr;
                    }

                case 1:
                    {
                        if (this.state.addr >= Consts.AY38910_NUM_REGISTERS)
                        {
                            return 0xff;
                        }

                        switch ((Registers)this.state.addr)
                        {
                            case Registers.AY38910_REG_IO_PORT_A:
                                {
                                    // Enable bit 0x40 clear makes port A an input, read from its
                                    // pins; set, it is an output and reads the value written.
                                    if ((this.state.regs.enable & 0x40) == 0)
                                    {
                                        data = RaiseEventReadPort(Consts.AY38910_PORT_A);
                                    }
                                    else
                                    {
                                        data = this.state.regs.read_reg(this.state.addr);
                                    }

                                    break;
                                }

                            case Registers.AY38910_REG_IO_PORT_B:
                                {
                                    if ((this.state.regs.enable & 0x80) != 0)
                                    {
                                        data = RaiseEventReadPort(Consts.AY38910_PORT_B);
                                    }

                                    break;
                                }

                            // The remaining registers return their stored, already masked value.
                            default:
                                {
                                    return this.state.regs.read_reg(this.state.addr);
                                }
                        }

                        break;
                    }

                case 2:
                    {
                        return 0xff;
                    }
            }

        }

        return data;
    }

    /// <summary>
    /// Resets the chip only through State.Reset; the mask table and the description keep the values
    /// they were built with.
    /// </summary>
    public override void Reset()
    {
        this.state.Reset();
    }

    public override void Write(uint address, byte value)
    {
        // Offsets 0 and 1 are the chip's; like Read, 16 and above are ignored.
        if (address >= 16)
        {
            return;
        }

        switch (address)
        {
            case 0:
                {
                    // Addresses of 16 or more deselect the chip: data writes are ignored until a
                    // register is selected again.
                    this.state.addr = value;

                    break;
                }

            // Targets the register last latched through offset 0. The latch persists, so repeated
            // writes to offset 1 keep hitting the same register.
            case 1:
                {
                    if (this.state.addr >= Consts.AY38910_NUM_REGISTERS)
                    {
                        break;
                    }

                    // The latched address, already checked to be below 16, doubles as the index
                    // into the mask table.
                    this.state.regs.write_reg(this.state.addr, (byte)(value & _ay38910_reg_mask[this.state.addr]));
                    // update internal masked registers, optimization: blindly update everything every time
                    this.state.update_values();

                    switch ((Registers)this.state.addr)
                    {
                        // Runs on every write to this register, so rewriting the same shape value
                        // still restarts the envelope.
                        case Registers.AY38910_REG_ENV_SHAPE_CYCLE:
                            {
                                this.state.restart_env_shape();
                                break;
                            }

                        // Forwarded to the port only while enable bit 0x40 marks port A as an
                        // output, matching the Read path.
                        case Registers.AY38910_REG_IO_PORT_A:
                            {
                                if ((this.state.regs.enable & 0x40) != 0)
                                {
                                    RaiseEventWritePort(Consts.AY38910_PORT_A, value);
                                }

                                break;
                            }

                        case Registers.AY38910_REG_IO_PORT_B:
                            {
                                if ((this.state.regs.enable & 0x80) != 0)
                                {
                                    RaiseEventWritePort(Consts.AY38910_PORT_B, value);
                                }

                                break;
                            }
                    }

                    break;
                }

        }
    }

    private void RaiseEventWritePort(byte port, byte value)
    {

    }

    private byte RaiseEventReadPort(byte port)
    {
        return 0xFF;
    }


}
