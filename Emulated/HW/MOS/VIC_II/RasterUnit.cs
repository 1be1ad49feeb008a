namespace Emulated.HW.MOS.VIC_II
{
    /// <summary>
    /// Raster counters: the line and cycle of the beam, the raster IRQ line, the video counters
    /// (vc, vc_base, rc) and the badline / display state.
    /// </summary>
    public class RasterUnit
    {
        public ushort v_count;
        public ushort h_count;
        public ushort irq_line;
        public ushort vc;
        public ushort vc_base;
        public byte rc;
        public bool badline;
        public bool badlines_enabled;
        public bool display_state;

        internal void Reset()
        {
            v_count = h_count = irq_line = 0;
            vc = vc_base = 0;
            rc = 0;
            badline = badlines_enabled = display_state = false;
        }

        /// <summary>
        /// A badline is a line in 0x30 to 0xF7 whose low three bits equal YSCROLL, once DEN was
        /// set on line 0x30.
        /// </summary>
        internal void UpdateBadline(byte ctrl_1)
        {
            if (v_count == 0x30 && (ctrl_1 & 0x10) != 0)
            {
                badlines_enabled = true;
            }
            badline = badlines_enabled && v_count >= 0x30 && v_count <= 0xF7 && (v_count & 7) == (ctrl_1 & 7);
            if (badline)
            {
                display_state = true;
            }
        }
    }
}
