/*
 * Data types for the floppy catalogue. Floppy holds one entry as read from JSON, FloppyStorage
 * keeps entries in memory and returns sorted or filtered views of them, and FloppyFile describes
 * one file with its size, type and checksum.
 */
using Emulated.UI.Console.FileSelectorGui.Model;
using Newtonsoft.Json;
using System.Reflection.Emit;
using Terminal.Gui;

namespace Emulated.UI.Console.FileSelectorGui.Model
{
    public class Floppy
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Reference { get; set; }
        public string Md5 { get; set; }
        public string Url { get; set; }
        public string DirectoryContent { get; set; }
        /// <summary>
        /// ProductId, CategoryId, ManualId and ProgramDescriptionId are nullable, so a JSON null or
        /// a missing value leaves them null rather than 0.
        /// </summary>
        public int? ProductId { get; set; }
        public int? CategoryId { get; set; }
        public string PisheetUrl { get; set; }
        public int? ManualId { get; set; }
        public string ArticleUrl { get; set; }
        public int? ProgramDescriptionId { get; set; }
    }

    public class FloppyStorage
    {
        private List<Floppy> floppies = new List<Floppy>();


        public void AddFloppy(Floppy floppy)
        {
            floppies.Add(floppy);
        }
        /// <summary>
        /// Both queries are deferred, so they read the list when enumerated and include floppies
        /// added after the call.
        /// </summary>
        public IEnumerable<Floppy> GetSortedFloppies(Func<Floppy, IComparable> keySelector)
        {
            return floppies.OrderBy(keySelector);
        }
        public IEnumerable<Floppy> GetFilteredFloppies(Func<Floppy, bool> filter)
        {
            return floppies.Where(filter);
        }
    }

    public class FloppyFile
    {
        public int Id { get; set; }
        public int FloppyId { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string Type { get; set; }
        public int Size { get; set; }
        public string Md5 { get; set; }
        public bool? DataValidated { get; set; }
        public DateTime? DateCreated { get; set; }
        public int EntryId { get; set; }
    }
}
