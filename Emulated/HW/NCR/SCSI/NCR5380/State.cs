namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// IDLE is zero; the ARB and DMA states run in transfer order.
    /// </summary>
    public enum State
    {
        IDLE,
        ARB_BUS_FREE,
        ARB_START,
        ARB_EVALUATE,
        DMA_IN_REQ,
        DMA_IN_ACK,
        DMA_OUT_REQ,
        DMA_OUT_DRQ,
        DMA_OUT_ACK,
        // After an input byte the chip waits for the next REQ again.
        DMA_IN_DRQ = DMA_IN_REQ
    }
}
