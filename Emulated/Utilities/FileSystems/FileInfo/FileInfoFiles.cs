// A FileInfoFiles object holds a list of file metadata objects.
namespace Emulated.Utilities.FileSystems.FileInfo
{
    /// <summary>
    /// Every IList member forwards to the private list, so ordering, duplicates, null items and
    /// out-of-range errors behave as in List&lt;T&gt;; IsReadOnly is always false.
    /// </summary>
    internal class FileInfoFiles : IList<File.FileInfoBase>
    {
        private readonly List<File.FileInfoBase> files = [];

        /// <summary>
        /// The setter only replaces an existing slot; an index of Count or more throws rather than
        /// appending.
        /// </summary>
        public File.FileInfoBase this[int index] { get => files[index]; set => files[index] = value; }

        public int Count => files.Count;

        public bool IsReadOnly => false;

        public void Add(File.FileInfoBase item)
        {
            files.Add(item);
        }

        public void Clear()
        {
            files.Clear();
        }

        /// <summary>
        /// Contains, IndexOf and Remove use default reference equality, because FileInfoBase does
        /// not override Equals, so they match the same instance and not an entry with an equal
        /// name.
        /// </summary>
        public bool Contains(File.FileInfoBase item)
        {
            return files.Contains(item);
        }

        public void CopyTo(File.FileInfoBase[] array, int arrayIndex)
        {
            files.CopyTo(array, arrayIndex);
        }

        public IEnumerator<File.FileInfoBase> GetEnumerator()
        {
            return files.GetEnumerator();
        }

        public int IndexOf(File.FileInfoBase item)
        {
            return files.IndexOf(item);
        }

        public void Insert(int index, File.FileInfoBase item)
        {
            files.Insert(index, item);
        }

        public bool Remove(File.FileInfoBase item)
        {
            return files.Remove(item);
        }

        public void RemoveAt(int index)
        {
            files.RemoveAt(index);
        }

        /// <summary>
        /// Non-generic enumeration reuses the generic enumerator, so both walk the same list.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {        
            return GetEnumerator();      
        }
    }

}
