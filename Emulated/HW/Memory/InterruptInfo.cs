namespace Emulated.HW.Memory
{
    public class InterruptInfo
    {
        public InterruptInfo()
        {
            Clear();
        }

        /// <summary>
        /// Clear copies NMI here before resetting it, so the previous cycle's NMI stays available
        /// for edge detection.
        /// </summary>
        public bool LastNMI;    // last captured NMI state (for edge triggered interrupt)
        public bool NMI;        // NMI (Non Maskable Interrupt) is edge triggerd (0 -> 1)
        public bool IRQ;        // IRQ (Interrupt Request) is level triggerd (0 = active, 1 = idle)
        public bool FIRQ;       // FIRQ (Fast Interrupt Request) is level triggerd (0 = active , 1 = idle)
        public bool Ready = true;// Device is ready RDY (set on !rdy)
        public bool Vsync;      // VSync is set on each scanline change.
        public bool Hsync;      // HSync is set on start of each scanline
        public bool Badline;    // VIC Badline
        public bool SoundSampleReady;           // a new sound sample is available
        public float SoundSample;               // value of the sound sample -> range [-1..+1]

        /// <summary>
        /// Resets the per-cycle signals; Ready returns to true and NMI is saved to LastNMI first.
        /// </summary>
        public void Clear()
        {
            LastNMI = NMI;
            NMI = false;
            IRQ = false;
            FIRQ = false;
            Vsync = false;
            Hsync = false;
            Ready = true;
            SoundSampleReady = false;
            SoundSample = 0.0f;
            Badline = false;
        }
    }
}
