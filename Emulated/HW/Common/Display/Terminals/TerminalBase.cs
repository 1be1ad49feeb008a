using SDL2;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Emulated.HW.Common.Display.FontBitmaps;
using System;
using static SDL2.SDL;

namespace Emulated.HW.Common.Display.Terminals
{
    /// <summary>
    /// All terminal state lives in instance fields, so one instance is one screen; only
    /// ToScreenColor is static.
    /// </summary>
    public abstract class TerminalBase
    {
        public delegate void SerialDataOutput(char out_char);
        /// <summary>
        /// Raised once per character sent toward the host, before any local echo; with no handler
        /// attached the character only reaches the echo path.
        /// </summary>
        public event SerialDataOutput OnSerialDataOutput;

        /// <summary>
        /// Parser states for ProcessCharacter: Escape follows ESC, Bracket follows ESC [, Params is
        /// entered on the first digit or semicolon, and Intermediate collects bytes 0x20 to 0x2F
        /// before a final byte.
        /// </summary>
        protected enum State
        {
            Normal,
            Escape,
            Bracket,
            Params,
            Intermediate
        }
        /// <summary>
        /// Pixel size of the rendered screen, the grid size times the glyph size, set by
        /// InitiateTerminal; GetDisplayBuffer allocates ScreenHeight * ScreenWidth entries.
        /// </summary>
        public int ScreenHeight { get; set; }
        public int ScreenWidth { get; set; }

        /// <summary>
        /// Grid size in cells, 80 by 25 unless the termcap li and co capabilities give other
        /// values.
        /// </summary>
        public int consoleHeight;
        public int consoleWidth;
        /// <summary>
        /// Cursor column and row, zero-based; the grid arrays below are indexed [consoleX,
        /// consoleY], column first.
        /// </summary>
        public int consoleX;
        public int consoleY;
        /// <summary>
        /// Attribute bit mask copied into each cell written by AddCharacterToInternalBuf;
        /// SetAttribute sets bit 1 &lt;&lt; attribute and None resets it to 0.
        /// </summary>
        public int consoleAttribute;
        /// <summary>
        /// Current colours as ARGB ints from Color.ToArgb, stored per cell as uint whenever a cell
        /// is written or cleared.
        /// </summary>
        public int backgroundColor;
        public int foregroundColor;
        /// <summary>
        /// When true, characters sent to the host are also fed to ProcessCharacter so they appear
        /// on this screen.
        /// </summary>
        internal bool _echoOn = false;
        private FontBitmaps.TerminalFont font;

        /// <summary>
        /// Parallel per-cell arrays of size [consoleWidth, consoleHeight]; any move or clear must
        /// touch all five together, as moveRow, clearXY and ScrollBufferUp do.
        /// </summary>
        internal byte[,] consoleBuffer;
        internal uint[,] consoleForegroundColour;
        internal uint[,] consoleBackgroundColour;
        internal int[,] consoleAttributes;
        internal int[,] consoleFont;

        /// <summary>
        /// Palette chosen by SetColor; GetNextColor steps on from it for CycleNextColour.
        /// </summary>
        protected ColorStyle currentColorStyle;
        private bool isBlinkOn = false;
        /// <summary>
        /// Counts GetDisplayBuffer calls; isBlinkOn flips when the count passes BLINK_FREQUENCY, so
        /// each on or off phase lasts 51 calls (counting up to 51, then reset to 0).
        /// </summary>
        private int blinkChange;
        private readonly int BLINK_FREQUENCY = 50;

        /// <summary>
        /// Four LED flags, set through TurnLedON.
        /// </summary>
        private bool[] ledOn = new bool[4];

        /// <summary>
        /// Parser state is kept between calls, so a sequence may arrive split over several calls;
        /// currentSequence holds the raw parameter text, parameters the parsed numbers, and
        /// intermediateChars bytes such as '?' seen before the final byte.
        /// </summary>
        protected State currentState = State.Normal;
        protected StringBuilder currentSequence = new StringBuilder();
        protected List<int> parameters = new List<int>();
        protected StringBuilder intermediateChars = new StringBuilder();
        protected Termcap termcap = new();

        /// <summary>
        /// Scroll region limits, reset by InitiateTerminal and ClearTopBottomMargin to 1 and
        /// consoleHeight - 1 and otherwise changed only through SetTopBottomMargins.
        /// </summary>
        public int TopMargin { get; private set; }
        public int BottomMargin { get; private set; }

        /// <summary>
        /// Returns the ColorStyle after the given one in enum order, wrapping from the last back to
        /// the first; a value not in the enum gives index -1 from Array.IndexOf and so yields the
        /// first value.
        /// </summary>
        private ColorStyle GetNextColor(ColorStyle currentColor)
        {
            Array colorStyles = Enum.GetValues(typeof(ColorStyle));
            int currentIndex = Array.IndexOf(colorStyles, currentColor);
            int nextIndex = (currentIndex + 1) % colorStyles.Length;

            return (ColorStyle)colorStyles.GetValue(nextIndex);
        }

        /// <summary>
        /// The display buffer holds red in the low byte, so a Color's red and blue change places.
        /// </summary>
        protected static int ToScreenColor(Color c)
        {
            return Color.FromArgb(c.A, c.B, c.G, c.R).ToArgb();
        }

        /// <summary>
        /// Sets only the colours used for cells written or cleared from now on; cells already on
        /// screen keep theirs unless CycleNextColour repaints them. A style with no case here is
        /// still recorded but leaves the colours unchanged.
        /// </summary>
        public void SetColor(ColorStyle colorStyle)
        {
            currentColorStyle = colorStyle;
            switch (colorStyle)
            {
                case ColorStyle.GreenOnBlack:
                    backgroundColor = Color.Black.ToArgb();
                    foregroundColor = Color.DarkSeaGreen.ToArgb();
                    break;
                case ColorStyle.GreenOnBlackReverse:
                    backgroundColor = Color.DarkSeaGreen.ToArgb();
                    foregroundColor = Color.Black.ToArgb();
                    break;

                case ColorStyle.GreenOnBlack2:
                    backgroundColor = Color.Black.ToArgb();
                    foregroundColor = Color.FromArgb(255, 65, 255, 0).ToArgb();
                    break;
                case ColorStyle.GreenOnBlack2Reverse:
                    backgroundColor = Color.FromArgb(255, 65, 255, 0).ToArgb();
                    foregroundColor = Color.Black.ToArgb();
                    break;

                case ColorStyle.BlueOnBlack:
                    backgroundColor = Color.Black.ToArgb();
                    foregroundColor = Color.FromArgb(255, 211, 164, 10).ToArgb();
                    break;
                case ColorStyle.BlueOnBlackReverse:
                    backgroundColor = Color.FromArgb(255, 211, 164, 10).ToArgb();
                    foregroundColor = Color.Black.ToArgb();
                    break;

                case ColorStyle.OrangeOnBlack:
                    backgroundColor = Color.Black.ToArgb();
                    foregroundColor = Color.FromArgb(255, 10, 164, 211).ToArgb();
                    break;
                case ColorStyle.OrangeOnBlackReverse:
                    backgroundColor = Color.FromArgb(255, 10, 164, 211).ToArgb();
                    foregroundColor = Color.Black.ToArgb();
                    break;

                case ColorStyle.WhiteOnBlack:
                    backgroundColor = Color.Black.ToArgb();
                    foregroundColor = Color.White.ToArgb();
                    break;
                case ColorStyle.WhiteOnBlackReverse:
                    backgroundColor = Color.White.ToArgb();
                    foregroundColor = Color.Black.ToArgb();
                    break;
            }
        }

        /// <summary>
        /// Advances to the next palette and repaints the colours of every cell, so the whole screen
        /// switches at once; characters and attributes stay, and reverse cells still swap the new
        /// pair when drawn. Needs the arrays allocated by InitiateTerminal.
        /// </summary>
        public void CycleNextColour()
        {
            SetColor(GetNextColor(currentColorStyle));
            // The outer index runs over columns and the inner over rows, matching the [column,
            // row] layout.
            for (int y = 0; y < consoleWidth; y++)
            {
                for (int x = 0; x < consoleHeight; x++)
                {
                    consoleBackgroundColour[y, x] = (uint)backgroundColor;
                    consoleForegroundColour[y, x] = (uint)foregroundColor;
                }
            }
        }

        /// <summary>
        /// Must run before any drawing or writing: it sizes the grid, builds the font, sets the
        /// colours, allocates the five cell arrays and blanks them.
        /// </summary>
        public void InitiateTerminal(FontStyle style = FontStyle.TandbergTDV2200, ColorStyle colorStyle = ColorStyle.OrangeOnBlack)
        {
            consoleWidth = 80;
            consoleHeight = 25;
            // Termcap may override the 80x25 default before anything is sized; a value that does
            // not parse becomes 0 through string2int and is used as it is.
            readParamatersFromTermcap();
            
            TopMargin = 1;
            BottomMargin = consoleHeight - 1;

            // The font has to exist before the pixel size is computed from its glyph width and
            // height.
            font = new FontBitmaps.TerminalFont(style);
            // Colours are set before ClearScreen so that the blank cells take them.
            SetColor(colorStyle);

            ScreenHeight = consoleHeight * font.FontHeight;
            ScreenWidth = consoleWidth * font.FontWidth;

            consoleBuffer = new byte[consoleWidth, consoleHeight];
            consoleForegroundColour = new uint[consoleWidth, consoleHeight];
            consoleBackgroundColour = new uint[consoleWidth, consoleHeight];
            consoleAttributes = new int[consoleWidth, consoleHeight];
            consoleFont = new int[consoleWidth, consoleHeight];

            consoleX = 0;
            consoleY = 0;
            consoleAttribute = 0;
            // Stores the origin and the new colours, so a restore before any other save returns to
            // the home position with these colours.
            SaveCursorPosition();

            ClearScreen();
        }

        public void SetEcho(bool echo)
        {
            _echoOn = echo;
        }

        /// <summary>
        /// Rows come from 'li' and columns from 'co'; an empty or missing capability keeps the
        /// current size.
        /// </summary>
        private void readParamatersFromTermcap()
        {
            string rows = termcap.GetCapability("li");
            if (!string.IsNullOrEmpty(rows))
            {
                consoleHeight = string2int(rows);
            }
            string cols = termcap.GetCapability("co");
            if (!string.IsNullOrEmpty(cols))
            {
                consoleWidth = string2int(cols);
            }
        }

        /// <summary>
        /// Changes the attribute for characters written later; bits accumulate, so two calls set
        /// two bits, and only None clears them.
        /// </summary>
        internal void SetAttribute(ConsoleAttribute a)
        {
            if (a == ConsoleAttribute.None)
            {
                consoleAttribute = 0;
                return;
            }
            consoleAttribute |= 1 << (int)a;
        }

        /// <summary>
        /// Per-cell form: sets one bit on the cell at (x, y), or resets that cell to 0 for None.
        /// </summary>
        internal void SetAttribute(ConsoleAttribute a, int x, int y)
        {
            int val = consoleAttributes[x, y];
            if (a == ConsoleAttribute.None)
            {
                consoleAttributes[x, y] = 0;
                return;
            }
            val |= 1 << (int)a;
            consoleAttributes[x, y] = val;
        }

        /// <summary>
        /// Clears one attribute bit on one cell and leaves the other bits alone.
        /// </summary>
        internal void ClearAttribute(ConsoleAttribute a, int x, int y)
        {
            int val = consoleAttributes[x, y];
            val &= ~(1 << (int)a);
            consoleAttributes[x, y] = val;
        }

        /// <summary>
        /// Resets every cell through clearXY with the current colours; here the loop variable y is
        /// the column index.
        /// </summary>
        private void ClearScreen()
        {
            for (int y = 0; y < consoleWidth; y++)
            {
                for (int x = 0; x < consoleHeight; x++)
                {
                    clearXY(y, x);
                }
            }
        }

        /// <summary>
        /// Blanks one cell: character 0, attribute 0, charset 0 and the current colours.
        /// </summary>
        private void clearXY(int x, int y)
        {
            consoleBuffer[x, y] = 0;
            consoleForegroundColour[x, y] = (uint)foregroundColor;
            consoleBackgroundColour[x, y] = (uint)backgroundColor;
            consoleAttributes[x, y] = 0;
            consoleFont[x, y] = 0;
        }

        /// <summary>
        /// Renders the whole grid into a new row-major pixel array on each call, ScreenWidth pixels
        /// per row, and returns null before InitiateTerminal has built the font. Each call also
        /// advances the blink counter, so the blink rate depends on how often it is called.
        /// </summary>
        public virtual uint[] GetDisplayBuffer()
        {
            if (font == null)
            {
                return null;
            }

            blinkChange++;
            if (blinkChange > BLINK_FREQUENCY)
            {
                blinkChange = 0;
                isBlinkOn = !isBlinkOn;
            }

            uint[] screenConvert;
            screenConvert = new uint[ScreenHeight * ScreenWidth];
            // Outer loop is columns and inner rows; DrawChar takes the column first, then the row.
            for (int y = 0; y < consoleWidth; y++)
            {
                for (int x = 0; x < consoleHeight; x++)
                {
                    byte b = consoleBuffer[y, x];
                    DrawChar(screenConvert, y, x, b, isBlinkOn);
                }
            }
            return screenConvert;
        }

        /// <summary>
        /// 0 turns all four LEDs off, 1 to 4 turn that one on, and any other value does nothing.
        /// </summary>
        internal void TurnLedON(int cnt)
        {
            if (cnt == 0)
            {
                ledOn[0] = ledOn[1] = ledOn[2] = ledOn[3] = false;
            }
            else
            {
                if (cnt >= 1 && cnt <= 4)
                {
                    ledOn[cnt - 1] = true;
                }
            }
        }
        /// <summary>
        /// Each character goes to the event handler first and then, with echo on, through the same
        /// parser as host data, so an echoed ESC starts a sequence here too.
        /// </summary>
        public void SendCharToHost(char c, bool ForceNoEcho = false)
        {
            if (OnSerialDataOutput != null)
            {
                OnSerialDataOutput(c);
            }

            if (_echoOn)
            {
                ProcessCharacter(c);
            }
        }
        /// <summary>
        /// Only key-down events send; releases are ignored.
        /// </summary>
        public void TerminalKeyPressed(char c, bool KeyDown)
        {
            if(KeyDown == false)
            {
                return;
            }
            SendCharToHost(c);
        }

        /// <summary>
        /// Maps an SDL key to the bytes the host expects; keys with no case here, and Ctrl with a
        /// non-letter, send nothing.
        /// </summary>
        public void TerminalKeyPressed(SDL.SDL_Keysym keysym, bool KeyDown)
        {
            if (KeyDown == false)
            {
                return;
            }
            // Handle CTRL-Letters
            if (((keysym.mod & SDL.SDL_Keymod.KMOD_LCTRL) != 0) ||
                ((keysym.mod & SDL.SDL_Keymod.KMOD_RCTRL) != 0))
            {
                // Ctrl plus a letter gives its control code: 'a' (97) minus 96 is 1 and 'c' (99)
                // gives 3. The return also keeps non-letter Ctrl keys out of the switch below.
                char key = (char)keysym.sym;
                if (key >= 'a' && key <= 'z')
                {
                    key = (char)(key - 96);
                    SendCharToHost(key);
                }
                return;
            }
            switch (keysym.sym)
            {
                case SDL.SDL_Keycode.SDLK_F12: // F12
                    // Handled locally; nothing is sent to the host.
                    CycleNextColour();
                    break;
                case SDL.SDL_Keycode.SDLK_BACKSPACE: //backspace
                    SendCharToHost((char)0x1);
                    break;
                case SDL.SDL_Keycode.SDLK_TAB: //Tab
                    if ((keysym.mod & (SDL.SDL_Keymod.KMOD_LSHIFT | SDL.SDL_Keymod.KMOD_RSHIFT)) != 0)
                    {
                        // Shift+Tab sends the three-byte sequence ESC [ Z in place of a tab.
                        SendCharToHost((char)0x1b);
                        SendCharToHost('[');
                        SendCharToHost('Z');
                    }
                    else
                    {
                        SendCharToHost('\t');
                    }
                    break;
                case SDL.SDL_Keycode.SDLK_ESCAPE: //Escape
                    // SDL keycodes for Escape and Return equal their ASCII values, 27 and 13, so
                    // the keycode is sent as the character.
                    SendCharToHost((char)keysym.sym);
                    break;
                case SDL.SDL_Keycode.SDLK_RETURN: //enter
                    SendCharToHost((char)keysym.sym);
                    break;
                case SDL.SDL_Keycode.SDLK_RIGHT: //Right
                    SendCharToHost((char)0x1c);
                    break;
                case SDL.SDL_Keycode.SDLK_UP: //Up
                    SendCharToHost((char)0x0b);
                    break;
                case SDL.SDL_Keycode.SDLK_LEFT: //Left
                    SendCharToHost((char)0x08);
                    break;
                case SDL.SDL_Keycode.SDLK_DOWN: //Down
                    SendCharToHost((char)0x18);
                    break;
                case SDL.SDL_Keycode.SDLK_INSERT: //Print
                    SendCharToHost((char)0x0c);
                    break;
                case SDL.SDL_Keycode.SDLK_PAGEDOWN: //Page down
                    SendCharToHost((char)0x17);
                    break;
                case SDL.SDL_Keycode.SDLK_PAGEUP: //Page Up
                    SendCharToHost((char)0x18);
                    break;
                case SDL.SDL_Keycode.SDLK_DELETE: //Delete
                    // Shift+Delete sends ESC [ M and plain Delete ESC [ P, each as three separate
                    // characters.
                    if ((keysym.mod & (SDL.SDL_Keymod.KMOD_LSHIFT | SDL.SDL_Keymod.KMOD_RSHIFT)) != 0)
                    {
                        SendCharToHost((char)0x1b);
                        SendCharToHost('[');
                        SendCharToHost('M');
                    }
                    else
                    {
                        SendCharToHost((char)0x1b);
                        SendCharToHost('[');
                        SendCharToHost('P');
                    }
                    break;
                case SDL.SDL_Keycode.SDLK_HOME: //Insert
                    // With Shift this sends ESC [ L, otherwise ESC [ @.
                    if ((keysym.mod & (SDL.SDL_Keymod.KMOD_LSHIFT | SDL.SDL_Keymod.KMOD_RSHIFT)) != 0)
                    {
                        SendCharToHost((char)0x1b);
                        SendCharToHost('[');
                        SendCharToHost('L');
                    }
                    else
                    {
                        SendCharToHost((char)0x1b);
                        SendCharToHost('[');
                        SendCharToHost('@');
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends each character of typed text in order, with echo applied per character.
        /// </summary>
        public void TerminalKeyTextInput(string text)
        {
            foreach (char c in text)
            {
                SendCharToHost(c);
            }
        }

        /// <summary>
        /// Host data enters here one character at a time; any exception from the parser or a
        /// subclass hook reaches the caller.
        /// </summary>
        public void CharacterReceived(char c)
        {
            try
            {
                ProcessCharacter(c);
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Feeds each character to the parser in order, exactly as if they had arrived one by one.
        /// </summary>
        public void StringReceived(string text)
        {
            foreach (char c in text)
            {
                ProcessCharacter(c);
            }
        }

        /// <summary>
        /// Writes one character at the cursor with the current attribute, colours and the given
        /// charset, then advances. Example in 80x25: at (79, 24) the write moves x to 80, which
        /// wraps to column 0 of row 25; that row is past the end, so ScrollBufferUp shifts the
        /// screen and leaves the cursor at (0, 24).
        /// </summary>
        internal void AddCharacterToInternalBuf(char c, int charset = 0)
        {
            // Clamps first in case the cursor was left outside the grid.
            ValidateXY();
            // The char is narrowed to a byte, so only its low 8 bits are stored.
            consoleBuffer[consoleX, consoleY] = (byte)c;
            consoleAttributes[consoleX, consoleY] = consoleAttribute;
            consoleBackgroundColour[consoleX, consoleY] = (uint)backgroundColor;
            consoleForegroundColour[consoleX, consoleY] = (uint)foregroundColor;
            consoleFont[consoleX, consoleY] = charset;

            consoleX++;
            if (consoleX >= consoleWidth)
            {
                consoleX = 0;
                consoleY++;
            }
            if (consoleY >= consoleHeight)
            {
                ScrollBufferUp();
            }
        }

        /// <summary>
        /// Clamps the cursor into the grid: negatives go to 0, values too large to the last column
        /// or row.
        /// </summary>
        private void ValidateXY()
        {
            if (consoleX < 0) consoleX = 0;
            if (consoleY < 0) consoleY = 0;
            if (consoleX >= consoleWidth) consoleX = consoleWidth - 1;
            if (consoleY >= consoleHeight) consoleY = consoleHeight - 1;
        }

        /// <summary>
        /// Moves every row up one, dropping the top row and blanking the bottom one with the
        /// current colours, then moves the cursor up a row so it stays on the same text. When the
        /// cursor is on row 0, nothing moves.
        /// </summary>
        internal void ScrollBufferUp()
        {
            if (consoleY == 0) return;
            for (int y = 0; y < consoleHeight - 1; y++)
            {
                for (int x = 0; x < consoleWidth; x++)
                {
                    consoleBuffer[x, y] = consoleBuffer[x, y + 1];
                    consoleForegroundColour[x, y] = consoleForegroundColour[x, y + 1];
                    consoleBackgroundColour[x, y] = consoleBackgroundColour[x, y + 1];
                    consoleAttributes[x, y] = consoleAttributes[x, y + 1];
                    consoleFont[x, y] = consoleFont[x, y + 1];
                }
            }
            for (int x = 0; x < consoleWidth; x++)
            {
                clearXY(x, consoleHeight - 1);
            }
            consoleY--;
        }

        /// <summary>
        /// Draws one cell into sc. The cursor cell shows '_' instead of its character while
        /// isBlinkOn is true, so it flashes at the blink rate. When the font returns no glyph, the
        /// cell's pixels keep whatever they held.
        /// </summary>
        internal void DrawChar(uint[] sc, int x, int y, byte b, bool isBlinkOn)
        {
            uint FgColor = consoleForegroundColour[x, y];
            uint BgColor = consoleBackgroundColour[x, y];
            int Attributes = consoleAttributes[x, y];
            int Font = consoleFont[x, y];
            ushort[] FontBits;

            if (x == consoleX && y == consoleY)
            {
                byte cursor = 95;  // Use '_' as a cursor (we got a underline "line" font)
                if (isBlinkOn)
                {
                    FontBits = font.GetFontBits(cursor, Font);
                }
                else
                {
                    FontBits = font.GetFontBits(b, Font);
                }
            }
            else
            {
                FontBits = font.GetFontBits(b, Font);
            }

            if (FontBits == null)
            {
                return;
            }

            int lw = font.FontWidth;
            int lh = font.FontHeight;


            // Get reverse
            const int AT_REVERSE = 32;
            // Reverse swaps the colours before blink is applied, so a blinking reverse cell fades
            // to the swapped background.
            if ((Attributes & AT_REVERSE) != 0)
            {
                uint v = FgColor;
                FgColor = BgColor;
                BgColor = v;
            }
            // Get blink
            const int AT_BLINK = 16;
            // Blinking text is hidden during the off phase by drawing it in the background colour;
            // the cell background still shows.
            if (((Attributes & AT_BLINK) != 0) && (!isBlinkOn))
            {
                FgColor = BgColor;
            }

            // Each glyph row is a ushort bit mask whose highest used bit is the leftmost pixel:
            // with a width of 8, xx = 0 tests bit 7.
            for (int yy = 0; yy < lh; yy++)
            {
                ushort scan = FontBits[yy];
                for (int xx = 0; xx < lw; xx++)
                {
                    // Pixel index of the cell's top-left corner plus the offset inside the glyph.
                    // Example with an 8x16 font in 80 columns: a pixel row is 640 wide, so cell
                    // (2, 1) at yy = 3, xx = 5 is (16 + 3) * 640 + 16 + 5 = 12181.
                    int ls = ((y * font.FontHeight) + yy) * (consoleWidth * font.FontWidth);
                    ls = ls + (x * font.FontWidth) + xx;
                    if ((scan & (1 << (lw - xx - 1))) != 0)
                    {
                        sc[ls] = FgColor;
                    }
                    else
                    {
                        sc[ls] = BgColor;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the BEL character to the process console, not to the emulated screen.
        /// </summary>
        internal void Bell()
        {
            Console.Write((char)7);
        }

        internal void CarriageReturn()
        {
            consoleX = 0;
        }

        /// <summary>
        /// Also returns to column 0, so it acts as CR+LF, unless keepColumn is set (as on the VT100).
        /// </summary>
        internal void LineFeed(bool keepColumn = false)
        {
            if (!keepColumn) consoleX = 0;
            consoleY++;
            // After moving below the last row, ScrollBufferUp pulls the cursor back to the bottom
            // row.
            if (consoleY >= consoleHeight)
            {
                ScrollBufferUp();
            }
        }

        /// <summary>
        /// Moves left one cell, wrapping to the last column of the previous row, and clears the
        /// character at the new position while keeping its colours and attributes. At (0, 0) the
        /// cursor stays and that cell is cleared.
        /// </summary>
        internal void Backspace()
        {
            if (consoleX > 0)
            {
                consoleX--;
            }
            else if (consoleY > 0)
            {
                consoleY--;
                consoleX = consoleWidth - 1;
            }
            consoleBuffer[consoleX, consoleY] = 0;
        }

        /// <summary>
        /// cnt is the number of tab stops to advance; 0 does nothing.
        /// </summary>
        internal void Tab(int cnt)
        {
            if (cnt == 0)
            {
                return;
            }

            // Tab stops are every 8 columns (0-based 8, 16, 24...). With no stop to the right the
            // cursor stays where it is.
            for (int i = 0; i < cnt; i++)
            {
                // From column 3, one stop reaches 8 and a second reaches 16; from column 75 in 80
                // columns no multiple of 8 lies in 76 to 79, so nothing moves.
                for (int newTabPosition = consoleX + 1; newTabPosition < consoleWidth; newTabPosition++)
                {
                    if (newTabPosition % 8 == 0)
                    {
                        consoleX = newTabPosition;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves up cnt rows, a count of 0 meaning 1, stopping at row 0; the column is kept.
        /// </summary>
        internal void CursorUp(int cnt)
        {
            if (cnt == 0)
            {
                cnt = 1;
            }
            consoleY = consoleY - cnt;
            if (consoleY <= 0)
            {
                consoleY = 0;
            }
        }

        /// <summary>
        /// Moves down cnt rows, 0 meaning 1, stopping at the last row; unlike LineFeed it never
        /// scrolls.
        /// </summary>
        internal void CursorDown(int cnt)
        {
            if (cnt == 0)
            {
                cnt = 1;
            }
            consoleY = consoleY + cnt;
            if (consoleY >= consoleHeight)
            {
                consoleY = consoleHeight - 1;
            }
        }

        /// <summary>
        /// Moves right, 0 meaning 1, clamped at the last column without wrapping.
        /// </summary>
        internal void CursorForward(int cnt)
        {
            if (cnt == 0)
            {
                cnt = 1;
            }
            consoleX = consoleX + cnt;
            if (consoleX >= consoleWidth)
            {
                consoleX = consoleWidth - 1;
            }
        }

        internal void CursorHome()
        {
            consoleX = 0;
            consoleY = 0;
        }

        /// <summary>
        /// Moves left, 0 meaning 1, clamped at column 0 without wrapping to the previous row.
        /// </summary>
        internal void CursorBackward(int cnt)
        {
            if (cnt == 0)
            {
                cnt = 1;
            }
            consoleX = consoleX - cnt;
            if (consoleX < 0)
                consoleX = 0;
        }

        /// <summary>
        /// Erases up to cnt characters left of the cursor through Backspace and stops once column 0
        /// is reached. Example: from column 5 with cnt 3, the cells at 4, 3 and 2 are cleared and
        /// the cursor ends at 2.
        /// </summary>
        internal void DeleteCharacter(int cnt)
        {
            if (cnt == 0) { cnt = 1; }

            while (cnt > 0)
            {
                Backspace();
                if (consoleX == 0)
                {
                    return;
                }
                cnt--;
            }
        }

        /// <summary>
        /// Removes cnt rows at the cursor: each pass moves every row below the cursor up one and
        /// blanks the bottom row. A count of 0 means 1, and it is capped at 25 passes.
        /// </summary>
        internal void DeleteLine(int cnt)
        {
            if (cnt == 0) { cnt = 1; }

            if (cnt > 25) { cnt = 25; }

            while (cnt > 0)
            {
                for (int y = consoleY; y < consoleHeight - 1; y++)
                {
                    moveRow(y + 1, y);
                }
                clearLine(consoleHeight - 1);
                cnt--;
            }
        }

        /// <summary>
        /// Inserts cnt blank rows at the cursor: each pass moves the rows from the cursor down one,
        /// dropping the bottom row, then blanks the cursor row. Same limits of 0 and 25 as
        /// DeleteLine.
        /// </summary>
        internal void InsertLine(int cnt)
        {
            if (cnt == 0) { cnt = 1; }

            if (cnt > 25) { cnt = 25; }

            while (cnt > 0)
            {
                // Runs bottom-up so each row is copied down before it is overwritten.
                for (int y = consoleHeight - 1; y > consoleY; y--)
                {
                    moveRow(y - 1, y);
                }
                clearLine(consoleY);
                cnt--;
            }
        }

        /// <summary>
        /// Copies all five per-cell arrays of one row onto another; the source row stays as it was.
        /// </summary>
        private void moveRow(int from, int to)
        {
            for (int x = 0; x < consoleWidth; x++)
            {
                consoleBuffer[x, to] = consoleBuffer[x, from];
                consoleForegroundColour[x, to] = consoleForegroundColour[x, from];
                consoleBackgroundColour[x, to] = consoleBackgroundColour[x, from];
                consoleAttributes[x, to] = consoleAttributes[x, from];
                consoleFont[x, to] = consoleFont[x, from];
            }
        }

        /// <summary>
        /// Like CursorDown, 0 meaning 1 and clamped at the last row, then returns to column 0.
        /// </summary>
        internal void CursorNextLine(int cnt)
        {
            if (cnt == 0) { cnt = 1; }

            consoleY = consoleY + cnt;
            if (consoleY >= consoleHeight) { consoleY = consoleHeight -1; }
            consoleX = 0;
        }

        /// <summary>
        /// Like CursorUp, clamped at row 0, then returns to column 0.
        /// </summary>
        internal void CursorPreviousLine(int cnt)
        {
            if (cnt == 0) { cnt = 1; }

            consoleY = consoleY - cnt;
            if (consoleY < 0) { consoleY = 0; }
            consoleX = 0;
        }

        private void clearLine(int y)
        {
            for (int x = 0; x < consoleWidth; x++)
            {
                clearXY(x, y);
            }
        }

        /// <summary>
        /// 0 clears from the cursor to the end of the row, 1 from column 0 through the cursor, and
        /// 2 the whole row; other values do nothing. The cursor does not move, and cleared cells
        /// take the current colours.
        /// </summary>
        internal void EraseText(int cnt)
        {
            switch(cnt)
            {
                case 0:
                    // Clear from cursor to end of line
                    for (int x = consoleX; x < consoleWidth; x++) { clearXY(x, consoleY); }
                    break;
                case 1:
                    for (int x = 0; x <= consoleX; x++) { clearXY(x, consoleY); }
                    break;
                case 2:
                    clearLine(consoleY);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 0 clears from the cursor to the end of the screen and 1 from the start of the screen
        /// through the cursor. 2 clears all.
        /// </summary>
        internal void EraseScreen(int cnt)
        {
            switch (cnt)
            {
                case 0:
                    // Clear from the cursor to the end of the screen
                    EraseText(0);
                    for (int y = consoleY + 1; y < consoleHeight; y++)  { clearLine(y); }
                    break;
                // Rows above the cursor first, then its own row up to and including the cursor
                // cell.
                case 1:
                    for (int y = 0; y < consoleY; y++)  { clearLine(y); }
                    EraseText(1);
                    break;
                case 2:
                    for (int y = 0; y < consoleHeight; y++) { clearLine(y); }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Clears the DoubleWidth bit on every cell of the cursor row; other bits and the
        /// characters are kept.
        /// </summary>
        internal void SetCurrentLineSingleWidth()
        {
            for (int x = 0; x < consoleWidth; x++)
            {
                ClearAttribute(ConsoleAttribute.DoubleWidth, x, consoleY);
            }
        }

        /// <summary>
        /// Sets the DoubleWidth bit on every cell of the cursor row, keeping other bits and the
        /// characters.
        /// </summary>
        internal void SetCurrentLineDoubleWidth()
        {
            for (int x = 0; x < consoleWidth; x++)
            {
                SetAttribute(ConsoleAttribute.DoubleWidth, x, consoleY);
            }
        }

        internal void EraseEndOfScreen()
        {
        }

        /// <summary>
        /// Moves to a 1-based column, 0 meaning 1: cnt 10 puts the cursor at index 9, and values
        /// past the width are clamped to the last column.
        /// </summary>
        internal void CursorHorizontalAbsolute(int cnt)
        {
            if (cnt == 0)
            {
                cnt = 1;
            }
            consoleX = cnt-1;
            ValidateXY();
        }

        /// <summary>
        /// n is the 1-based row and m the 1-based column, 0 meaning 1: (5, 10) gives consoleY 4 and
        /// consoleX 9. Out-of-range values are clamped by ValidateXY.
        /// </summary>
        internal void SetCursorPosition(int n, int m)
        {
            if (n == 0)
            {
                n = 1;
            }
            if (m == 0)
            {
                m = 1;
            }
            consoleY = n-1;
            consoleX = m-1;
            ValidateXY();
        }

        /// <summary>
        /// Both values are clamped to the range 1 to BottomMargin - 1, and the call is ignored
        /// unless the top ends up below the bottom. Example with the initial BottomMargin of 24:
        /// (0, 30) becomes (1, 23) and is stored, while (10, 10) is ignored.
        /// </summary>
        internal void SetTopBottomMargins(int Pt, int Pb)
        {
            if (Pt < 1) { Pt = 1; }
            if (Pt >= BottomMargin) { Pt = BottomMargin-1; }
            if (Pb < 1) { Pb = 1; }
            if (Pb >= (BottomMargin)) { Pb = BottomMargin-1; }
            if (Pt >= Pb) { return; }
            TopMargin = Pt;
            BottomMargin = Pb;
        }

        internal void ClearTopBottomMargin()
        {
            TopMargin = 1;
            BottomMargin = consoleHeight -1;
        }

        /// <summary>
        /// A single save slot: each SaveCursorPosition overwrites it, so only the latest save can
        /// be restored.
        /// </summary>
        private (int x, int y, int attribute, int background, int foreground) savedCursor;

        internal void SaveCursorPosition()
        {
            savedCursor = (consoleX, consoleY, consoleAttribute, backgroundColor, foregroundColor);
        }

        /// <summary>
        /// Restores position, attribute and both colours together from the last save; restoring
        /// twice returns to the same place.
        /// </summary>
        internal void UnsaveCursorPosition()
        {
            (consoleX, consoleY, consoleAttribute, backgroundColor, foregroundColor) = savedCursor;
        }

        /// <summary>
        /// The grid size is read from termcap only inside InitiateTerminal, so a definition loaded
        /// after that call leaves the size unchanged.
        /// </summary>
        public void LoadTermcapDefinition(string termcapDefinition)
        {
            termcap.LoadTermcapDefinition(termcapDefinition);
        }

        public string MapKeyToAnsi(ConsoleKeyInfo keyInfo)
        {
            return termcap.MapKeyToAnsi(keyInfo);
        }

        /// <summary>
        /// Parses one character and advances the state machine. Example for ESC [ ? 2 5 h: ESC
        /// enters Escape, '[' enters Bracket and resets the buffers, '?' is not a digit so it goes
        /// to intermediateChars, '2' and '5' move to Params, and 'h' is a final byte, so
        /// ProcessCSISequence gets [25], "?" and 'h'.
        /// </summary>
        internal void ProcessCharacter(char c)
        {
            switch (currentState)
            {
                case State.Normal:
                    if (c == '\x1B') // ESC character
                    {
                        currentState = State.Escape;
                    }
                    else if (char.IsControl(c))
                    {
                        // Handle control characters directly (not part of sequences)
                        if (!ProcessControlCharacter(c))
                        {
                            // A control character the subclass does not handle is passed on as
                            // text.
                            TextToScreen(c.ToString());
                        }
                    }
                    else
                    {
                        TextToScreen(c.ToString());
                    }
                    break;
                case State.Escape:
                    if (c == '[')
                    {
                        currentState = State.Bracket;
                        currentSequence.Clear();
                        parameters.Clear();
                        intermediateChars.Clear();
                    }
                    else
                    {
                        // Any byte after ESC other than '[' completes a two-character sequence and
                        // returns to Normal.
                        ProcessCharacterInEscapeMode(c);
                        currentState = State.Normal;
                    }
                    break;
                case State.Bracket:
                case State.Params:
                    // Bytes outside 0x20 to 0x7E, such as control characters, match none of these
                    // branches and are dropped without leaving the sequence.
                    if (char.IsDigit(c) || c == ';')
                    {
                        currentState = State.Params;
                        currentSequence.Append(c);
                    }
                    else if (c >= 0x20 && c <= 0x3F) // Intermediate bytes
                    {
                        // Bytes such as '?', '<', '=', '>' and ':' collect here; the state does
                        // not change, so digits may still follow.
                        intermediateChars.Append(c);
                    }
                    else if (c >= 0x40 && c <= 0x7E) // Final character
                    {
                        if (currentState == State.Params)
                        {
                            // Splits on ';' and parses each part, with empty or invalid parts
                            // giving 0: "1;;5" gives [1, 0, 5]. When no digit or ';' was seen the
                            // state is still Bracket and the list stays empty, so ESC [ H passes
                            // no parameters.
                            parameters.AddRange(Array.ConvertAll(currentSequence.ToString().Split(';'), s => int.TryParse(s, out int val) ? val : 0));
                        }
                        currentSequence.Clear();

                        // Process sequence
                        if (c == 'm')   // Different code for the command shuch as color
                        {
                            // "ESC[m" is "ESC[0m".
                            if (parameters.Count == 0) parameters.Add(0);
                            ProcessSGR(parameters);
                        }
                        else
                        {
                            ProcessCSISequence(parameters, intermediateChars.ToString(), c);
                        }
                        currentState = State.Normal;
                        parameters.Clear();
                        intermediateChars.Clear();
                    }
                    break;
                case State.Intermediate:
                    // Bytes 0x20 to 0x2F extend the intermediates, a final byte dispatches, and
                    // anything else goes to HandleCSISequenceError; that path returns to Normal
                    // and leaves parameters and intermediateChars for the next ESC [ to clear.
                    if (c >= 0x20 && c <= 0x2F)
                    {
                        intermediateChars.Append(c);
                    }
                    else if (c >= 0x40 && c <= 0x7E)
                    {
                        // Process sequence
                        ProcessCSISequence(parameters, intermediateChars.ToString(), c);
                        currentState = State.Normal;
                        parameters.Clear();
                        intermediateChars.Clear();
                    }
                    else
                    {
                        // Handle Error
                        HandleCSISequenceError(parameters, intermediateChars.ToString(), c);
                        currentState = State.Normal;
                    }
                    break;
            }
        }

        /// <summary>
        /// Hook for a byte that cannot continue a sequence in the Intermediate state; it does
        /// nothing here.
        /// </summary>
        public virtual void HandleCSISequenceError(List<int> parameters, String intermediateChars, char c)
        {
            
        }

        /// <summary>
        /// Receives the byte after ESC whenever it is not '['; it does nothing here.
        /// </summary>
        protected virtual void ProcessCharacterInEscapeMode(char c)
        {
        }
        /// <summary>
        /// Receives the SGR parameter list, which always holds at least one value because ESC [ m
        /// becomes [0].
        /// </summary>
        protected virtual void ProcessSGR(List<int> parameters)
        {
        }
        /// <summary>
        /// Returns true when the subclass has handled the control character; false sends it on to
        /// TextToScreen as text.
        /// </summary>
        protected virtual bool ProcessControlCharacter(char c)
        {
            return false;
        }

        /// <summary>
        /// Receives every CSI final byte except 'm', together with its parameters and intermediate
        /// bytes.
        /// </summary>
        protected virtual void ProcessCSISequence(List<int> parameters, String intermediateChars, char finalChar)
        {
        }

        /// <summary>
        /// Receives printable text and unhandled control characters, one character per call from
        /// ProcessCharacter.
        /// </summary>
        protected virtual void TextToScreen(string output)
        {
        }

        protected virtual void SendDeviceStatusReports()
        {
            
        }

        /// <summary>
        /// Parses a decimal integer and returns 0 for null, empty or invalid text and for values
        /// out of the Int32 range.
        /// </summary>
        public int string2int(String num)
        {
            int output = 0;
            if (Int32.TryParse(num, out output))
            {
                return output;
            }
            return 0;
        }
    }
}
