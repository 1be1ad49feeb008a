namespace Emulated.HW.NCR.SCSI.NCR5386
{
    /// <summary>
    /// Chip state, with ChipDisabled at zero, followed by disconnected, initiator and target.
    /// </summary>
    public enum ChipState
    {
        ChipDisabled,
        Disconnected,
        Initiator,
        Target,
    }
}
