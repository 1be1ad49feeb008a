/*
 * Keeps a file's name, size, date and directory flag, and formats them as one listing line.
 */
using Emulated.Utilities.ND.FileSystem.FSElement;

namespace Emulated.Utilities.FileSystems.FileInfo.File;

public class FileInfoBase
{
    public string FileName { get; }
    public long FileSize { get; }
    public DateTime FileDate { get; }
    public bool IsDirectory { get; set; }

    public FileInfoBase(string fileName, long fileSize, DateTime fileDate, bool isDirectory = false)
    {
        FileName = fileName;
        FileSize = fileSize;
        FileDate = fileDate;
        IsDirectory = isDirectory;
    }

    /// <summary>
    /// Return a string repsresentation of the entire file entry
    /// </summary>
    /// <returns>A string representation of the object</returns>
    public override string ToString()
    {
        if (IsDirectory)
        {
            return "("+FileName+")";
        }
        // Files get a fixed-width line: the name is cut or padded to exactly 20 characters, the
        // size is right-aligned in 9 columns, then the short date and time follow; directories are
        // only the name in parentheses.
        var sn = $"{FileSize,9}";
        var n = FileName.Length;
        if (n > 20)
        {
            n = 20;
        }
        var f = FileName[..n];
        return $"{f.PadRight(20)} {sn} bytes {FileDate.ToShortDateString()} {FileDate.ToShortTimeString()} ";
    }
}
