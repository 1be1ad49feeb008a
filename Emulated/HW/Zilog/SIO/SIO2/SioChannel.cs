/*
 * Models one channel of a serial controller at bit level, covering asynchronous, character-sync
 * (monosync, bisync, external sync) and SDLC framing. The CPU side writes WR0–WR7 through
 * control_write and transmit bytes through data_write, and reads status, vector and received bytes
 * through ReadStatus and data_read. Clock edges arriving at rxc_w and txc_w run the receive and
 * transmit state machines, and pin changes arrive through cts_w, dcd_w and sync_w. Interrupts and
 * output pins go through the owning Z80SIO2 object, indexed by channel. The register pointer in
 * WR0 selects the register for the next control access, and that access returns it to 0.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Emulated.Lib;

namespace Emulated.HW.Zilog.SIO.SIO2
{
    internal class SioChannel
    {
        /// <summary>
        /// Shadow of read register 0. The transmit-buffer-empty bit held here is the raw buffer
        /// state; do_sioreg_rr0 recombines it with the CRC-sending state before the CPU sees it.
        /// </summary>
        internal byte m_rr0;
        internal byte m_rr1;
        /// <summary>
        /// Last byte written to WR0. Its low three bits (WR0_REGPT_MASK) select the register for
        /// the next control access, and that access clears them again.
        /// </summary>
        byte m_wr0;
        internal byte m_wr1, m_wr2;
        byte m_wr3, m_wr4, m_wr5, m_wr6, m_wr7;

        /// <summary>
        /// Number of queued receive entries, 0 to 3; queue_received never raises it past 3.
        /// </summary>
        int m_rx_fifo_depth;
        /// <summary>
        /// Receive FIFO packed one byte per entry, with entry 0 in the low byte as the next one
        /// data_read returns. m_rx_error_fifo holds the matching RR1 error bits in the same byte
        /// layout.
        /// </summary>
        uint m_rx_data_fifo;
        uint m_rx_error_fifo;
        /// <summary>
        /// Last receive clock level, kept so rxc_w acts only on a 0-to-nonzero transition.
        /// </summary>
        int m_rx_clock;
        /// <summary>
        /// Edges left before the next receive sample. It is reloaded from the clock mode, so one
        /// bit spans 1, 16, 32 or 64 edges.
        /// </summary>
        int m_rx_count;
        /// <summary>
        /// Receive data level from the previous sampled edge. sync_receive shifts this delayed
        /// value into its registers, not the current m_rxd.
        /// </summary>
        bool m_dlyd_rxd;
        /// <summary>
        /// Index of the next bit within the character being received.
        /// </summary>
        int m_rx_bit;
        /// <summary>
        /// Bit count at which the current character is complete, including a parity bit when parity
        /// is on.
        /// </summary>
        int m_rx_bit_limit;
        FSMStates m_rx_sync_fsm;
        /// <summary>
        /// Consecutive one bits seen in SDLC mode, used for zero deletion, start/idle detection and
        /// abort detection. It stops counting once it reaches 7.
        /// </summary>
        byte m_rx_one_cnt;
        /// <summary>
        /// Receive shift register. In async mode it starts at 0xffff and each zero sample clears
        /// its bit. In sync modes new bits enter at the top of the character and move down toward
        /// bit 0.
        /// </summary>
        UInt16 m_rx_sr;
        /// <summary>
        /// Eight-bit window of the most recent received bits, newest in bit 7, compared with WR7 to
        /// find sync characters or SDLC flags.
        /// </summary>
        byte m_rx_sync_sr;
        /// <summary>
        /// Eight-bit delay line for the character-sync receive CRC. A bit leaving the low end of
        /// m_rx_sr reaches the CRC eight samples later.
        /// </summary>
        byte m_rx_crc_delay;
        UInt16 m_rx_crc;
        bool m_rx_crc_en;
        bool m_rx_parity;
        /// <summary>
        /// Set by the Enable Interrupt on Next Received Character command. In first-character mode
        /// the next queued character raises a receive interrupt and clears this flag.
        /// </summary>
        bool m_rx_first;
        /// <summary>
        /// Current receive data line level, where nonzero means a one.
        /// </summary>
        internal int m_rxd;
        /// <summary>
        /// Transmit buffer holding the last byte from data_write. It is copied into m_tx_sr only
        /// when the transmitter asks for its next character.
        /// </summary>
        byte m_tx_data;
        int m_tx_clock;
        /// <summary>
        /// Falling clock edges left before m_tx_phase toggles next. Each toggle reloads it with
        /// half the clock mode.
        /// </summary>
        int m_tx_count;
        /// <summary>
        /// Transmit half-bit phase. Each time it turns false, the next output bit is chosen.
        /// </summary>
        bool m_tx_phase;
        bool m_tx_parity;
        bool m_tx_in_pkt;
        bool m_tx_forced_sync;
        /// <summary>
        /// Transmit shift register. The low 20 bits (TX_SR_MASK) are the active window and bit 0 is
        /// the next bit out. A window of all ones means idle, and txc_w refills bit 19 with a one
        /// on every shift.
        /// </summary>
        UInt32 m_tx_sr;
        UInt16 m_tx_crc;
        /// <summary>
        /// Recent transmitted bits, newest in bit 0, used for SDLC zero insertion. It is cleared
        /// while framing patterns are sent, so flags and aborts are never stuffed.
        /// </summary>
        byte m_tx_hist;
        /// <summary>
        /// FlagBitmap bits describing what m_tx_sr currently holds: data, framing, abort or CRC.
        /// They also say whether data bits feed the transmit CRC.
        /// </summary>
        byte m_tx_flags;
        /// <summary>
        /// Delay line between choosing a bit and driving TXD. The chosen bit enters bit 0, the line
        /// shifts on each phase toggle, and bit 3 drives the output.
        /// </summary>
        byte m_tx_delay;
        /// <summary>
        /// Delay line for the RR1 all-sent bit. A one enters bit 0 while an async transmitter is
        /// idle with an empty buffer, and all-sent is set once that one reaches bit 3.
        /// </summary>
        byte m_all_sent_delay;
        byte m_txd;

        /// <summary>
        /// Output level of DTR. 0 is the level driven when WR5_DTR is set.
        /// </summary>
        byte m_dtr;
        /// <summary>
        /// Output level of RTS. 0 is the level driven when WR5_RTS is set.
        /// </summary>
        byte m_rts;

        /// <summary>
        /// While set, the CTS, DCD and sync bits of RR0 stay frozen at the values read when the
        /// external/status interrupt was raised. reset_ext_status clears it and re-reads the pins.
        /// </summary>
        bool m_ext_latched;
        /// <summary>
        /// Allows only one break or abort change to raise an external interrupt until the external
        /// status is reset.
        /// </summary>
        bool m_brk_latched;

        /// <summary>
        /// Input pin levels. RR0 reports CTS and DCD as set when the pin is 0.
        /// </summary>
        int m_cts;
        int m_dcd;
        int m_sync;

        /// <summary>
        /// RR1 bits replaced by the error bits of each new FIFO head. With 0xce these are END_FRM,
        /// CRC_FRM_ERR and bits 1 to 3, so PARITY_ERR and RX_OVERRUN_ERR stay set until Error
        /// Reset. With 0x20 only the overrun bit is replaced.
        /// </summary>
        private byte m_rr1_auto_reset;
        private byte m_index;
        private string m_tag = "";
        /// <summary>
        /// 20-bit window mask, 0xFFFFF. The parity and stop-bit slot values compared in txc_w are
        /// this mask with its lowest three, two or one bits clear.
        /// </summary>
        internal readonly int TX_SR_MASK = ((1 << 20) - 1);
        /// <summary>
        /// Value the receive CRC must equal when a closing flag arrives, or the frame is flagged
        /// with RR1_CRC_FRM_ERR.
        /// </summary>
        internal readonly int SDLC_RESIDUAL = 0x1d0f;
        private bool m_tx_auto_enable;
        private byte m_brg_tc;
        private byte m_brg_control;
        private bool m_brg_state;
        private Z80SIO2 m_uart;
        private DeviceType m_deviceType;

        /// <summary>
        /// Channel A gets index 0 and channel B index 1. That index is passed on every interrupt
        /// and output call to the owning device, so the two channels share one device object.
        /// </summary>
        public SioChannel(CHANNEL channel, DeviceType deviceType, Z80SIO2 device)
        {
            if (deviceType == DeviceType.MK68564)
            {
                throw new Exception("mk68564 is not yet ported to C#");
            }
            m_uart = device;
            if (channel == CHANNEL.A)
            {
                m_tag = "cha";
                m_index = 0;
            }
            else
            {
                m_tag = "chb";
                m_index = 1;
            }
            m_deviceType = deviceType;
            // Selects which RR1 bits each new FIFO head overwrites. A type not listed here keeps a
            // mask of 0, so no RR1 bits are replaced.
            switch (m_deviceType)
            {
                case DeviceType.Z80SIO:
                case DeviceType.Z80Dart:
                case DeviceType.MK68564:
                    m_rr1_auto_reset = 0xce;
                    break;
                case DeviceType.I8274:
                    m_rr1_auto_reset = 0x20;
                    break;
            }
            // All register shadows start at zero. This leaves the register pointer at 0 and the
            // channel in synchronous mode until WR4 is written.
            m_rr0 = m_rr1 = 0;
            m_wr0 = m_wr1 = m_wr2 = m_wr3 = m_wr4 = m_wr5 = m_wr6 = m_wr7 = 0;
        }
        /// <summary>
        /// Public entry for a hardware reset; it does the same work as the Channel Reset command in
        /// WR0.
        /// </summary>
        public void Reset()
        {
            device_reset();
        }
        /// <summary>
        /// Puts the channel into its reset state. The FIFO is emptied, the receiver is set to hunt,
        /// the transmitter goes idle with TXD high, and both directions are disabled through WR3
        /// and WR5. Interrupt lines are also cleared and the external status is re-read.
        /// </summary>
        void device_reset()
        {
            m_rx_fifo_depth = 0;
            m_rx_data_fifo = m_rx_error_fifo = 0;
            m_rx_bit = 0;
            m_rx_one_cnt = 0;

            m_rx_sync_fsm = FSMStates.SYNC_FSM_HUNT;

            m_tx_count = 0;

            // Clearing the available flag matters because data_read would otherwise report a byte
            // left in the stale FIFO word.
            m_rr0 = (byte)(m_rr0 & ~RR0_RX_CHAR_AVAILABLE);
            m_rr0 |= RR0_SYNC_HUNT;

            m_rr1 = (byte)(m_rr1 & ~(RR1_PARITY_ERR | RR1_RX_OVERRUN_ERR | RR1_CRC_FRM_ERR));

            /* disable receiver and transmitter */
            m_wr3 = (byte)(m_wr3 & ~WR3_RX_ENABLE);
            m_wr5 = (byte)(m_wr5 & ~WR5_TRANSMIT_ENABLE);

            // An idle transmitter reports an empty buffer and end of message.
            m_rr0 |= RR0_TX_EOM | RR0_TX_BUF_EMPTY;

            m_rr1 |= RR1_ALL_SENT;
            m_tx_flags = 0;
            // All ones in the delay line keeps TXD at one until real bits have passed through it.
            m_tx_delay = 0xff;
            m_all_sent_delay = 0;
            m_tx_in_pkt = false;
            m_tx_forced_sync = true;
            m_txd = 1;
            out_txd_cb(m_txd);
            // All ones makes is_tx_idle true, so the first clock edge asks transmit_complete or
            // sync_tx_sr_empty for work.
            m_tx_sr = 0xffffffff;

            // RTS and DTR keep their stored levels; only the outputs are driven again.
            out_rts_cb(m_rts);
            out_dtr_cb(m_dtr);
            m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_TRANSMIT);
            m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_RECEIVE);
            // Clears both latches, refreshes RR0 from the pins and drops any pending external
            // interrupt.
            reset_ext_status();
            // The interrupt logic belongs to the device and is shared by both channels, so only
            // the channel A reset clears all of it.
            if (m_index == (byte)CHANNEL.A)
            {
                m_uart.reset_interrupts();
            }
            switch (m_deviceType)
            {
                case DeviceType.MK68564:
                    m_tx_auto_enable = false;
                    m_brg_tc = 0x00;
                    m_brg_control = 0x00;
                    m_brg_state = false;
                    break;

            }
        }
        /// <summary>
        /// The transmitter is idle when every bit of the 20-bit window is one. Because txc_w shifts
        /// ones in from bit 19, any loaded pattern drains to this state.
        /// </summary>
        bool is_tx_idle()
        {
            return (TX_SR_MASK == (m_tx_sr & TX_SR_MASK));
        }

        /// <summary>
        /// Re-evaluates the transmitter after a WR5 write or a CTS change. If sending is not
        /// allowed, a running CRC is abandoned in favour of framing and the next start is forced to
        /// sync fill. If it is allowed and the register is idle, sync mode loads the idle pattern,
        /// while async mode loads a byte only if one is waiting.
        /// </summary>
        void transmit_enable()
        {
            if (!transmit_allowed())
            {
                m_tx_forced_sync = true;
                if (0 != (m_tx_flags & (byte)FlagBitmap.TX_FLAG_CRC_TX))
                {
                    m_tx_flags = (byte)FlagBitmap.TX_FLAG_FRAMING;
                    // Passing false as the previous state lets a still-empty buffer raise the
                    // transmit interrupt and ready, which the CRC phase had been hiding.
                    set_tx_empty(false, 0 != (m_rr0 & RR0_TX_BUF_EMPTY));
                }
                m_tx_in_pkt = false;
                m_rr0 |= RR0_TX_EOM;
            }
            else
            {
                if (is_tx_idle())
                {
                    // A zero stop-bit field in WR4 means synchronous mode.
                    if (0 == (WR4_STOP_BITS_MASK & m_wr4))
                    {
                        tx_setup_idle();
                        m_tx_forced_sync = false;

                        // Wait/ready on transmit goes active because the idle fill does not use
                        // the buffer.
                        if (0 != (m_wr1 & WR1_WAIT_READY_RT_ENABLE) &&
                            0 == (m_wr1 & WR1_WAIT_OR_READY_ON_R_OR_T))
                            set_ready(true);
                    }
                    else if (0 == (m_rr0 & RR0_TX_BUF_EMPTY))
                    {
                        async_tx_setup();
                    }
                }
            }
        }

        /// <summary>
        /// Called from txc_w when the shift register has drained. Synchronous mode decides the next
        /// pattern in sync_tx_sr_empty. Async mode loads the buffered byte only if sending is still
        /// allowed and data_write has filled the buffer.
        /// </summary>
        void transmit_complete()
        {
            if (0 == (m_wr4 & WR4_STOP_BITS_MASK))
            {
                sync_tx_sr_empty();
            }
            else
            {
                if (transmit_allowed() && 0 == (m_rr0 & RR0_TX_BUF_EMPTY))
                {
                    async_tx_setup();
                }
            }
        }

        /// <summary>
        /// Chooses what a synchronous transmitter sends once its register empties. The cases run in
        /// order: not allowed, forced or finished sync fill, buffered data, and finally underrun.
        /// Underrun is an empty buffer with EOM clear and CRC enabled; it sends the 16 CRC bits, or
        /// SDLC sync fill after an inverted CRC, and sets EOM.
        /// </summary>
        void sync_tx_sr_empty()
        {
            // Z80Dart has no synchronous modes, so nothing is loaded here.
            if (m_deviceType == DeviceType.Z80Dart)
            {
                return;
            }

            if (!transmit_allowed())
            {
                m_tx_flags = 0;
            }
            else
            if (m_tx_forced_sync ||
                (0 != (m_rr0 & RR0_TX_BUF_EMPTY) &&
                (0 != (m_rr0 & RR0_TX_EOM) || 0 == (m_wr5 & WR5_TX_CRC_ENABLE))))
            {
                // This branch covers forced fill, and also an empty buffer when the message
                // already ended or CRC is off. In both cases idle sync characters or flags are
                // sent.
                m_tx_forced_sync = false;
                // EOM rises only once per message, so the external interrupt is raised only on the
                // transition.
                if (0 == (m_rr0 & RR0_TX_EOM))
                {
                    m_rr0 |= RR0_TX_EOM;
                    trigger_ext_int();
                }

                // Leaving the CRC phase is treated as the buffer becoming empty again, which can
                // raise the transmit interrupt.
                if (0 != (m_tx_flags & (byte)FlagBitmap.TX_FLAG_CRC_TX))
                {
                    m_tx_flags = 0;
                    set_tx_empty(false, 0 != (m_rr0 & RR0_TX_BUF_EMPTY));
                }
                tx_setup_idle();
            }
            else
            if (0 == (m_rr0 & RR0_TX_BUF_EMPTY))
            {
                // Buffered data is sent with CRC accumulation if WR5 enables it.
                tx_setup(m_tx_data, get_tx_word_length(), false, false, false);
                // The buffer is now free for the next byte; false as the previous state raises the
                // transmit interrupt and ready.
                set_tx_empty(false, true);
            }
            else
            {
                // Underrun path: the buffer is empty mid-message with CRC enabled, so the CRC
                // closes the message.
                UInt16 sync_char = 0;
                switch (((WR4)(m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK)))
                {
                    case WR4.WR4_STOP_BITS_SYNC:
                    case WR4.WR4_SYNC_MODE_MASK:
                        // In monosync and external modes the 8-bit WR6 character fills both halves
                        // of the 16-bit value.
                        sync_char = (UInt16)((m_wr6 << 8) | m_wr6);
                        break;
                    case WR4.WR4_SYNC_MODE_16_BIT:
                        sync_char = (UInt16)(m_wr6 | (m_wr7 << 8));
                        break;
                    case WR4.WR4_SYNC_MODE_SDLC:
                        sync_char = 0x7e7e;
                        // SDLC sends the complement of the running CRC. The forced sync that
                        // follows makes the next load a flag.
                        m_tx_crc = (UInt16)~m_tx_crc;
                        m_tx_forced_sync = true;
                        break;
                }
                // With crc_tx set, txc_w emits m_tx_crc bits instead of this pattern. The pattern
                // only times 16 bit slots.
                tx_setup(sync_char, 16, false, true, false);
                // True as the previous state means no new transmit interrupt. get_tx_empty stays
                // false while the CRC is going out.
                set_tx_empty(true, true);

                /* assert EOM */
                m_rr0 |= RR0_TX_EOM;
                trigger_ext_int();
            }
        }
        /// <summary>
        /// The CPU sees the buffer as empty only when it is empty and no CRC is being sent. During
        /// an underrun CRC the CPU therefore cannot see an empty buffer.
        /// </summary>
        bool get_tx_empty()
        {
            return (0 != (m_rr0 & RR0_TX_BUF_EMPTY)) && (0 == (m_tx_flags & (byte)FlagBitmap.TX_FLAG_CRC_TX));
        }


        /// <summary>
        /// Stores the buffer state, then compares the caller's previous view of emptiness with
        /// get_tx_empty. A rising edge asserts transmit ready and raises the transmit interrupt if
        /// enabled. A falling edge drops transmit ready.
        /// </summary>
        void set_tx_empty(bool prev_state, bool new_state)
        {
            if (new_state)
            {
                m_rr0 |= RR0_TX_BUF_EMPTY;
            }
            else
            {
                m_rr0 = (byte)(m_rr0 & ~RR0_TX_BUF_EMPTY);
            }

            bool new_empty = get_tx_empty();

            if (!prev_state && new_empty)
            {
                if (0 != (m_wr1 & WR1_WAIT_READY_RT_ENABLE) &&
                    0 == (m_wr1 & WR1_WAIT_OR_READY_ON_R_OR_T))
                {
                    set_ready(true);
                }

                if (0 != (WR1_TX_IE & m_wr1))
                {
                    m_uart.trigger_interrupt(m_index, (byte)InterruptBits.INT_TRANSMIT);
                }
            }
            else if (prev_state && !new_empty &&
                0 != (m_wr1 & WR1_WAIT_READY_RT_ENABLE) &&
                0 == (m_wr1 & WR1_WAIT_OR_READY_ON_R_OR_T))
            {
                set_ready(false);
            }
        }
        /// <summary>
        /// One MSB-first CRC step. If bit 15 differs from the input bit, the register shifts left
        /// and XORs 0x8005 (when WR5_CRC16 is set) or 0x1021. Example: crc 0x8000 with input false
        /// shifts to 0x0000 and becomes 0x1021.
        /// </summary>
        void update_crc(ref UInt16 crc, bool bit)
        {
            bool crc16 = (m_wr5 & WR5_CRC16) != 0;

            if (BIT(crc, 15) ^ bit)
            {
                crc = (UInt16)((crc << 1) ^ (crc16 ? 0x8005 : 0x1021));
            }
            else
            {
                crc = (UInt16)(crc << 1);
            }
        }

        /// <summary>
        /// Builds an async frame in m_tx_sr: a zero start bit at bit 0, data from bit 1, three zero
        /// slots, then ones. Example: 8 bits of 0x41 give 0x82, kept to bits 0–8, then OR
        /// 0xFFFFF000; the low 20 bits are 0xFF082. Bits 9–11 become the parity and stop-bit slots
        /// in txc_w.
        /// </summary>
        void async_tx_setup()
        {

            Logger.Log($"Z80SIO async_tx_setup Channel {(CHANNEL)(m_index)} Transmit Data Byte '0x{m_tx_data:X2}' m_wr5:0x{m_wr5:X2}");
            m_tx_sr = m_tx_data;
            m_tx_sr <<= 1;  /* start bit */

            int bits = get_tx_word_length();

            if (5 != bits)
            {
                /* mask off upper bits for 6, 7, 8-bit characters */
                m_tx_sr &= ~(0xffffffff << (bits + 1));
            }
            /* add stop bit(s) */
            m_tx_sr |= (UInt32)(0xffffffff << (bits + 4));
            Logger.Log($" - TX_SR {m_tx_sr & TX_SR_MASK:X5} TX_D 0x{m_tx_data:X2}");
            // Parity restarts for each character and is accumulated in txc_w as data bits go out.
            m_tx_parity = false;
            m_tx_flags = (byte)FlagBitmap.TX_FLAG_DATA_TX;
            // The byte now lives in the shift register, so the buffer is free again and may raise
            // the transmit interrupt.
            set_tx_empty(false, true);

            // All-sent stays clear until the delay line in txc_w sees the transmitter idle again.
            m_rr1 = (byte)(m_rr1 & ~RR1_ALL_SENT);
            m_all_sent_delay = 0;
        }

        /// <summary>
        /// Drops both latches before calling read_ext, so RR0 picks up the current pins instead of
        /// the latched values.
        /// </summary>
        void reset_ext_status()
        {
            m_ext_latched = false;
            m_brk_latched = false;
            read_ext();
            m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_EXTERNAL);
        }
        /// <summary>
        /// Copies the pins into RR0. CTS and DCD bits are set when their pin is 0. In async mode
        /// the sync/hunt bit follows the sync pin the same way, while sync modes leave that bit to
        /// the hunt logic.
        /// </summary>
        void read_ext()
        {
            if (0 != m_cts)
            {
                m_rr0 = (byte)(m_rr0 & ~RR0_CTS);

            }
            else
            {
                m_rr0 |= RR0_CTS;
            }

            if (0 != m_dcd)
            {
                m_rr0 = (byte)(m_rr0 & ~RR0_DCD);
            }
            else
            {
                m_rr0 |= RR0_DCD;
            }

            if (0 != (m_wr4 & WR4_STOP_BITS_MASK))
            {
                if (0 != m_sync)
                {
                    m_rr0 = (byte)(m_rr0 & ~RR0_SYNC_HUNT);
                }
                else
                {
                    m_rr0 |= RR0_SYNC_HUNT;
                }
            }
        }
        /// <summary>
        /// Snapshots the pins only on the first event since the last reset. Later events leave RR0
        /// frozen but can still raise the interrupt when WR1 enables it.
        /// </summary>
        void trigger_ext_int()
        {
            if (!m_ext_latched)
            {
                read_ext();
            }

            m_ext_latched = true;

            /* only interrupt if external status interrupts are enabled */
            if (0 != (m_wr1 & WR1_EXT_INT_ENABLE))
            {
                m_uart.trigger_interrupt(m_index, (byte)InterruptBits.INT_EXTERNAL);
            }
        }
        /// <summary>
        /// Maps the WR4 clock-rate field to clock edges per bit: 1, 16, 32 or 64.
        /// </summary>
        int get_clock_mode()
        {
            int clock_mode = 1;
            switch ((WR4)(m_wr4 & (byte)WR4.WR4_CLOCK_RATE_MASK))
            {
                case WR4.WR4_STOP_BITS_SYNC:
                    clock_mode = 1;
                    break;
                case WR4.WR4_CLOCK_RATE_X16:
                    clock_mode = 16;
                    break;
                case WR4.WR4_CLOCK_RATE_X32:
                    clock_mode = 32;
                    break;
                case WR4.WR4_CLOCK_RATE_MASK:
                    clock_mode = 64;
                    break;
            }
            return clock_mode;
        }
        /// <summary>
        /// Drives RTS, TXD break and DTR from WR5. Setting WR5_RTS drives RTS to 0 at once.
        /// Clearing it raises RTS immediately in sync mode, but in async mode only once all
        /// characters are sent; otherwise txc_w raises it after all-sent. Break holds TXD at 0
        /// whatever m_txd is.
        /// </summary>
        void update_dtr_rts_break()
        {
            if (0 != (m_wr5 & WR5_RTS))
            {
                set_rts(0);
            }
            else if (0 == (m_wr4 & WR4_STOP_BITS_MASK) ||
                0 != (m_rr1 & RR1_ALL_SENT))
            {
                set_rts(1);
            }
            out_txd_cb((byte)((0 != (m_wr5 & WR5_SEND_BREAK)) ? 0 : m_txd));
            set_dtr((byte)((0 != (m_wr5 & WR5_DTR)) ? 0 : 1));
        }

        /// <summary>
        /// Reads the receive word length from WR3; the four codes give 5 to 8 bits.
        /// </summary>
        int get_rx_word_length()
        {
            int bits = 5;

            switch ((WR3)(m_wr3 & (byte)WR3.WR3_RX_WORD_LENGTH_MASK))
            {
                case WR3.WR3_RX_WORD_LENGTH_5:
                    bits = 5;
                    break;
                case WR3.WR3_RX_WORD_LENGTH_6:
                    bits = 6;
                    break;
                case WR3.WR3_RX_WORD_LENGTH_7:
                    bits = 7;
                    break;
                case WR3.WR3_RX_WORD_LENGTH_MASK:
                    bits = 8;
                    break;
            }

            return bits;
        }
        /// <summary>
        /// Reads the transmit word length from WR5; the default returns 5 for any other value.
        /// </summary>
        int get_tx_word_length()
        {
            int bits;

            switch (((WR5)(m_wr5 & (byte)WR5.WR5_TX_WORD_LENGTH_MASK)))
            {
                case WR5.WR5_TX_WORD_LENGTH_5:
                    bits = 5;
                    break;
                case WR5.WR5_TX_WORD_LENGTH_6:
                    bits = 6;
                    break;
                case WR5.WR5_TX_WORD_LENGTH_7:
                    bits = 7;
                    break;
                case WR5.WR5_TX_WORD_LENGTH_MASK:
                    bits = 8;
                    break;
                default:
                    bits = 5;
                    break;
            }
            return bits;
        }



        /// <summary>
        /// Replaces the raw buffer-empty bit with get_tx_empty, so status reads show not-empty
        /// while a CRC is being sent.
        /// </summary>
        byte do_sioreg_rr0()
        {
            byte data;

            data = (byte)(m_rr0 & ~RR0_TX_BUF_EMPTY);

            if (get_tx_empty())
            {
                data |= RR0_TX_BUF_EMPTY;
            }

            return data;
        }

        byte do_sioreg_rr1()
        {
            return m_rr1;
        }

        /// <summary>
        /// Channel A always reads 0. Channel B returns the device's vector, which can include
        /// status bits.
        /// </summary>
        byte do_sioreg_rr2()
        {
            if (0 == m_index)
            {
                return 0;
            }
            else
            {
                return m_uart.read_vector();
            }
        }

        /// <summary>
        /// Returns the register the pointer selects without resetting it; ReadStatus is the reader
        /// that returns the pointer to 0.
        /// </summary>
        byte control_read()
        {
            byte data = 0;
            switch ((ReadRegisters)(m_wr0 & WR0_REGPT_MASK))
            {
                case ReadRegisters.REG_RR0_STATUS:
                    data = do_sioreg_rr0();
                    break;
                case ReadRegisters.REG_RR1_SPEC_RCV_COND:
                    data = do_sioreg_rr1();
                    break;
                case ReadRegisters.REG_RR2_INTERRUPT_VECT:
                    data = do_sioreg_rr2();
                    break;

            }
            return data;
        }
        /// <summary>
        /// Handles WR0 bits D6–D7, checked after the command bits on every WR0 write.
        /// </summary>
        void do_sioreg_wr0_resets(byte data)
        {
            switch ((WR0)(data & (byte)WR0.WR0_CRC_RESET_CODE_MASK))
            {
                case WR0.WR0_CRC_RESET_RX:
                    // In SDLC mode the CRC starts at all ones; other modes start at zero.
                    bool ones = (m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK) == (byte)WR4.WR4_SYNC_MODE_SDLC;
                    m_rx_crc = (UInt16)(ones ? 0xffff : 0x0000);
                    m_rx_crc_en = false;
                    break;

                case WR0.WR0_CRC_RESET_TX:
                    m_tx_crc = (UInt16)(((m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK) == (byte)WR4.WR4_SYNC_MODE_SDLC) ? 0xffff : 0x0000);
                    break;

                case WR0.WR0_CRC_RESET_CODE_MASK:
                    /* reset Tx underrun/EOM latch (when in a packet) */
                    if (m_tx_in_pkt)
                    {
                        // Clearing EOM marks the message as running, so an empty buffer with CRC
                        // enabled later sends the CRC.
                        m_rr0 = (byte)(m_rr0 & ~RR0_TX_EOM);
                    }
                    break;

                case WR0.WR0_NULL:
                    /* reset has no effect */
                    break;
            }
        }

        /// <summary>
        /// The whole byte is kept so its pointer bits select the register for the next
        /// control_write or ReadStatus.
        /// </summary>
        void do_sioreg_wr0(byte data)
        {
            m_wr0 = data;
            if ((data & (byte)WR0.WR0_COMMAND_MASK) != 0)
            {
                Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Reg 0 <- 0x{data:0}");
            }

            switch ((WR0)(data & (byte)WR0.WR0_COMMAND_MASK))
            {
                case WR0.WR0_NULL:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Null command");
                    break;
                case WR0.WR0_SEND_ABORT:
                    // The comparison includes the stop-bit field, so the abort is sent only in
                    // synchronous SDLC mode.
                    if ((byte)WR4.WR4_SYNC_MODE_SDLC == (m_wr4 & (WR4_STOP_BITS_MASK | (byte)WR4.WR4_SYNC_MODE_MASK)))
                    {
                        Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Send abort command");
                        var prev_state = get_tx_empty();
                        // Abort is eight ones sent as framing. Framing skips zero insertion, so
                        // seven or more ones reach the line.
                        tx_setup(0xff, 8, true, false, true);
                        // The abort pattern does not use the buffer, so the buffer is reported
                        // empty again.
                        set_tx_empty(prev_state, true);
                    }
                    else
                    {
                        Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Send abort command (not in SDLC mode, ignored)");
                    }
                    break;
                case WR0.WR0_RESET_EXT_STATUS:
                    reset_ext_status();
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Reset External/Status Interrupt");
                    break;
                case WR0.WR0_CHANNEL_RESET:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Channel Reset");
                    device_reset();
                    break;
                case WR0.WR0_ENABLE_INT_NEXT_RX:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Enable Interrupt on Next Received Character");
                    m_rx_first = true;
                    break;
                case WR0.WR0_RESET_TX_INT:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Reset Transmitter Interrupt Pending");
                    m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_TRANSMIT);
                    break;
                case WR0.WR0_ERROR_RESET:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Error Reset");
                    // In first-character mode a held special condition blocks data_read from
                    // advancing the FIFO. Error Reset then clears the errors and releases that
                    // entry. Other modes only clear the bits.
                    if (WR1_RCV_INT_FIRST_SPECIAL == (m_wr1 & WR1_RCV_INT_MASK) &&
                        0 != (m_rr1 & (RR1_RX_OVERRUN_ERR | RR1_CRC_FRM_ERR)))
                    {
                        m_rr1 = (byte)(m_rr1 & ~(RR1_RX_OVERRUN_ERR |
                           RR1_CRC_FRM_ERR | RR1_PARITY_ERR | RR1_END_FRM));
                        advance_rx_fifo();
                    }
                    else
                    {
                        m_rr1 = (byte)(m_rr1 & ~(RR1_RX_OVERRUN_ERR |
                           RR1_CRC_FRM_ERR | RR1_PARITY_ERR | RR1_END_FRM));
                    }
                    break;
                case WR0.WR0_COMMAND_MASK:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Return from interrupt");
                    // The interrupt daisy chain is handled once per device, so the command acts
                    // only from channel A.
                    if (m_index == (byte)CHANNEL.A)
                    {
                        m_uart.return_from_interrupt();
                    }
                    break;
                default:
                    Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Unsupported WR0 command 0x{data:X2} mask 0x{WR0_REGPT_MASK}");
                    break;
            }

            /* process WR0 bits D6-D7 */
            do_sioreg_wr0_resets(data);
        }

        /// <summary>
        /// Labels for WR1 bits 3–4, indexed by (data &gt;&gt; 3) &amp; 3 in do_sioreg_wr1.
        /// </summary>
        private readonly string[] intModes = new string[] { "Disabled", "on First Character", "on All Characters, Parity Affects Vector", "on All Characters" };
        /// <summary>
        /// Stores WR1 and puts wait/ready into the state the new settings imply. Disabled gives
        /// inactive; otherwise it follows receive-character-available or buffer-empty, depending on
        /// bit 5.
        /// </summary>
        void do_sioreg_wr1(byte data)
        {
            m_wr1 = data;
            Logger.Log($"Z80SIO Channel {(CHANNEL)m_index}");
            Logger.Log($" - External Interrupt Enable: {(data & WR1_EXT_INT_ENABLE) != 0}");
            Logger.Log($" - Transmit Interrupt Enable: {(data & WR1_TX_IE) != 0}");
            Logger.Log($" - Status Affects Vector: {(data & WR1_STAT_VECTOR_INCL) != 0}");
            Logger.Log($" - Wait/Ready Enable: {(data & WR1_WAIT_READY_RT_ENABLE) != 0}");
            Logger.Log($" - Wait/Ready Function: {((data & WR1_WAIT_READY_FUNCT) != 0 ? "Ready" : "Wait")}");
            Logger.Log($" - Wait/Ready on: {((data & WR1_WAIT_OR_READY_ON_R_OR_T) != 0 ? "Rx" : "Tx")}");
            Logger.Log($" - Receiver Interrupt: {intModes[(data >> 3) & 3]}");
            // set_ready drives the pin only when WR1_WAIT_READY_FUNCT is set.
            if (0 == (m_wr1 & WR1_WAIT_READY_RT_ENABLE))
            {
                set_ready(false);
            }
            else
            {
                if (0 != (m_wr1 & WR1_WAIT_OR_READY_ON_R_OR_T))
                {
                    set_ready(0 != (m_rr0 & RR0_RX_CHAR_AVAILABLE));
                }
                else
                {
                    set_ready(0 != (m_rr0 & RR0_TX_BUF_EMPTY));
                }
            }
        }

        private void do_sioreg_wr2(byte data)
        {
            m_wr2 = data;
        }

        private void do_sioreg_wr3(byte data)
        {
            Logger.Log($"Z80SIO Channel {(CHANNEL)m_index}");
            Logger.Log($" - Receiver Enable: {(data & WR3_RX_ENABLE) != 0}");
            Logger.Log($" - Sync Character Load Inhibit: {(data & WR3_SYNC_CHAR_INHIBIT) != 0}");
            Logger.Log($" - Receive CRC Enable: {(data & WR3_RX_CRC_ENABLE) != 0}");
            Logger.Log($" - Auto Enables: {(data & WR3_AUTO_ENABLES) != 0}");
            Logger.Log($" - Enter Hunt Phase: {(data & WR3_IN_HUNT_PHASE) != 0}");

            // The old state is read before WR3 is stored, so only a change from not allowed to
            // allowed restarts the receiver.
            var prev_state_rx = receive_allowed();

            m_wr3 = data;

            Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} - Receiver Bits/Character: {get_rx_word_length()}");

            if (!prev_state_rx && receive_allowed())
            {
                receive_enabled();
            }
            else
            if (0 != (m_wr3 & WR3_IN_HUNT_PHASE) && 0 == (m_wr4 & WR4_STOP_BITS_MASK))
            {
                enter_hunt_mode();
            }
        }

        /// <summary>
        /// Only stores the byte and logs it. Mode changes take effect on the next clock edge,
        /// through the readers of m_wr4.
        /// </summary>
        private void do_sioreg_wr4(byte data)
        {
            m_wr4 = data;
            Logger.Log($"Z80SIO Channel {(CHANNEL)m_index}");
            Logger.Log($" - Parity Enable: {(data & WR4_PARITY_ENABLE) != 0}");
            string evenOddStr = (0 != (data & WR4_PARITY_EVEN)) ? ("EVEN") : ("ODD");
            Logger.Log($" - Parity: {evenOddStr}");
            if (0 == (m_wr4 & WR4_STOP_BITS_MASK))
            {
                string syncModeStrs = syncModes[((m_wr4 >> 4)) & 3];
                Logger.Log($" - Synchronous Mode: { syncModeStrs}");
            }
            else
            {
                // Logging only: the stop-bit field 0x04 gives 1 and 0x0c gives 2.
                var stop_bits = ((((m_wr4 & WR4_STOP_BITS_MASK) >> 2) + 1) / 2);
                Logger.Log($" - Stop Bits: {stop_bits}");
                Logger.Log($" - Clock Mode: 0x{get_clock_mode():X2}");
            }
        }

        private readonly string[] syncModes = new string[] { "Monosync", "Bisync", "HDLC/SDLC", "External" };

        /// <summary>
        /// Stores WR5 and logs it. control_write then updates the outputs and the transmitter.
        /// </summary>
        private void do_sioreg_wr5(byte data)
        {
            m_wr5 = data;

            var transmit_enable = 0 != (data & WR5_TRANSMIT_ENABLE);
            Logger.Log($"Z80SIO Channel {(CHANNEL)m_index}");
            Logger.Log($" - Transmitter Enable: {transmit_enable}");
            Logger.Log($" - Transmitter Bits/Character: {get_tx_word_length()}");
            Logger.Log($" - Transmit CRC Enable: {(data & WR5_TX_CRC_ENABLE) != 0}");
            string sdlcCRCStr = (0 != (data & WR5_CRC16)) ? ("CRC-16") : ("SDLC");
            Logger.Log($" - {sdlcCRCStr} Frame Check Polynomial ");
            Logger.Log($" - Send Break: {(data & WR5_SEND_BREAK) != 0}");
            Logger.Log($" - Request to Send: {(data & WR5_RTS) != 0}");
            Logger.Log($" - Data Terminal Ready: {(data & WR5_DTR) != 0}");

            // A disabled transmitter must not keep a pending transmit interrupt.
            if (0 == (data & WR5_TRANSMIT_ENABLE))
            {
                m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_TRANSMIT);
            }
        }

        private void do_sioreg_wr6(byte data)
        {
            Logger.Log($"Z80SIO Channel {(CHANNEL)m_index}");
            Logger.Log($" - Transmit Sync/Sync 1/SDLC Address: 0x{data:X2}");
            m_wr6 = data;
        }

        private void do_sioreg_wr7(byte data)
        {
            m_wr7 = data;
        }
        /// <summary>
        /// Every access to a register other than WR0 resets the pointer to 0, so the next write
        /// goes to WR0 again. Register-specific follow-ups run after the store, so they see the new
        /// value.
        /// </summary>
        public void control_write(byte data)
        {
            WriteRegisters reg = (WriteRegisters)(m_wr0 & WR0_REGPT_MASK);
            /* log and return the register pointer to register 0 */
            if (0 != reg)
            {
                Logger.Log($"Z80SIO Channel {(CHANNEL)m_index} Reg {((WriteRegisters)(reg))} <- 0x{data:X2}");
                m_wr0 = (byte)(m_wr0 & ~WR0_REGPT_MASK);
            }

            switch (reg)
            {
                case WriteRegisters.REG_WR0_COMMAND_REGPT:
                    do_sioreg_wr0(data);
                    break;
                case WriteRegisters.REG_WR1_INT_DMA_ENABLE:
                    do_sioreg_wr1(data);
                    // The device re-checks its interrupt lines because WR1 may have enabled or
                    // masked pending sources.
                    m_uart.check_interrupts();
                    break;
                case WriteRegisters.REG_WR2_INT_VECTOR:
                    do_sioreg_wr2(data);
                    break;
                case WriteRegisters.REG_WR3_RX_CONTROL:
                    do_sioreg_wr3(data);
                    break;
                case WriteRegisters.REG_WR4_RX_TX_MODES:
                    do_sioreg_wr4(data);
                    // RTS release in async mode depends on the stop-bit field, so outputs are
                    // refreshed after WR4 changes.
                    update_dtr_rts_break();
                    break;
                case WriteRegisters.REG_WR5_TX_CONTROL:
                    do_sioreg_wr5(data);
                    update_dtr_rts_break();
                    // transmit_enable runs after the outputs so it sees the new enable bit.
                    transmit_enable();
                    break;
                case WriteRegisters.REG_WR6_SYNC_OR_SDLC_A:
                    do_sioreg_wr6(data);
                    break;
                case WriteRegisters.REG_WR7_SYNC_OR_SDLC_F:
                    do_sioreg_wr7(data);
                    break;
                default:
                    Logger.Log($"Z80SIO {m_tag} : Unsupported WRx register:{(byte)reg:X2}");
                    break;

            }
        }
        /// <summary>
        /// Returns the FIFO head and usually pops it. In first-character mode with an overrun or
        /// CRC/framing error pending, the entry stays until Error Reset. With an empty FIFO it
        /// returns the byte left in the low position.
        /// </summary>
        public byte data_read()
        {
            var data = (byte)m_rx_data_fifo;

            /* in first-character mode a pending special condition holds the fifo until error reset */
            if (WR1_RCV_INT_FIRST_SPECIAL != (m_wr1 & WR1_RCV_INT_MASK) ||
                0 == (m_rr1 & (RR1_RX_OVERRUN_ERR | RR1_CRC_FRM_ERR)))
            {
                advance_rx_fifo();
            }

            return data;
        }
        /// <summary>
        /// Queues one byte in the single-byte buffer, overwriting any unsent byte. Sync mode marks
        /// a packet as running. Async mode clears all-sent and starts shifting at once if the
        /// transmitter is idle and allowed.
        /// </summary>
        public void data_write(byte data)
        {
            /* Check for data being dropped */
            if (0 == (m_rr0 & RR0_TX_BUF_EMPTY))
            {
                Logger.Log($"Z80SIO {m_tag} Channel A : Dropped Data Byte '{m_tx_data:X2}'");
            }

            Logger.Log($"Z80SIO Channel {m_tag} : Queue Data Byte '{data:X2}'");
            m_tx_data = data;
            // Passing the current empty state as the previous state makes the falling edge drop
            // transmit ready.
            set_tx_empty(get_tx_empty(), false);

            /* in synchronous mode the data starts a packet */
            if (0 == (m_wr4 & WR4_STOP_BITS_MASK))
            {
                Logger.Log("Z80SIO: WR4_STOP_BITS_SYNC detected");
                // Setting this lets the Reset Tx Underrun/EOM command clear EOM, so a CRC follows
                // the packet.
                m_tx_in_pkt = true;
            }
            else
            {
                Logger.Log("Z80SIO: WR4_STOP_BITS_SYNC *not* detected");
                m_rr1 = (byte)(m_rr1 & ~RR1_ALL_SENT);
                m_all_sent_delay = 0;
            }
            bool async = 0 != (m_wr4 & WR4_STOP_BITS_MASK);

            /* Reset Tx Int Pending */
            m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_TRANSMIT);

            if (async &&
                is_tx_idle() &&
                transmit_allowed())
            {
                async_tx_setup();
            }
        }
        /// <summary>
        /// Reads the register the pointer selects and returns the pointer to 0. Registers other
        /// than RR0–RR2 read as 0.
        /// </summary>
        public byte ReadStatus()
        {
            byte data = 0;
            var reg = (byte)(m_wr0 & WR0_REGPT_MASK);
            // As after a write, the pointer returns to register 0.
            m_wr0 = (byte)(m_wr0 & ~WR0_REGPT_MASK);

            switch ((ReadRegisters)reg)
            {
                case ReadRegisters.REG_RR0_STATUS:
                    data = do_sioreg_rr0();
                    Logger.Log($"Z80SIO {m_tag} Read Status: 0x{data:X2}");
                    break;
                case ReadRegisters.REG_RR1_SPEC_RCV_COND:
                    Logger.Log($"Z80SIO {m_tag} Read Special Cond: 0x{data:X2}");
                    data = do_sioreg_rr1();
                    break;
                case ReadRegisters.REG_RR2_INTERRUPT_VECT:
                    data = do_sioreg_rr2();
                    Logger.Log($"Z80SIO {m_tag} Read Interrupt vector: 0x{data:X2}");
                    break;
                default:
                    Logger.Log($"Z80SIO {m_tag} : Unsupported RRx register: {reg:X2}", Logger.LogLevel.Error);
                    break;
            }


            return data;
        }
        /// <summary>
        /// Pops the FIFO head. While entries remain, the byte fields shift down and RR1 takes the
        /// new head's error bits in the auto-reset positions. Popping the last entry only clears
        /// the available flag, wait/ready and the receive interrupt, leaving the byte in the low
        /// position.
        /// </summary>
        void advance_rx_fifo()
        {
            if (0 != m_rx_fifo_depth)
            {
                if (--m_rx_fifo_depth != 0)
                {
                    m_rx_data_fifo >>= 8;
                    m_rx_error_fifo >>= 8;
                    /* update RR1 */
                    m_rr1 &= (byte)~m_rr1_auto_reset;
                    m_rr1 |= (byte)(m_rx_error_fifo & 255);
                    if (WR1_RCV_INT_FIRST_SPECIAL == (m_wr1 & WR1_RCV_INT_MASK))
                    {

                        // In first-character mode the receive interrupt stays pending while any
                        // remaining entry carries an overrun or CRC/framing error.
                        for (var i = 0; m_rx_fifo_depth > i; i++)
                        {
                            if (0 != ((m_rx_error_fifo >> (8 * i)) & (RR1_RX_OVERRUN_ERR | RR1_CRC_FRM_ERR)))
                            {
                                /* latched special condition */
                                return;
                            }
                        }

                        m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_RECEIVE);
                    }
                }
                else
                {
                    /* clear receive buffer available flag */
                    m_rr0 = (byte)(m_rr0 & ~RR0_RX_CHAR_AVAILABLE);

                    if (0 != (m_wr1 & WR1_WAIT_READY_RT_ENABLE) &&
                        0 != (m_wr1 & WR1_WAIT_OR_READY_ON_R_OR_T))
                    {
                        /* set wait/ready inactive if configured */
                        set_ready(false);
                    }

                    /* interrupt indication must be cleared independent of status affects vector */
                    m_uart.clear_interrupt(m_index, (byte)InterruptBits.INT_RECEIVE);
                }
            }
        }

        /// <summary>
        /// Returns the RR1 bits that count as a special receive condition. Sync modes use overrun
        /// or end of frame; async mode uses overrun or CRC/framing error.
        /// </summary>
        internal byte get_special_rx_mask()
        {
            /* mask of interrupts that cause SPECIAL_RX_CHAR */
            var srx_mask = (0 == (m_wr4 & WR4_STOP_BITS_MASK)) ?
                ((byte)(RR1_RX_OVERRUN_ERR | RR1_END_FRM)) :
                ((byte)(RR1_RX_OVERRUN_ERR | RR1_CRC_FRM_ERR));

            return srx_mask;
        }

        /// <summary>
        /// Restarts the receiver when it becomes allowed. Async mode waits half a bit before
        /// looking for a start bit, for example (16 - 1) / 2 = 7 edges at x16. Sync modes sample on
        /// the next edge and enter hunt.
        /// </summary>
        void receive_enabled()
        {
            var sync = 0 == (m_wr4 & WR4_STOP_BITS_MASK);

            m_rx_count = sync ? 0 : (get_clock_mode() - 1) / 2;
            m_rx_bit = 0;

            if (sync)
            {
                enter_hunt_mode();
            }
        }
        /// <summary>
        /// Z80Dart has no hunt logic. Otherwise the state machine returns to hunt and an external
        /// interrupt is raised, but only when the hunt bit was clear.
        /// </summary>
        void enter_hunt_mode()
        {
            if (m_deviceType == DeviceType.Z80Dart)
            {
                return;
            }

            if (0 == (m_rr0 & RR0_SYNC_HUNT))
            {
                m_rx_sync_fsm = FSMStates.SYNC_FSM_HUNT;
                m_rr0 |= RR0_SYNC_HUNT;
                trigger_ext_int();
            }
        }

        /// <summary>
        /// Character-sync receiver, run once per sampled bit with the delayed data level. In hunt
        /// it waits for WR7 in the window (bisync also needs WR6 in m_rx_sr, external sync needs
        /// the pin). It then collects characters LSB first, computes parity and a delayed CRC, and
        /// queues each character unless sync-character inhibit drops it.
        /// </summary>
        void sync_receive()
        {
            if (m_deviceType == DeviceType.Z80Dart)
            {
                return;
            }

            // Taken before the shift: it is the bit leaving the window, which bisync hunt moves
            // into m_rx_sr.
            bool snew_char_en = BIT(m_rx_sync_sr, 0);
            /* shift in one bit from the external receive data */
            m_rx_sync_sr >>= 1;
            if (m_dlyd_rxd)
            {
                m_rx_sync_sr |= 0x80;
            }
            // Compared after the shift, so it reflects the window including the newest bit.
            bool sync_match = m_rx_sync_sr == m_wr7;

            switch (m_rx_sync_fsm)
            {
                case FSMStates.SYNC_FSM_HUNT:
                    {
                        bool hunt_complete = false;
                        switch ((WR4)(m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK))
                        {
                            case WR4.WR4_STOP_BITS_SYNC:
                                if (sync_match)
                                {
                                    hunt_complete = true;
                                }
                                break;

                            case WR4.WR4_SYNC_MODE_16_BIT:
                                /* shift the received data bit into the receive shift register */
                                m_rx_sr = (UInt16)((m_rx_sr >> 1) & 0x7f);
                                if (snew_char_en)
                                    m_rx_sr |= (0x80);

                                /* both sync characters must match */
                                if ((0xff & m_rx_sr) == m_wr6 && sync_match)
                                    hunt_complete = true;
                                break;

                            case WR4.WR4_SYNC_MODE_MASK: // external sync mode
                                hunt_complete = 0 != m_sync;
                                break;
                        }

                        /* if matching sync byte has been found clock in the rest of the 
                           data word and generate an interrupt if enabled */
                        if (hunt_complete)
                        {
                            if (0 != (m_rr0 & RR0_SYNC_HUNT))
                            {
                                m_rr0 = (byte)(m_rr0 & ~RR0_SYNC_HUNT);
                                trigger_ext_int();
                            }
                            m_rx_sync_fsm = FSMStates.SYNC_FSM_1ST_CHAR;
                            m_rx_crc_en = false;
                            m_rx_bit = 0;
                            // A parity bit is collected as an extra bit of the character.
                            m_rx_bit_limit = get_rx_word_length() + ((0 != (m_wr4 & WR4_PARITY_ENABLE)) ? 1 : 0);
                            m_rx_parity = false;
                        }
                    }
                    break;
                case FSMStates.SYNC_FSM_1ST_CHAR:
                case FSMStates.SYNC_FSM_IN_FRAME:
                    {
                        // Taken before the shifts below, so the CRC line is fed the bit leaving
                        // m_rx_sr and the CRC gets the bit leaving the delay line.
                        bool dataout = BIT(m_rx_sr, 0);
                        bool crcbit = BIT(m_rx_crc_delay, 0);

                        /* delay line for crc generation */
                        m_rx_crc_delay >>= 1;
                        if (dataout)
                        {
                            m_rx_crc_delay |= 0x80;
                        }

                        /* generate receive crc */
                        if (m_rx_crc_en)
                        {
                            update_crc(ref m_rx_crc, crcbit);
                        }

                        /* shift the received data bit into the receive shift register */
                        m_rx_sr >>= 1;
                        // Keeps only the bits below the new top position. The new bit enters at
                        // bit limit-1, so after limit shifts the first bit sits in bit 0.
                        m_rx_sr &= (UInt16)((1 << (m_rx_bit_limit - 1)) - 1);

                        if (m_dlyd_rxd)
                        {
                            m_rx_sr |= (UInt16)(1 << (m_rx_bit_limit - 1));
                            m_rx_parity = !m_rx_parity;
                        }

                        /* end of data word? */
                        if (++m_rx_bit == m_rx_bit_limit)
                        {
                            // With inhibit off every character is queued. With it on, a character
                            // equal to WR6 or a window matching WR7 is dropped.
                            if (0 == (m_wr3 & WR3_SYNC_CHAR_INHIBIT) ||
                                (0xff & m_rx_sr) != m_wr6 && !sync_match)
                            {
                                byte flags = 0;
                                // The error is flagged whenever the running CRC is nonzero.
                                if (0 != m_rx_crc)
                                {
                                    /* CRC error */
                                    flags |= RR1_CRC_FRM_ERR;
                                }

                                // m_rx_parity is true for an odd count of ones. Odd parity flips
                                // it, so true always means a parity error.
                                if (0 == (m_wr4 & WR4_PARITY_EVEN))
                                {
                                    m_rx_parity = !m_rx_parity;
                                }

                                if (m_rx_parity && 0 != (m_wr4 & WR4_PARITY_ENABLE))
                                    flags |= RR1_PARITY_ERR;

                                /* queue data byte */

                                var data_out = (byte)(m_rx_sr & 255);
                                // Bits above a short word are filled with ones; for example a
                                // 5-bit limit ORs in 0xe0.
                                if (m_rx_bit_limit < 8)
                                {
                                    // extend top bits
                                    data_out |= (byte)~((1 << (m_rx_bit_limit)) - 1);
                                }

                                queue_received(data_out, flags);
                            }

                            m_rx_bit = 0;
                            m_rx_bit_limit = get_rx_word_length() + ((0 != (m_wr4 & WR4_PARITY_ENABLE)) ? 1 : 0);
                            m_rx_parity = false;

                            // The first character after sync is not fed to the CRC. CRC
                            // accumulation starts from the second character if WR3 enables it.
                            m_rx_crc_en = FSMStates.SYNC_FSM_IN_FRAME == m_rx_sync_fsm && 0 != (m_wr3 & WR3_RX_CRC_ENABLE);
                            m_rx_sync_fsm = FSMStates.SYNC_FSM_IN_FRAME;
                        }
                    }
                    break;
                default:
                    m_rx_sync_fsm = FSMStates.SYNC_FSM_HUNT;
                    break;
            }
            // Saves this level for the next sample, giving the one-bit delay that sync_receive
            // works on.
            m_dlyd_rxd = m_rxd != 0;
            return;
        }
        /// <summary>
        /// SDLC receiver, run once per sampled bit. The bit leaving the WR7 window goes through
        /// zero deletion and abort detection into m_rx_sr. Flags move the machine through evict to
        /// the first character. Closing flags queue the last byte with end-of-frame, CRC-residual
        /// and residue bits.
        /// </summary>
        void sdlc_receive()
        {
            if (m_deviceType == DeviceType.Z80Dart)
            {
                return;
            }

            // Computed before the shift, unlike sync_receive, so a flag is seen one bit after it
            // fills the window.
            bool sync_match = m_rx_sync_sr == m_wr7;
            bool snew_char_en = BIT(m_rx_sync_sr, 0);
            /* shift in one bit from the external receive data */
            m_rx_sync_sr >>= 1;
            if (0 != m_rxd)
            {
                m_rx_sync_sr |= 0x80;
            }

            /* start/idle/abort detection */
            bool start_idle_detect = false;
            // The bit leaving the window is a one.
            if (snew_char_en)
            {
                /* shift in a one */
                m_rx_sr >>= 1;
                // New bits enter at bit 10, so the low byte holds the bits that entered 3 to 10
                // shifts earlier.
                m_rx_sr |= (0x400);
                // The test on 7 stops the count at 7, so the abort is handled once per run of
                // ones.
                if (m_rx_one_cnt < 7 && ++m_rx_one_cnt == 7)
                {
                    /* abort condition */
                    m_rr0 |= RR0_BREAK_ABORT;
                    if (!m_brk_latched)
                    {
                        m_brk_latched = true;
                        trigger_ext_int();
                    }
                    enter_hunt_mode();
                }
            }
            else if (m_rx_one_cnt == 5)
            {
                /* start or idle condition */
                m_rx_one_cnt = 0;
                start_idle_detect = true;
            }
            else
            {
                /* shift in a zero, and clear the abort condition */
                m_rx_sr >>= 1;
                m_rx_one_cnt = 0;
                if (0 != (m_rr0 & RR0_BREAK_ABORT))
                {
                    m_rr0 = (byte)(m_rr0 & ~RR0_BREAK_ABORT);
                    if (!m_brk_latched)
                    {
                        m_brk_latched = true;
                        trigger_ext_int();
                    }
                }
            }

            switch (m_rx_sync_fsm)
            {
                case FSMStates.SYNC_FSM_HUNT:
                case FSMStates.SYNC_FSM_EVICT:
                    // A flag starts the frame machinery, and leaving hunt raises an external
                    // interrupt.
                    if (sync_match)
                    {
                        /* start receive state machine when a sync sequence is detected,
                         then generate a status interrupt (if programmed) */
                        m_rx_sync_fsm = FSMStates.SYNC_FSM_EVICT;
                        m_rx_bit = 0;
                        m_rx_bit_limit = 7;
                        if (0 != (m_rr0 & RR0_SYNC_HUNT))
                        {
                            m_rr0 = (byte)(m_rr0 & ~RR0_SYNC_HUNT);
                            trigger_ext_int();
                        }
                    }
                    else if (FSMStates.SYNC_FSM_EVICT == m_rx_sync_fsm)
                    {
                        /* evict the sync timer generated bit when get 7 bits */
                        if (++m_rx_bit == m_rx_bit_limit)
                        {
                            m_rx_sync_fsm = FSMStates.SYNC_FSM_1ST_CHAR;
                            // The CRC starts from all ones at the first character, matching the
                            // SDLC preset in the CRC reset command.
                            m_rx_crc = 0xffff;
                            m_rx_bit = 0;
                            // The first character needs 11 bits so its first bit reaches bit 0 of
                            // m_rx_sr; later characters need one word length each.
                            m_rx_bit_limit = 11;
                        }
                    }
                    break;
                case FSMStates.SYNC_FSM_1ST_CHAR:
                case FSMStates.SYNC_FSM_IN_FRAME:
                    // Stuffed zeros are not counted as data bits.
                    if (!start_idle_detect)
                    {
                        /* count the bits of the current character */
                        if (++m_rx_bit == m_rx_bit_limit)
                        {
                            m_rx_bit = 0;
                        }

                        if (sync_match)
                        {
                            /* closing flag detected: end the frame */

                            if (m_rx_sync_fsm != FSMStates.SYNC_FSM_1ST_CHAR)
                            {
                                // A flag in the first-character state ends nothing, so
                                // back-to-back flags queue no byte. Otherwise the residue code
                                // maps m_rx_bit bits 0, 1 and 2 to RR1 bits 0x08, 0x04 and 0x02.
                                byte flags = RR1_END_FRM;  /* end of frame */
                                /* check residual on reception of flag */
                                if (m_rx_crc != SDLC_RESIDUAL)
                                {
                                    flags |= RR1_CRC_FRM_ERR; /* CRC error */
                                }

                                /* residue code from the bit count */
                                if (BIT(m_rx_bit, 0))
                                {
                                    flags |= (0x08);
                                }

                                if (BIT(m_rx_bit, 1))
                                {
                                    flags |= (0x04);
                                }

                                if (BIT(m_rx_bit, 2))
                                {
                                    flags |= (0x02);
                                }

                                queue_received((UInt16)((m_rx_sr & 255)), flags);
                            }

                            m_rx_sync_fsm = FSMStates.SYNC_FSM_EVICT;  /* evict any 1 bits in the pipeline */
                            m_rx_bit = 0;
                            m_rx_bit_limit = 7;
                        }
                        else
                        {
                            /* update the crc */
                            bool crc_in = snew_char_en;
                            // Only data bits that are not deleted reach the CRC, and flag bits
                            // never do.
                            update_crc(ref m_rx_crc, crc_in);

                            /* if a a full byte has been received queue it */
                            if (0 == m_rx_bit)
                            {
                                // With address search on, a first byte that is neither 0xff nor
                                // WR6 drops the frame by returning to hunt.
                                if (FSMStates.SYNC_FSM_1ST_CHAR == m_rx_sync_fsm &&
                                    0 != (m_wr3 & WR3_ADDRESS_SEARCH) &&
                                    0xff != (m_rx_sr & 255) &&
                                    (0xff & m_rx_sr) != m_wr6)
                                {
                                    m_rx_sync_fsm = FSMStates.SYNC_FSM_HUNT;
                                    return;
                                }

                                // After the first byte, characters complete every word-length
                                // bits; short words get their upper bits set to ones.
                                m_rx_bit_limit = get_rx_word_length();
                                var recvData = (byte)(m_rx_sr & 255);
                                if (m_rx_bit_limit != 8)
                                {
                                    // extend top bits
                                    recvData |= (byte)~((1 << (m_rx_bit_limit)) - 1);
                                }
                                queue_received(recvData, 0);
                                m_rx_sync_fsm = FSMStates.SYNC_FSM_IN_FRAME;
                            }
                        }
                    }
                    break;

                default:
                    m_rx_sync_fsm = FSMStates.SYNC_FSM_HUNT;
                    break;
            }
        }
        void receive_data()
        {
        }
        /// <summary>
        /// Adds a character and its RR1 error bits to the FIFO. Then it sets receive-available,
        /// drives wait/ready if it is on receive, and raises the receive interrupt the WR1 mode
        /// asks for. Only the first entry copies its errors into RR1 at once; later ones wait for
        /// advance_rx_fifo.
        /// </summary>
        void queue_received(UInt16 data, UInt32 error)
        {
            if (3 == m_rx_fifo_depth)
            {
                /* rx fifo overrun */
                Logger.Log("Receive FIFO overrun detected");
                /* overrun applies to last char */
                error |= RR1_RX_OVERRUN_ERR;
                // With all three entries full, the third entry is overwritten by the new byte and
                // tagged as overrun. Entries 0 and 1 are kept.
                m_rx_data_fifo = (m_rx_data_fifo & 0xffff) | ((data & 0xffu) << 16);
                m_rx_error_fifo = (m_rx_error_fifo & 0xffff) | (error << 16);
            }
            else
            {
                if (m_rx_fifo_depth == 0)
                {
                    // An empty FIFO may still hold the last read byte, so both words are cleared
                    // before the first entry.
                    m_rx_data_fifo = m_rx_error_fifo = 0;
                }

                // The entry goes into byte position depth; for example the second character lands
                // in bits 8–15.
                m_rx_data_fifo |= (UInt32)((data & 0xff) << (8 * m_rx_fifo_depth));
                m_rx_error_fifo |= (UInt32)(error << (8 * m_rx_fifo_depth));

                /* update rr1 if this is the first character in the fifo */
                if (0 == m_rx_fifo_depth)
                {
                    /* update RR1 */
                    m_rr1 &= (byte)~m_rr1_auto_reset;
                    m_rr1 |= (byte)error;
                }

                m_rx_fifo_depth++;
            }

            /* set receive buffer available flag */
            m_rr0 |= RR0_RX_CHAR_AVAILABLE;

            if (0 != (m_wr1 & WR1_WAIT_READY_RT_ENABLE) &&
                0 != (m_wr1 & WR1_WAIT_OR_READY_ON_R_OR_T))
            {
                /* set wait/ready active if configured */
                set_ready(true);
            }

            switch (m_wr1 & WR1_RCV_INT_MASK)
            {
                case WR1_RCV_INT_FIRST_SPECIAL:
                    // First-character mode interrupts on the first character after the enable
                    // command, or on any character with a special condition.
                    if (m_rx_first || (0 != (error & get_special_rx_mask())))
                    {
                        m_uart.trigger_interrupt(m_index, (byte)InterruptBits.INT_RECEIVE);
                    }
                    m_rx_first = false;
                    break;
                case WR1_RCV_INT_ALL:
                case WR1_RCV_INT_ALL_PART:
                    /* interrupt on each character */
                    m_uart.trigger_interrupt(m_index, (byte)InterruptBits.INT_RECEIVE);
                    break;
            }
        }
        /// <summary>
        /// On a CTS change, raises the external interrupt and re-evaluates the transmitter, since
        /// auto-enables make transmission depend on CTS.
        /// </summary>
        internal void cts_w(int state)
        {
            if (ToBool(m_cts) != ToBool(state))
            {
                m_cts = state;
                trigger_ext_int();
                transmit_enable();
            }
        }
        /// <summary>
        /// On a DCD change, raises the external interrupt. It restarts the receiver if the change
        /// made reception allowed under auto-enables.
        /// </summary>
        internal void dcd_w(int state)
        {
            if (ToBool(m_dcd) != ToBool(state))
            {
                bool prev_state = receive_allowed();

                m_dcd = state;
                trigger_ext_int();

                if (!prev_state && receive_allowed())
                {
                    receive_enabled();
                }
            }
        }
        /// <summary>
        /// The sync pin raises an external interrupt only in async mode; sync modes read it in
        /// sync_receive for external sync.
        /// </summary>
        internal void sync_w(int state)
        {
            if (ToBool(m_sync) != ToBool(state))
            {
                m_sync = state;
                if (0 != (m_wr4 & WR4_STOP_BITS_MASK))
                {
                    trigger_ext_int();
                }
            }
        }

        /// <summary>
        /// Acts on rising receive-clock edges while reception is allowed. Sync modes sample once
        /// every clock_mode edges and hand the bit to sdlc_receive or sync_receive. Async mode
        /// finds the start bit, samples each bit near its centre into m_rx_sr, and checks the stop
        /// bit. It then queues the character with framing and parity errors and handles break.
        /// </summary>
        internal void rxc_w(int state)
        {
            if (receive_allowed() && ToBool(state) && m_rx_clock == 0)
            {
                /* rising edge of clock */
                int x;
                // done is the edge count between samples, for example 15 at x16; with m_rx_count
                // at zero the sample happens on the next edge.
                int done = get_clock_mode() - 1;

                if (0 == (m_wr4 & WR4_STOP_BITS_MASK))
                {
                    if (m_rx_count == 0)
                    {
                        if ((byte)WR4.WR4_SYNC_MODE_SDLC == (m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK))
                            sdlc_receive();
                        else
                            sync_receive();
                        m_rx_count = done;
                    }
                    else
                    {
                        m_rx_count--;
                    }
                }
                else if (0 == (m_rr0 & RR0_BREAK_ABORT) || 0 != m_rxd)
                {
                    // During a break nothing is sampled until the line goes high. The break bit
                    // then clears and raises one external interrupt.
                    if (0 != (m_rr0 & RR0_BREAK_ABORT) && 0 != m_rxd)
                    {
                        m_rr0 = (byte)(m_rr0 & ~RR0_BREAK_ABORT);
                        if (!m_brk_latched) /* not already latched? */
                        {
                            m_brk_latched = true;
                            trigger_ext_int();
                        }
                    }

                    if (m_rx_bit == 0)
                    {
                        /* start bit */
                        if (0 != m_rxd)
                        {
                            // While the line is high, the countdown is kept at least half a bit (7
                            // edges at x16). A low line must therefore last that long before it
                            // counts as a start bit.
                            m_rx_count = Math.Max(m_rx_count, done / 2 + 1 - 1);
                        }
                        else
                        {
                            // Once the countdown expires with the line still low, the start bit is
                            // accepted, and later samples fall every done + 1 edges near bit
                            // centres.
                            if (m_rx_count == 0)
                            {
                                /* enable receive shift register */
                                m_rx_count = done;
                                m_rx_bit++;
                                m_rx_sr = 0xffff;
                            }
                            else
                                m_rx_count--;
                        }
                    }
                    else
                    {
                        if (m_rx_count == 0)
                        {
                            if (0 == m_rxd)
                            {
                                /* shift in a bit */
                                m_rx_sr &= (UInt16)~(1 << (m_rx_bit - 1));
                            }
                            // x counts data plus parity bits. The stop bit is sampled into bit x
                            // when m_rx_bit reaches x + 1.
                            x = get_rx_word_length() + ((0 != (m_wr4 & WR4_PARITY_ENABLE)) ? 1 : 0);
                            if (x + 1 == m_rx_bit)
                            {
                                /* done */
                                m_rx_count = (0 != m_rxd) ? (done / 2) : (done);
                                m_rx_bit = 0;
                                // Example with 8 bits and no parity: z is 0x100. Break is bits 0–8
                                // all zero, and a zero in bit 8 alone is a framing error.
                                int z = (1 << x);
                                /* an all-zero character including the stop bit is a break */
                                bool break_detected = (m_rx_sr & ((z << 1) - 1)) == 0;
                                // A break character is not also reported as a framing error.
                                byte flags = (byte)((break_detected || 0 != (m_rx_sr & z)) ? 0 : RR1_CRC_FRM_ERR);
                                if (0 != (m_wr4 & WR4_PARITY_ENABLE))
                                {
                                    /* calculate partity */
                                    x = get_rx_word_length();
                                    // The loop folds bits 1 to x into bit 0, so bit 0 becomes the
                                    // XOR of the data bits and the parity bit. Even parity expects
                                    // 0, odd parity expects 1, and a match with the even flag is
                                    // an error.
                                    int r = m_rx_sr;
                                    for (int i = 1; x >= i; i++)
                                    {
                                        r ^= BIT(r, i) ? 1 : 0;
                                    }

                                    if (BIT(r, 0) == (0 != (m_wr4 & WR4_PARITY_EVEN)))
                                    {
                                        flags |= RR1_PARITY_ERR;
                                    }
                                }
                                // The stop position is forced to one. With fewer than 8 bits it
                                // shows up in the byte, as does a parity bit at bit 7.
                                UInt16 cdata = (UInt16)(m_rx_sr | z);
                                queue_received(cdata, flags);

                                /* update brk state */
                                if (break_detected && !m_brk_latched && 0 == (m_rr0 & RR0_BREAK_ABORT))
                                {
                                    m_rr0 |= RR0_BREAK_ABORT;
                                    m_brk_latched = true;
                                    trigger_ext_int();
                                }
                            }
                            else
                            {
                                m_rx_count = done;
                                m_rx_bit++;
                            }
                        }
                        else
                            m_rx_count--;
                    }
                }
            }
            // Updated on every call, so the next call can detect a rising edge even while
            // reception is off.
            m_rx_clock = state;
        }
        /// <summary>
        /// Works on falling transmit-clock edges. A countdown toggles the half-bit phase every
        /// clock_mode/2 edges, and every toggle moves TXD and the all-sent delay line. When the
        /// phase turns false, the next bit is chosen: a stuffed SDLC zero, or the next slot of
        /// m_tx_sr (data, parity, stop, CRC or idle).
        /// </summary>
        internal void txc_w(int state)
        {
            if (0 == state && m_tx_clock != 0)
            {
                /* first clock */
                if (m_tx_count == 0)
                {
                    // At x1 the count stays 0, so every falling edge passes through this and then
                    // toggles to false. That gives one chosen bit per clock.
                    m_tx_phase = true;
                    m_tx_delay = (byte)((m_tx_delay << 1) | (m_tx_delay & 1));
                }
                else
                    m_tx_count--;

                if (m_tx_count == 0)
                {
                    /* toggle clock */
                    m_tx_phase = !m_tx_phase;
                    // At x16 this reloads 8, so the phase toggles every 8 edges and a bit lasts 16
                    // edges.
                    m_tx_count = get_clock_mode() / 2;

                    byte dataout = (byte)(BIT(m_tx_delay, 3) ? 1 : 0);

                    // TXD is written only on a change and never during break, but m_txd still
                    // tracks the delay line.
                    if (dataout != m_txd && 0 == (m_wr5 & WR5_SEND_BREAK))
                    {
                        out_txd_cb(dataout);
                    }

                    m_txd = dataout;

                    // RTS is raised only if it is not requested in WR5, completing the deferred
                    // release from update_dtr_rts_break.
                    if (0 == (m_rr1 & RR1_ALL_SENT) && BIT(m_all_sent_delay, 3))
                    {
                        m_rr1 |= RR1_ALL_SENT;

                        if (0 == (m_wr5 & WR5_RTS))
                        {
                            set_rts(1);
                        }
                    }
                    m_tx_delay = (byte)((m_tx_delay << 1) | (m_tx_delay & 1));
                    m_all_sent_delay <<= 1;

                    /* falling edge */
                    if (!m_tx_phase)
                    {
                        bool bit = false;
                        // SDLC zero insertion: after five ones in the history a zero is sent and
                        // m_tx_sr does not advance. Framing patterns are exempt.
                        if ((byte)WR4.WR4_SYNC_MODE_SDLC == (m_wr4 & (WR4_STOP_BITS_MASK | (byte)WR4.WR4_SYNC_MODE_MASK)) &&
                            0 == (m_tx_flags & (byte)FlagBitmap.TX_FLAG_FRAMING) &&
                            31 == (m_tx_hist & 31))
                        {
                            /* insert a zero after five consecutive ones */
                            bit = false;
                        }
                        else
                        {
                            bool break_processing = false;
                            // Slots that do not apply in the current mode shift past without
                            // producing a bit. For example, in sync mode the parity and stop slots
                            // are skipped within the same bit time.
                            while (!break_processing)
                            {
                                // The low 20 bits read 0xFFFF8 when only the three zero slots
                                // remain, so this is the parity slot. It is used only for data
                                // characters with parity enabled.
                                if ((1048568 == (m_tx_sr & TX_SR_MASK)))
                                {
                                    /* parity bit slot */
                                    if (0 != (m_wr4 & WR4_PARITY_ENABLE) &&
                                        0 != (m_tx_flags & ((byte)FlagBitmap.TX_FLAG_DATA_TX)))
                                    {
                                        /* output parity and end */
                                        bit = m_tx_parity;
                                        // Odd parity sends the inverse of the accumulated count.
                                        if (0 == (m_wr4 & WR4_PARITY_EVEN))
                                        {
                                            bit = !bit;
                                        }
                                        break_processing = true;
                                    }
                                }
                                else if (1048572 == (m_tx_sr & TX_SR_MASK))
                                {
                                    /* first stop bit slot */
                                    if (0 != (m_wr4 & WR4_STOP_BITS_MASK))
                                    {
                                        bit = true;
                                        break_processing = true;
                                    }
                                }
                                else if (1048574 == (m_tx_sr & TX_SR_MASK))
                                {
                                    /* second stop bit slot */
                                    if ((WR4_STOP_BITS_1_5 == (m_wr4 & WR4_STOP_BITS_MASK))
                                        || (WR4_STOP_BITS_2 == (m_wr4 & WR4_STOP_BITS_MASK)))
                                    {
                                        bit = true;
                                        if (WR4_STOP_BITS_1_5 == (m_wr4 & WR4_STOP_BITS_MASK))
                                        {
                                            /* one and a half stop bits: cut the second stop bit short */
                                            m_tx_phase = true;
                                        }
                                        break_processing = true;
                                    }
                                }
                                else if (is_tx_idle())
                                {
                                    /* reset transmit happens on idle */
                                    transmit_complete();

                                    /* If transmit_complete does not retrigger transmit work go idle this loop*/
                                    if (!is_tx_idle())
                                        continue;

                                    bit = true;
                                    break_processing = true;
                                }
                                else if (0 != (m_tx_flags & (byte)FlagBitmap.TX_FLAG_CRC_TX))
                                {
                                    /* output crc */
                                    bit = BIT(m_tx_crc, 15);
                                    // The CRC goes out MSB first. In SDLC mode ones refill from
                                    // the bottom, so the line reads ones after the 16 CRC bits.
                                    m_tx_crc <<= 1;
                                    if ((byte)WR4.WR4_SYNC_MODE_SDLC == (m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK))
                                    {
                                        m_tx_crc |= 1;
                                    }
                                    break_processing = true;
                                }
                                else
                                {
                                    /* output data */
                                    bit = BIT((int)m_tx_sr, 0);
                                    // Parity counts the ones sent, and the CRC sees only data bits
                                    // when TX_FLAG_CRC is set.
                                    if (bit)
                                        m_tx_parity = !m_tx_parity;

                                    if (0 != (m_tx_flags & (byte)FlagBitmap.TX_FLAG_CRC))
                                    {
                                        update_crc(ref m_tx_crc, bit);
                                    }
                                    break_processing = true;
                                }
                                /* advance tx shift register */
                                m_tx_sr = m_tx_sr >> 1 | 0x80000;
                            }

                            /* CHECK ALL SENT */
                            if (0 != (m_wr4 & WR4_STOP_BITS_MASK)
                                && is_tx_idle()
                                && 0 != (RR0_TX_BUF_EMPTY & m_rr0))
                            {
                                // Only an async transmitter that is idle with an empty buffer
                                // feeds the all-sent delay line; anything else restarts it.
                                m_all_sent_delay |= 1;
                            }
                            else
                            {
                                m_all_sent_delay = 0;
                            }
                        }

                        // Framing bits are kept out of the history, so a flag's six ones never
                        // trigger a stuffed zero.
                        if (0 != (m_tx_flags & (byte)FlagBitmap.TX_FLAG_FRAMING))
                        {
                            m_tx_hist = 0;
                        }
                        else
                        {
                            m_tx_hist = (byte)((m_tx_hist << 1) | (bit ? 1 : 0));
                        }
                        // The chosen bit enters bit 0 of the delay line and reaches TXD from bit 3
                        // after later toggles.
                        m_tx_delay = (byte)(m_tx_delay & 0xfe);
                        m_tx_delay |= (byte)(bit ? 1 : 0);
                    }
                }
            }

            m_tx_clock = state;
        }

        /// <summary>
        /// Output pins go through the device's callbacks with this channel's index.
        /// </summary>
        private void out_txd_cb(byte state)
        {
            m_uart.m_out_txd_cb(m_index, state);
        }
        private void out_rts_cb(byte state)
        {
            m_uart.m_out_rts_cb(m_index, state);
        }
        private void out_dtr_cb(byte state)
        {
            m_uart.m_out_dtr_cb(m_index, state);
        }

        /// <summary>
        /// Drives the wait/ready pin only when WR1 selects the ready function, with 0 meaning
        /// ready.
        /// </summary>
        private void set_ready(bool ready)
        {
            if (0 != (m_wr1 & WR1_WAIT_READY_FUNCT))
            {
                m_uart.m_out_wrdy_cb(m_index, (byte)(ready ? 0 : 1));
            }
        }
        /// <summary>
        /// Receive is allowed when enabled, and with auto-enables only while DCD is low.
        /// </summary>
        private bool receive_allowed()
        {
            return (WR3_RX_ENABLE & m_wr3) != 0 && (0 == (m_wr3 & WR3_AUTO_ENABLES) || 0 == m_dcd);
        }
        /// <summary>
        /// Transmission needs WR5 enable. With auto-enables it also needs CTS low, which is the
        /// level RR0 reports as CTS set.
        /// </summary>
        private bool transmit_allowed()
        {
            if (m_deviceType == DeviceType.MK68564)
            {
                return ((WR5_TRANSMIT_ENABLE & m_wr5) != 0 && (!m_tx_auto_enable || m_cts == 0));
            }
            else
            {
                return (WR5_TRANSMIT_ENABLE & m_wr5) != 0 && (0 == (m_wr3 & WR3_AUTO_ENABLES) || 0 == m_cts);
            }
        }
        /// <summary>
        /// Calls the callback only when the logical level changes, so repeated writes of the same
        /// WR5 value cause no pin activity.
        /// </summary>
        private void set_rts(byte state)
        {
            var prev_state = 0 != m_rts;
            var new_state = 0 != state;

            if (prev_state != new_state)
            {
                Logger.Log($"Set RTS={state} Channel {m_tag}");
                m_rts = state;
                out_rts_cb(m_rts);
            }
        }
        private void set_dtr(byte state)
        {
            var prev_state = 0 != m_dtr;
            var new_state = 0 != state;

            if (prev_state != new_state)
            {
                Logger.Log($"Set DTR={state} Channel {m_tag}");
                m_dtr = state;
                out_dtr_cb(m_dtr);
            }
        }


        /// <summary>
        /// Loads a synchronous pattern of bits bits. The data is masked to bits, three zero slots
        /// follow, and ones fill from bits + 3. The flags decide whether the CRC is fed (data with
        /// WR5 CRC on), whether the CRC replaces the pattern (crc_tx), and whether zero insertion
        /// is skipped (framing).
        /// </summary>
        void tx_setup(UInt16 data, int bits, bool framing, bool crc_tx, bool abort_tx)
        {
            // All-sent is set because this path serves synchronous transmission; only the async
            // delay line in txc_w clears and sets it for async characters.
            m_rr1 |= RR1_ALL_SENT;
            m_tx_parity = false;
            m_tx_sr = data;
            m_tx_sr &= (UInt32)(((UInt32)(1) << bits) - 1);
            // Example: an 8-bit sync character keeps bits 0–7, leaves bits 8–10 zero and ORs ones
            // from bit 11. After 8 shifts the window reads 0xFFFF8, the parity slot.
            m_tx_sr |= 0xffffu << (bits + 3);

            // Framing patterns such as sync characters, flags and aborts never feed the transmit
            // CRC.
            bool crc_phase = !framing && 0 != (m_wr5 & WR5_TX_CRC_ENABLE);
            m_tx_flags = (byte)(crc_phase ? (byte)(FlagBitmap.TX_FLAG_CRC) : 0);
            m_tx_flags |= (byte)(framing ? (byte)(FlagBitmap.TX_FLAG_FRAMING) : 0);
            m_tx_flags |= (byte)(abort_tx ? (byte)(FlagBitmap.TX_FLAG_ABORT_TX) : 0);
            m_tx_flags |= (byte)(crc_tx ? (byte)(FlagBitmap.TX_FLAG_CRC_TX) : 0);
            m_tx_flags |= (byte)(!framing && !crc_tx && !abort_tx ? (byte)(FlagBitmap.TX_FLAG_DATA_TX) : 0);
        }

        /// <summary>
        /// Loads the idle fill for the current sync mode as framing. Monosync and external send
        /// WR6. Bisync sends WR6 then WR7, LSB first. SDLC sends WR7 as its flag.
        /// </summary>
        void tx_setup_idle()
        {
            switch ((WR4)(m_wr4 & (byte)WR4.WR4_SYNC_MODE_MASK))
            {
                case WR4.WR4_STOP_BITS_SYNC:
                case WR4.WR4_SYNC_MODE_MASK:
                    /* first sync character */
                    tx_setup(m_wr6, 8, true, false, false);
                    break;

                case WR4.WR4_SYNC_MODE_16_BIT:
                    /* both sync characters */
                    tx_setup((UInt16)(m_wr6 | (m_wr7 << 8)), 16, true, false, false);
                    break;

                case WR4.WR4_SYNC_MODE_SDLC:
                    /* SDLC flag */
                    tx_setup(m_wr7, 8, true, false, false);
                    break;
            }
            m_tx_in_pkt = false;
        }


        private enum PriLvl
        {
            INT_RCV_SPC_PRI_LVL,
            INT_TRANSMIT_PRI_LVL,
            INT_EXTERNAL_PRI_LVL
        }
        /// <summary>
        /// Source numbers passed to the device's trigger_interrupt and clear_interrupt with the
        /// channel index.
        /// </summary>
        private enum InterruptBits
        {
            INT_TRANSMIT = 0,
            INT_EXTERNAL = 1,
            INT_RECEIVE = 2
        }
        /// <summary>
        /// Bits of m_tx_flags. CRC feeds data bits to the CRC, FRAMING exempts bits from zero
        /// insertion, CRC_TX sends the CRC register instead of the shift register, and DATA_TX
        /// enables the parity slot.
        /// </summary>
        private enum FlagBitmap
        {
            TX_FLAG_CRC = 0x01,
            TX_FLAG_FRAMING = 0x02,
            TX_FLAG_ABORT_TX = 0x04,
            TX_FLAG_CRC_TX = 0x08,
            TX_FLAG_DATA_TX = 0x10,
        }

        private enum FSMStates
        {
            SYNC_FSM_HUNT = 0,      /* no sync seen */
            SYNC_FSM_EVICT,         /* evict the sync timer generated bit when in SDLC mode */
            SYNC_FSM_1ST_CHAR,      /* first character */
            SYNC_FSM_IN_FRAME,      /* 2nd-last character */
        }

        /// <summary>
        /// Read register numbers selected by the low three bits of WR0.
        /// </summary>
        private enum ReadRegisters
        {
            REG_RR0_STATUS = 0,
            REG_RR1_SPEC_RCV_COND,
            REG_RR2_INTERRUPT_VECT,
        }
        private enum WriteRegisters
        {
            REG_WR0_COMMAND_REGPT = 0,
            REG_WR1_INT_DMA_ENABLE,
            REG_WR2_INT_VECTOR,
            REG_WR3_RX_CONTROL,
            REG_WR4_RX_TX_MODES,
            REG_WR5_TX_CONTROL,
            REG_WR6_SYNC_OR_SDLC_A,
            REG_WR7_SYNC_OR_SDLC_F,
        }

        /* read register 0 */
        private const int RR0_RX_CHAR_AVAILABLE = 0x01;
        private const int RR0_TX_BUF_EMPTY = 0x04;
        private const int RR0_DCD = 0x08;
        private const int RR0_SYNC_HUNT = 0x10;
        private const int RR0_CTS = 0x20;
        private const int RR0_TX_EOM = 0x40;
        private const int RR0_BREAK_ABORT = 0x80;

        /* read register 1 */
        private const int RR1_ALL_SENT = 0x01;
        private const int RR1_PARITY_ERR = 0x10;
        private const int RR1_RX_OVERRUN_ERR = 0x20;
        private const int RR1_CRC_FRM_ERR = 0x40;
        private const int RR1_END_FRM = 0x80;

        /* write register 0 */
        private const int WR0_REGPT_MASK = 0x07;

        /* write register 1 */
        private const int WR1_EXT_INT_ENABLE = 0x01;
        private const int WR1_TX_IE = 0x02;
        private const int WR1_STAT_VECTOR_INCL = 0x04;
        /// <summary>
        /// Two-bit receive interrupt mode field in WR1: 0 disabled, 0x08 first character, 0x10 and
        /// 0x18 every character.
        /// </summary>
        private const int WR1_RCV_INT_MASK = 0x18;
        private const int WR1_RCV_INT_FIRST_SPECIAL = 0x08;
        private const int WR1_RCV_INT_ALL_PART = 0x10;
        private const int WR1_RCV_INT_ALL = 0x18;
        private const int WR1_WAIT_OR_READY_ON_R_OR_T = 0x20;
        private const int WR1_WAIT_READY_FUNCT = 0x40;
        private const int WR1_WAIT_READY_RT_ENABLE = 0x80;

        /* write register 3 */
        private const int WR3_RX_ENABLE = 0x01;
        private const int WR3_SYNC_CHAR_INHIBIT = 0x02;
        private const int WR3_ADDRESS_SEARCH = 0x04;
        private const int WR3_RX_CRC_ENABLE = 0x08;
        private const int WR3_IN_HUNT_PHASE = 0x10;
        private const int WR3_AUTO_ENABLES = 0x20;

        /* write register 4 */
        private const int WR4_PARITY_ENABLE = 0x01;
        private const int WR4_PARITY_EVEN = 0x02;
        /// <summary>
        /// A zero stop-bit field selects synchronous modes; any nonzero value selects async with 1,
        /// 1.5 or 2 stop bits.
        /// </summary>
        private const int WR4_STOP_BITS_MASK = 0x0c;
        private const int WR4_STOP_BITS_1_5 = 0x08;
        private const int WR4_STOP_BITS_2 = 0x0c;

        /* write register 5 */
        private const int WR5_TX_CRC_ENABLE = 0x01;
        private const int WR5_RTS = 0x02;
        private const int WR5_CRC16 = 0x04;
        private const int WR5_TRANSMIT_ENABLE = 0x08;
        private const int WR5_SEND_BREAK = 0x10;
        private const int WR5_DTR = 0x80;

        /// <summary>
        /// Tests one bit. UInt16 and byte arguments are widened to int, so BIT(crc, 15) reads the
        /// CRC's top bit.
        /// </summary>
        private bool BIT(int value, int bit)
        {
            return ((value >> bit) & 1) != 0;
        }
        private bool ToBool(int state)
        {
            return 0 != state;
        }
    }
}
