/*
 * Bit flags describing file types; one value can combine several of them.
 */
namespace Emulated.Utilities.ND.FileSystem.FSElement;

[Flags]
public enum FileTypes : ushort
{
    TerminalFile = 1 << 0,
    PeripheralFile = 1 << 1,
    SpoolingFile = 1 << 2,
    IndexedFile = 1 << 3,
    ContiguousFile = 1 << 4,
    AllocatedFile = 1 << 5,
    MagneticTapeFile = 1 << 6,
    LibraryFile = 1 << 7,

}
