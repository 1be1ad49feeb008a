namespace Emulated.Utilities.FileSystems.FileInfo.File;

/// <summary>
/// A FileInfoBase object repsresents native disk file metadata
/// </summary>
internal class FileInfoNative(string fileName, long fileSize, DateTime fileDate, bool isDirectory) : FileInfoBase(fileName, fileSize, fileDate, isDirectory)
{
}
