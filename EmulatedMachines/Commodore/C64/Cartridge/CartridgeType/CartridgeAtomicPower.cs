/*
 * Atomic Power cartridge that behaves exactly like CartridgeBase, since both overrides only
 * forward to the base.
 */
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;

namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeType
{
    public class CartridgeAtomicPower : CartridgeBase
    {
        public override bool Initialize(CartridgeHeader header, byte[] data)
        {
            return base.Initialize(header, data);
        }

        public override void WriteIO1(ushort address, byte value)
        {
            base.WriteIO1(address, value);
        }
    }
}
