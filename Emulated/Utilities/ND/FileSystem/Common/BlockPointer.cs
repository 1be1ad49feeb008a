/*
 * Packs a disk block reference into one 32-bit word: the top two bits hold the PointerType and the
 * low 30 bits hold the block number. For example, 0x40000005 decodes to Indexed, block 5, and
 * Native packs it back into the same value.
 */
namespace Emulated.Utilities.ND.FileSystem.Common
{
    public class BlockPointer
    {
        public enum PointerType : int
        {
            Contiguous = 0,
            Indexed = 1,
            SubIndexed = 2,
            Reserved = 3
        }

        private uint blockPointer;

        public BlockPointer(uint blockPointer)
        {
            InitializePointer(blockPointer);
        }

        public BlockPointer(uint blockPointer, PointerType type)
        {
            Type = type;
            // Masking keeps the id within 30 bits so it cannot spill into the type bits.
            BlockID = blockPointer & 0x3fffffff;
        }

        public uint Native
        {
            get
            {
                return (uint)Type << 30 | (BlockID & 0x3fffffff);
            }
        }

        internal void InitializePointer(uint blockPointer)
        {
            Type = (PointerType)(blockPointer >> 30);
            BlockID = (blockPointer & 0x3fffffff);
        }

        public PointerType Type { get; internal set; }

        public uint BlockID { get; internal set; }

        public override string ToString()
        {
            return $"{BlockID} ({Type})"; 
        }

    }
}
