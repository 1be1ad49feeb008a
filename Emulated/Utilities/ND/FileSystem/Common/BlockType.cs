/*
 * Kinds of block that a file system image can hold.
 */
namespace Emulated.Utilities.ND.FileSystem.Common;

public enum BlockType
{
    Unknown = 0,
    IndexBlock,
    MasterBlock,
    ObjectFile,
    UserFile,
    Data
}
