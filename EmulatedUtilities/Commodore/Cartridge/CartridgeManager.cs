/*
 * Placeholder class with an empty constructor and no behaviour yet.
 */
namespace EmulatedUtilities.Commodore.Cartridge;

class CartridgeManager
{
	public CartridgeManager() { }
}
