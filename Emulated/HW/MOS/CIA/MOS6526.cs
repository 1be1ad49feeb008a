using System;
using Emulated.HW.Common;
using Emulated.HW.Memory;


namespace Emulated.HW.MOS.CIA
{
    /// <summary>
    /// Interrupt state of the adapter: a mask written now, a mask applied one cycle later, the
    /// status byte and a delay pipeline.
    /// </summary>
    internal class m6526_int
    {
        public const byte M6526_PIP_IRQ = 0;
        public const byte M6526_PIP_READ_ICR = 8;

        /// <summary>
        /// interrupt mask register (written)
        /// </summary>
        internal Byte imr;
        /// <summary>
        /// Staging copy of the mask; ICR writes land here and are copied into imr on the next
        /// pipeline tick.
        /// </summary>
        internal Byte imr1;
        /// <summary>
        /// Interrupt Control Register 
        /// A read from this register will also clear all set bits
        /// </summary>
        internal Byte icr;
        /// <summary>
        ///  pipeline stages
        /// </summary>
        internal UInt32 pip;
        /// <summary>
        /// internal flags
        /// </summary>
        internal bool flag;

        public m6526_int()
        {
            imr = 0;
            imr1 = 0;
            icr = 0;
            pip = 0;
            flag = false;
        }
        /// <summary>
        /// set bit in pipeline
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="pos"></param>
        internal void pip_set(UInt16 offset, UInt16 pos)
        {
            // Pipeline bits are addressed as offset + pos, so offset picks a byte lane (0 or 8)
            // and pos a stage inside it.
            var inter = ((offset + pos));
            pip |= ((uint)1 << inter);
        }

        /// <summary>
        ///   clear bit in pipeline
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="pos"></param>
        internal void pip_clr(UInt16 offset, UInt16 pos)
        {
            var interr = ((offset + pos));
            pip &= ~((uint)1 << interr);
        }

        /// <summary>
        ///   clear all bits in byte at offset
        /// </summary>
        /// <param name="offset"></param>
        internal void pip_reset(short offset)
        {
            // Clears a whole 8-bit lane, e.g. offset 8 clears bits 8..15.
            UInt32 mask = (UInt32)(0xff << offset);
            pip &= ~(mask);
        }
        /// <summary>
        /// check bit in pipeline
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="pos"></param>
        /// <returns></returns>
        internal bool pip_test(short offset, UInt16 pos)
        {
            var inter = ((offset + pos));
            return ((pip & ((uint)1 << inter)) != 0);
        }


    };

    /// <summary>
    /// Complex interface adapter: two ports, two timers, time-of-day clock, serial register and
    /// interrupt control, advanced once per Clock call.
    /// </summary>
    public class MOS6526 : Memory.IOMemoryBase
    {

        /// <summary>
        /// When set, the chip's interrupt is reported on the NMI line instead of IRQ.
        /// </summary>
        internal bool ThreatIrqAsNMI;

        State? state;

        const ulong M6526_RW = (1 << 24);
        const ulong M6526_IRQ = (1 << 26);       /* interrupt request (active high) */
        const ulong M6526_CS = (1 << 8);        /* chip select (active high) */
        const ulong M6526_FLAG = (1 << 9);      /* flag line state (positive edge) */
        const ulong M6526_PC = (1 << 10);      /* peripheral cycle (for POLLED mode) */
        const ulong M6526_SP = (1 << 11);      /* serial port data (in/out) */
        const ulong M6526_TOD = (1 << 12);      /* TOD clock input pulse */
        const ulong M6526_CNT = (1 << 13);      /* timer counter in/out */

        const byte M6526_REG_PRA = 0x00;          /* peripheral data reg A */
        const byte M6526_REG_PRB = 0x01;          /* peripheral data reg B */
        const byte M6526_REG_DDRA = 0x02;          /* data direction reg A */
        const byte M6526_REG_DDRB = 0x03;          /* data direction reg B */
        const byte M6526_REG_TALO = 0x04;          /* timer A low byte */
        const byte M6526_REG_TAHI = 0x05;          /* timer A high byte */
        const byte M6526_REG_TBLO = 0x06;          /* timer B low byte */
        const byte M6526_REG_TBHI = 0x07;          /* timer B high byte */
        const byte M6526_REG_TOD10TH = 0x08;          /* TOD clock 1/10s */
        const byte M6526_REG_TODSEC = 0x09;          /* TOD clock seconds */
        const byte M6526_REG_TODMIN = 0x0A;          /* TOD clock minutes */
        const byte M6526_REG_TODHR = 0x0B;          /* TOD clock hours */
        const byte M6526_REG_SDR = 0x0C;          /* serial data register */
        const byte M6526_REG_ICR = 0x0D;          /* R: interrupt status W: interrupt mask */
        const byte M6526_REG_CRA = 0x0E;          /* control register A */
        const byte M6526_REG_CRB = 0x0F;          /* control register B */

        /// <summary>
        /// One call is one chip cycle; pins start at zero each time, so only FlagIrq carries the
        /// interrupt state out.
        /// </summary>
        public override void Clock(InterruptInfo ii)
        {
            UInt64 pins = 0;

            pins = _m6526_tick(state, pins);
            if (FlagIrq)
            {
                if (ThreatIrqAsNMI)
                {
                    ii.NMI = true;
                    // Returning here means IRQ is never raised when the chip is wired to NMI.
                    return;
                }
                ii.IRQ = true;
            }
        }

        public bool FlagIrq { get; private set; }

        public MOS6526(uint start_address, uint length, DeviceType device, bool irqIsNMI = false) : base(start_address, length, "CIA")
        {
            state = new State();
            ThreatIrqAsNMI = irqIsNMI;
            state.pa.OnPortRead += OnPortReadHandler;
            state.pa.OnPortWrite += OnPortWriteHandler;
            state.pb.OnPortRead += OnPortReadHandler;
            state.pb.OnPortWrite += OnPortWriteHandler;
        }

        private void OnPortWriteHandler(PortType pt, byte value)
        {
            OnPortWrite?.Invoke(pt, value);
        }

        private void OnPortReadHandler(PortType pt, ref byte value)
        {
            OnPortRead?.Invoke(pt, ref value);
        }



        public override byte Read(uint address)
        {
            // Only the low four address bits select a register, so the 16 registers repeat
            // through the page.
            address &= 15;
            return _m6526_read(state, (byte)(address));

        }

        public override void Write(uint address, byte value)
        {

            address = (ushort)(address & 15);

            _m6526_write(state, (byte)address, value);

        }

        public override void Reset()
        {
            // A fresh State needs the port event subscriptions again.
            state = new State();
            state.pa.OnPortRead += OnPortReadHandler;
            state.pa.OnPortWrite += OnPortWriteHandler;
            state.pb.OnPortRead += OnPortReadHandler;
            state.pb.OnPortWrite += OnPortWriteHandler;
        }


        /// <summary>
        /// With PBON set in a control register, bit 6 (timer A) or bit 7 (timer B) of port B reads
        /// the timer output instead of the port value; toggle mode gives t_bit, pulse mode gives
        /// t_out.
        /// </summary>
        private byte _m6526_merge_pb67(State c, byte data)
        {
            if (c.ta.PBON(c.ta.cr))
            {
                data &= 0xBF;
                if (c.ta.OUTMODE_TOGGLE(c.ta.cr))
                {
                    if (c.ta.t_bit) data |= 0x40;
                }
                else if (c.ta.t_out)
                {
                    data |= 0x40;
                }
            }
            if (c.tb.PBON(c.tb.cr))
            {
                data &= 0x7F;
                if (c.tb.OUTMODE_TOGGLE(c.tb.cr))
                {
                    if (c.tb.t_bit) data |= 0x80;
                }
                else if (c.tb.t_out)
                {
                    data |= 0x80;
                }
            }
            return data;
        }

        /// <summary>
        /// Bit 7 of the written value chooses set or clear for the mask bits in 0..4; e.g. 0x81
        /// enables the timer A source, 0x01 disables it.
        /// </summary>
        private void _m6526_write_icr(State c, byte data)
        {
            byte mask = (byte)(data & 0x1F);
            if ((data & 0x80) == 0)
            {
                c.intr.imr1 &= (byte)~(mask);
            }
            else
            {
                c.intr.imr1 |= mask;
            }


            // If a source already pending is now enabled, the IRQ is queued one stage deep so it
            // asserts on a later cycle.
            if ((c.intr.icr & c.intr.imr1) != 0)
            {
                c.intr.pip_set(m6526_int.M6526_PIP_IRQ, 1);
            }
        }

        /// <summary>
        /// Reading returns the status and clears it; the READ_ICR bit keeps a timer B underflow in
        /// the next cycle from setting its status bit again.
        /// </summary>
        private byte _m6526_read_icr(State c)
        {
            byte icr = c.intr.icr;
            c.intr.icr = 0;

            /* a read from ICR acknowledges any edge-triggered interrupt in
		        the next cycle, this happens even when none of the interrupt reasons
		        has been set in this cycle
            */

            c.intr.pip_reset(m6526_int.M6526_PIP_IRQ);
            c.intr.pip_set(m6526_int.M6526_PIP_READ_ICR, 0);

            return icr;
        }

        ///     /* update the interrupt source bits */
        private UInt64 _m6526_update_irq(State c, UInt64 pins)
        {
            if (c.ta.t_out)
            {
				c.intr.icr |= 0x01;
                // Each timer A underflow is one serial shift step.
                c.serial.rightShiftSerial();
            }
            if (c.tb.t_out && !c.intr.pip_test(m6526_int.M6526_PIP_READ_ICR, 0))
            {
                c.intr.icr |= 0x02;
            }
            if (c.tod.IrqRequest())
            {
                c.intr.icr |= 0x04;
                c.tod.ClearIrqRequest();
            }
            if (c.serial.IrqRequest())
            {
                c.intr.icr |= 0x08;
                c.serial.ClearIrqRequest();
            }

            /* check if IRQ condition arrises */
            if (c.intr.pip_test(m6526_int.M6526_PIP_IRQ, 0))
            {
                c.intr.icr |= 0x80;
            }

            /* the signal on the M6526 chip is called /IRQ, on C64 and C1541
		        boards it is wired to the CPU's /IRQ or /NMI pins */
            if ((c.intr.icr & 0x80) != 0)
            {
                pins |= M6526_IRQ;
                FlagIrq = true;
            }
            else
            {
                pins &= ~M6526_IRQ;
                FlagIrq = false;
            }
            return pins;
        }

        /// <summary>
        /// advance timer delay pipelines
        /// </summary>
        /// <param name="c"></param>
        private static void _m6526_tick_pipeline(State c)
        {
            /* timer A */
            if (c.ta.TA_INMODE_PHI2(c.ta.cr))
            {
                // Stage 2 of the count lane is fed each cycle, so a count starts acting two ticks
                // later.
                c.ta.pip_set(m6526_timer.PIP_TIMER_COUNT, 2);
            }

            if (!c.ta.TIMER_STARTED(c.ta.cr))
            {
                c.ta.pip_clr(m6526_timer.PIP_TIMER_COUNT, 2);
            }

            //As soon as the load-bit is seen on CR bit 4 it gets set in the pipeline at bit 17.
            if (c.ta.FORCE_LOAD(c.ta.cr))
            {
                byte mask = (1 << 4);
                // Load is queued at stage 1 of the load lane and the strobe bit is cleared so it
                // fires once.
                c.ta.pip_set(m6526_timer.PIP_TIMER_LOAD, 1);
                c.ta.cr &= (byte)~(mask);
            }
            if (c.ta.RUNMODE_ONESHOT(c.ta.cr))
            {
                c.ta.pip_set(m6526_timer.PIP_TIMER_ONESHOT, 1);
            }

            /* timer B */
            bool todo = false;
            // Timer B's input source: every cycle, timer A underflows, or the CNT line; the CNT
            // pin is not modelled, so that mode never counts.
            if (c.tb.TB_INMODE_PHI2(c.tb.cr))
            {
                todo = true;
            }
            else if (c.tb.TB_INMODE_TA(c.tb.cr))
            {
                todo = c.ta.t_out;
            }
            else if (c.tb.TB_INMODE_CNT(c.tb.cr))
            {
                todo = false;
            }
            else if (c.tb.TB_INMODE_TACNT(c.tb.cr))
            {
                todo = c.ta.t_out;
            }

            if (todo)
            {
                c.tb.pip_set(m6526_timer.PIP_TIMER_COUNT, 2);
            }
            else
            {
                c.tb.pip_clr(m6526_timer.PIP_TIMER_COUNT, 2);
            }
            if (!c.tb.TIMER_STARTED(c.tb.cr))
            {
                c.tb.pip_clr(m6526_timer.PIP_TIMER_COUNT, 2);
            }
            if (c.tb.FORCE_LOAD(c.tb.cr))
            {
                c.tb.pip_set(m6526_timer.PIP_TIMER_LOAD, 1);
                c.tb.cr &= 0xEF;
            }
            if (c.tb.RUNMODE_ONESHOT(c.tb.cr))
            {
                c.tb.pip_set(m6526_timer.PIP_TIMER_ONESHOT, 1);
            }

            /* interrupts */
            if ((c.intr.icr & c.intr.imr) != 0)
            {
                c.intr.pip_set(m6526_int.M6526_PIP_IRQ, 1);
            }
            // imr is updated after the compare above, which gives the one-cycle delay on mask
            // writes.
            c.intr.imr = c.intr.imr1; /* the ICR write takes effect 1 cycle later */

            /* advance pipelines */
            c.ta.pip = (c.ta.pip >> 1) & 0x7F7F7F7F;
            c.tb.pip = (c.tb.pip >> 1) & 0x7F7F7F7F;
            c.intr.pip = (c.intr.pip >> 1) & 0x7F7F7F7F;
        }

        /// <summary>
        /// Order matters: timers count first, then the status is sampled, then pipelines shift for
        /// the next cycle.
        /// </summary>
        private UInt64 _m6526_tick(State c, UInt64 pins)
        {
            c.ta._m6526_tick_timer();
            c.tb._m6526_tick_timer();
            c.tod.tick_timer();
            pins = _m6526_update_irq(c, pins);
            _m6526_tick_pipeline(c);

            return pins;
        }

        private byte _m6526_read(State c, byte addr)
        {
            byte data = 0xff;
            switch (addr)
            {
                case M6526_REG_PRA:
                    data = state.pa.ReadPort();
                    break;
                case M6526_REG_PRB:
                    data = state.pb.ReadPort();
                    data = _m6526_merge_pb67(c, data);
                    break;
                case M6526_REG_DDRA:
                    data = c.pa.ReadDDR();
                    break;
                case M6526_REG_DDRB:
                    data = c.pb.ReadDDR();
                    break;
                case M6526_REG_TALO:
                    data = (byte)(c.ta.counter & 0xff);
                    break;
                case M6526_REG_TAHI:
                    data = (byte)(c.ta.counter >> 8);
                    break;
                case M6526_REG_TBLO:
                    data = (byte)(c.tb.counter & 0xff);
                    break;
                case M6526_REG_TBHI:
                    data = (byte)(c.tb.counter >> 8);
                    break;
                case M6526_REG_TOD10TH:
                    data = c.tod.ReadTod(TimeOfDayRegister.Tenths);
                    break;
                case M6526_REG_TODSEC:
                    data = c.tod.ReadTod(TimeOfDayRegister.Seconds);
                    break;
                case M6526_REG_TODMIN:
                    data = c.tod.ReadTod(TimeOfDayRegister.Minutes);
                    break;
                case M6526_REG_TODHR:
                    data = c.tod.ReadTod(TimeOfDayRegister.Hours);
                    break;
                case M6526_REG_SDR:
                    data = c.serial.ReadSDR(c);
                    break;
                case M6526_REG_ICR:
                    data = _m6526_read_icr(c);
                    break;
                case M6526_REG_CRA:
                    // Bit 4 is the one-shot load strobe and always reads back as zero.
                    data = (byte)(c.ta.cr & ~(0x10));
                    break;
                case M6526_REG_CRB:
                    data = (byte)(c.tb.cr & ~(0x10));
                    break;
            }
            return data;
        }

        private void _m6526_write(State c, byte addr, byte data)
        {
            switch (addr)
            {
                case M6526_REG_PRA:
                    c.pa.WritePort(data);
                    break;
                case M6526_REG_PRB:
                    c.pb.WritePort(data);
                    break;
                case M6526_REG_DDRA:
                    c.pa.WriteDDR(data);
                    break;
                case M6526_REG_DDRB:
                    c.pb.WriteDDR(data);
                    break;
                case M6526_REG_TALO:
                    c.ta.latch = (ushort)((c.ta.latch & 0xFF00) | data);
                    break;
                case M6526_REG_TAHI:
                    c.ta.latch = (ushort)((data << 8) | (c.ta.latch & 0xFF));
                    if (!c.ta.TIMER_STARTED(c.ta.cr))
                    {
                        /* if timer was stopped, reload 'latched' counter value
                           immediately, otherwise wait until timer is stopped
                           or underflows */
                        c.ta.pip_set(m6526_timer.PIP_TIMER_LOAD, 1);
                    }
                    break;
                case M6526_REG_TBLO:
                    c.tb.latch = (ushort)((c.tb.latch & 0xFF00) | data);
                    break;
                case M6526_REG_TBHI:
                    c.tb.latch = (ushort)((data << 8) | (c.tb.latch & 0xFF));
                    if (!c.tb.TIMER_STARTED(c.tb.cr))
                    {
                        /* if timer was stopped, reload 'latched' counter value
                           immediately, otherwise wait until timer is stopped
                           or underflows */
                        c.tb.pip_set(m6526_timer.PIP_TIMER_LOAD, 1);
                    }
                    break;

                case M6526_REG_TOD10TH:
                    // Bit 7 of control register B chooses whether TOD writes go to the alarm or to
                    // the clock.
                    c.tod.SetTod(data, (c.tb.cr & 0x80) != 0, TimeOfDayRegister.Tenths);
                    break;
                case M6526_REG_TODSEC:
                    c.tod.SetTod(data, (c.tb.cr & 0x80) != 0, TimeOfDayRegister.Seconds);
                    break;
                case M6526_REG_TODMIN:
                    c.tod.SetTod(data, (c.tb.cr & 0x80) != 0, TimeOfDayRegister.Minutes);
                    break;
                case M6526_REG_TODHR:
                    c.tod.SetTod(data, (c.tb.cr & 0x80) != 0, TimeOfDayRegister.Hours);
                    break;
                case M6526_REG_SDR:
                    c.serial.WriteSDR(c, data);
                    break;
                case M6526_REG_ICR:
                    _m6526_write_icr(c, data);
                    break;
                case M6526_REG_CRA:
                    c.ta._m6526_write_cr(data);
                    // Writes to control register A also set the serial direction (bit 6) and the
                    // TOD rate (bit 7).
                    c.serial.SetSerialShiftDirection(c.ta.cr);
					c.tod.SetClockRate(c.ta.cr);
                    break;
                case M6526_REG_CRB:
                    c.tb._m6526_write_cr(data);
                    break;
            }
        }

        public delegate void PortRead(PortType pt, ref byte value);

        public delegate void PortWrite(PortType pt, byte value);
        public event PortWrite OnPortWrite;
        public event PortRead OnPortRead;
    }
}
