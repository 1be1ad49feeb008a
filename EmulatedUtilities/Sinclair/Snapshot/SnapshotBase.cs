/*
 * Declares how a snapshot format loads file bytes into a Z80 CPU and saves one to a stream.
 */
using Emulated.HW.Zilog.CPU.Z80;

namespace EmulatedUtilities.Sinclair.Snapshot
{
    public abstract class SnapshotBase
    {
        public abstract bool LoadToMemory(CpuZ80 Cpu, byte[] bytes, out string snapInformation);
        public abstract bool SaveSnapshot(CpuZ80 Cpu, FileStream stream);
    }
}
