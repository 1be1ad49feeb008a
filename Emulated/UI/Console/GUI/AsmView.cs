/*
 * Shows the CPU disassembly as a list and keeps the row for the current PC selected. UpdateUI
 * caches a disassembly that starts at the PC and regenerates it only when the PC is not a cached
 * address, is 0, or the list is empty. The row is found by walking the cached dictionary in the
 * same order its values were copied into the list. While Enabled is false, UpdateUI does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Gui;
using Terminal;
using Emulated.Debugger;

namespace Emulated.UI.Console.GUI
{
    public class AsmView : ListView
    {
        CommandParser parser;
        /// <summary>
        /// Maps address to text. lstAsms holds the same text in enumeration order and is the view's
        /// data source, so it is cleared and refilled in place rather than replaced.
        /// </summary>
        Dictionary<uint, string> dissasembledCode = new Dictionary<uint, string>();
        List<string> lstAsms = new List<string>();

        bool isEnabled = false;
        public bool Enabled { get { return isEnabled; } set { isEnabled = value; } }

        public AsmView( CommandParser parser)
        {
            this.parser = parser;
            SetSource(lstAsms);
            AllowsMultipleSelection = false;
            AllowsMarking = false;

        }

        public void UpdateUI(uint pc)
        {
            if (isEnabled)
            {
                bool fRefresh = false;

                if (!dissasembledCode.ContainsKey(pc))
                {
                    fRefresh = true;
                }
                if (pc == 0 || lstAsms.Count == 0)
                    fRefresh = true;

                if (fRefresh)
                {
                    uint start = pc;
                    // Disassembles 2000 bytes past the PC; for example, pc 0x1000 covers up to
                    // 0x17D0.
                    uint end = pc + 2000;

                    lstAsms.Clear();
                    dissasembledCode = parser.machine.cpu.Disassemble(start, end);

                    lstAsms.AddRange(dissasembledCode.Values);

                }

                // If no key equals pc, idx ends equal to the entry count and is clamped below to
                // the last row.
                int idx = 0;
                foreach (KeyValuePair<uint, string> kvp in dissasembledCode)
                {
                    if (kvp.Key == pc)
                    {
                        break;
                    }
                    idx++;

                }

                // Errors from selecting, scrolling or focusing are swallowed, so UpdateUI does not
                // throw to its caller.
                try
                {
                    if (idx >= lstAsms.Count)
                        idx = lstAsms.Count - 1;
                    this.SelectedItem = idx;
                    SetNeedsDisplay();
                    Move(1, idx - 1);
                    SetFocus();

                } catch(Exception)
                {
                }
            }
        }
    }
}
