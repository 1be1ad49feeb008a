/*
 * Internal register numbers of the video controller, sparse at the start: 0x00 to 0x04, then 0x0C
 * onward.
 */
namespace Emulated.HW.MOS.Video.VDC
{
    internal enum VDCInternalReg
    {
        HT = 0x00,
        HD = 0x01,
        HP = 0x02,
        VW = 0x03,
        VT = 0x04,
        /// <summary>
        /// No member covers 0x05 to 0x0B, so casting those numbers yields values with no name.
        /// </summary>
        DS_HI = 0x0c,
        DS_LO = 0x0d,
        CP_HI = 0x0e,
        CP_LO = 0x0f,
        LPV = 0x10,
        LPH = 0x11,
        UA_HI = 0x12,
        UA_LO = 0x13,
        AA_HI = 0x14,
        AA_LO = 0x15,
        CTH = 0x16,
        CDV = 0x17,
        VSS = 0x18,
        HSS = 0x19,
        FG = 0x1a,
        AI = 0x1b,
        CB = 0x1c,
        UL = 0x1d,
        WC = 0x1e,
        DR = 0x1f,
        BA_HI = 0x20,
        BA_LO = 0x21,
        DEB = 0x22,
        DEE = 0x23,
        DRR = 0x24,
        /// <summary>
        /// NUM_REGS is 0x25, one past DRR, and it counts the unnamed slots as well.
        /// </summary>
        NUM_REGS = 0x25
    }
}
