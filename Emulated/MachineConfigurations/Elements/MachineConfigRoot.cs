/*
 * Top-level machine catalog deserialized from JSON; ConfigManager.GetMachine searches Machines by
 * ID, and Clear empties that list in place.
 */
using Emulated.MachineConfigurations;
using System;
using System.Collections.Generic;

namespace Emulated.MachineConfigurations.Elements
{
    public class MachineConfigRoot
    {
        public string Version { get; set; } = string.Empty;
        public List<MachineInfo> Machines { get; set; } = new List<MachineInfo>();

        public void Clear()
        {
            this.Machines.Clear();
        }
    }
}
