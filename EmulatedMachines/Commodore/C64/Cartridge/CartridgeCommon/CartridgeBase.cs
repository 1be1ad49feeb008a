/*
 * Holds a parsed .CRT cartridge: its header, the CHIP packets read from the file, the GAME and
 * EXROM line states, and two latches for the 0xDE00–0xDEFF and 0xDF00–0xDFFF ranges. Initialize
 * reads the chip packets after the header, marks the header valid, derives both lines and leaves
 * only bank-0 chips enabled. A write to either latch stores the value and calls
 * UpdateCartridgeBanks, which does nothing here. Subclasses change the banking by overriding those
 * writes, UpdateCartridgeBanks or ReadAllChips.
 */
namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon
{
    public class CartridgeBase
    {
            /// <summary>
            /// Must be set before ReadAllChips runs, because reading starts at its
            /// fileHeaderLength; Initialize assigns it first.
            /// </summary>
            public CartridgeHeader header;
            public List<ChipContents> chips = new List<ChipContents>();
            public bool Enabled = true;
            /// <summary>
            /// Both lines are true when the header byte is 0 and false for any other value.
            /// </summary>
            public bool EXROM { get; internal set; }
            public bool GAME { get; internal set; }

        /// <summary>
        /// Initialize cartridge from supplied .CRT file data
        /// </summary>
        public virtual bool Initialize(CartridgeHeader header, byte[] data)
        {
            this.header = header;
            // On failure, chips already parsed before the bad packet stay in the list and the
            // header is not marked valid.
            if (!ReadAllChips(data))
            {
                return false;
            }

            header.cartridgeValid = true;
            GAME = (header.cartridgePortGAME == 0);
            EXROM = (header.cartridgePortEXROM == 0);

            // Enables every chip whose bank number is 0 and disables the rest.
            EnableBank(0);

            Enabled = true;
            return true;
        }

            /// <summary>
            /// Latches for the last value written; reads return it whatever the address within the
            /// range.
            /// </summary>
            private byte io1 = 0;
            private byte io2 = 0;
            public bool AddressInIO1(ushort address)
        {
            if (address >= 0xde00
                && address <= 0xdeff)
            {
                return true;
            }

            return false;
        }

        public virtual void WriteIO1(ushort address, byte value)
        {
            io1 = value;
            UpdateCartridgeBanks();
        }

        public virtual byte ReadIO1(ushort address)
        {
            return io1;
        }

        public bool AddressInIO2(ushort address)
        {
            if (address >= 0xdf00 
                && address <= 0xdfff)
            {
                return true;
            }

            return false;
        }

        public virtual void WriteIO2(ushort address, byte value)
        {
            io2 = value;
            UpdateCartridgeBanks();
        }

        public virtual byte ReadIO2(ushort address)
        {
            return io2;
        }

        public virtual void UpdateCartridgeBanks()
        {
        }

        /// <summary>
        /// Enable just the ChipContents specified by bank.
        /// </summary>
        public virtual void EnableBank(byte bank)
        {
            // Several chips can share a bank number, and all of them are enabled together.
            foreach (ChipContents chip in chips)
            {
                if (chip.bankNumber == bank)
                {
                    chip.Enabled = true;
                }
                else
                {
                    chip.Enabled = false;
                }
            }
        }

        public virtual bool ReadAllChips(byte[] data)
            {
                // Walks the packets back to back from the end of the header, each step advancing
                // by 16 plus that packet's image size. A header length equal to the file length
                // gives no chips and still returns true, while a missing CHIP signature stops the
                // walk with false.
                int pos = header.fileHeaderLength;
                int length = -1;
                while (pos < data.Length)
                {

                    ChipContents cc = new ChipContents();
                    length = cc.Initialize(data, pos);
                    if (length <= 0)
                    {
                        return false;
                    }

                    chips.Add(cc);
                    pos += length;
                }

                return true;
            }
    }
}
