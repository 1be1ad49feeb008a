/*
 * Emulates an interface chip with two I/O ports, two timers, a time-of-day clock, a serial shift
 * register and interrupt logic, all held in one State object that every part references. Reads and
 * writes are folded to 16 register offsets and dispatched by read_cia_regs and write_cia_regs to
 * the ports, timers, clock and interrupt fields. Events such as the alarm or a full serial byte
 * set a bit in ics and call cia_update_interrupts, which derives irq from ics and the icr mask.
 * Clock then ticks the clock and passes irq on as IRQ or NMI depending on CiaNo. Reset replaces
 * the whole State, so it must run before any register access.
 */
using Emulated.HW.Intel.PPI.I8255;
using Emulated.HW.Memory;
using Emulated.HW.Peripherals.Keyboard;
using Emulated.Lib;
using static Emulated.HW.MOS.CIAv2.State;

namespace Emulated.HW.MOS.CIAv2
{

    /// <summary>
    /// Holds the serial shift-register state: cia_set_input_cnt shifts sp into serial on counted
    /// edges and copies the finished byte to sdr after eight of them.
    /// </summary>
    internal class Serial
    {
        internal byte loaded;
        internal byte sdr;
        internal byte sp;
        internal byte cnt;
        internal byte shift;
        internal byte serial;

        private State state;

        public Serial(State state)
        {
            this.state = state;
        }
    }

    /// <summary>
    /// Shared by the chip and all its parts, each of which receives this object in its constructor;
    /// ics holds the raised interrupt bits, icr the enabled mask and irq the combined result.
    /// </summary>
    internal class State
    {
        internal byte CiaNo;
        internal DeviceType deviceType;
        internal CiaPort portA;
        internal CiaPort portB;
        internal CiaTimer timerA;
        internal CiaTimer timerB;
        internal TimeOfDay timeOfDay;
        internal Serial serial;
        internal byte icr;
        internal byte ics;
        internal bool irq;
        internal int flag;

        public State()
        {
            portA = new CiaPort(this, WhichPort.PortA);
            portB = new CiaPort(this, WhichPort.PortB);

            timerA = new CiaTimer(this, WhichTimer.TimerA);
            timerB = new CiaTimer(this, WhichTimer.TimerB);

            timeOfDay = new TimeOfDay(this);
            serial = new Serial(this);
        }

        /// <summary>
        /// Keeps bit 7 of ics as a summary of bits 0-6 and recomputes irq from ics &amp; icr.
        /// Writes to icr in this file touch only bits 0-6, so the summary bit never enables irq by
        /// itself. Example: ics 0x04 with icr 0x04 gives ics 0x84 and irq true; with icr 0x01, irq
        /// is false.
        /// </summary>
        internal void cia_update_interrupts()
        {
            if ((ics & 0x7F) != 0)
            {
                ics |= 0x80;
            }
            else
            {
                ics &= 0x7F;
            }

            bool new_irq = (ics & icr) != 0;

            if (irq != new_irq)
            {
                irq = new_irq;
            }
        }
    }

    /// <summary>
    /// Holds the clock as four packed bytes, b0 in bits 0-7 up to b3 in bits 24-31, plus a snapshot
    /// for reads and an alarm value that is compared after each tick.
    /// </summary>
    internal class TimeOfDay
    {
        internal uint tod;
        internal uint tod_latch;
        internal bool tod_latched;
        internal bool tod_running;
        internal uint alarm;
        private State state;

        public TimeOfDay(State state)
        {
            this.state = state;
        }

        /// <summary>
        /// Each call adds one to the lowest byte in BCD and carries into the next byte only when a
        /// byte wraps.
        /// </summary>
        private void cia6526_increment()
        {
            byte b0 = (byte)tod;
            byte b1 = (byte)(tod >> 8);
            byte b2 = (byte)(tod >> 16);
            byte b3 = (byte)(tod >> 24);

            b0 = bcd_increment(b0);

            // bcd_increment turns 0x09 into 0x10, which is 16, so this byte wraps to 0 after 0x09.
            if (b0 >= 16)
            {
                b0 = 0;
                b1 = bcd_increment(b1);

                // Traced through bcd_increment, 0x59 becomes 0x60 (96) and 0x49 becomes 0x50 (80),
                // so this byte wraps after 0x59, or after 0x49 when bit 7 of timer A's mode is
                // set.
                if (b1 >= ((state.timerA.mode & 0x80) != 0 ? 80 : 96))
                {
                    b1 = 0;
                    b2 = bcd_increment(b2);

                    // Same rule with a fixed limit: this byte wraps after 0x59.
                    if (b2 >= 96)
                    {
                        b2 = 0;

                        // Hour sequence is 12-hour BCD: 11 PM goes to 12 AM and 11 AM to 12 PM,
                        // 12 goes to 1 and 9 to 0x10 keeping the PM bit.
                        if (b3 == (0x80 | 0x11))
                        {
                            b3 = 0x12;
                        }
                        else if (b3 == (0x80 | 0x09))
                        {
                            b3 = 0x80 | 0x10;
                        }
                        else if (b3 == 0x11)
                        {
                            b3 = 0x80 | 0x12;
                        }
                        else if (b3 == 9)
                        {
                            b3 = 0x10;
                        }
                        else if ((b3 & 0x1f) == 0x12)
                        {
                            b3 = (byte)((b3 & 0x80) | 0x01);
                        }
                        else
                        {
                            // Other hours count up in plain binary, which stays valid BCD because
                            // 9 is handled above; for example, 0x03 becomes 0x04.
                            b3++;
                        }
                    }
                }
            }

            tod = b0 | (uint)b1 << 8 | (uint)b2 << 16 | (uint)b3 << 24;
        }

        /// <summary>
        /// Advances by one per call while running: BCD time for the two 6526 types, and a plain
        /// 24-bit count for CIA8520 that wraps from 0xFFFFFF to 0. An exact match with alarm raises
        /// ics bit 2.
        /// </summary>
        internal void cia_clock_tod()
        {
            if (tod_running)
            {
                if (state.deviceType == DeviceType.CIA6526 || state.deviceType == DeviceType.CIA6526R2)
                {
                    cia6526_increment();
                }
                else if (state.deviceType == DeviceType.CIA8520)
                {
                    tod++;
                    tod &= 0xffffff;
                }

                if (tod == alarm)
                {
                    state.ics |= 0x4;
                    state.cia_update_interrupts();
                }
            }
        }

        /// <summary>
        /// Corrects only the low digit: 0x19 goes to 0x1A and then to 0x20. The high digit is not
        /// corrected, so 0x99 gives 0xA0; callers wrap each byte before it gets there.
        /// </summary>
        private static byte bcd_increment(byte value)
        {
            value++;
            if ((value & 0xf) >= 0xa)
            {
                value += 0x6;
            }
            return value;
        }
    }

    public class MOS6526v2 : IOMemoryBase
    {
        /// <summary>
        /// Reset replaces this object as a whole, so its parts must not be held across a reset.
        /// </summary>
        private State cia_state;
        private C64Keyboard _kbd;

        public void AttachKeyboard(C64Keyboard kbd)
        {
            _kbd = kbd;
        }


        /// <summary>
        /// Reset runs first so that cia_state exists. CiaNo is then set from the start address: 1
        /// for 0xdc00, 2 for 0xdd00, otherwise left at 0, which Clock routes to NMI just like 2.
        /// </summary>
        public MOS6526v2(ushort start_address, uint length, DeviceType device) : base(start_address, length, "CIAv2")
        {
            Reset();
            cia_state.deviceType = device;
            if (start_address == 0xdc00)
            {
                cia_state.CiaNo = 1;
            }
            else
            {
                if (start_address == 0xdd00)
                {
                    cia_state.CiaNo = 2;
                }
            }
        }

        /// <summary>
        /// Ticks the time-of-day clock once per call, then sets the line flag in ii while irq
        /// holds; this method only sets flags and never clears them.
        /// </summary>
        public override void Clock(InterruptInfo ii)
        {
            cia_state.timeOfDay.cia_clock_tod();
            if (cia_state.irq == true)
            {
                // cia 1 uses the IRQ line, cia 2 uses the NMI line.
                if (cia_state.CiaNo == 1)
                {
                    ii.IRQ = true;
                }
                else
                {
                    ii.NMI = true;
                }
            }
        }


        public override byte Read(uint address)
        {
            // Registers repeat every 16 bytes of the mapped range.
            address = (ushort)(address & 0x0f);

            return read_cia_regs((ushort)address);
        }

        public override void Write(uint address, byte value)
        {
            // Masked the same way as in Read, so every 16-byte mirror reaches the same registers.
            address = (ushort)(address & 0x0f);

            write_cia_regs((ushort)address, value);
        }

        /// <summary>
        /// Builds a fresh State, keeping CiaNo and deviceType from any earlier state, so every
        /// other field not listed here starts at its default; during the first call from the
        /// constructor CiaNo is 0, so the DDR defaults take the non-1 branch.
        /// </summary>
        public override void Reset()
        {
            // previous is null only on the constructor's call.
            State previous = cia_state;
            cia_state = new State();
            if (previous != null)
            {
                cia_state.CiaNo = previous.CiaNo;
                cia_state.deviceType = previous.deviceType;
            }

            cia_state.portA.latch = 0;
            cia_state.portA.port_in = 0;
            cia_state.portA.port_out = 0;
            cia_state.portA.mask_value = 0xff;
            cia_state.portB.latch = 0;
            cia_state.portB.port_in = 0;
            cia_state.portB.port_out = 0;
            cia_state.portB.mask_value = 0xff;
            cia_state.timeOfDay.tod = 0;
            cia_state.timeOfDay.tod_latch = 0;
            cia_state.timeOfDay.alarm = 0;
            cia_state.icr = 0;
            cia_state.ics = 0;
            cia_state.irq = false;
            // The DDR defaults depend on CiaNo, so they must come after CiaNo is copied from
            // previous.
            cia_state.portA.ddr = (byte)(cia_state.CiaNo == 1 ? 0x03 : 0xff);
            cia_state.portB.ddr = (byte)(cia_state.CiaNo == 1 ? 0x00 : 0xff);
            cia_state.timeOfDay.tod_running = true;
            cia_state.timerA.latch = 0xffff;
            cia_state.timerA.count = 0;
            cia_state.timerA.mode = 0;
            cia_state.timerB.latch = 0xffff;
            cia_state.timerB.count = 0;
            cia_state.timerB.mode = 0;
            // Runs last and sets flag, both port masks and the timers' irq values.
            StartDevice();
        }

        /// <summary>
        /// Assigns each timer its own irq value, 0x1 for A and 0x2 for B, and reopens both port
        /// masks to 0xff.
        /// </summary>
        internal void StartDevice()
        {
            cia_state.flag = 1;
            cia_state.portA.mask_value = 0xff;
            cia_state.portB.mask_value = 0xff;
            cia_state.timerA.irq = 0x1;
            cia_state.timerB.irq = 0x2;
        }

        /// <summary>
        /// Port 0 selects port A and any other number selects port B; the mask is ANDed into every
        /// read of that port.
        /// </summary>
        private void cia_set_port_mask_value(byte port, byte data)
        {
            CiaPort p;
            p = (port == 0) ? cia_state.portA : cia_state.portB;
            p.mask_value = data;
        }

        private void cia_update_pc()
        {
        }

        /// <summary>
        /// Raises ics bit 4 and recomputes irq at once, so an enabled bit is asserted on the next
        /// Clock.
        /// </summary>
        private void cia_issue_index()
        {
            cia_state.ics |= 0x10;
            cia_state.cia_update_interrupts();
        }

        /// <summary>
        /// Acts only on a rising edge: cnt must be 0 from the previous call and data must be
        /// nonzero. cnt is then stored as 0 or 1 for the next call.
        /// </summary>
        public void cia_set_input_cnt(int data)
        {
            if ((cia_state.serial.cnt == 0) && (data != 0))
            {
                // Timer A counts the edge when mode bits 0 and 5 are both set.
                if ((cia_state.timerA.mode & 0x21) == 0x21)
                {
                    cia_state.timerA.cia_timer_bump();
                }

                // Timer B needs bits 0 and 5 set and bit 6 clear: mode 0x21 passes, 0x61 does not.
                if ((cia_state.timerB.mode & 0x61) == 0x21)
                {
                    cia_state.timerB.cia_timer_bump();
                }

                // With bit 6 of timer A's mode clear, the edge shifts one bit in: serial moves
                // right and a nonzero sp enters at bit 7, so the first bit received ends up in bit
                // 0 after eight edges.
                if ((cia_state.timerA.mode & 0x40) == 0)
                {
                    cia_state.serial.serial >>= 1;

                    if (cia_state.serial.sp != 0)
                    {
                        cia_state.serial.serial |= 0x80;
                    }

                    // The eighth edge copies the byte to sdr, clears the shifter and raises ics
                    // bit 3.
                    if (++cia_state.serial.shift == 8)
                    {
                        cia_state.serial.sdr = cia_state.serial.serial;
                        cia_state.serial.serial = 0;
                        cia_state.serial.shift = 0;
                        cia_state.ics |= 0x8;
                        cia_state.cia_update_interrupts();
                    }
                }
            }

            if (data != 0)
            {
                cia_state.serial.cnt = 1;
            }
            else
            {
                cia_state.serial.cnt = 0;
            }
        }

        public void cia_set_input_sp(byte data)
        {
            cia_state.serial.sp = data;
        }


        private void write_cia_regs(ushort offset, byte data)
        {
            int tmp;

            CiaTimer t = cia_state.timerA;
            CiaPort p = cia_state.portA;

            // Odd offsets switch both t and p to the B unit; the cases below work only through t
            // and p.
            if ((offset & 1) == 1)
            {
                t = cia_state.timerB;
                p = cia_state.portB;
            }

            switch ((Regs)offset)
            {
                case Regs.CIA_PRA:
                case Regs.CIA_PRB:
                    p.latch = data;
                    // Merges the latch on bits whose DDR bit is 1 with port_in on the others: ddr
                    // 0x0F, data 0xAB and port_in 0x50 give 0x5B.
                    p.port_out = (byte)((data & p.ddr) | (p.port_in & ~p.ddr));

                    if ((Regs)offset == Regs.CIA_PRB)
                    {
                        cia_update_pc();
                    }
                    break;
                case Regs.CIA_DDRA:
                case Regs.CIA_DDRB:
                    p.ddr = data;
                    break;
                case Regs.CIA_TALO:
                case Regs.CIA_TBLO:
                    t.latch = (ushort)((t.latch & 0xFF00) | data);
                    break;
                case Regs.CIA_TAHI:
                case Regs.CIA_TBHI:
                    t.latch = (ushort)((t.latch & 0x00FF) | (data << 8));

                    // The high-byte write completes the latch. With mode bit 3 set, the timer also
                    // gets bit 0 set and is loaded. Otherwise it is loaded only while bit 0 is
                    // clear, so a running timer keeps its current count.
                    if ((t.mode & 0x08) != 0)
                    {
                        t.mode |= 0x01;
                        t.cia_timer_update(t.latch);
                    }
                    else if ((t.mode & 0x01) == 0)
                    {
                        t.cia_timer_update(t.latch);
                    }
                    break;

                case Regs.CIA_TOD0:
                case Regs.CIA_TOD1:
                case Regs.CIA_TOD2:
                case Regs.CIA_TOD3:
                    // tmp is the bit shift of the chosen byte: TOD0 gives 0, TOD1 gives 8, and
                    // TOD3 gives 24. Only that byte is replaced, so 0x12 written to TOD1 sets bits
                    // 8-15.
                    tmp = (0x8 * (byte)((offset - (int)Regs.CIA_TOD0) & 0x03));
                    // Bit 7 of timer B's mode sends these writes to the alarm instead of the
                    // clock.
                    if ((cia_state.timerB.mode & 0x80) != 0)
                    {
                        cia_state.timeOfDay.alarm =
                            (uint)(((~(0x000000FF << tmp) & cia_state.timeOfDay.alarm) | ((data) << tmp)));
                    }
                    else
                    {
                        cia_state.timeOfDay.tod =
                            (uint)(((~(0x000000FF << tmp) & cia_state.timeOfDay.tod) | ((data) << tmp)));
                    }

                    // Writing the top byte stops the clock (TOD2 on CIA8520, TOD3 on the other
                    // types) and writing TOD0 restarts it, so writing from the top down to TOD0
                    // sets the time with no ticks in between. This also happens for alarm writes.
                    if (cia_state.deviceType == DeviceType.CIA8520)
                    {
                        if ((Regs)offset == Regs.CIA_TOD2)
                        {
                            cia_state.timeOfDay.tod_running = false;
                        }
                    }
                    else if ((Regs)offset == Regs.CIA_TOD3)
                    {
                        cia_state.timeOfDay.tod_running = false;
                    }

                    if ((Regs)offset == Regs.CIA_TOD0)
                    {
                        cia_state.timeOfDay.tod_running = true;
                    }
                    break;
                case Regs.CIA_SDR:
                    cia_state.serial.sdr = data;

                    // The byte is stored in sdr either way; loaded is set only while bit 6 of
                    // timer A's mode is set.
                    if ((cia_state.timerA.mode & 0x40) != 0)
                    {
                        cia_state.serial.loaded = 1;
                    }
                    break;

                case Regs.CIA_ICR:
                    // Bit 7 chooses whether the mask bits in 0-6 are set or cleared: 0x81 enables
                    // bit 0 and 0x01 disables it. irq is recomputed at once, so a new mask acts on
                    // bits already pending in ics.
                    if ((data & 0x80) != 0)
                    {
                        cia_state.icr |= (byte)(data & 0x7f);
                    }
                    else
                    {
                        cia_state.icr &= (byte)~(data & 0x7f);
                    }

                    cia_state.cia_update_interrupts();
                    break;
                case Regs.CIA_CRA:
                case Regs.CIA_CRB:
                    // Bit 4 is dropped before storing, so it never reads back; it only decides
                    // whether cia_timer_update receives the latch or -1.
                    t.mode = (byte)(data & 0xEF);

                    if ((data & 0x10) != 0)
                    {
                        t.cia_timer_update(t.latch);
                    }
                    else
                    {
                        t.cia_timer_update(-1);
                    }
                    break;
                default:
                    break;
            }
        }

        private byte read_cia_regs(ushort offset)
        {
            var t = cia_state.timerA;
            var p = cia_state.portA;

            if ((offset & 1) == 1)
            {
                t = cia_state.timerB;
                p = cia_state.portB;
            }

            byte res = 0;

            switch ((Regs)offset)
            {
                case Regs.CIA_PRA:
                case Regs.CIA_PRB:
                    res = (byte)((((res & ~p.ddr) | (p.latch & p.ddr)) & p.mask_value));

                    // The value read is saved as port_in, which the next write to this port mixes
                    // into port_out on its input bits.
                    p.port_in = res;

                    // For port B, mode bit 1 of a timer puts that timer's state on a pin, bit 6
                    // for timer A and bit 7 for timer B. The bit is set while the count is nonzero
                    // after an update.
                    if (p.whichPort == WhichPort.PortB)
                    {
                        if ((cia_state.timerA.mode & 0x02) != 0)
                        {
                            cia_state.timerA.cia_timer_update(-1);
                            if (cia_state.timerA.count != 0)
                            {
                                res |= 0x40;
                            }
                            else
                            {
                                res &= 0xBF;
                            }
                        }
                        if ((cia_state.timerB.mode & 0x02) != 0)
                        {
                            cia_state.timerB.cia_timer_update(-1);
                            if (cia_state.timerB.count != 0)
                            {
                                res |= 0x80;
                            }
                            else
                            {
                                res &= 0x7F;
                            }
                        }
                        cia_update_pc();
                    }
                    break;
                case Regs.CIA_DDRA:
                case Regs.CIA_DDRB:
                    res = p.ddr;
                    break;

                case Regs.CIA_TALO:
                case Regs.CIA_TBLO:
                    res = (byte)t.cia_get_timer();
                    break;

                case Regs.CIA_TAHI:
                case Regs.CIA_TBHI:
                    res = (byte)(t.cia_get_timer() >> 8);
                    break;

                case Regs.CIA_TOD0:
                case Regs.CIA_TOD1:
                case Regs.CIA_TOD2:
                case Regs.CIA_TOD3:
                    // Reading the top byte (TOD2 on CIA8520, TOD3 otherwise) freezes a copy, and
                    // later reads of the upper bytes see that copy while tod keeps running.
                    // Reading TOD0 releases the copy before its byte is taken, so TOD0 comes from
                    // the live value.
                    if (cia_state.deviceType == DeviceType.CIA8520)
                    {
                        if ((Regs)offset == Regs.CIA_TOD2)
                        {
                            cia_state.timeOfDay.tod_latch = cia_state.timeOfDay.tod;
                            cia_state.timeOfDay.tod_latched = true;
                        }
                    }
                    else if ((Regs)offset == Regs.CIA_TOD3)
                    {
                        cia_state.timeOfDay.tod_latch = cia_state.timeOfDay.tod;
                        cia_state.timeOfDay.tod_latched = true;
                    }

                    if ((Regs)offset == Regs.CIA_TOD0)
                    {
                        cia_state.timeOfDay.tod_latched = false;
                    }

                    if (cia_state.timeOfDay.tod_latched == true)
                    {
                        // The offset from TOD0, times 8, picks the byte; for example, TOD2 shifts
                        // by 16.
                        res = (byte)(cia_state.timeOfDay.tod_latch >> ((offset - (int)Regs.CIA_TOD0) * 8));
                    }
                    else
                    {
                        res = (byte)(cia_state.timeOfDay.tod >> ((offset - (int)Regs.CIA_TOD0) * 8));
                    }
                    break;

                case Regs.CIA_SDR:
                    res = cia_state.serial.sdr;
                    break;

                case Regs.CIA_ICR:
                    // Returns all raised bits, bit 7 included, and clears them, so each event is
                    // reported once and irq then drops.
                    res = cia_state.ics;
                    cia_state.ics = 0;

                    cia_state.cia_update_interrupts();
                    break;

                case Regs.CIA_CRA:
                case Regs.CIA_CRB:
                    res = t.mode;
                    break;
            }

            return res;
        }

        /// <summary>
        /// Bits whose DDR bit is 0 read as 1: latch 0x00 with ddr 0x0F gives 0xF0.
        /// </summary>
        private byte cia_get_output_a()
        {
            return (byte)(cia_state.portA.latch | ~cia_state.portA.ddr);
        }

        private byte cia_get_output_b()
        {
            return (byte)(cia_state.portB.latch | ~cia_state.portB.ddr);
        }

        private bool cia_get_irq()
        {
            return cia_state.irq;
        }
    }
}
