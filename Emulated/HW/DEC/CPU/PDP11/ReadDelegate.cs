/*
 * Read handler: given an address and an iomapper, it returns a uint value.
 */
namespace Emulated.HW.DEC.CPU.PDP11
{
    internal delegate uint ReadDelegate( uint address, iomapper map );
}
