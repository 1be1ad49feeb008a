using Emulated.HW.Memory;

namespace Emulated.HW.MOS.Video.VicI
{
    public class MOS6561 : IOMemoryBase
    {
        /// <summary>
        /// Registers this chip as an I/O range of the given start and length, under the name
        /// "MOS6561".
        /// </summary>
        public MOS6561(uint start_address, uint length) : base(start_address, length, "MOS6561")
        {
        }

        private enum VicIRegs
        {
            reg1 = 0
        }
    }
}
