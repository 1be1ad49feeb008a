/*
 * Emulates a memory-mapped I/O block in which only address 0xFE30 is modelled: writes there store
 * the byte, and reads return it masked with 0x8F. Every other read returns 0xFF and every other
 * write is dropped. Reset and Clock do nothing, and FlagIrq is never set by this class.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.Acorn.BBC
{
    public class Sheila : IOMemoryBase
    {


        public bool FlagIrq { get; private set; }
        byte romsel = 0;
        public Sheila(UInt16 start_address, UInt32 length) : base(start_address, length,"SHEILA")
        {
            
        }

        public override void Reset()
        {
            
        }

        /// <summary>
        /// Read from Sheila memory
        /// </summary>
        public override byte Read(UInt32 address)
        {

            var realaddress = StartAddress;

            // The check uses the absolute address, not an offset. The mask keeps bit 7 and bits
            // 0–3, so a stored 0xF5 reads back as 0x85.
            if (address == 0xFE30)
                return (byte)(romsel & 0x8F);


            return 0xFF; // Most hardware registers are unimplemented and return 0xFF
        }

        public override void Write(UInt32 address, byte value)
        {

            var realaddress = StartAddress;
            var offset = (ushort)(address - realaddress);
            // If 0xFE30 ever sat at offset 0 or 1 of this block, the write would land in an empty
            // case and romsel would not change.
            switch (offset)
            {
                case 0x0:
                    break;
                case 0x1:
                    break;
                default:
                    if (address == 0xFE30)
                        RomSelect(value);
                    break;
                

            }
        }

        private void RomSelect(byte value)
        {                                    
            romsel = value;
        }
        public override void Clock(InterruptInfo ii)
        {
            
        }
        
        
    }
}
