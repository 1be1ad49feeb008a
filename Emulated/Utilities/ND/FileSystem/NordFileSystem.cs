using Emulated.Lib;
using Emulated.Utilities.ND.FileSystem.FSElement;
using Emulated.Utilities.ND.FileSystem.FSObject;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Emulated.Utilities.ND.FileSystem
{
    /// <summary>
    /// The directory of a SINTRAN III file-system image: its master block, which holds the object,
    /// user and bit files.
    /// </summary>
    public class NordDirectory
    {
        public MasterBlock MasterBlock { get; internal set; } = new MasterBlock();
    }

    /// <summary>
    /// A SINTRAN III file system read from an image file of 2048-byte big-endian pages (the DIR
    /// command and the NDFS directory view).
    /// </summary>
    public class NordFileSystem : IDisposable
    {
        private Stream? _stream;

        public NordDirectory Dir { get; private set; } = new NordDirectory();

        /// <summary>
        /// Opens the image and reads its master block with the user, object and bit files. Returns
        /// false when the file is missing or the directory cannot be read.
        /// </summary>
        public bool InitializeFromFile(string path)
        {
            CloseImage();
            if (!File.Exists(path))
            {
                Logger.Dbg($"No such image file {path}", Logger.LogLevel.Error);
                return false;
            }
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Dir.MasterBlock.Initialize(_stream);
        }

        /// <summary>
        /// Returns the bytes of the object named NAME:TYPE (or NAME.TYPE, or NAME alone for the first
        /// object of that name) in the image, or null when the image or the object is not there.
        /// </summary>
        public Stream? ReadNordFile(string imageFile, string objectName)
        {
            if (!InitializeFromFile(imageFile))
                return null;

            string wanted = objectName.Trim().Replace('.', ':');
            ObjectEntry? entry = Dir.MasterBlock.ObjectFile.objectFiles.Values.FirstOrDefault(e =>
                string.Equals($"{e.ObjectName}:{e.Type}", wanted, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.ObjectName, wanted, StringComparison.OrdinalIgnoreCase));
            return entry?.GetFileBytes();
        }

        /// <summary>
        /// The directory as text: the master block, the users and every object with its owner.
        /// </summary>
        public string DumpContents()
        {
            MasterBlock mb = Dir.MasterBlock;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Directory name            : {mb.DirectoryName}");
            sb.AppendLine($"Filesystem image size     : {mb.ImageSize} pages");
            sb.AppendLine($"Object file index pointer : {mb.ObjectFile.IndexPointer}");
            sb.AppendLine($"User file index pointer   : {mb.UserFile.IndexPointer}");
            sb.AppendLine($"Bit file pointer          : {mb.BitFile.IndexPointer}");
            sb.AppendLine($"No. of unreserved pages   : {mb.UnreservedPages}");
            sb.AppendLine($"Directory size            : {mb.DirectorySize} pages");
            sb.AppendLine($"Bitfile reports used pages: {mb.BitFile.CalcUsedPages()}");
            sb.AppendLine();
            sb.AppendLine("Users:");
            foreach (UserEntry user in mb.UserFile.userEntries.Values.OrderBy(u => u.UserIndex))
            {
                sb.AppendLine($"  {user.UserIndex,3} {user.UserName,-16} reserved {user.PagesReserved,6} used {user.PagesUsed,6}");
            }
            sb.AppendLine();
            sb.AppendLine("Files:");
            foreach (ObjectEntry file in mb.ObjectFile.objectFiles.Values.OrderBy(f => f.ObjectIndexOfThisObjectEntry))
            {
                string name = $"({file.UserName}){file.ObjectName}:{file.Type}";
                sb.AppendLine($"  {name,-40} {file.FileTypeAsText,-4} {file.BytesInFile,8} bytes {file.PagesInFile,6} pages {DateHelper.FromNDDate((int)file.DateCreated):yyyy-MM-dd}");
            }
            return sb.ToString();
        }

        private void CloseImage()
        {
            Dir.MasterBlock.Dispose();
            Dir = new NordDirectory();
            _stream?.Dispose();
            _stream = null;
        }

        public void Dispose()
        {
            CloseImage();
            GC.SuppressFinalize(this);
        }
    }
}
