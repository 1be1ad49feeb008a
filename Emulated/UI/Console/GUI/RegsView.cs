/*
 * Shows a CPU's program counter, flags and registers as padded text labels in a frame, one row
 * each. The constructor reads the register table once and creates one label per entry, in the
 * dictionary's value order. UpdateUI later re-reads the table and rewrites those labels by
 * position, so the table must keep the same count and order between calls. registerAsText picks
 * each line's format from the register's size and presentation.
 */
using Emulated.HW.Common.CPU;
using Emulated.Lib;
using NStack;
using Terminal.Gui;

namespace Emulated.UI.Console.GUI
{
    public class RegsView : FrameView
    {
        CpuBase cpuRef;
        /// <summary>
        /// Indexed in the same order as the register dictionary's values.
        /// </summary>
        Label[] regLines;
        Label pcl;
        Label flagl;

        /// <summary>
        /// Names are padded to six characters so the bracketed values line up in one column.
        /// </summary>
        const int regNameSize = 6;
        public RegsView(CpuBase cpu)
        {
            cpuRef = cpu;

            RegisterInfo ri = cpuRef.CpuRegisters.GetRegisterInfo();

            Title = "Registers";

            int curRow = 0;
            pcl = new Label(new Rect(1, curRow++, 20, 1), pcAsText(cpu.CpuRegisters.PC), false);
            flagl = new Label(new Rect(1, curRow++, 20, 1), flagAsText(ri), false);
            // Leaves one blank row between the flag line and the register list.
            curRow++;

            regLines = new Label[ri.Registers.Count];
            int i = 0;
            foreach (RegisterDetail rd in ri.Registers.Values)
            {
                // A zero-size entry gets an empty label, which keeps its row as a spacer.
                if (rd.registerSize == 0)
                    regLines[i] = new Label(new Rect(1, curRow++, 20, 1), "", false);
                else
                    regLines[i] = new Label(new Rect(1, curRow++, 20, 1), registerAsText(rd), false);
                if (i == 6)
                    rd.getShortRegisterValue();
                i++;
            }
            Add(pcl);
            Add(flagl);
            for (i = 0; i < regLines.Length; i++)
                Add(regLines[i]);
            curRow++;
        }

        private ustring pcAsText(uint pc)
        {
            return "PC".PadRight(regNameSize) +
                "["+ Lib.Numeric.Num2Str(pc, 4, false) +"]";
        }

        private string flagAsText(RegisterInfo ri)
        {
            return "FLAG".PadRight(regNameSize) + "[" + ri.Flags +"]";
        }

        private string registerAsText(RegisterDetail register)
        {
            string regtext = register.registerName.PadRight(regNameSize);

            // Alias presentation returns only the alias, with no padded name or brackets.
            if (register.registerPresentation == Emulated.Lib.Numeric.NumericPresentation.ALIAS)
                return register.registerAlias;

          
            if (register.registerSize == 0)
                regtext = "";

            // Size 1 reads as a boolean: 0 gives "[ FALSE ]" and any other value gives "[ TRUE
            // ]".
            if (register.registerSize == 1)
            {
                byte v = register.getByteRegisterValue();
                regtext += (v == 0 ? "[ FALSE ]" : "[ TRUE  ]");
            }

            if (register.registerSize == 2)
            {
                ushort v = register.getByteRegisterValue();
                string tv = Lib.Numeric.Num2Str(v, 2, false);
                regtext+=("[" + tv + "]");
            }

            if (register.registerSize == 4)
            {
                int v = register.getShortRegisterValue();
                // A register's own presentation overrides the global one unless it is DEFAULT.
                Emulated.Lib.Numeric.NumericPresentation presentation = Emulated.Lib.Numeric.currentNumericPresentation;
                if (register.registerPresentation != Emulated.Lib.Numeric.NumericPresentation.DEFAULT)
                        presentation = register.registerPresentation;
                string tv = Lib.Numeric.Num2Str(v, 4, presentation, false);
                regtext += ("[" + tv + "]");
            }
            return regtext;
        }

        internal void UpdateUI(uint pc)
        {
            // Re-reads the register table on every call. The PC shown comes from the argument, not
            // from the CPU.
            RegisterInfo ri = cpuRef.CpuRegisters.GetRegisterInfo();
            if (pcl != null)
            {
                pcl.Text = pcAsText(pc);
                flagl.Text = flagAsText(ri);
                int i = 0;
                foreach (RegisterDetail regd in ri.Registers.Values)
                {
                    // Writes by position, so the label at index i must belong to the same register
                    // as in the constructor.
                    regLines[i].Text = registerAsText(regd);
                    i++;
                }
            }
        }
    }
}
