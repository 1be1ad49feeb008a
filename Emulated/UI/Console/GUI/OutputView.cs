/*
 * Shows bytes as hex in a view that cannot be edited from the UI.
 */
using Emulated.HW.Common.CPU;
using Terminal.Gui;

namespace Emulated.UI.Console.GUI
{
    public class OutputView : HexView
    {
        public OutputView(CpuBase cpu) : base()
        {
            AllowEdits = false;
        }
    }
}
