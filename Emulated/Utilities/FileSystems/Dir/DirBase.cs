using System.Collections;
using Emulated.Utilities.FileSystems.FileInfo.File;

namespace Emulated.Utilities.FileSystems.Dir
{

    /// <summary>
    /// The DirBase class represents common operations needed to work with NDFS disk containers
    /// </summary>    
    public abstract class DirBase : IDisposable
    {
        public enum DirType
        {
            UNKNOWN,
            NATIVE,
            NDFS
        }
        public DirType DirectoryType { get; internal set; } = DirType.UNKNOWN;
        public string DirectoryName { get; set; } = null;
        public string ErrorMsg { get; internal set; }
        public string CurrentDirectory { get; internal set; }

        public List<FileInfoBase> _files = [];

        // IEnumerable
        public IList Files { get { return _files; } }
        public int SelectedItem { get; set; } = 0;

        /// <summary>
        /// Return the selected file  NDFileEntry object
        /// </summary>
        /// <returns>A FileInfoBase object</returns>
        public FileInfoBase GetSelectedFile()
        {
            return (FileInfoBase)Files[SelectedItem];
        }

        /// <summary>
        /// These base versions do nothing and return false; derived directory types override them.
        /// </summary>
        public virtual bool AttachNativeImage(string imageFileName)
        {
            return false;
        }

        /// <summary>
        /// Opens file system directory given a path, adding it to the Dir stack.
        /// </summary>
        /// <param name="path">The path of the directory to enter into.</param>
        public virtual bool PushDirectory(string path)
        {
            return false;
        }

        /// <summary>
        /// Closes the current file system directory
        /// </summary>
        public virtual bool PopDirectory()
        {
            return false;
        }

        /// <summary>
        /// Updates the cached directory information
        /// </summary>
        public virtual bool UpdateCachedFileInfo()
        {
            return false;
        }


        /// <summary>
        /// After this, Files is null, so the object must not be used again.
        /// </summary>
        public virtual void Dispose()
        {
            _files.Clear();
            _files = null;
        }
    }
}
