/*
 * Loads the source code from a CommandParser into an editable, focusable Terminal.Gui text view.
 * While enabled, it can scroll to a given source line and take focus.
 */
using System;
using NStack;
using Terminal.Gui;
using Emulated.Debugger;

namespace Emulated.UI.Console.GUI
{
    public class SourceView : TextView
    {
        public bool Enabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        private bool _isEnabled = false;
        private CommandParser parser;

        public string SourceCode
        { 
            get => Text.ToString(); 
            set => Text = value; 
        }

        public SourceView (CommandParser parser)
        {
            CanFocus = true;

            this.parser = parser;

            this.ReadOnly = false;

            SourceCode = parser.GetSourceCode ();
        }

        internal void UpdateUI (uint PC)
        {

        }

        internal void SetLineFocus(int sourceCodeLine)
        {
            // Only acts while Enabled is true; otherwise the view's position and focus stay
            // unchanged.
            if(_isEnabled)
            {
                Move(1, sourceCodeLine - 1, false);
                ScrollTo(sourceCodeLine - 1, true);
                SetFocus();
            }
        }
    }
}
