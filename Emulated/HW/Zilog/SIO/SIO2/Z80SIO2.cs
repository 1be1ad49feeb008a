using System;

namespace Emulated.HW.Zilog.SIO.SIO2
{
    /// <summary>
    /// The device half of the Z80 SIO/2 (after MAME's z80sio device): it owns the two SioChannels,
    /// maps the four ports onto them, passes the line inputs on, and keeps the six interrupt
    /// sources (receive, transmit, external status for channels A and B) in the Z80 daisy chain
    /// with their vector. The INT line goes out through m_out_int_cb; the channels' outputs go out
    /// through the m_out_*_cb callbacks as (channel, state).
    /// </summary>
    public class Z80SIO2
    {
        const int Z80_DAISY_INT = 0x01;     // interrupt requested
        const int Z80_DAISY_IEO = 0x02;     // interrupt under service (blocks lower sources)

        internal SioChannel m_chanA;
        internal SioChannel m_chanB;

        /// <summary>
        /// Indexed channel * 3 + type (INT_TRANSMIT, INT_EXTERNAL, INT_RECEIVE).
        /// </summary>
        int[] m_int_state = new int[6];

        /// <summary>
        /// Fixed priority: channel A before B; in a channel receive, transmit, external status.
        /// </summary>
        static readonly int[] m_int_source = {
            0 + (int)Interrupts.INT_RECEIVE, 0 + (int)Interrupts.INT_TRANSMIT, 0 + (int)Interrupts.INT_EXTERNAL,
            3 + (int)Interrupts.INT_RECEIVE, 3 + (int)Interrupts.INT_TRANSMIT, 3 + (int)Interrupts.INT_EXTERNAL };

        public Action<byte, byte> m_out_txd_cb = (channel, state) => { };
        public Action<byte, byte> m_out_rts_cb = (channel, state) => { };
        public Action<byte, byte> m_out_dtr_cb = (channel, state) => { };
        public Action<byte, byte> m_out_wrdy_cb = (channel, state) => { };
        public Action<line_state> m_out_int_cb = state => { };

        public Z80SIO2(DeviceType deviceType = DeviceType.Z80SIO)
        {
            m_chanA = new SioChannel(CHANNEL.A, deviceType, this);
            m_chanB = new SioChannel(CHANNEL.B, deviceType, this);
            Reset();
        }

        public void Reset()
        {
            m_chanA.Reset();
            m_chanB.Reset();
        }

        SioChannel Channel(CHANNEL channel) => channel == CHANNEL.A ? m_chanA : m_chanB;

        public byte Read(Registers port)
        {
            switch (port)
            {
                case Registers.Channel_A_Data: return m_chanA.data_read();
                case Registers.Channel_A_Command: return m_chanA.ReadStatus();
                case Registers.Channel_B_Data: return m_chanB.data_read();
                default: return m_chanB.ReadStatus();
            }
        }

        public void Write(Registers port, byte data)
        {
            switch (port)
            {
                case Registers.Channel_A_Data: m_chanA.data_write(data); break;
                case Registers.Channel_A_Command: m_chanA.control_write(data); break;
                case Registers.Channel_B_Data: m_chanB.data_write(data); break;
                default: m_chanB.control_write(data); break;
            }
        }

        public void rxd_w(CHANNEL channel, int state) => Channel(channel).m_rxd = state;
        public void dcd_w(CHANNEL channel, int state) => Channel(channel).dcd_w(state);
        public void rxc_w(CHANNEL channel, int state) => Channel(channel).rxc_w(state);

        internal void trigger_interrupt(byte index, byte type)
        {
            m_int_state[index * 3 + type] |= Z80_DAISY_INT;
            m_chanA.m_rr0 |= (byte)RR0.RR0_INTERRUPT_PENDING;
            check_interrupts();
        }

        internal void clear_interrupt(byte index, byte type)
        {
            m_int_state[index * 3 + type] &= ~Z80_DAISY_INT;
            if (Array.TrueForAll(m_int_state, s => (s & Z80_DAISY_INT) == 0))
                m_chanA.m_rr0 = (byte)(m_chanA.m_rr0 & ~(byte)RR0.RR0_INTERRUPT_PENDING);
            check_interrupts();
        }

        internal void reset_interrupts()
        {
            Array.Clear(m_int_state);
            check_interrupts();
        }

        /// <summary>
        /// Raises INT while a source requests one and none of higher priority is under service.
        /// </summary>
        internal void check_interrupts()
        {
            m_out_int_cb((z80daisy_irq_state() & Z80_DAISY_INT) != 0 ? line_state.ASSERT_LINE : line_state.CLEAR_LINE);
        }

        int z80daisy_irq_state()
        {
            int state = 0;
            foreach (int src in m_int_source)
            {
                if ((m_int_state[src] & Z80_DAISY_IEO) != 0)
                {
                    state |= Z80_DAISY_IEO;
                    break;
                }
                state |= m_int_state[src];
            }
            return state;
        }

        /// <summary>
        /// The CPU's interrupt acknowledge: the highest source goes under service and its vector is
        /// put on the bus.
        /// </summary>
        public byte z80daisy_irq_ack()
        {
            foreach (int src in m_int_source)
            {
                if ((m_int_state[src] & Z80_DAISY_INT) != 0)
                {
                    byte vector = read_vector();
                    m_int_state[src] = Z80_DAISY_IEO;
                    m_chanA.m_rr0 = (byte)(m_chanA.m_rr0 & ~(byte)RR0.RR0_INTERRUPT_PENDING);
                    check_interrupts();
                    return vector;
                }
            }
            return m_chanB.m_wr2;
        }

        /// <summary>
        /// RETI, or WR0 "return from interrupt": ends the service of the highest source in service.
        /// </summary>
        public void return_from_interrupt()
        {
            foreach (int src in m_int_source)
            {
                if ((m_int_state[src] & Z80_DAISY_IEO) != 0)
                {
                    m_int_state[src] &= ~Z80_DAISY_IEO;
                    check_interrupts();
                    return;
                }
            }
        }

        /// <summary>
        /// Channel B's WR2; with "status affects vector" (channel B WR1 bit 2) bits 1-3 tell the
        /// highest pending source: B Tx 0, B Ext 1, B Rx 2, B special 3, A Tx 4, A Ext 5, A Rx 6,
        /// A special 7. With nothing pending they read 3.
        /// </summary>
        internal byte read_vector()
        {
            byte vec = m_chanB.m_wr2;
            if ((m_chanB.m_wr1 & (byte)WR1.WR1_STATUS_VECTOR) == 0)
                return vec;
            vec &= 0xF1;
            foreach (int src in m_int_source)
            {
                if ((m_int_state[src] & Z80_DAISY_INT) == 0)
                    continue;
                SioChannel chan = src < 3 ? m_chanA : m_chanB;
                int code = src < 3 ? 4 : 0;
                switch ((Interrupts)(src % 3))
                {
                    case Interrupts.INT_TRANSMIT:
                        break;
                    case Interrupts.INT_EXTERNAL:
                        code |= 1;
                        break;
                    case Interrupts.INT_RECEIVE:
                        code |= (chan.m_rr1 & chan.get_special_rx_mask()) != 0 ? 3 : 2;
                        break;
                }
                return (byte)(vec | (code << 1));
            }
            return (byte)(vec | 0x06);
        }
    }
}
