/*
 * Sends emulated terminal output straight to the host console. Plain text and the LF and CR
 * control characters are written unchanged. SGR parameters are mapped onto the console's
 * foreground and background colors. The CSI-sequence, escape-mode and CSI-error hooks have empty
 * bodies, so those inputs change nothing on screen.
 */
using System;
using System.Collections.Generic;

namespace Emulated.HW.Common.Display.Terminals
{
    public class TerminalAnsi : TerminalBase
    {
        /// <summary>
        /// Returns true only for LF and CR, each echoed as-is to the console; every other control
        /// character returns false to report it as not handled here.
        /// </summary>
        protected override bool ProcessControlCharacter(char c)
        {
            switch (c)
            {
                case '\n':
                    Console.Write("\n");                                                        
                    break;
                case '\r':
                    Console.Write("\r");                                            
                    break;
                default:
                    return false;
            }
            return true;
        }

        protected override void ProcessCSISequence(List<int> parameters, string intermediateChars, char finalChar)
        {
            
        }

        protected override void TextToScreen(string output)
        {
            Console.Write(output);
            
        }

        /// <summary>
        /// Parameters are applied left to right, so later codes override earlier ones: [31, 0] ends
        /// with the console colors reset, while [0, 31] leaves dark red. Codes with no case, such
        /// as 41-47 or 90-97, have no effect.
        /// </summary>
        protected override void ProcessSGR(List<int> parameters)
        {
            
            foreach (int param in parameters)
            {
                switch (param)
                {
                    case 0: // Reset
                        Console.ResetColor();
                        break;
                    case 1: // Bold
                        // GetBrightColor returns White for every input, so code 1 turns the
                        // foreground white whatever color was set before.
                        Console.ForegroundColor = GetBrightColor(Console.ForegroundColor);
                        break;
                    case 30: // Black Foreground
                        Console.ForegroundColor = ConsoleColor.Black;
                        break;
                    case 31: // Red Foreground
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case 32: // Green Foreground
                        Console.ForegroundColor = ConsoleColor.DarkGreen;
                        break;
                    case 33: // Yellow Foreground
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        break;
                    case 34: // Blue Foreground
                        Console.ForegroundColor = ConsoleColor.DarkBlue;
                        break;
                    case 35: // Magenta Foreground
                        Console.ForegroundColor = ConsoleColor.DarkMagenta;
                        break;
                    case 36: // Cyan Foreground
                        Console.ForegroundColor = ConsoleColor.DarkCyan;
                        break;
                    case 37: // White Foreground
                        // ANSI white 37 maps to Gray, the console's non-bright white.
                        Console.ForegroundColor = ConsoleColor.Gray;
                        break;             
                    case 40: // Black Background
                        Console.BackgroundColor = ConsoleColor.Black;
                        break;
                    // Only the 38 itself is consumed; its color arguments stay in the list and run
                    // as codes of their own, so 38;5;1 ends up applying 1 (bold).
                    case 38: // extended color, not supported
                        break;
                    case 39: // foreground default color
                        break;
                }
            }
            
        }

        protected override void ProcessCharacterInEscapeMode(char c)
        {
            
        }

        public override void HandleCSISequenceError(List<int> parameters, string intermediateChars, char c)
        {
            
        }

        /// <summary>
        /// Ignores its argument and always returns White.
        /// </summary>
        private ConsoleColor GetBrightColor(ConsoleColor color)
        {
            return ConsoleColor.White;
        }
    }
}
