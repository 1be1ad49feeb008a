/*
 * Plain cartridge: after base initialization, the first chip read is also enabled, whatever its
 * bank number.
 */
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;

namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeType
{
    public class CartridgeNormal : CartridgeBase
    {
        public override bool Initialize(CartridgeHeader header, byte[] data)
        {
            if (!base.Initialize(header, data))
            {
                return false;
            }

            // With no chips this index throws, and the factory then logs the error and returns
            // null.
            chips[0].Enabled = true;

            return true;
        }
    }
}
