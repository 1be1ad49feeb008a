using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.Machines
{
    namespace Apple
    {
        namespace Apple_I
        {
            /// <summary>
            /// Memory map built on GenericMachineMemory; memsize is passed through to the base
            /// unchanged.
            /// </summary>
            public class AppleIMemory : GenericMachineMemory
            {
                private RAM ram;
                private ROM rom_BIOS;
                /// <summary>
                /// The constructor leaves ram and rom_BIOS unassigned, so both stay null.
                /// </summary>
                public AppleIMemory(uint memsize) : base(memsize)
                {

                }
            }
        }
    }
}
