/*
 * Pairs an address with a name; several symbols may share one address.
 */
namespace Emulated.HW.Common.CPU
{
    public class OSSymbol
    {
        public uint Address { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
