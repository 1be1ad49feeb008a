namespace Emulated.HW.IEC
{
    // This is used to  keep track of protocol flags while the device is communicating in
    // various ways. For example EOI is sent as a flag, and this flag is stored here to
    // determine rest of the protocol handshake 
    class ProtocolFlags
    {
        /// <summary>
        /// All flags start false through Clear.
        /// </summary>
        public ProtocolFlags()
        {
            Clear();
        }

        internal bool EOIReceived;

        internal bool CommandReceived;
        internal bool JiffyActive;
        internal bool JiffyLoad;
        internal bool ATNInterruptEnabled;
        internal bool ATNInterruptHappened;

        /// <summary>
        /// Resets every flag, including the ATN interrupt enable.
        /// </summary>
        public void Clear()
        {
            EOIReceived = false;
            CommandReceived = false;
            JiffyActive = false;
            JiffyLoad = false;
            ATNInterruptHappened = false;
            ATNInterruptEnabled = false;
        }
    }
}
