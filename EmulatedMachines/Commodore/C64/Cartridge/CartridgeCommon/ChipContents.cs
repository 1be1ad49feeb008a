/*
 * Parses one CHIP packet of a .CRT file at a given offset into its header fields and a ROM placed
 * at the packet's load address, optionally doubling the image so it repeats. Initialize returns
 * the bytes consumed, 16 header bytes plus the image, or -1 when the CHIP signature is missing, so
 * callers can walk packets in sequence. Enabled is set by the owning cartridge's bank selection.
 */
using Emulated.HW.Memory;
using System.Text;

namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon
{
    public class ChipContents
    {
        public long total_packet_length;
        public ushort chipType;
        public ushort bankNumber;
        public ushort startingLoadAddress;
        public ushort romImageSize;
        public ROM rom;

        public bool Enabled { get; internal set; }

        public int Initialize(byte[] data, int start, bool mirror = false)
        {
            if (!validateSignature(data, start))
            {
                return -1;
            }

            // Packet layout, all big-endian: bytes 4–7 total length, 8–9 chip type, 10–11 bank,
            // 12–13 load address, 14–15 image size; the image starts at byte 16.
            total_packet_length = (data[start + 4] << 24) + (data[start + 5] << 16) + (data[start + 6] << 8) + data[start + 7];
            chipType = (ushort)((data[start + 8] << 8) + data[start + 9]);
            bankNumber = (ushort)((data[start + 10] << 8) + data[start + 11]);
            startingLoadAddress = (ushort)((data[start + 12] << 8) + data[start + 13]);
            romImageSize = (ushort)((data[start + 14] << 8) + data[start + 15]);

            byte[] romdata;
            ushort size = romImageSize;
            // The doubling is done in a ushort, so images of up to 0x7FFF bytes double without
            // wrapping; for example, 0x1000 becomes a 0x2000 ROM whose two halves are equal.
            if (mirror)
            {
                size *= 2;
            }

            romdata = new byte[size];
            for (int i = 0; i < romImageSize; i++)
            {
                romdata[i] = data[start + 16 + i];
            }

            if (mirror)
            {
                // Replicate bytes into high bank
                for (int i = 0; i < romImageSize; i++)
                {
                    romdata[i + romImageSize] = romdata[i];
                }
            }

            rom = new ROM(startingLoadAddress, size, romdata, "CARTRIDGE");

            // Counts the file bytes read, so it is the original image size even when mirrored.
            return 16 + romImageSize;
        }

        private bool validateSignature(byte[] data, int start)
        {
            int pos = 0;
            var sig = "CHIP";
            foreach (char c in sig)
            {
                if (data[start + pos++] != c)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Used by the factory to log each chip; the address and size are shown in hex.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"chipType: {this.chipType}");
            sb.AppendLine($"bankNumber: {bankNumber}");
            sb.AppendLine($"startingLoadAddress: {startingLoadAddress:X4}");
            sb.AppendLine($"romImageSize: {romImageSize:X4}");
            return sb.ToString();
        }
    }
}
