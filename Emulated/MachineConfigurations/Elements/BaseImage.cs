/*
 * Catalog entry for a downloadable image: where to fetch it, the hash it must match, and, once
 * ConfigManager.GetImage has verified it, its bytes in ImageStream.
 */
using Emulated.MachineConfigurations;
using System.IO;

namespace Emulated.MachineConfigurations.Elements
{
    public class BaseImage
    {
        public string ID { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string MachineID { get; set; } = string.Empty;
        public string MachineFamily { get; set; } = string.Empty;
        public string Filetype { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        /// <summary>
        /// Also used as the cache file name, and must be lowercase hex to match the computed hash.
        /// </summary>
        public string MD5 { get; set; } = "";
        public bool Zipped { get; set; } = false;
        public int LoadAddress { get; set; } = 0;

        public MemoryStream? ImageStream { get; internal set; } = null;

        internal void SetMemoryStream(MemoryStream ms)
        {
            this.ImageStream = ms;
        }
    }
}
