namespace Emulated.HW.Peripherals.Serial
{
    /*
    RX = rxd (In) (1bit) received data of serial line of serial port
    TX = txd (Out) (1bit) sent data of serial line of serial port
    RCTS = cts (In) (1bit) High by low transition, sender can chances to send the next byte
    RRTS = rts (Out) (1bit) High by low transition, sender could wait until he's allowed to send the next byte
    DSR = dsr (In) (1bit) modem tells that he is powered up and ready to communicate
    DTR = dtr (Out) (1bit) terminal tells that he is powered up
    CD = dcd (In) (1bit) detected carrier: modem bell (line was used as data output of the modem in the 70s)
    RI = ri (In) (1bit) The line is used as ring indicator of a modem: Telephon rings, high by low transition
    */

    public class SerialPort
    {

        /// <summary>
        /// Each property holds the level of one line. The IN_ and OUT_ prefixes give the direction,
        /// as named in the table above.
        /// </summary>
        public bool OUT_TXD { get; set; }
        public bool OUT_RTS { get; set; }
        public bool OUT_RI { get; set; }
        public bool OUT_DCD { get; set; }
        public bool OUT_DTR { get; set; }
        public bool IN_RXD { get; set; }
        public bool IN_RI { get; set; }
        public bool IN_DCD { get; set; }
        public bool IN_CTS { get; set; }
        public bool IN_DSR { get; set; }

        /// <summary>
        /// Clock does nothing, so line levels change only through the setters.
        /// </summary>
        public void Clock()
        {

        }
    }
}
