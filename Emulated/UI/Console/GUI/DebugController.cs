/*
 * A frame holding three full-width buttons, Step, RUN and RESET, stacked one per row. Each click
 * is turned into a fixed command string and raised through the CommandButton event.
 */
using Emulated.Debugger;
using Terminal.Gui;

namespace Emulated.UI.Console.GUI
{
    public class DebugController : FrameView
    {
        /// <summary>
        /// Carries "STEP", "RUN!" or "RESET". These are the only strings this control raises.
        /// </summary>
        public event Action<string>? CommandButton;

        public DebugController(CommandParser parser, string title) : base()
        {
            // Post-incremented by each button, so Step, RUN and RESET land on rows 0, 1 and 2.
            int curClickableRow = 0;

            Title = title;

            Button seeStep = new Button("Step")
            {
                X = 0,
                Y = curClickableRow++,
                Width = Dim.Fill(),
                Height = 1,
                ColorScheme = Colors.TopLevel,
            };

            Button seeRun = new Button("RUN")
            {
                X = 0,
                Y = curClickableRow++,
                Width = Dim.Fill(),
                Height = 1,
            };

            Button seeReset = new Button("RESET")
            {
                X = 0,
                Y = curClickableRow++,
                Width = Dim.Fill(),
                Height = 1,
            };

            Add(seeStep);
            Add(seeRun);
            Add(seeReset);

            seeStep.Clicked += () =>
            {
                // With no subscriber attached, the null-conditional call makes a click do nothing.
                CommandButton?.Invoke("STEP");
            };

            seeRun.Clicked += () =>
            {
                CommandButton?.Invoke("RUN!");
            };

            seeReset.Clicked += () =>
            {
                CommandButton?.Invoke("RESET");
            };

        }
    }
}
