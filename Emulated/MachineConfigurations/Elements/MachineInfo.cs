/*
 * One machine in the catalog: descriptive text, the devices it offers and its selectable
 * configurations. Both lists start empty, so JSON that omits them still gives lists that can be
 * iterated.
 */
using Emulated.MachineConfigurations;
using System.Collections.Generic;
using System.Linq;

namespace Emulated.MachineConfigurations.Elements
{
    public class MachineInfo
    {
        public string ID { get; set; } = string.Empty;
        public string MachineFamily { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string DetailedDescription { get; set; } = string.Empty;
        public string ImageUrl { get; set; } = string.Empty;
        public List<Device> Devices { get; set; } = new List<Device>();
        public List<MachineConfig> Configs { get; set; } = new List<MachineConfig>();

        /// <summary>
        /// Returns the first config with an exactly equal ID, or null when none matches.
        /// </summary>
        public MachineConfig? GetConfig(string configID)
        {
            // LINQ FirstOrDefault to find the config with the matching ID
            return Configs.FirstOrDefault(config => config.ID == configID);
        }
    }
}
