namespace Emulated.HW.DEC.UniBus
{
    /// <summary>
    /// One entry of UniBusCpuMem's handler table: the delegate serves the 64 bytes from
    /// startAddress (startAddress..startAddress+0x3F, both inclusive).
    /// </summary>
    internal class MemHandler
    {
        internal uint startAddress;
        internal uint endAddress;
        private MemHanderDelegate handler;

        internal MemHandler(int startAddress, int reserved, MemHanderDelegate handler)
        {
            this.startAddress = (uint)startAddress;
            this.endAddress = (uint)startAddress + 0x3F;
            this.handler = handler;
        }

        internal int Execute(int physicalAddress, int data, bool byteFlag)
        {
            return handler(physicalAddress, data, byteFlag);
        }
    }
}
