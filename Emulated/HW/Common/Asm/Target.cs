/*
 * Holds an assembled byte image together with per-address debug records that point back to source
 * instructions.
 */
namespace Emulated.HW.Common.Asm
{
    public class DebugInfo
    {
        public ushort address;
        public InstructionInfo info;
    }

    public class Target
    {
        public byte[] exe;
        public DebugInfo[] pdb;
    }
}
