/*
 * Loads and saves Z80 CPU snapshots by picking a format handler and handing the work to it.
 * LoadSnapshotFromFile checks and reads the file, takes the format from its extension, and passes
 * the bytes to LoadSnapshotFromArray. LoadSnapshotFromArray gets a SnapshotBase from selectSnapper
 * and calls its LoadToMemory. SaveSnapshot selects a handler the same way and writes the CPU state
 * through it to the named file. Every method reports success as a bool, and the load methods also
 * return a message in snapInformation.
 */
using Emulated.HW.Zilog.CPU.Z80;

namespace EmulatedUtilities.Sinclair.Snapshot
{
    public class SnapshotManager
    {
        /// <summary>
        /// The format comes only from the extension, case-insensitive; unknown extensions go on as
        /// UNKNOWN and fail in the loader.
        /// </summary>
        public bool LoadSnapshotFromFile(CpuZ80 Cpu, string filename, out string snapInformation)
        {
            snapInformation = "Unknown error";
            // UNKNOWN stays when the extension matches no case, so selectSnapper later returns
            // null and the caller gets "Unknown snap format".
            SnapshotFormat format = SnapshotFormat.UNKNOWN;

            try
            {
                if (String.IsNullOrEmpty(filename))
                {
                    snapInformation = "No filename";
                    return false;
                }

                if (!File.Exists(filename))
                {
                    snapInformation = "File doesnt exist";
                    return false;
                }

                byte[] bytes = File.ReadAllBytes(filename);

                if (bytes == null)
                {
                    snapInformation = "Unable to read file";
                    return false;
                }

                // For example, "game.sna" gives ".SNA" and selects SNA. A name with no extension
                // gives an empty string and leaves the format UNKNOWN.
                string ext = Path.GetExtension(filename).ToUpper();
                switch (ext)
                {
                    case ".Z80":
                        format = SnapshotFormat.Z80;
                        break;
                    case ".SNA":
                        format = SnapshotFormat.SNA;
                        break;
                }

                // The message in snapInformation now comes from LoadSnapshotFromArray or the
                // handler, replacing the preset text.
                return (LoadSnapshotFromArray(Cpu, bytes, format, out snapInformation));
            }
            catch (Exception e)
            {
                // The full exception text, stack included, is passed back as the information
                // string.
                snapInformation = "Unexpected: " + e.ToString();
                return false;
            }
        }

        /// <summary>
        /// The Z80 formats and SNA have a loader here; anything else gives null.
        /// </summary>
        private SnapshotBase? selectSnapper(SnapshotFormat format)
        {
            switch (format)
            {
                // Both Z80 formats share one handler, because SnapshotZ80 reads the version from
                // the file header itself.
                case SnapshotFormat.Z80:
                case SnapshotFormat.Z80v3:
                    return new SnapshotZ80();
                case SnapshotFormat.SNA:
                    return new SnapshotSNA();
                default:
                    return null;
            }
        }

        public bool LoadSnapshotFromArray(CpuZ80 Cpu, byte[] bytes, SnapshotFormat format, out string snapInformation)
        {
            SnapshotBase? snapper = selectSnapper(format);

            if(snapper==null)
            {
                snapInformation = "Unknown snap format";
                return false;
            }

            // LoadToMemory sets both the result and the message passed back to the caller.
            return snapper.LoadToMemory(Cpu, bytes, out snapInformation);
        }

        public bool SaveSnapshot(CpuZ80 Cpu, string filename, SnapshotFormat format)
        {
            if (String.IsNullOrEmpty(filename))
            {
                return false;
            }

            SnapshotBase? snapper = selectSnapper(format);

            switch (format)
            {
                case SnapshotFormat.Z80:
                case SnapshotFormat.Z80v3:
                    snapper = new SnapshotZ80();
                    break;
                case SnapshotFormat.SNA:
                    break;
            }

            // A null handler means the format has no saver, so the file is never opened and false
            // is returned.
            if (snapper != null)
            {
                bool rv;

                // FileMode.Create truncates an existing file before the snapshot is written.
                using (FileStream stream = new FileStream(filename, FileMode.Create))
                {
                    // rv holds the handler's own result. The stream is flushed and closed whatever
                    // that result is.
                    rv = snapper.SaveSnapshot(Cpu, stream);

                    stream.Flush();
                    stream.Close();
                }

                return rv;
            }

            return (false);
        }
    }
}
