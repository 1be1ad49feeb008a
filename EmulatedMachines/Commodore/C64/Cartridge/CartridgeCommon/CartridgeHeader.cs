/*
 * Parses and validates the fixed header of a .CRT file: it checks the 13-character "C64 CARTRIDGE"
 * signature, then reads the big-endian header length, version and hardware type, the EXROM and
 * GAME bytes, and a zero-terminated name from bytes 32–63.
 */
namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon
{
    public class CartridgeHeader
    {
        public string cartridgeName = string.Empty;
        public int fileHeaderLength;
        public ushort cartridgeVersion;
        public CartridgeHW cartridgeHWType;
        public byte cartridgePortEXROM;
        public byte cartridgePortGAME;
        public bool cartridgeValid;

        /// <summary>
        /// Initialize header contents and validate signatures.
        /// </summary>
        /// <param name="data">
        /// Contents of .CRT cartridge file
        /// </param>
        public bool InitializeHeader(byte[] data)
        {
            if (!validateCartridgeSignature(data))
            {
                return false;
            }

            // Big-endian 32-bit value; bytes 00 00 00 40 give 64, the offset where chip packets
            // begin.
            fileHeaderLength = (data[16] << 24) + (data[17] << 16) + (data[18] << 8) + data[19];
            cartridgeVersion = (ushort)((data[20] << 8) + data[21]);
            // A hardware number with no matching CartridgeHW member is still stored and is
            // rejected later by the factory.
            cartridgeHWType = (CartridgeHW)((data[22] << 8) + data[23]);
            cartridgePortEXROM = data[24];
            cartridgePortGAME = data[25];
            cartridgeName = string.Empty;
            // The name ends at the first zero byte or after 32 bytes, with each byte taken
            // directly as a char.
            for (int i = 32; i <= 63; i++)
            {
                if (data[i] == 0)
                {
                    break;
                }

                cartridgeName += ((char)data[i]).ToString();
            }

            return true;
        }

        private bool validateCartridgeSignature(byte[] data)
        {
            int pos = 0;
            var sig = "C64 CARTRIDGE";
            // Only the first 13 bytes are compared; an array shorter than that throws.
            foreach (char c in sig)
            {
                if (data[pos++] != c)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
