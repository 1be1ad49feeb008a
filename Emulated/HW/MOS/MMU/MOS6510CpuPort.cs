/*
 * Models the processor's built-in I/O port: offset 0 holds the direction register and offset 1 the
 * data register. It also models how a pin switched to input keeps reading its last driven level
 * for a while before fading. Write stores the value and calls c64pla_config_changed, which works
 * out the level read back from direction, data, pull-up and tape inputs. Before storing,
 * charge_capacitor0/1 record the level of bit 6 and 7 with a deadline 550000 cycles ahead. Reads
 * of the data port pass through discharge_capacitor, which drops expired levels and substitutes
 * the remembered ones on input pins. Clock counts cycles and periodically subtracts 65535 from the
 * counter and the deadlines.
 */
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.MOS.MMU
{

    public class MOS6510CpuPort : IOMemoryBase
    {
        /// <summary>
        /// Last levels reported to the tapeport_ methods. 0xFF cannot equal any of the masked
        /// values, so the first c64pla_config_changed reports all three.
        /// </summary>
        byte old_port_data_out = 0xFF;
        byte old_port_write_bit = 0xFF;
        byte old_port_sense_out = 0xFF;

        private bool caps_sense = true;

        /// <summary>
        /// Levels read as high on input pins that nothing drives; 0x17 covers bits 0, 1, 2 and 4.
        /// </summary>
        private byte pullup = 0x17;

        private byte dir;
        private byte data;

        private byte dir_read;
        private byte data_read;

        private byte data_out;

        /// <summary>
        /// Cycle, on the maincpu_clk scale, after which the remembered bit 6 or bit 7 level
        /// expires.
        /// </summary>
        private uint data_set_clk_bit6;
        private uint data_set_clk_bit7;

        private uint maincpu_clk;

        /// <summary>
        /// Cycles left until the next rebase; Reset sets it to 65535.
        /// </summary>
        private uint guard_counter;

        /// <summary>
        /// Remembered level of bit 6 or 7, kept masked to its own bit and ORed into data reads
        /// while that pin is an input.
        /// </summary>
        private byte data_set_bit6;
        private byte data_set_bit7;

        /// <summary>
        /// Non-zero while the matching deadline is in force.
        /// </summary>
        private byte data_falloff_bit6;
        private byte data_falloff_bit7;

        private bool tape_sense = false;
        private bool tape_write_in = false;
        private bool tape_motor_in = false;

        const uint C64_CPU6510_DATA_PORT_FALL_OFF_CYCLES = 550000;

        const uint CLKGUARD_SUB_MIN = 65535;

        public MOS6510CpuPort(ushort start_address, uint length) : base(start_address, length, "CpuPort6510")
        {
            Reset();
        }

        /// <summary>
        /// E.g. on a fresh instance, 65535 calls bring guard_counter to 0 and maincpu_clk from 0 to
        /// 65535. Both are then rebased, maincpu_clk to 0, and a deadline of 550100 becomes 484565.
        /// </summary>
        public override void Clock(InterruptInfo ii)
        {
            maincpu_clk++;
            guard_counter--;
            if (guard_counter <= 0)
            {
                // The clock and the deadlines are rebased together, so each deadline keeps the
                // same distance to maincpu_clk.
                maincpu_clk -= CLKGUARD_SUB_MIN;
                clk_overflow_callback(CLKGUARD_SUB_MIN);
                guard_counter = CLKGUARD_SUB_MIN;
            }
        }

        /// <summary>
        /// Offset 0 returns the direction as last latched by c64pla_config_changed, and offset 1
        /// returns data_read with the fading bits applied. Any other offset reads 0.
        /// </summary>
        public override byte Read(uint address)
        {
            byte retVal = 0;

            switch (address)
            {
                case 0x00:
                    {
                        return dir_read;
                    }

                case 0x01:
                    {
                        retVal = discharge_capacitor(data_read);
                        break;
                    }
            }

            return retVal;
        }

        /// <summary>
        /// The charge_capacitor call runs before the field changes, so it still sees the old
        /// direction. The read value is worked out again only when the stored byte actually
        /// changes.
        /// </summary>
        public override void Write(uint address, byte value)
        {
            switch (address)
            {
                case 0x00:
                    {
                        charge_capacitor0(value);
                        if (dir != value)
                        {
                            dir = value;
                            c64pla_config_changed();
                        }

                        break;
                    }

                case 0x01:
                    {
                        charge_capacitor1(value);
                        if (data != value)
                        {
                            data = value;
                            c64pla_config_changed();
                        }
                        break;
                    }
            }
        }

        /* Adjust timestamps to consider cpu_prevent_clk_overflow() rollover events
         * taking place just now. */
        void clk_overflow_callback(uint sub)
        {
            // A deadline of 0 means it was never set and is not rebased. A deadline smaller than
            // sub has already passed and is clamped to 0, so the next read drops the bit.
            if (data_set_clk_bit6 > 0)
            {
                data_set_clk_bit6 = data_set_clk_bit6 > sub ? data_set_clk_bit6 - sub : 0;
            }

            if (data_falloff_bit6 != 0 && data_set_clk_bit6 < maincpu_clk)
            {
                data_falloff_bit6 = 0;
                data_set_bit6 = 0;
            }

            if (data_set_clk_bit7 > 0)
            {
                data_set_clk_bit7 = data_set_clk_bit7 > sub ? data_set_clk_bit7 - sub : 0;
            }

            if (data_falloff_bit7 != 0 && data_set_clk_bit7 < maincpu_clk)
            {
                data_falloff_bit7 = 0;
                data_set_bit7 = 0;
            }
        }

        /// <summary>
        /// Called with the new direction while dir still holds the old one. A bit 6 or 7 that is an
        /// output now and differs in the new value turns to input, and it keeps the level it was
        /// driving, taken from data, until the deadline. E.g. dir $AF and then $2F at clock 1000
        /// stores data's bit 7 with deadline 551000; bit 6 was already an input and is left alone.
        /// </summary>
        void charge_capacitor0(byte value)
        {
            if ((dir & (0x1 << 6)) != 0)
            {
                if (((dir ^ value) & (0x1 << 6)) != 0)
                {
                    data_set_clk_bit6 = maincpu_clk + C64_CPU6510_DATA_PORT_FALL_OFF_CYCLES;
                    data_set_bit6 = (byte)(data & (0x1 << 6));
                    data_falloff_bit6 = 1;
                }
            }

            if ((dir & (0x1 << 7)) != 0)
            {
                if (((dir ^ value) & (0x1 << 7)) != 0)
                {
                    data_set_clk_bit7 = maincpu_clk + C64_CPU6510_DATA_PORT_FALL_OFF_CYCLES;
                    data_set_bit7 = (byte)(data & (0x1 << 7));
                    data_falloff_bit7 = 1;
                }
            }
        }

        /// <summary>
        /// Every data write refreshes the remembered level and the deadline for those of bits 6 and
        /// 7 that are outputs, even when the level does not change.
        /// </summary>
        void charge_capacitor1(byte value)
        {
            if ((dir & (0x1 << 7)) != 0)
            {
                data_set_bit7 = (byte)(value & (0x1 << 7));
                data_set_clk_bit7 = maincpu_clk + C64_CPU6510_DATA_PORT_FALL_OFF_CYCLES;
                data_falloff_bit7 = 1;
            }

            if ((dir & (0x1 << 6)) != 0)
            {
                data_set_bit6 = (byte)(value & (0x1 << 6));
                data_set_clk_bit6 = maincpu_clk + C64_CPU6510_DATA_PORT_FALL_OFF_CYCLES;
                data_falloff_bit6 = 1;
            }

        }

        /// <summary>
        /// First expires any bit whose deadline has passed. Then, for bits 6 and 7 that are inputs
        /// in dir_read, it replaces the worked-out level with the remembered one, which is 0 once
        /// expired.
        /// </summary>
        byte discharge_capacitor(byte retval)
        {
            if (data_falloff_bit6 != 0 && data_set_clk_bit6 < maincpu_clk)
            {
                data_falloff_bit6 = 0;
                data_set_bit6 = 0;
            }

            if (data_falloff_bit7 != 0 && data_set_clk_bit7 < maincpu_clk)
            {
                data_falloff_bit7 = 0;
                data_set_bit7 = 0;
            }

            if ((dir_read & (1 << 6)) == 0)
            {
                retval = (byte)(retval & (0xFF & ~(1 << 6)));
                retval |= data_set_bit6;
            }

            if ((dir_read & (1 << 7)) == 0)
            {
                retval = (byte)(retval & (0xFF & ~(1 << 7)));
                retval |= data_set_bit7;
            }

            return retval;
        }

        /// <summary>
        /// Each sensor update changes data_read at once.
        /// </summary>
        public void update_cassette_sensors(bool senseIn, bool writeIn, bool motorIn)
        {
            tape_sense = senseIn;
            tape_write_in = writeIn;
            tape_motor_in = motorIn;
            c64pla_config_changed();
        }

        public void update_caps_sensor(bool caps)
        {
            caps_sense = caps;
            c64pla_config_changed();
        }

        /// <summary>
        /// Clears the port state, then sets direction $2F and data $07 and works out the read
        /// values from them.
        /// </summary>
        public override void Reset()
        {
            c64pla_pport_reset();

            dir = 0x2F;
            data = 0x07;

            c64pla_config_changed();

            guard_counter = CLKGUARD_SUB_MIN;
        }

        /// <summary>
        /// data_out keeps its old level on input bits and takes data on output bits. data_read
        /// reads output bits from data and input bits from data_out or the pull-up. After Reset,
        /// with dir $2F and data $07, data_out is $07 and data_read is ($07 | $D0) &amp; ($07 |
        /// $17) = $17.
        /// </summary>
        public void c64pla_config_changed()
        {
            /* next two lines simulate outside capacitor connected to the data
               pins, which take some time to discharge. This handle the case
               when dir bit=0 (input). Example can be found with Boulderdash audio */
            data_out = (byte)((data_out & ~dir) | (data & dir));

            /* this data comes later from a different source also */
            data_read = (byte)((data | ~dir) & (data_out | pullup));

            /* External capacitor discharge cannot take place on the D2 line
               because of that chip's internal pullup resistor. The caps_sense
               check makes it sure that work only on the real computer and not in
               other c64 mode where this variable is always set to 1 at the reset
               time.  */
            if (((pullup & 0x40) != 0) && (!caps_sense))
            {
                data_read &= 0xBF;
            }

            // Bit 5 reads low whenever it is an input.
            if ((dir & 0x20) == 0)
            {
                data_read &= 0xDF;
            }

            // Each tape input, when true, forces its bit low while that bit is an input: sense on
            // bit 4, write on bit 3 and motor on bit 5.
            if ((tape_sense) && (dir & 0x10) == 0)
            {
                data_read &= 0xEF;
            }

            if ((tape_write_in) && (dir & 0x08) == 0)
            {
                data_read &= 0xF7;
            }
            if ((tape_motor_in) && (dir & 0x20) == 0)
            {
                data_read = (byte)(data_read & 0xDF);
            }

            // The tapeport_ calls fire only when a level changes. The motor gets true unless bit 5
            // is an output driven high, and sense out likewise for bit 4. The write bit counts as
            // high when it is an input or driven high.
            if ((dir & data & 0x20) != old_port_data_out)
            {
                old_port_data_out = (byte)(dir & data & 0x20);
                tapeport_set_motor(old_port_data_out == 0);
            }

            if (((~dir | data) & 0x08) != old_port_write_bit)
            {
                old_port_write_bit = (byte)((~dir | data) & 0x08);
                tapeport_toggle_write_bit(old_port_write_bit != 0);
            }

            if ((dir & data & 0x10) != old_port_sense_out)
            {
                old_port_sense_out = (byte)(dir & data & 0x10);
                tapeport_set_sense_out(old_port_sense_out == 0);
            }

            // dir_read lags dir until this line runs, and Read offset 0 and discharge_capacitor
            // use dir_read.
            dir_read = dir;
        }

        private void tapeport_set_motor(bool pin)
        {
        }

        private void tapeport_toggle_write_bit(bool pin)
        {
        }

        private void tapeport_set_sense_out(bool pin)
        {
        }

        private void c64pla_pport_reset()
        {
            data = 0x00;
            data_out = 0x0;
            data_read = 0x00;
            dir = 0x00;
            dir_read = 0x00;

            data_set_bit6 = 0x0;//val
            data_set_bit7 = 0x0;//val
            data_falloff_bit6 = 0x0;//enabled
            data_falloff_bit7 = 0x0;//enabled
        }
    }
}
