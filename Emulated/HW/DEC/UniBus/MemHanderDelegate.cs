namespace Emulated.HW.DEC.UniBus
{
    /// <summary>
    /// Memory handler taking a physical address, data and a byte-access flag, and returning an int.
    /// </summary>
    public delegate int MemHanderDelegate( int physicalAddress, int data, bool byteFlag );
}
