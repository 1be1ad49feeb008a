/*
 * Browses the host file system by following the process working directory. PushDirectory resolves
 * a name against CurrentDirectory, makes it the process working directory and copies the resolved
 * path back. UpdateCachedFileInfo then lists the working directory as a .. entry, its files and
 * its subfolders. The create, rename and delete helpers report outcomes through ErrorMsg, and all
 * except DeleteFile refresh the cached listing after a successful change.
 */
using Emulated.Lib;
using Emulated.Utilities.FileSystems.FileInfo.File;

namespace Emulated.Utilities.FileSystems.Dir
{
    public class DirNative : DirBase
    {

        public DirNative() : base()
        {
            DirectoryType = DirType.NATIVE;
        }

        /// <summary>
        /// Treats a path that contains a drive separator such as C:\ or starts with / as absolute
        /// and uses it unchanged. Anything else is appended to CurrentDirectory with a slash, so
        /// /home/u and docs give /home/u/docs.
        /// </summary>
        private string ConCatDirNames(string path)
        {
            string fullName;

            if (path.Contains(":\\") || path.StartsWith("/"))
            {
                fullName = path;
            }
            else
            {
                fullName = this.CurrentDirectory + "/" + path;
            }

            return fullName;
        }

        /// <summary>
        /// Refuses when the name already exists as a folder or a file. On success ErrorMsg carries
        /// a confirmation message rather than an error, and the listing is refreshed.
        /// </summary>
        public bool CreateDirectory(string path)
        {
            string fullName = ConCatDirNames(path);

            if (Directory.Exists(fullName))
            {
                ErrorMsg = "Directory '" + fullName + "' already exist";
                return (false);
            }

            if (File.Exists(fullName))
            {
                ErrorMsg = "'" + fullName + "' already exist as a file";
                return (false);
            }

            try
            {
                DirectoryInfo dir = Directory.CreateDirectory(fullName);
                ErrorMsg = "Created directory '" + dir.FullName + "'";
                UpdateCachedFileInfo();
                return (true);
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message;
            }
            return false;
        }

        /// <summary>
        /// FileMode.CreateNew makes the open fail if the file appears after the existence check, so
        /// an existing file is never overwritten. The File API resolves a relative path against the
        /// process working directory.
        /// </summary>
        public bool CreateFile(string path, byte[] buffer)
        {
            ConCatDirNames(path);

            if (File.Exists(path))
            {
                ErrorMsg = "'" + path + "' already exist";
                return (false);
            }

            try
            {
                FileStream stream = File.Open(path, FileMode.CreateNew);

                stream.Write(buffer, 0, buffer.Length);
                stream.Flush();

                stream.Close();
                stream.Dispose();
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message;
                return (false);
            }

            ErrorMsg = "Created file '" + path + "'";
            UpdateCachedFileInfo();

            return (true);
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// The process working directory is changed first and CurrentDirectory is then read back
        /// from it, so it holds the full resolved path. Returns false when the folder does not
        /// exist or cannot be entered.
        /// </summary>
        public override bool PushDirectory(string path)
        {
            string fullName;

            if (path.Contains(":\\") || path.StartsWith("/"))
            {
                fullName = path;
            }
            else
            {
                fullName = this.CurrentDirectory + "/" + path;
            }

            if (Directory.Exists(fullName))
            {
                try
                {
                    Directory.SetCurrentDirectory(fullName);
                    this.CurrentDirectory = Directory.GetCurrentDirectory();
                    this.DirectoryName = this.CurrentDirectory;
                    UpdateCachedFileInfo();
                }
                catch (Exception)
                {
                    return (false);
                }
                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Lists the process working directory rather than CurrentDirectory; the two agree after
        /// PushDirectory. The .. entry is left out at a root such as / or C:\, where
        /// GetDirectoryRoot returns the directory itself.
        /// </summary>
        public override bool UpdateCachedFileInfo()
        {
            try
            {
                _files.Clear();

                string? parentDir = Directory.GetDirectoryRoot(this.CurrentDirectory);

                if ((parentDir != null) && (parentDir != this.CurrentDirectory))
                {
                    _files.Add(new FileInfoBase("..", 0, DateTime.MinValue, true));
                }

                // Files are added before folders. GetFiles returns full paths, so Path.Combine
                // yields the name unchanged and GetFileName reduces it to the display name.
                foreach (string name in Directory.GetFiles(Directory.GetCurrentDirectory()))
                {
                    long bytes = 0;
                    string path = Path.Combine(System.IO.Directory.GetCurrentDirectory(), name);
                    DateTime date = DateTime.MinValue;

                    // A file removed between enumeration and this check is still listed, with zero
                    // size and no date.
                    if (File.Exists(path))
                    {
                        System.IO.FileInfo info = new System.IO.FileInfo(path);
                        bytes = info.Length;
                        date = info.CreationTime;
                    }

                    string shortName = Path.GetFileName(name);
                    _files.Add(new FileInfoBase(shortName, bytes, date, false));
                }

                foreach (string name in Directory.GetDirectories(Directory.GetCurrentDirectory()))
                {
                    string shortName = Path.GetFileName(name);
                    _files.Add(new FileInfoBase(shortName, 0, DateTime.MinValue, true));
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (IOException)
            {
            }
            // Access, missing-folder and I/O errors end the listing early and keep the entries
            // gathered so far; the result is true in every case.
            return (true);
        }

        /// <summary>
        /// Resolves the source through ConCatDirNames. It fails with a message when the source
        /// exists as neither folder nor file, or when the new name already exists.
        /// </summary>
        public bool RenameFile(string orgName,string newDirName)
        {
            string fullOrgName=ConCatDirNames(orgName);
            string fullNewName=ConCatDirNames(newDirName);

            if (Directory.Exists(fullOrgName) || File.Exists(fullOrgName))
            {
                if (Directory.Exists(newDirName))
                {
                    ErrorMsg = $"Directory '{newDirName}' already exist";
                    return (false);
                }

                if (File.Exists(newDirName))
                {
                    ErrorMsg = $"'{newDirName}' already exist as a file";
                    return (false);
                }
                try
                {
                    // Directories are moved with Directory.Move and files with File.Move.
                    if (Directory.Exists(fullOrgName))
                    {
                        Directory.Move(fullOrgName, fullNewName);
                    }
                    else
                    {
                        File.Move(fullOrgName, fullNewName);
                    }
                    UpdateCachedFileInfo();
                    return (true);
                }
                catch (Exception e)
                {
                    ErrorMsg = e.Message;
                }
            }
            else
            {
                ErrorMsg = $"Directory/File '{fullOrgName}' doesnt exist!!!??";
            }
            return false;
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so a missing name still returns
        /// true. The cached listing is not refreshed here.
        /// </summary>
        public bool DeleteFile(string fileName)
        {
            try
            {
                File.Delete(fileName);
                return true;
            }
            catch (Exception e)
            {
                ErrorMsg = e.Message;
            }

            return false;
        }
    }
}
