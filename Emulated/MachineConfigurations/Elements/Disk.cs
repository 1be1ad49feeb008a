/*
 * Disk image entry that adds a device type to the common image fields.
 */
using Emulated.MachineConfigurations;

namespace Emulated.MachineConfigurations.Elements
{
    public class Disk : BaseImage
    {
        public string DeviceType { get; set; } = string.Empty;
    }
}
