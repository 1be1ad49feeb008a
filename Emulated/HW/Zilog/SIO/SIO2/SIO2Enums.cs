/*
 * Enumerations for an emulated two-channel serial controller: channel and chip variant names, line
 * states, interrupt sources and priorities, port addresses, and bit layouts of write registers WR0
 * to WR5 and read registers RR0 to RR2. Multi-bit fields have a _MASK member, and their named
 * values are already shifted into place. A field is therefore read by ANDing the register byte
 * with the mask and comparing the result to a named value.
 */
namespace Emulated.HW.Zilog.SIO.SIO2
{
    public enum CHANNEL
    {
        A,
        B,
    };
    
    public enum DeviceType
    {
        Z80SIO,
        Z80Dart,
        I8274,
        UPD7201,
        MK68564,
    };
    
    public enum line_state
    {
        CLEAR_LINE,
        ASSERT_LINE,
        HOLD_LINE,
    };

    /// <summary>
    /// PRI_LVL and Interrupts list the same three sources in different orders, so their numbers
    /// don't match: receive is 0 here but 2 in Interrupts.
    /// </summary>
    internal enum PRI_LVL
    {
        INT_RCV_SPC_PRI_LVL,
        INT_TRANSMIT_PRI_LVL,
        INT_EXTERNAL_PRI_LVL,
    };
    
    internal enum Interrupts
    {
        INT_TRANSMIT,
        INT_EXTERNAL,
        INT_RECEIVE,
    };
    
    /// <summary>
    /// SIO2 full duplex 2 channel dual port serial channel controller
    /// registers 
    /// </summary>
    public enum Registers
    {
        /// <summary>
        /// Bit 0 of the index picks data or command and bit 1 picks the channel, so
        /// Channel_B_Command is 3.
        /// </summary>
        Channel_A_Data,
        Channel_A_Command,
        Channel_B_Data,
        Channel_B_Command,
    }
 
    /// <summary>
    /// Bits 0 to 2 point at a register, bits 3 to 5 give a command, and bits 6 and 7 give a CRC
    /// reset. For example, 0x1B selects register 3 with WR0_CHANNEL_RESET.
    /// </summary>
    internal enum WR0
    {
        WR0_REGISTER_MASK = (7 << 0),
        WR0_COMMAND_MASK = (7 << 3),

        WR0_NULL = (0x0 << 3),
        WR0_SEND_ABORT = (0x1 << 3),
        WR0_RESET_EXT_STATUS = (0x2 << 3),
        WR0_CHANNEL_RESET = (0x3 << 3),
        WR0_ENABLE_INT_NEXT_RX = (0x4 << 3),
        WR0_RESET_TX_INT = (0x5 << 3),
        WR0_ERROR_RESET = (0x6 << 3),
        WR0_RETURN_FROM_INT = (0x7 << 3),

        WR0_CRC_RESET_CODE_MASK = (3 << 6),

        WR0_CRC_RESET_NULL = (0 << 6),
        WR0_CRC_RESET_RX = (1 << 6),
        WR0_CRC_RESET_TX = (2 << 6),
        WR0_CRC_RESET_TX_UNDERRUN = (3 << 6)
    }

    internal enum WR1
    {
        WR1_EXT_INT_ENABLE = (1 << 0),
        WR1_TX_INT_ENABLE = (1 << 1),
        WR1_STATUS_VECTOR = (1 << 2),
        WR1_RX_INT_MODE_MASK = (3 << 3),

        WR1_RX_INT_DISABLE = (0 << 3),
        WR1_RX_INT_FIRST = (1 << 3),
        WR1_RX_INT_ALL_PARITY = (2 << 3),
        WR1_RX_INT_ALL = (3 << 3),

        WR1_WRDY_ON_RX_TX = (1 << 5),
        WR1_WRDY_FUNCTION = (1 << 6),
        WR1_WRDY_ENABLE = (1 << 7)
    }
    
    internal enum WR2
    {
        /// <summary>
        /// The low two bits pick the transfer mode; value 3 is illegal and equals the mask.
        /// </summary>
        WR2_DATA_XFER_INT = 0x00,
        WR2_DATA_XFER_DMA_INT = 0x01,
        WR2_DATA_XFER_DMA = 0x02,
        WR2_DATA_XFER_ILLEGAL = 0x03,
        WR2_DATA_XFER_MASK = 0x03,

        WR2_PRIORITY = (1 << 2),

        WR2_MODE_8085_1 = (0 << 3),
        WR2_MODE_8085_2 = (1 << 3),
        WR2_MODE_8086_8088 = (2 << 3),
        WR2_MODE_ILLEGAL = (3 << 3),
        WR2_MODE_MASK = (3 << 3),

        WR2_VECTORED_INT = (1 << 5),
        WR2_PIN10_SYNDETB_RTSB = (1 << 7)
    }

    internal enum WR3
    {
        WR3_RX_ENABLE = (1 << 0),
        WR3_SYNC_CHAR_LOAD_INHIBIT = (1 << 1),
        WR3_ADDRESS_SEARCH_MODE = (1 << 2),
        WR3_RX_CRC_ENABLE = (1 << 3),
        WR3_ENTER_HUNT_PHASE = (1 << 4),
        WR3_AUTO_ENABLES = (1 << 5),
        WR3_RX_WORD_LENGTH_MASK = (3 << 6),

        /// <summary>
        /// Codes are not in size order: 1 means 7 bits and 2 means 6 bits. For example, 0xC1
        /// enables the receiver with 8-bit words.
        /// </summary>
        WR3_RX_WORD_LENGTH_5 = (0 << 6),
        WR3_RX_WORD_LENGTH_7 = (1 << 6),
        WR3_RX_WORD_LENGTH_6 = (2 << 6),
        WR3_RX_WORD_LENGTH_8 = (3 << 6),
    }

    internal enum WR4
    {
        WR4_PARITY_ENABLE = (1 << 0),
        WR4_PARITY_EVEN = (1 << 1),

        /// <summary>
        /// Stop-bit code 0 selects synchronous mode; 0x44 reads as x16 clock, one stop bit, no
        /// parity.
        /// </summary>
        WR4_STOP_BITS_MASK = (3 << 2),
        WR4_STOP_BITS_SYNC = (0 << 2),
        WR4_STOP_BITS_1 = (1 << 2),
        WR4_STOP_BITS_1_5 = (2 << 2),
        WR4_STOP_BITS_2 = (3 << 2),

        WR4_SYNC_MODE_MASK = (3 << 4),
        WR4_SYNC_MODE_8_BIT = (0 << 4),
        WR4_SYNC_MODE_16_BIT = (1 << 4),
        WR4_SYNC_MODE_SDLC = (2 << 4),
        WR4_SYNC_MODE_EXT = (3 << 4),

        WR4_CLOCK_RATE_MASK = (3 << 6),
        WR4_CLOCK_RATE_X1 = (0 << 6),
        WR4_CLOCK_RATE_X16 = (1 << 6),
        WR4_CLOCK_RATE_X32 = (2 << 6),
        WR4_CLOCK_RATE_X64 = (3 << 6)
    }

    internal enum WR5
    {
        WR5_TX_CRC_ENABLE = (1 << 0),
        WR5_RTS = (1 << 1),
        WR5_CRC16 = (1 << 2),
        WR5_TX_ENABLE = (1 << 3),
        WR5_SEND_BREAK = (1 << 4),
        /// <summary>
        /// As in WR3, code 1 means 7 bits and code 2 means 6 bits, here in bits 5 and 6.
        /// </summary>
        WR5_TX_WORD_LENGTH_MASK = (3 << 5),
        WR5_TX_WORD_LENGTH_5 = (0 << 5),
        WR5_TX_WORD_LENGTH_6 = (2 << 5),
        WR5_TX_WORD_LENGTH_7 = (1 << 5),
        WR5_TX_WORD_LENGTH_8 = (3 << 5),
        WR5_DTR = (1 << 7)
    }

    internal enum RR0
    {
        RR0_RX_CHAR_AVAILABLE = (1 << 0),
        RR0_INTERRUPT_PENDING = (1 << 1),
        RR0_TX_BUFFER_EMPTY = (1 << 2),
        RR0_DCD = (1 << 3),
        RR0_SYNC_HUNT = (1 << 4),
        RR0_CTS = (1 << 5),
        RR0_TX_UNDERRUN = (1 << 6),
        RR0_BREAK_ABORT = (1 << 7)
    }

    internal enum RR1
    {
        RR1_ALL_SENT = (1 << 0),
        RR1_RESIDUE_CODE_MASK = (7 << 1),
        RR1_PARITY_ERROR = (1 << 4),
        RR1_RX_OVERRUN_ERROR = (1 << 5),
        RR1_CRC_FRAMING_ERROR = (1 << 6),
        RR1_END_OF_FRAME = (1 << 7)
    }

    internal enum RR2
    {
        /// <summary>
        /// The vector mask covers the whole byte; V1 to V3 are single bits 1 to 3.
        /// </summary>
        RR2_INT_VECTOR_MASK = 0xFF,
        RR2_INT_VECTOR_V1 = (1 << 1),
        RR2_INT_VECTOR_V2 = (2 << 1),
        RR2_INT_VECTOR_V3 = (4 << 1)
    }
}
