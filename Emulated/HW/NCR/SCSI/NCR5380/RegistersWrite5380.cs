namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Register offsets 0 to 7 when written, where 1 to 3 share names with the read side and the
    /// others select different functions.
    /// </summary>
    public enum RegistersWrite5380
    {
        OutputData = 0,
        InitiatorCommand = 1,
        Mode = 2,
        TargetCommand = 3,
        SelectEnable = 4,
        StartDMASend = 5,
        StartDMATargetReceive = 6,
        StartDMAInitiatorReceive = 7
    }
}
