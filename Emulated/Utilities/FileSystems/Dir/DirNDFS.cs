/*
 * Presents a NordFileSystem disk image as a two-level browsable directory. Attaching an image
 * loads it into fs, resets to the root and rebuilds the cached listing. At the root each user in
 * the image's user file is an entry, and pushing into a user lists the object files whose user
 * name matches. GetDirectoryDescription fills ImageDescription and DirectoryName from the master
 * block, and PushDirectory and PopDirectory move between the two levels while saving and restoring
 * the selected index.
 */
using Emulated.Lib;
using Emulated.Utilities.FileSystems.FileInfo.File;
using Emulated.Utilities.ND.FileSystem;
using Emulated.Utilities.ND.FileSystem.FSElement;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Metadata.Ecma335;
using System.Text;

namespace Emulated.Utilities.FileSystems.Dir
{
    public class DirNDFS : DirBase
    {
        /// <summary>
        /// Owns the loaded image. Dispose leaves it null, while CloseImgFile swaps in a fresh empty
        /// instance so later calls still find an object.
        /// </summary>
        public NordFileSystem fs { get; internal set; } = new NordFileSystem();
        public string ImageDescription { get; private set; }
        /// <summary>
        /// Root-level selection remembered by PushDirectory and restored by PopDirectory, so
        /// leaving a user returns the cursor to that user's row.
        /// </summary>
        internal int SavedSelectedItem = 0;

        public DirNDFS() : base()
        {
            DirectoryType = DirType.NDFS;
        }

        public override void Dispose()
        {
            this.fs.Dispose();
            this.fs = null;
            this.ImageDescription = string.Empty;
            base.Dispose();
        }

        public void CloseImgFile()
        {
            this.fs.Dispose();
            this.fs = new NordFileSystem();
        }

        /// <summary>
        /// Builds a fixed-width text summary of the master block, and the image size line appears
        /// only when the size is positive. Any exception while reading the master block sets the
        /// name to $ERROR$ and the description to the message.
        /// </summary>
        internal void GetDirectoryDescription()
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                this.DirectoryName = this.fs.Dir.MasterBlock.DirectoryName;
                sb.AppendLine($"Directory name            : {this.fs.Dir.MasterBlock.DirectoryName}");

                if (this.fs.Dir.MasterBlock.ImageSize > 0)
                {
                    sb.AppendLine($"Filesystem image size     : {Numeric.Num2Str(this.fs.Dir.MasterBlock.ImageSize, 4)}pages");
                }

                var pointer = this.fs.Dir.MasterBlock.ObjectFile.IndexPointer;
                // Block IDs are shown as four hex digits followed by the pointer type.
                sb.AppendLine($"Object file index pointer : {Numeric.Num2Str(pointer.BlockID, 4, Numeric.NumericPresentation.Hex, true)} ({pointer.Type})");

                pointer = this.fs.Dir.MasterBlock.UserFile.IndexPointer;
                sb.AppendLine($"User file index pointer   : {Numeric.Num2Str(pointer.BlockID, 4, Numeric.NumericPresentation.Hex, true)} ({pointer.Type})");

                pointer = this.fs.Dir.MasterBlock.BitFile.IndexPointer;
                sb.AppendLine($"Bit file pointer          : {Numeric.Num2Str(pointer.BlockID, 4, Numeric.NumericPresentation.Hex, true)} ({pointer.Type})");

                sb.AppendLine($"No. of unreserved pages   : {Numeric.Num2Str(this.fs.Dir.MasterBlock.UnreservedPages, 4)}");
                sb.AppendLine();
                sb.AppendLine($"Directory size            : {Numeric.Num2Str(this.fs.Dir.MasterBlock.DirectorySize, 4)}pages");
                sb.AppendLine($"Bit file size             : {Numeric.Num2Str(this.fs.Dir.MasterBlock.BitFile.BitBlocks, 4)}pages");
                sb.AppendLine($"Bitfile reports used pages: {Numeric.Num2Str(this.fs.Dir.MasterBlock.BitFile.CalcUsedPages(), 4)}");

                this.ImageDescription = sb.ToString();
            }
            catch (Exception e)
            {
                this.DirectoryName = "$ERROR$";
                this.ImageDescription = "Error: " + e.Message;
            }
        }

        /// <summary>
        /// Appends one folder entry per user, named by the trimmed user name, with zero size and no
        /// date. It does not clear _files, so UpdateDirInfo clears first.
        /// </summary>
        internal void UpdateUserInfo()
        {
            if (fs.Dir.MasterBlock.UserFile.userEntries.Count > 0)
            {
                foreach (UserEntry entry in fs.Dir.MasterBlock.UserFile.userEntries.Values)
                {
                    FileInfoND fileInfo = new FileInfoND(entry.UserName.Trim(), 0, DateTime.MinValue, true);
                    _files.Add(fileInfo);
                }
            }
        }

        /// <summary>
        /// Lists a user's objects after a leading .. entry. Each is named object:type, for example
        /// NAME and TYPE give NAME:TYPE, and carries its ObjectEntry so the selection can later be
        /// read back.
        /// </summary>
        private void UpdateFileInfo()
        {
            _files.Add(new FileInfoBase("..", 0, DateTime.MinValue, true));

            if (fs.Dir.MasterBlock.ObjectFile.objectFiles.Count > 0)
            {
                foreach (ObjectEntry entry in fs.Dir.MasterBlock.ObjectFile.objectFiles.Values)
                {
                    // Only objects whose owner equals the current user name are shown; an empty
                    // current directory would let every object through.
                    if (String.IsNullOrEmpty(this.CurrentDirectory) || entry.UserName == this.CurrentDirectory)
                    {
                        // Creation dates are stored in the ND date encoding and converted by
                        // DateHelper.FromNDDate.
                        FileInfoND fileInfo = new FileInfoND($"{entry.ObjectName}:{entry.Type}", entry.BytesInFile, Lib.DateHelper.FromNDDate((int)entry.DateCreated), false);
                        fileInfo.SetObjectEntry(entry);

                        _files.Add(fileInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes the description and directory name first, then the listing, and returns the
        /// base implementation's result.
        /// </summary>
        public override bool UpdateCachedFileInfo()
        {
            GetDirectoryDescription();
            UpdateDirInfo();
            return base.UpdateCachedFileInfo();
        }

        /// <summary>
        /// Chooses the level by CurrentDirectory: empty means the root user list, and anything else
        /// means a user's objects. Errors are kept in ErrorMsg and leave whatever entries were
        /// added before the failure.
        /// </summary>
        public void UpdateDirInfo()
        {
            try
            {
                _files.Clear();

                if (String.IsNullOrEmpty(this.CurrentDirectory))
                {
                    UpdateUserInfo();
                }
                else
                {
                    UpdateFileInfo();
                }
            }
            catch (Exception ex)
            {
                ErrorMsg = ex.Message;
            }
        }

        /// <summary>
        /// Returns the selected object's bytes from its ObjectEntry, or null when the selected row
        /// is not a FileInfoND, such as the .. entry.
        /// </summary>
        public Stream GetSelectedFileBytes()
        {
            FileInfoBase selected = (FileInfoBase)Files[SelectedItem];

            if (selected is FileInfoND)
            {
                return ((FileInfoND)selected).FileObjectEntry.GetFileBytes();
            }

            return null;
        }

        /// <summary>
        /// Same selection rule as GetSelectedFileBytes, but returns the entry itself rather than
        /// its contents.
        /// </summary>
        public ObjectEntry GetSelectedFileAsObjectEntry()
        {
            FileInfoBase selected = (FileInfoBase)Files[SelectedItem];

            if (selected is FileInfoND)
            {
                return ((FileInfoND)selected).FileObjectEntry;
            }

            return null;
        }

        /// <summary>
        /// Names the directory [NO FILE] until the image loads. The current directory is reset to
        /// the root whether or not loading succeeds, and the listing is rebuilt only on success.
        /// Exceptions return false with the message in ErrorMsg.
        /// </summary>
        public override bool AttachNativeImage(string path)
        {
            try
            {
                this.DirectoryName = "[NO FILE]";

                bool rv = fs.InitializeFromFile(path);

                this.CurrentDirectory = "";

                if (rv)
                {
                    UpdateCachedFileInfo();
                }

                return rv;
            }
            catch (Exception ex)
            {
                ErrorMsg = ex.Message;
                return (false);
            }
        }

        /// <summary>
        /// Joins the image's directory name and the user with a colon, so DIR and USER give
        /// DIR:USER; with no path only the directory name is used.
        /// </summary>
        internal void UpdateDirectoryName(string path = "")
        {
            var dirname = this.fs.Dir.MasterBlock.DirectoryName;

            if (!string.IsNullOrEmpty(path))
            {
                this.DirectoryName = dirname + ":" + path;
            }
            else
            {
                this.DirectoryName = dirname;
            }
        }

        /// <summary>
        /// Only one level deep: this succeeds only from the root, saving the root selection and
        /// starting at the first row inside the user.
        /// </summary>
        public override bool PushDirectory(string path)
        {
            if (string.IsNullOrEmpty(this.CurrentDirectory))
            {
                SavedSelectedItem = SelectedItem;
                SelectedItem = 0;
                this.CurrentDirectory = path;
                UpdateDirectoryName(path);
                UpdateDirInfo();
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Fails if already at the root. Otherwise it returns to the root and rebuilds the user
        /// list before restoring the saved selection, so the index points into the new list.
        /// </summary>
        public override bool PopDirectory()
        {
            if (string.IsNullOrEmpty(this.CurrentDirectory))
            {
                return (false);
            }

            this.CurrentDirectory = "";
            UpdateDirectoryName();
            UpdateDirInfo();

            SelectedItem = SavedSelectedItem;
            SavedSelectedItem = 0;

            return true;
        }
    }
}
