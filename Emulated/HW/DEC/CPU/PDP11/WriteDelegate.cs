namespace Emulated.HW.DEC.CPU.PDP11
{
    /// <summary>
    /// Write handler: stores a 16-bit value at an address through an iomapper.
    /// </summary>
    internal delegate void WriteDelegate( uint address, ushort value, iomapper map );
}
