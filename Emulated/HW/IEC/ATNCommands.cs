namespace Emulated.HW.IEC
{
    /// <summary>
    /// LISTEN and TALK own whole ranges whose low five bits carry the device number, so match on
    /// the high bits, not equality.
    /// </summary>
    public enum ATNCommands
    {
        UNKNOWN = 0,
        ATN_CODE_LISTEN = 0x20,      // 001xxxxx - 0x3f
        /// <summary>
        /// UNLISTEN and UNTALK are the top values of the LISTEN and TALK ranges, so test for them
        /// before any range match.
        /// </summary>
        ATN_CODE_UNLISTEN = 0x3f,
        ATN_CODE_TALK = 0x40,        // 010xxxxx - 0x5f
        ATN_CODE_UNTALK = 0x5f,
        /// <summary>
        /// DATA, CLOSE and OPEN keep the channel in the low nibble, so compare only the upper
        /// nibble against them.
        /// </summary>
        ATN_CODE_DATA = 0x60,        // 0110xxxx - 0x6f
        ATN_CODE_CLOSE = 0xe0,   /* Only the upper nibble, the lower one is the channel number */
        ATN_CODE_OPEN = 0xf0    /* Only the upper nibble, the lower one is the channel number */
    }
}
