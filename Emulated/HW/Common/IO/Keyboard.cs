/*
 * Models a keyboard matrix. Each key code registered with AddKey maps to a column/row cell, and
 * KeyDown/KeyUp set or clear that cell and raise OnKeyboardKey. The emulated machine selects lines
 * through SetKeyboardColumn/SetKeyboardRow masks and reads the combined state back active-low,
 * with a pressed key reading as 0. AddChar and AddString bypass the matrix and only raise
 * OnKeyboardChar.
 */
using System.Collections.Generic;

namespace Emulated.HW.Common.IO
{
    public class Keyboard
    {
        public delegate void KeyboardCharEvent(char key);
        public delegate void KeyboardKeyEvent(int keycode, bool keyDown);
        public event KeyboardCharEvent OnKeyboardChar;
        public event KeyboardKeyEvent OnKeyboardKey;

        private byte _columnMask;
        private byte _rowMask;
        private Dictionary<int, KeyboardKey> keyboardLayout = new Dictionary<int,KeyboardKey>();
        private int _maxColumns = 12;
        private int _maxRows = 12;
        /// <summary>
        /// Indexed [column, row]; 1 means pressed, 0 released.
        /// </summary>
        private byte[,] pressedKeys;

        public Keyboard() {
            Init();
        }

        public Keyboard(int maxColumns, int maxRows)
        {
            this._maxColumns = maxColumns;
            this._maxRows = maxRows;
            Init();
        }

        private void Init()
        {
            // Sized 12x12 by default, but the masked reads only scan indices 0-7.
            pressedKeys = new byte[_maxColumns, _maxRows];
            for(int i = 0; i < _maxColumns; i++)
            {
                for(int j = 0; j < _maxRows; j++)
                {
                    pressedKeys[i, j] = 0;
                }
            }
        }

        public void SetKeyboardColumn(byte mask)
        {
            _columnMask = mask;
        }

        public void SetKeyboardRow(byte mask) { 
            _rowMask = mask;
        }

        /// <summary>
        /// Columns whose mask bit is 0 are selected, their row bits are ORed and the result is
        /// inverted. With mask 0xFE, a key at column 0, row 2 gives 0x04, returned as 0xFB; mask
        /// 0xFF selects nothing and returns 0xFF.
        /// </summary>
        public byte ReadKeyboardRow()
        {
            byte pressedKeys = 0;
            for (byte i = 0; i < 8; i++)
            {
                if (((1<<i) & this._columnMask) == 0) {
                    pressedKeys |= GetPressedKeysForColumn(i);
                }
            }
            pressedKeys = (byte)~pressedKeys;
            return pressedKeys;
        }

        /// <summary>
        /// Same scheme with roles swapped: rows selected by _rowMask, one bit per column.
        /// </summary>
        public byte ReadKeyboardCol()
        {
            byte pressedKeys = 0;
            for (byte i = 0; i < 8; i++)
            {
                if (((1 << i) & this._rowMask) == 0)
                {
                    pressedKeys |= GetPressedKeysForRow(i);
                }
            }
            pressedKeys = (byte)~pressedKeys;
            return pressedKeys;
        }

        /// <summary>
        /// Reads one row with no mask; row must be below _maxRows.
        /// </summary>
        public byte ReadSpecificKeyboardRow(byte row)
        {
            byte pressedKeys = GetPressedKeysForRow(row);
            pressedKeys = (byte)~pressedKeys;
            return pressedKeys;
        }

        /// <summary>
        /// Bit n is row n of the column; a matrix with fewer than 8 rows or columns makes these
        /// reads throw IndexOutOfRangeException.
        /// </summary>
        private byte GetPressedKeysForColumn(byte col)
        {
            return (byte)(((((((((0 | this.pressedKeys[col, 0]) | (byte)(this.pressedKeys[col,1] << 1) )| (byte)(this.pressedKeys[col,2] << 2) )| (byte)(this.pressedKeys[col,3] << 3) )| (byte)(this.pressedKeys[col,4] << 4) )| (byte)(this.pressedKeys[col,5] << 5) )| (byte)(this.pressedKeys[col,6] << 6) )| (byte)(this.pressedKeys[col,7] << 7) ));
        }

        private byte GetPressedKeysForRow(byte row)
        {
            return (byte)(((((((((0 | this.pressedKeys[0, row]) | (byte)(this.pressedKeys[1, row] << 1)) | (byte)(this.pressedKeys[2, row] << 2)) | (byte)(this.pressedKeys[3, row] << 3)) | (byte)(this.pressedKeys[4, row] << 4)) | (byte)(this.pressedKeys[5, row] << 5)) | (byte)(this.pressedKeys[6, row] << 6)) | (byte)(this.pressedKeys[7, row] << 7)));
        }
        internal byte PressedKey(byte column, byte row)
        {
            return pressedKeys[column, row];
        }
        /// <summary>
        /// Unmapped codes still raise the event but mark no cell. Two codes sharing a cell clear it
        /// on either KeyUp.
        /// </summary>
        public void KeyDown(int keycode)
        {
            KeyboardKey key = GetKey(keycode);
            if(key != null)
                this.pressedKeys[key.Column, key.Row] = 1;

            if(this.OnKeyboardKey!=null)
                this.OnKeyboardKey(keycode, true);
        }

        public void KeyUp(int keycode)
        {
            KeyboardKey key = GetKey(keycode);
            if (key != null)
                this.pressedKeys[key.Column, key.Row] = 0;

            if (this.OnKeyboardKey != null)
                this.OnKeyboardKey(keycode, false);
        }

        public void Clock()
        {
            
        }

        internal KeyboardKey GetKey(int keyCode)
        {
            KeyboardKey key = null;
            if(this.keyboardLayout.TryGetValue(keyCode, out key))
                return key;
            return null;
        }

        public void AddChar(char key)
        {
            if (this.OnKeyboardChar != null)
                this.OnKeyboardChar(key);
        }

        public void AddString(string text)
        {
            foreach (char c in text)
            {
                AddChar(c);
            }
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate keyCode. Column and row are not range-checked here;
        /// an out-of-range cell throws only on KeyDown or KeyUp.
        /// </summary>
        public void AddKey(byte column, byte row, int keyCode, char ansiChar)
        {            
            KeyboardKey key = new KeyboardKey(column, row, keyCode, ansiChar);            
            this.keyboardLayout.Add(keyCode, key);        
        }
        /// <summary>
        /// Counts the whole matrix, including cells beyond index 7 that the masked reads never see.
        /// </summary>
        public int NumKeysDown()
        {
            int count = 0;
            for(int i = 0; i < _maxColumns; i++)
            {
                for(int j = 0; j < _maxRows; j++)
                {
                    if (this.pressedKeys[i, j] != 0) count++;
                }
            }
            return count;
        }
    }

    public class KeyboardKey
    {
        public byte Column;
        public byte Row;
        public int KeyCode;
        public char AnsiChar;

        public KeyboardKey(byte column, byte row, int keyCode, char ansiChar)
        {
            Column = column;
            Row = row;
            KeyCode = keyCode;
            AnsiChar = ansiChar;
        }
    }
    
}
