/*
 * ROM image entry with no fields beyond the common image ones.
 */
using Emulated.MachineConfigurations;

namespace Emulated.MachineConfigurations.Elements
{
    public class ROMFile : BaseImage
    {
    }
}
