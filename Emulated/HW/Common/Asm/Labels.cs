/*
 * Keeps a list of label and address pairs. Lookup scans the list in order and returns the first
 * match, or 0xFFFF when the label is absent. Adding never checks for an existing entry, so a
 * repeated label keeps resolving to its earliest address.
 */
using System.Collections.Generic;

namespace Emulated.HW.Common.Asm
{
    class LabelDefinition
    {
        public string Label;
        public ushort Address;
    }

    public class Labels
    {
        public static readonly ushort UNDEFINED = 0xFFFF;

        private List<LabelDefinition> _labels = new List<LabelDefinition>();

        internal ushort mapLabelToAddress(string label)
        {
            foreach (LabelDefinition ld in _labels)
            {
                if (ld.Label == label)
                    return ld.Address;
            }
            return UNDEFINED;
        }

        internal void addLabelAndAddress(string label, ushort address)
        {
            LabelDefinition ld = new LabelDefinition();
            ld.Label = label;
            ld.Address = address;
            _labels.Add(ld);
        }
    }
}
