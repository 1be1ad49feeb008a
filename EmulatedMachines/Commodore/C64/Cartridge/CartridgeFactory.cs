/*
 * Builds a cartridge from raw .CRT bytes: it parses the header, logs its fields, picks the
 * CartridgeBase subclass for the hardware type, initializes it with the whole file and logs each
 * chip. Any failure returns null: a bad signature, an unsupported hardware type, a chip-reading
 * error, or an exception, which is logged.
 */
using Emulated.Lib;
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon;
using EmulatedMachines.Commodore.C64.Cartridge.CartridgeType;

namespace EmulatedMachines.Commodore.C64.Cartridge
{
    public class CartridgeFactory
    {
        public CartridgeBase Initialize(byte[] data)
        {
            // Catches, among others, index errors from a file shorter than its header or packets
            // claim.
            try
            {
                CartridgeHeader header = new CartridgeHeader();
                if (!header.InitializeHeader(data))
                {
                    return null;
                }

                Logger.Log("Cartridge: " + header.cartridgeName);
                Logger.Log($"Version: {header.cartridgeVersion:X4}");
                Logger.Log("HW type: " + header.cartridgeHWType.ToString());
                Logger.Log($"EXROM: {header.cartridgePortEXROM}");
                Logger.Log($"GAME: {header.cartridgePortGAME}");
                CartridgeBase cartridgeBase = null;
                // Only these four hardware types are built; every other type returns null.
                switch (header.cartridgeHWType)
                {
                    case CartridgeHW.NormalCartridge:
                        cartridgeBase = new CartridgeNormal();
                        break;
                    case CartridgeHW.OceanType1:
                        cartridgeBase = new CartridgeOceanType1();
                        break;
                    case CartridgeHW.AtomicPower:
                        cartridgeBase = new CartridgeAtomicPower();
                        break;
                    case CartridgeHW.Zaxxon:
                        cartridgeBase = new CartridgeZaxxon();
                        break;
                    default:
                        break;
                }

                if (cartridgeBase != null)
                {
                    // The subclass gets the whole file and finds the chips using the header's
                    // fileHeaderLength.
                    if (!cartridgeBase.Initialize(header, data))
                    {
                        return null;
                    }

                    if (cartridgeBase.chips == null)
                    {
                        cartridgeBase = null;
                        return null;
                    }
                }
                else
                {
                    return null;
                }

                foreach (ChipContents chip in cartridgeBase.chips)
                {
                    Logger.Log("---------------------------------");
                    Logger.Log(chip.ToString());
                }

                return cartridgeBase;
            }
            catch (Exception ex)
            {
                Logger.Log("Cartridge Exception: " + ex.ToString());
                return null;
            }
        }
    }
}
