namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Register offsets 0 to 7 when read, where offsets 0 and 4 to 7 name different registers from
    /// the write side.
    /// </summary>
    public enum RegistersRead5380
    {
        CurrentData = 0,
        InitiatorCommand = 1,
        Mode = 2,
        TargetCommand = 3,
        CurrentSCSIBusStatus = 4,
        BusAndStatus = 5,
        InputData = 6,
        ResetParityInterrupts = 7
    }
}
