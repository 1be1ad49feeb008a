/*
 * Records one held or recently released key with its ID and last press tick. The ID's low byte
 * packs the matrix position, row in the high nibble and column in the low: 0x23 gives row 2,
 * column 3, RowBit 0x04 and ColBit 0x08.
 */
namespace Emulated.HW.Peripherals.Keyboard
{
    public class Key
    {
        public KeyID _keyID;
        public bool released = false;
        public uint pressed_tick = 0;
        public Key(KeyID k)
        {

            _keyID = k;
        }

        public bool Is128Key()
        {
            return (int)_keyID > 255;
        }

        public byte Row()
        {
            return (byte)((((byte)_keyID) >> 4) & 0x0F);
        }
        public byte Col()
        {
            return (byte)(((byte)_keyID) & 0x0F);
        }
        public byte ColBit()
        {
            return ((byte)(1 << Col()));
        }
        public byte RowBit()
        {
            return ((byte)(1 << Row()));
        }
    }
}
