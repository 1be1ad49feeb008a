/*
 * Device a machine offers, deserialized from JSON into MachineInfo.Devices.
 */
using Emulated.MachineConfigurations;

namespace Emulated.MachineConfigurations.Elements
{
    public class Device
    {
        public string ID { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
    }
}
