using Emulated.Utilities.ND.FileSystem.FSElement;

namespace Emulated.Utilities.FileSystems.FileInfo.File
{

    /// <summary>
    /// A FileInfoBase object represents an NDFile object metadata
    /// </summary>
    public class FileInfoND(string fileName, long fileSize, DateTime fileDate, bool isDirectory) : FileInfoBase(fileName, fileSize, fileDate, isDirectory)
    {
        public ObjectEntry FileObjectEntry { get; internal set; }

        /// <summary>
        /// Reads 0 when no object entry is attached.
        /// </summary>
        public uint PagesInFile
        {
            get
            {
                if (FileObjectEntry == null)
                    return 0;
                return FileObjectEntry.PagesInFile;
            }
        }

        internal void SetObjectEntry(ObjectEntry fe) 
        {
            FileObjectEntry = fe;
        }

        /// <summary>
        /// Return a string representation of the entire filename entry
        /// </summary>
        /// <returns>A string representation of the object</returns>
        public override string ToString()
        {
            if (IsDirectory)
            {
                return "(" + FileName + ")";
            }
            // Unlike the base class, long names are not cut, so the columns shift for names over
            // 21 characters.
            var fn = FileName.PadRight(21, ' ');
            var sz = $"{FileSize,9}" + " bytes";
            return $"{fn} {sz} {FileDate.ToShortDateString()} {FileDate.ToShortTimeString()}";
        }
    }
}
