/*
 * Emulates a keyboard matrix and two joysticks as a memory-mapped device. Host code reports
 * presses and releases through KeyPressed and KeyReleased. The emulated program selects rows and
 * columns by writing offsets 0 and 1, and reads the matched lines back, active low, from offsets 0
 * to 3. Keys live in three lists: one for the keyboard and one per joystick port. A release only
 * marks a key; Clock counts ticks and drops released keys once their sticky time since the last
 * press has passed, so a short tap stays visible for a while.
 */
using Emulated.HW.Memory;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Emulated.HW.Peripherals.Keyboard
{
    public static class ByteExtension
    {
        /// <summary>
        /// Pads to eight digits so leading zeros show: 5 becomes 00000101.
        /// </summary>
        public static string ToBitsString(this byte value)
        {
            return Convert.ToString(value, 2).PadLeft(8, '0');

        }
    }

    public class C64Keyboard : IOMemoryBase
    {

        /// <summary>
        /// Clock ticks, counted from the last press, that a released keyboard key remains listed;
        /// joystick keys use the shorter StickyTimeJoy.
        /// </summary>
        private const int StickyTimeKeyboard = 16667;
        private const int StickyTimeJoy = 100;
        private uint ticks;
        private byte _rowBits = 0;
        private byte _colBits = 0;
        /// <summary>
        /// Selected rows and columns as set bits, the complement of the last value written to
        /// offset 0 or 1; 0xFF after Reset selects every line.
        /// </summary>
        private byte _filterRowBits = 0;
        private byte _filterColBits = 0;
        private readonly System.Random rnd = new System.Random();
        private readonly Collection<Key> _keysPressed = new Collection<Key>();
        private readonly Collection<Key> _joy1Pressed = new Collection<Key>();
        private readonly Collection<Key> _joy2Pressed = new Collection<Key>();
        private bool debug_pressed = false;

        public C64Keyboard(uint start_address, uint length) : base(start_address, length, "KEYBOARD")
        {
            Reset();
        }

        public override void Clock(InterruptInfo ii)
        {
            ticks++;
            // Each port is swept separately, and at most one expired key per port leaves on each
            // Clock.
            keyboard_update(0);
            keyboard_update(1);
            keyboard_update(2);

        }

        /// <summary>
        /// Port 0 is the keyboard, and ports 1 and 2 are the joysticks. A released key expires once
        /// ticks is past pressed_tick plus the sticky time, or is below pressed_tick after the uint
        /// counter wraps. For example, a keyboard key pressed at tick 1000 and released goes at the
        /// first sweep with ticks 17668. The time counts from the press, not the release, so a key
        /// held longer than the window leaves at the next sweep after its release.
        /// </summary>
        private void keyboard_update(byte port)
        {
            int sticky = StickyTimeKeyboard;

            Collection<Key> keysP = _keysPressed;

            if (port == 1) keysP = _joy1Pressed;
            if (port == 2) keysP = _joy2Pressed;
            if (port > 0) sticky = StickyTimeJoy;

            try
            {
                foreach (Key key in keysP)
                {
                    if (key != null && key.released)
                    {
                        // pressed_tick + sticky is a uint plus an int, which C# evaluates as long,
                        // so the sum itself does not wrap.
                        if (ticks < key.pressed_tick || ticks > key.pressed_tick + sticky)
                        {
                            keysP.Remove(key);
                            // Returning right after Remove leaves the foreach before the
                            // enumerator sees the changed collection, which would otherwise throw
                            // on the next step.
                            return;
                        }
                    }
                }

            }
            catch (Exception)
            {
                // ignored.
            }
        }

        /// <summary>
        /// Only the keyboard list is emptied here; the joystick lists and the tick counter keep
        /// their contents.
        /// </summary>
        public override void Reset()
        {
            _rowBits = 0;
            _colBits = 0;
            _filterColBits = 0xff;
            _filterRowBits = 0xff;

            _keysPressed.Clear();
        }

        public override byte Read(uint address)
        {
            // Only the low four bits pick a register, so the device repeats every 16 addresses:
            // offset 0x12 reads like 0x02.
            address &= 0x0F;

            switch (address)
            {
                case 0:
                    return readRow();

                case 1:
                    return readCol();

                case 2:
                    // return joystick port 1
                    return JoystickPort1();

                case 3:
                    // return joystick port 2
                    return JoystickPort2();

                default:
                    break;
            }

            return 0;

        }

        public override void Write(uint address, byte value)
        {
            address &= 0x0F;
            switch (address)
            {
                case 0:
                    selectRow(value);
                    break;
                case 1:
                    selectCol(value);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// A key counts only if both its row and its column are selected, and released keys still
        /// count until Clock removes them. The result is active low: with all columns selected and
        /// one key at row 2, column 3 held, _rowBits becomes 0x04 and the read returns 0xFB.
        /// </summary>
        public byte readRow()
        {
            _colBits = _rowBits = 0;
            foreach (var k in _keysPressed)
            {
                if (k == null)
                    continue;

                if ((_filterRowBits & k.RowBit()) != 0 && (_filterColBits & k.ColBit()) != 0)
                {
                    _colBits |= k.ColBit();
                    _rowBits |= k.RowBit();
                }
            }
            return (byte)(0xFF - (_rowBits & _filterRowBits));
        }

        /// <summary>
        /// Same match as readRow, but reports the matched columns: the same key with all rows
        /// selected gives 0xF7.
        /// </summary>
        public byte readCol()
        {
            _colBits = _rowBits = 0;
            try
            {
                foreach (var k in _keysPressed)
                {
                    if (k == null) continue;
                    if ((_filterRowBits & k.RowBit()) != 0 && (_filterColBits & k.ColBit()) != 0)
                    {
                        _colBits |= k.ColBit();
                        _rowBits |= k.RowBit();
                    }
                }
            }
            catch (Exception)
            {
            }

            return (byte)(0xFF - (_colBits & _filterColBits));
        }

        /// <summary>
        /// The written value is active low: writing 0xFE leaves only bit 0 set in the filter,
        /// selecting row 0, while writing 0x00 selects all rows.
        /// </summary>
        public void selectRow(byte rowBits)
        {
            _filterRowBits = (byte)((~rowBits) & 0xFF);
        }

        public void selectCol(byte colBits)
        {
            _filterColBits = (byte)((~colBits) & 0xFF);
        }

        /// <summary>
        /// Builds an active-high mask from every listed key, released or not: up 0x01, down 0x02,
        /// left 0x04, right 0x08, fire 0x10. Any port other than 2 reads joystick 1, and other key
        /// IDs add nothing.
        /// </summary>
        public byte getJoystickBits(byte port)
        {
            byte bits = 0;
            Collection<Key> keysP = _joy1Pressed;

            if (port == 2) keysP = _joy2Pressed;
            foreach (Key key in keysP)
            {
                switch (key._keyID)
                {
                    case KeyID.JOY_UP:
                        bits |= (0x1) & 1;
                        break;
                    case KeyID.JOY_DOWN:
                        bits |= (0x2) & 2;
                        break;
                    case KeyID.JOY_LEFT:
                        bits |= (0x4) & 4;
                        break;
                    case KeyID.JOY_RIGHT:
                        bits |= (0x8) & 8;
                        break;
                    case KeyID.JOY_FIRE:
                        bits |= 0x10;
                        break;

                }
            }
            return bits;
        }

        internal byte JoystickPort1()
        {
            // High is not pressed.
            byte result = getJoystickBits(1);

            // Inverting gives the active-low byte: fire plus up held is 0x11 and reads as 0xEE,
            // and bits 5 to 7 always read 1.
            return (byte)(~(result));
        }
        internal byte JoystickPort2()
        {
            // High is not pressed.
            byte result = getJoystickBits(2);

            return (byte)(~result);
        }

        #region External Actions
        /// <summary>
        /// Ports 1 and 2 pick a joystick list; any other value picks the keyboard. A key already in
        /// the list gets its tick refreshed and is marked held again; it is not added twice.
        /// </summary>
        public void KeyPressed(byte port, KeyID kid)
        {

            try
            {
                if (kid == KeyID.UNKNOWN)
                    return;

                Collection<Key> keysP = _keysPressed;
                if (port == 1) keysP = _joy1Pressed;
                if (port == 2) keysP = _joy2Pressed;

                // A list already holding five keys takes no further presses. The check comes
                // before the search, so even a key already in the list is not refreshed then.
                if (keysP.Count > 4)
                    return;


                foreach (Key key in keysP)
                {


                    if (key._keyID == kid)
                    {
                        key.pressed_tick = ticks;
                        key.released = false;
                        return;
                    }
                }

                // A new key starts not released, stamped with the current tick.
                Key newK = new Key(kid);
                newK.pressed_tick = ticks;

                keysP.Add(newK);

            }
            catch (Exception)
            {
            }

        }
        /// <summary>
        /// Marks only the first matching key. It stays listed, and visible to reads, until the
        /// sticky window from its last press runs out in Clock. A release for a key not in the list
        /// is ignored.
        /// </summary>
        public void KeyReleased(byte port, KeyID kid)
        {
            if (kid == KeyID.UNKNOWN)
                return;

            Collection<Key> keysP = _keysPressed;
            if (port == 1) keysP = _joy1Pressed;
            if (port == 2) keysP = _joy2Pressed;
            foreach (Key key in keysP)
            {
                if (key._keyID == kid)
                {
                    key.released = true;
                    return;
                }
            }
        }

        #endregion

    }


}
