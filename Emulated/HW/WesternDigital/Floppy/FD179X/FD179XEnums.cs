namespace Emulated.HW.WesternDigital.Floppy.FD179X
{
    public enum ChipType
    {
        FD1791,
        FD1792,
        FD1793,
        FD1794,
        FD1795,
        FD1797,
        WD2791,
        WD2793,
        WD2795,
        WD2797
    };
    
    /// <summary>
    /// B7 B6 B5 B4 B3 B2 B1 B0  WRITE
    /// 1  0  0  0  h  r1 r0 p    RESTORE (SEEK TRACK 0)
    /// 0  0  0  1  h  r1 r0 p    SEEK
    /// 0  0  1  u  h  r1 r0 p    STEP
    /// 0  1  0  u  h  r1 r0 p    STEP-IN
    /// 0  1  1  u  h  r1 r0 p    STEP-OUT
    /// 1  0  0  m  b  e s  a      READ SECTOR
    /// 1  0  1  m  b  e s  a0     WRITE SECTOR
    /// 1  1  0  0  b  e  0  0      WRITE TRACK
    /// 1  1  1  0  e  0  0  0      WRITE TRACK
    /// 1  1  1  1  I3 I2 I1 I0    FORCE INTERRUPT
    ///
    /// B7 B6 B5 B4 B3 B2 B1 B0  WRITE
    /// 1  1  0  0  b j j j        READ ADDRESS
    /// 1  1  0  1  x  x  x  0     FORCE INTERRUPT
    /// 1  1 10  L1 L2 L3 L4 L5 L6  WRITE TRACK
    ///
    /// WD279Y code:
    /// B7 B6 B5 B4 B3 B2 B1 B0  WRITE
    /// 1  1  0  0  b j j j        READ ADDRESS
    /// 1  1  0  1  0  0  0  0     FORCE INTERRUPT
    /// 1  1  0  1 f5 f6 f7  0     FORCE INTERRUPT
    /// 1  1  1  0  b  0  0  0     READ TRACK
    /// 1  1  1  0  e  0  0  0     WRITE TRACK
    ///
    /// </summary>
    public enum ExecutingCommand
    {
        Restore,
        Seek,
        Step,
        StepIn,
        StepOut,
        ReadSector,
        WriteSector,
        ReadAddress,
        ReadTrack,
        WriteTrack,
        ForceInterrupt,
        NoActiveCommand
    }
    
    public enum InterruptType
    {
        Interrupt,
        DataRequest
    }
    
    /// <summary>
    /// Positional values 0 to 3 select the register by its address index.
    /// </summary>
    public enum Registers
    {
        StatusCommandRegister,
        TrackRegister,
        SectorRegister,
        DataRegister
    }

    /// <summary>
    /// Bit masks on the status byte; more than one may be set at once.
    /// </summary>
    public enum StatusForType1Commands
    {
        NOT_READY = 0x80,
        PROTECTED = 0x40,
        HEAD_LOADED = 0x20,
        SEEK_ERROR = 0x10,
        CRC_ERROR = 0x08,
        TRACK_00 = 0x04,
        INDEX = 0x02,
        BUSY = 0x01,
    }
}
