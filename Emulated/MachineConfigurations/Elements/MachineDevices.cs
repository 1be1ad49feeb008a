/*
 * Device entry inside a machine configuration, with mount and parameter values. Strings default to
 * empty and numbers to zero.
 */
using Emulated.MachineConfigurations;

namespace Emulated.MachineConfigurations.Elements
{
    public class MachineDevices
    {
        public string DeviceID { get; set; } = "";
        public int DeviceParam { get; set; }
        public string MountFile { get; set; } = "";
        public int MountUnit { get; set; }
        public int BOOT { get; set; } = 0;
        public string Proxy { get; set; } = "";
    }
}
