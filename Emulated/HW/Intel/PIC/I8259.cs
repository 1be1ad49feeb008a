/*
 * Occupies its mapped address range as an I/O device whose every read returns 0, while writes,
 * Clock and Reset have no effect.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.Intel.PIC
{
    public class I8259 : IOMemoryBase
    {
        public I8259(uint start_address, uint length, string name) : base(start_address, length, name)
        {
        }

        public override void Clock(InterruptInfo ii)
        {
        }

        public override byte Read(uint address)
        {
            return 0;
        }

        public override void Reset()
        {
        }

        public override void Write(uint address, byte value)
        {
        }
    }
}
