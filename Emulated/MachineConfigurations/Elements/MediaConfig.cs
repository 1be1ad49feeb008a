/*
 * Media catalog for one machine family, deserialized from the per-family JSON; ConfigManager
 * searches its Disks, Files and ROMs by ID.
 */
using Emulated.MachineConfigurations;
using System;
using System.Collections.Generic;

namespace Emulated.MachineConfigurations.Elements
{
    public class MediaConfig
    {
        public string Version { get; set; } = string.Empty;
        public string MachineFamily { get; set; } = string.Empty;
        public List<Disk> Disks { get; set; } = new List<Disk>();
        public List<ProgramFile> Files { get; set; } = new List<ProgramFile>();
        public List<ROMFile> ROMs { get; set; } = new List<ROMFile>();

        /// <summary>
        /// ConfigManager.ClearMediaConfig calls this, so anyone still holding this object sees
        /// empty lists.
        /// </summary>
        public void Clear()
        {
            this.Disks.Clear();
            this.Files.Clear();
            this.ROMs.Clear();
        }
    }
}
