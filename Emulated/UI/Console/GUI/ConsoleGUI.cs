/*
 * Runs a Terminal.Gui session around the parser's machine. The debugger log is switched off, the
 * views are laid out and filled once, and Application.Run blocks until F10 asks it to stop. The
 * log destination is then put back. Each Step, RUN or RESET press updates parser.currentAddress
 * and then refreshes every view from that address.
 */
using Emulated.Debugger;
using Emulated.Lib;
using Terminal.Gui;

namespace Emulated.UI.Console.GUI
{
    /// <summary>
    /// The full-screen debugger: disassembly, registers, memory and source, with the Step, RUN and
    /// RESET buttons driving the parser's machine. F10 leaves it.
    /// </summary>
    public class ConsoleGUI
    {
        CommandParser parser;
        AsmView asmView;
        RegsView regsView;
        OutputView outputView;
        SourceView sourceView;

        public ConsoleGUI(CommandParser parser)
        {
            this.parser = parser;
        }

        public void RunGui()
        {
            // Debugger text written to the console would tear the screen, so it is held back
            // while the GUI runs.
            Logger.LogDestination dbgDestination = Logger.GetDebuggerDestination();
            Logger.SetDebuggerDestination(Logger.LogDestination.Disabled);

            Application.Init();
            Toplevel top = Application.Top;

            // Dim.Fill(1) leaves the bottom row for the status bar.
            Window win = new Window(parser.machine.WindowTitle)
            {
                X = 0,
                Y = 0,
                Width = Dim.Fill(),
                Height = Dim.Fill(1),
            };

            asmView = new AsmView(parser) { X = 0, Y = 0, Width = Dim.Percent(50), Height = Dim.Percent(60), Enabled = true };
            regsView = new RegsView(parser.machine.cpu) { X = Pos.Right(asmView), Y = 0, Width = Dim.Percent(25), Height = Dim.Percent(60) };
            // The controller fills the rest of the top row and is five rows high; the output and
            // source views share the space under the disassembly.
            DebugController controller = new DebugController(parser, "Debug") { X = Pos.Right(regsView), Y = 0, Width = Dim.Fill(), Height = 5 };
            outputView = new OutputView(parser.machine.cpu) { X = 0, Y = Pos.Bottom(asmView), Width = Dim.Percent(50), Height = Dim.Fill() };
            sourceView = new SourceView(parser) { X = Pos.Right(outputView), Y = Pos.Bottom(asmView), Width = Dim.Fill(), Height = Dim.Fill() };
            controller.CommandButton += OnCommandButton;

            win.Add(asmView, regsView, controller, outputView, sourceView);
            top.Add(win);
            top.Add(new StatusBar(new StatusItem[] {
                new StatusItem(Key.F10, "~F10~ Quit", () => Application.RequestStop())
            }));

            // The views are filled before Run so the first draw shows the current state.
            UpdateUI();
            Application.Run();
            Application.Shutdown();

            Logger.SetDebuggerDestination(dbgDestination);
        }

        /// <summary>
        /// Commands other than these three change nothing but still cause a redraw.
        /// </summary>
        private void OnCommandButton(string command)
        {
            switch (command)
            {
                case "STEP":
                    // Runs one instruction with isStepping set; the address Run returns is where
                    // the next step starts.
                    parser.currentAddress = parser.machine.Run(parser.currentAddress, 1, false, false, -1, true);
                    break;
                case "RUN!":
                    parser.currentAddress = parser.machine.Run(parser.currentAddress);
                    break;
                case "RESET":
                    // Reset returns no address, so the new start is read from the CPU's PC.
                    parser.machine.Reset();
                    parser.currentAddress = parser.machine.cpu.CpuRegisters.PC;
                    break;
            }
            UpdateUI();
        }

        private void UpdateUI()
        {
            uint pc = parser.currentAddress;
            asmView.UpdateUI(pc);
            regsView.UpdateUI(pc);
            sourceView.UpdateUI(pc);
            // The whole 64 KB is dumped on each refresh and rewound so the view starts at address
            // 0.
            Stream memory = parser.MemoryDump(0, 0x10000);
            memory.Position = 0;
            outputView.Source = memory;
        }
    }
}
