/*
 * Enumerations for the bus side: disk error kinds, DMA command names and disk controller variants.
 * DMACommands has no access modifier, so it is internal to its assembly.
 */
namespace Emulated.HW.ND.CPU.NDBUS
{
    public enum DiskError
    {
        NO_DISK_ATTACHED,
        ADDRESS_MISMATCH,
        SEEK_ERROR,
        READ_ERROR,
        COMPARER_ERROR,
        DRIVE_NOT_SELECTED,
        ILLEGAL_WHILE_DRIVE_IS_ACTIVE,
    }
    
    enum DMACommands
    {
        DEVICE_CLEAR,
        INITIALIZE,
        RECEIVER_START,
        RECEIVER_CONTINUE,
        TRANSMITTER_START,
        DUMP_DATA_MODULE,
        DUMP_REGISTERS,
        LOAD_REGISTERS
    }
    
    public enum ControllerType
    {
        BIG_DISC_CONTR,
        ECC_DISC_CONTR,
        SMD_10MHZ_CONTR,
        SMD_15MHZ_CONTR,
    }
}
