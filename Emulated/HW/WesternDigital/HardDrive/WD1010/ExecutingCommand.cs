/*
 * Commands the emulated hard disk controller can be executing, or none.
 */
namespace Emulated.HW.WesternDigital.HardDrive.WD1010
{
    public enum ExecutingCommand
    {
        Restore,
        Seek,
        ReadSector,
        WriteSector,
        ReadAddress,
        NoActiveCommand,
    }
}
