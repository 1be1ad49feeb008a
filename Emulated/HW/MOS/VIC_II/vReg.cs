/*
 * Register indices of the video chip in declaration order: sprite X and Y pairs fill 0x00 to 0x0F,
 * followed by control, raster, light pen, interrupt and colour registers.
 */
namespace Emulated.HW.MOS.VIC_II
{
    public enum vReg
    {
        SP0X,
        SP0Y,
        SP1X,
        SP1Y,
        SP2X,
        SP2Y,
        SP3X,
        SP3Y,
        SP4X,
        SP4Y,
        SP5X,
        SP5Y,
        SP6X,
        SP6Y,
        SP7X,
        SP7Y,
        /// <summary>
        /// Values are implicit, so MSIGX_mx8 is 0x10 and each following member is one higher,
        /// making EXTCOL_ec 0x20 and SP0COL 0x27.
        /// </summary>
        MSIGX_mx8,
        SCROLY_ctrl_1,
        RASTER,
        LPENX,
        LPENY,
        SPENA_me,
        SCROLX_ctrl_2,
        XPAND_mye,
        VMCSB_mem_ptrs,
        VICIRQ_int_latch,
        IRQMSK_int_mask,
        SPBGPR_mdp,
        SPMC_mmc,
        XXPAND_mxe,
        SPSPCL_mcm,
        SPFGCL_mcd,
        EXTCOL_ec,
        BGCOL0,
        BGCOL1,
        BGCOL2,
        BGCOL3,
        SPMCO,
        SPMC1,
        SP0COL,
        SP1COL,
        SP2COL,
        SP3COL,
        SP4COL,
        SP5COL,
        SP6COL,
        SP7COL,
        /// <summary>
        /// XSCAN is 0x2F and CLKRATE is 0x30.
        /// </summary>
        XSCAN,
        CLKRATE,
        /// <summary>
        /// Filler members keep each name's hex suffix equal to its value, which puts NUM_REGS at
        /// 0x40, the number of register slots.
        /// </summary>
        Unused31,
        Unused32,
        Unused33,
        Unused34,
        Unused35,
        Unused36,
        Unused37,
        Unused38,
        Unused39,
        Unused3A,
        Unused3B,
        Unused3C,
        Unused3D,
        Unused3E,
        Unused3F,
        NUM_REGS
    }
}
