/*
 * Shows a floppy catalogue, read from floppies.json in the application's base directory, as a
 * searchable list. The full list stays in all_floppy_list. DoSearch builds a filtered list sorted
 * by name, and UpdateVisualList rewrites the displayed strings and the title with counts. Content
 * and URL lookups use the list position, which follows the filtered list's order.
 */
using Emulated.UI.Console.FileSelectorGui.Model;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Terminal.Gui;

namespace Emulated.UI.Console.FileSelectorGui
{
    class FilesViewComponent : ListView
    {
        private FloppyStorage floppies = new FloppyStorage();

        Model.Floppy floppy;
        public IList<Model.Floppy> all_floppy_list;
        public IList<Model.Floppy> filtered_floppy_list;
        /// <summary>
        /// The one collection handed to SetSource; it is cleared and refilled in place, so the view
        /// keeps showing the same object.
        /// </summary>
        Collection<string> floppy_description;


        public FilesViewComponent()
        {
            readFileInfo();
        }

        public string GetContent()
        {
            int index = SelectedItem;
            // An index past the filtered list, as when a search finds nothing, gives an empty
            // string.
            if (index < filtered_floppy_list.Count)
            {
                return filtered_floppy_list[index].DirectoryContent;
            }
            return "";
        }

        internal string GetSelectedFileUrl()
        {
            int index = SelectedItem;
            if (index < filtered_floppy_list.Count)
            {
                return filtered_floppy_list[index].Url;
            }
            return "";
        }

        internal void DoSearch(string searchterm="" )
        {
            int selectedList = SelectedItem;

            if (String.IsNullOrEmpty(searchterm))
            {
                
                filtered_floppy_list = all_floppy_list.OrderBy(e => e.Name).ToList();
            }
            else
            {
                // Matching uses string.Contains, so it is case-sensitive.
                filtered_floppy_list = all_floppy_list.Where(e => e.Name.Contains(searchterm)).OrderBy(e => e.Name).ToList();
            }
            UpdateVisualList();

            // The selection is kept unless it now falls past the end; e.g. with item 5 selected
            // and 3 matches, it goes back to 0.
            if (selectedList >= filtered_floppy_list.Count)
            {
                SelectedItem = 0;
            }
        }
        void UpdateVisualList()
        {
            floppy_description.Clear();
            foreach (var item in filtered_floppy_list)
            {
                // Names are padded to 18 characters so references line up; longer names push their
                // reference to the right.
                floppy_description.Add(item.Name.PadRight(18) + "  " + item.Reference);
            }
            // The title reads e.g. "Files (3 / 10)" while filtered and "Files (10)" otherwise.
            if (filtered_floppy_list.Count != all_floppy_list.Count)
            {
                Text = $"Files ({filtered_floppy_list.Count} / {all_floppy_list.Count})";
            }
            else
            {
                Text = $"Files ({all_floppy_list.Count})";
            }
        }
        void readFileInfo()
        {
            string jsonString = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "floppies.json"));
            all_floppy_list = JsonConvert.DeserializeObject<List<Floppy>>(jsonString);

            // The collection must exist before DoSearch runs, because its UpdateVisualList clears
            // it.
            floppy_description = new Collection<string>();

            DoSearch("");
            this.SetSource(floppy_description);

            SelectedItem = 0;
        }

    }

}
