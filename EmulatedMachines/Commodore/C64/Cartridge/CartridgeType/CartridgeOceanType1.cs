/*
 * Ocean type 1 cartridge whose bank is selected by writes to 0xDE00–0xDEFF. The low six bits pick
 * the bank (0x45 selects bank 5), and only chips with that bank number stay enabled.
 */
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;

namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeType
{
    public class CartridgeOceanType1 : CartridgeBase
    {
        private byte currbank;

        public override bool Initialize(CartridgeHeader header, byte[] data)
        {
            if (!base.Initialize(header, data))
            {
                return false;
            }

            return true;
        }

        public override void WriteIO1(ushort address, byte value)
        {
            base.WriteIO1(address, value);
            currbank = (byte)(value & 0x3f);
            EnableBank(currbank);
        }
    }
}
