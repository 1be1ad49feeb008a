/*
 * Terminal variant that prints received text and applies colour codes on the host console rather
 * than in the emulated grid. The base parser sends control characters to ProcessControlCharacter,
 * which moves the grid cursor for BS, Tab, LF and CR. Printable text, and any control character
 * this class does not consume, reaches TextToScreen and is written to Console. SGR parameters set
 * Console colours, and all other CSI sequences are dropped. The grid cursor therefore moves, but
 * the only grid cell this class changes is the one Backspace blanks.
 */
using System;
using System.Collections.Generic;

namespace Emulated.HW.Common.Display.Terminals
{
    public class TerminalTDV1200 : TerminalBase
    {

        /// <summary>
        /// Returns true when the character was consumed. Tab, LF and CR return false after moving
        /// the cursor, so the base class also writes them to the console as text.
        /// </summary>
        protected override bool ProcessControlCharacter(char c)
        {
            switch (c)
            {
                case '\b':
                    Backspace();
                    return true;
                case '\t':
                    Tab(1);
                    break;
                case '\n':
                    LineFeed();
                    break;
                case '\r':
                    // Same effect as CarriageReturn: only the column resets, and the row stays.
                    consoleX = 0;
                    break;
            }
            return false;
        }

        protected override void ProcessCSISequence(List<int> parameters, string intermediateChars, char finalChar)
        {
            // Every final character other than 'm' is ignored, so cursor-movement sequences have
            // no effect here.
            if (finalChar == 'm')
            {
                ProcessSGR(parameters);
            }
            return;
        }
        protected override void TextToScreen(string output)
        {
            // Goes to the host console, so consoleBuffer never receives printed text.
            Console.Write(output);
        }

        /// <summary>
        /// Changes the host console colours, not the emulated grid.
        /// </summary>
        protected override void ProcessSGR(List<int> parameters)
        {
            foreach (int p in parameters)
            {
                switch (p)
                {
                    // Parameters run in order, so "ESC[0;31m" resets first and then sets dark red.
                    case 0:
                        Console.ResetColor();
                        break;
                    case 1:
                        Console.ForegroundColor = GetBrightColor(Console.ForegroundColor);
                        break;
                    case 30:
                        Console.ForegroundColor = ConsoleColor.Black;
                        break;
                    case 31:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case 32:
                        Console.ForegroundColor = ConsoleColor.DarkGreen;
                        break;
                    case 33:
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        break;
                    case 34:
                        Console.ForegroundColor = ConsoleColor.DarkBlue;
                        break;
                    case 35:
                        Console.ForegroundColor = ConsoleColor.DarkMagenta;
                        break;
                    case 36:
                        Console.ForegroundColor = ConsoleColor.DarkCyan;
                        break;
                    case 37:
                        Console.ForegroundColor = ConsoleColor.Gray;
                        break;
                    // Background code 40 is the only one handled, and any value with no case here
                    // is skipped.
                    case 40:
                        Console.BackgroundColor = ConsoleColor.Black;
                        break;
                    case 38:
                        // Extended foreground colors
                        break;
                    case 39:
                        // Default foreground color
                        break;
                }
            }
        }

        private ConsoleColor GetBrightColor(ConsoleColor color)
        {
            // Every input colour maps to White, so bold always gives a white foreground.
            return ConsoleColor.White;
        }
    }
}
