namespace Emulated.HW.Common.Display.Configs
{
    /// <summary>
    /// The TDV-2200's parser state: a pending three-character escape (its intermediate byte, 0 for
    /// none), DLE cursor addressing, DCS and privacy-message collection, single shifts, graphic
    /// rendition mode and edit mode.
    /// </summary>
    class TDV2200Config
    {
        public int ThreeCharacterEsc;
        public bool DLE;
        public int DLE_Count;
        public bool DCS;
        public string DCS_string = "";
        public bool PM;
        public string PrivacyMessage = "";
        public bool SS2;
        public bool SS3;
        public bool GRM;
        public bool EC;

        /// <summary>
        /// ST ends a device control string.
        /// </summary>
        public void ProcessDCS()
        {
            DCS = false;
        }

        /// <summary>
        /// ST ends a privacy message.
        /// </summary>
        public void ProcessPM()
        {
            PM = false;
        }
    }
}
