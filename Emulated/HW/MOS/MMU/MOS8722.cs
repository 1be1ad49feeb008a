/*
 * Holds the MMU's register bytes and makes them visible in two windows: $D500–$D50B in full, and
 * $FF00–$FF04 for the configuration register and its four preset values. Other components read the
 * settings through the accessor methods. memory_banks, set through SetMemBanks, supplies the
 * version register and decides whether bit 7 of the configuration is reported. Reads and writes
 * outside $D500–$D50B and $FF00–$FFFF throw.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.MMU
{
    public class MOS8722 : IOMemoryBase
    {
        /// <summary>
        /// Index 0 is the configuration register, and indexes 0–10 read back at $D500 plus the
        /// index. $D50B writes index 11, but reads of $D50B return the version instead.
        /// </summary>
        private byte[] registers500 = new byte[12];
        private byte memory_banks = 2;

        public MOS8722(uint start_address, uint length) : base(start_address, length, "MMU")
        {
            memory_banks = 2;
        }

        public void SetMemBanks(byte banks)
        {
            memory_banks = banks;
        }

        public override byte Read(uint address)
        {
            if (address >= 0xD500 && address <= 0xD50A)
            {
                return registers500[address - 0xD500];
            }

            if (address == 0xD50B)
            {
                return VersionRegister();
            }

            if (address >= 0xFF00 && address <= 0xFF04)
            {
                return registers500[address - 0xFF00];
            }

            // $FF05–$FFFF always reads $FF, and writes there are ignored.
            if (address >= 0xFF05 && address <= 0xFFFF)
            {
                return 0xFF;
            }

            throw new Exception("Invalid MMU memory Read");
        }

        public override void Write(uint address, byte value)
        {
            if (address >= 0xD500 && address <= 0xD50B)
            {
                registers500[address - 0xD500] = value;
                return;
            }

            if (address >= 0xFF00 && address <= 0xFF04)
            {
                // Writing $FF00 sets the configuration directly. Writing $FF01–$FF04 ignores the
                // value and copies preset 1–4 into the configuration; e.g. a write to $FF02 loads
                // registers500[2].
                switch (address)
                {
                    case 0xFF00:
                        registers500[0] = value;
                        break;
                    case 0xFF01:
                        registers500[0] = registers500[1];
                        break;
                    case 0xFF02:
                        registers500[0] = registers500[2];
                        break;
                    case 0xFF03:
                        registers500[0] = registers500[3];
                        break;
                    case 0xFF04:
                        registers500[0] = registers500[4];
                        break;
                }

                return;
            }

            if (address < 0xFF05 || address > 0xFFFF)
            {
                throw new Exception("Invalid MMU memory Write");
            }

            return;
        }

        public override void Clock(InterruptInfo ii)
        {

        }

        public override void Reset()
        {
            Array.Clear(registers500);
        }


        /// <summary>
        /// With fewer than four banks bit 7 is masked off, so a stored $FE reads as $7E.
        /// </summary>
        public byte ConfigurationRegister()
        {
            if (memory_banks < 4)
            {
                return (byte)(registers500[0] & 0x7f);
            }
            else
            {
                return registers500[0];
            }

        }

        internal byte ModeConfigurationRegister()
        {
            return registers500[5];
        }

        public byte RAMConfigurationRegister()
        {
            return registers500[6];
        }

        internal byte Page0PagePointer()
        {
            return registers500[7];
        }

        internal byte Page0BlockPointer()
        {
            return registers500[8];
        }

        internal byte Page1PagePointer()
        {
            return registers500[9];
        }

        internal byte Page1BlockPointer()
        {
            return registers500[10];
        }

        /// <summary>
        /// Bank count in the upper nibble: two banks give $20.
        /// </summary>
        internal byte VersionRegister()
        {
            return (byte)(memory_banks << 4);
        }
    }
}
