/// <summary>
/// Status register bits, one per flag from bit 7 down to bit 0, so several conditions can be
/// combined with OR.
/// </summary>
public enum StatusForType23Commands
{
    NOT_READY =              0b10000000,
    WRITE_PROTECTED =       0b01000000,
    RECORDTYPE_WRITEFAULT = 0b00100000,
    RECORD_NOT_FOUND =      0b00010000,
    CRC_ERROR =             0b00001000,
    LOST_DATA =             0b00000100,
    DATA_REQUEST =          0b00000010,
    BUSY =                  0b00000001
}
