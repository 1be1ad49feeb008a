/*
 * Abstract floppy controller base that only forwards its start address, length and name to
 * IOMemoryBase.
 */
using Emulated.HW.Memory;
using System.Diagnostics.CodeAnalysis;


namespace Emulated.HW.NEC.Floppy.UPD765
{
    public abstract class UDP765FDC : IOMemoryBase
    {
        public UDP765FDC(uint start_address, uint length, string name) : base(
           start_address: start_address,
           length: length,
           name: name
       ) { }
    }
}
