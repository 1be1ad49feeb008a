/*
 * Zaxxon cartridge that reads exactly three CHIP packets in order instead of walking the whole
 * file: the first image is mirrored to twice its size, and the next two are read as they are.
 * Anything after the third packet is ignored.
 */
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;

namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeType
{
    public class CartridgeZaxxon : CartridgeBase
    {
        /// <summary>
        /// Replaces the base chip reading because the first chip must be mirrored; exactly three
        /// chips are read. Initialize is the base class's.
        /// </summary>
        public override bool ReadAllChips(byte[] data)
        {
            return initZaxxonCartridge(data);
        }

        private bool initZaxxonCartridge(byte[] data)
        {
            int pos = -1;
            ChipContents cc = new ChipContents();
            int currPos = header.fileHeaderLength;
            // The mirror flag doubles this chip; for example, a 0x1000 image becomes a 0x2000 ROM
            // whose second half repeats the first.
            pos = cc.Initialize(data, currPos, true);
            if (pos <= 0)
            {
                return false;
            }

            chips.Add(cc);

            cc = new ChipContents();
            // Advances by the returned length, 16 plus the image size as stored in the file, not
            // by the doubled ROM size.
            currPos += pos;
            pos = cc.Initialize(data, currPos);
            if (pos <= 0)
            {
                return false;
            }

            chips.Add(cc);

            cc = new ChipContents();
            currPos += pos;
            pos = cc.Initialize(data, currPos);
            if (pos <= 0)
            {
                return false;
            }

            chips.Add(cc);
            return true;
        }
    }
}
