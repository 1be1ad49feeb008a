/*
 * Tracks a VT100-style terminal's DEC private mode flags. SetConfiguration and ResetConfiguration
 * take a mode number and turn the matching flag on or off. Numbers 1 and 3 through 9 map to the
 * properties below, and any other number, including 2, is ignored. A new instance starts with
 * DECSCLM and DECARM on and every other flag off.
 */
namespace Emulated.HW.Common.Display.Configs
{
    class VT100Config
    {
        public VT100Config()
        {
            SetDefault();
        }

        private void SetDefault()
        {
            DECSCLM = true;
            DECARM = true;
        }

        /// <summary>
        /// Set or reset committed
        /// </summary>
        public void SetConfiguration(int cnt)
        {
            // For example, SetConfiguration(7) turns DECAWM on and ResetConfiguration(7) turns it
            // off. Setting a flag that is already on changes nothing.
            switch (cnt)
            {
                case 1:
                    DECCKM = true;
                    break;
                case 3:
                    DECCOLM = true;
                    break;
                case 4:
                    DECSCLM = true;
                    break;
                case 5:
                    DECSCNM = true;
                    break;
                case 6:
                    DECOM = true;
                    break;
                case 7:
                    DECAWM = true;
                    break;
                case 8:
                    DECARM = true;
                    break;
                case 9:
                    DECINLM = true;
                    break;
            }
        }
        public void ResetConfiguration(int cnt)
        {
            switch (cnt)
            {
                case 1:
                    DECCKM = false;
                    break;
                case 3:
                    DECCOLM = false;
                    break;
                case 4:
                    DECSCLM = false;
                    break;
                case 5:
                    DECSCNM = false;
                    break;
                case 6:
                    DECOM = false;
                    break;
                case 7:
                    DECAWM = false;
                    break;
                case 8:
                    DECARM = false;
                    break;
                case 9:
                    DECINLM = false;
                    break;
            }
        }

        /// <summary>
        /// Unlike the other flags, this one has a public setter.
        /// </summary>
        public bool DECCKM { get; set; } // Cursor Key Mode (DECCKM)
        public bool DECCOLM { get; internal set; } // Column Mode
        public bool DECSCLM { get; internal set; } // Scrolling Mode
        public bool DECSCNM { get; internal set; } // Screen Mode (DECSCNM)
        public bool DECOM { get; internal set; } // Origin Mode (DECOM)
        public bool DECAWM { get; internal set; } // Autowrap Mode (DECAWM)   
        public bool DECARM { get; internal set; } // Autorepeat Mode (DECARM)
        public bool DECINLM{ get; internal set; } // Interlace Mode
        /// <summary>
        /// Neither method here sets the margins, so they stay 0 unless set from elsewhere in the
        /// assembly.
        /// </summary>
        public int DECSTBM_top_margin{ get; internal set; } // DECSTBM Top Margin
        public int DECSTBM_bottom_margin{ get; internal set; } // DECSTBM Bottom Margin
    }
}
