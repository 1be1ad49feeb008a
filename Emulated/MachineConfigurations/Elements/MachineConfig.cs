/*
 * One selectable configuration of a machine, deserialized from JSON. Devices stays null when the
 * JSON omits it, unlike the lists in the other catalog classes, which start empty.
 */
using Emulated.MachineConfigurations;
using System;
using System.Collections.Generic;

namespace Emulated.MachineConfigurations.Elements
{
    public class MachineConfig
    {
        public string ID { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CPU { get; set; } = string.Empty;
        public string FPP { get; set; } = string.Empty;
        public string MMS { get; set; } = string.Empty;
        public int Memory { get; set; }
        public string PROG { get; set; } = string.Empty;
        public string ROM { get; set; } = string.Empty;
        public List<MachineDevices>? Devices { get; set; }
        public int TCPPORT { get; set; }
    }
}
