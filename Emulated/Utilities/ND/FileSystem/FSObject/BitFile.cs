/*
 * Holds the disk's block-usage bitmap as a set of 2048-byte map blocks, each covering 16384
 * consecutive disk blocks with one bit per block. Initialize records where the bitmap starts.
 * ReadBitFile then loads the map blocks either as a contiguous run or through an index block of
 * 32-bit pointers, keyed by their position in the bitmap. Queries and updates go through
 * IdentifyBitBlock, which turns a block number into a map block and a bit offset. SetBlockUsed
 * writes the changed map block straight back to the stream, while CalcUsedPages and
 * GetBitFileAsBytes walk the loaded blocks, limited by the directory size.
 */
using Emulated.Lib;
using Emulated.Utilities.ND.FileSystem.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Emulated.Utilities.ND.FileSystem.FSObject
{
    public class BitFile : IDisposable
    {
        /// <summary>
        /// Bits per map block: 2048 bytes times 8. Used to turn a page and bit back into a block
        /// number when allocating.
        /// </summary>
        public readonly int BLOCKS_PR_PAGE = 16384;
        /// <summary>
        /// Loaded map blocks keyed by their index in the bitmap; with an indexed bitmap, zero
        /// pointers leave gaps in the keys.
        /// </summary>
        Dictionary<uint, NDDiskBlock> bitBlocks = new Dictionary<uint, NDDiskBlock>();

        public BlockPointer IndexPointer { get; internal set; }

        public uint BitBlocks { get; internal set; }
        /// <summary>
        /// Number of blocks the bitmap covers, set by ReadBitFile; it bounds counting, export and
        /// allocation.
        /// </summary>
        internal uint directorySize = 0;
        System.IO.Stream? _stream;

        /// <summary>
        /// Must run before ReadBitFile, which reads from IndexPointer; clears any map blocks from
        /// an earlier load.
        /// </summary>
        public void Initialize(uint blockPointer)
        {
            IndexPointer = new BlockPointer(blockPointer);
            this.bitBlocks.Clear();
        }

        public bool ReadBitFile(System.IO.Stream stream, uint DirectorySize)
        {
            _stream = stream;
            this.directorySize = DirectorySize;
            NDDiskBlock indexBlock = new NDDiskBlock(_stream);
            NDDiskBlock bitBlock = new NDDiskBlock(_stream);
            // The block at IndexPointer is read first; for an indexed bitmap it holds the pointer
            // table, and a read failure returns false before the map is cleared.
            if (!indexBlock.ReadBlock(IndexPointer.BlockID))
            {
                return false;
            }

            bitBlocks.Clear();
            // Rounds up so a partial last map block is still loaded, e.g. a directory size of
            // 40000 gives (40000 + 16383) / 16384 = 3 map blocks.
            BitBlocks = (DirectorySize + 16383) / (16 * 1024); // Ceiling;


            switch (IndexPointer.Type)
            {
                case BlockPointer.PointerType.Contiguous:
                    for (uint i = 0; i < this.BitBlocks; i++)
                    {
                        // Contiguous map blocks follow one another on disk starting at
                        // IndexPointer's block, so map block i is block BlockID + i.
                        var blockID = i + IndexPointer.BlockID;
                        indexBlock = new NDDiskBlock(_stream);
                        if (!indexBlock.ReadBlock(blockID))
                        {
                            return false;
                        }
                        this.bitBlocks.Add(i, indexBlock);
                    }
                    break;
                case BlockPointer.PointerType.Indexed:
                    for (uint i = 0; i < BitBlocks; i++)
                    {
                        // Each index entry takes 4 bytes, so entry i sits at byte offset i * 4; a
                        // zero entry is skipped and leaves that map block unloaded, for which
                        // IsBlockUsed reports false.
                        uint blockID = indexBlock.Read2Word(i * 4);
                        if (blockID > 0)
                        {
                            var bp = new BlockPointer(blockID);
                            bitBlock = new NDDiskBlock(_stream);
                            if (bitBlock.ReadBlock(bp.BlockID))
                            {
                                bitBlocks.Add(i, bitBlock);
                            }
                            else
                            {
                                Logger.Dbg($"Unable to read Data Block {i} [{bp}] (for BitFile)  type {bp.Type}", Logger.LogLevel.Warning);
                                return false;
                            }
                        }
                    }
                    break;
                // Sub-indexed and reserved bitmaps load no map blocks yet still report success.
                case BlockPointer.PointerType.SubIndexed:
                    break;
                case BlockPointer.PointerType.Reserved:
                    break;
            }
            return true;
        }

        public int CalcUsedPages()
        {
            int usedPages = 0;

            // n is the number of 16-bit words that cover the directory, e.g. 40000 blocks gives
            // 2500 words; scanning stops once n counts down to zero.
            uint n = directorySize / 16;

            foreach (var entry in bitBlocks)
            {
                for (uint woff = 0; woff < 0x800; woff += 2)
                {
                    ushort w = entry.Value.ReadWord(woff);
                    if (n == 0)
                    {
                        w &= 0xff;
                    }
                    usedPages += Count1BitsInWord(w);
                    if (--n <= 0)
                        break;
                }
            }


            return usedPages;
        }


        public byte[] GetBitFileAsBytes()
        {
            MemoryStream memoryStream = new MemoryStream();

            // Exports the same word range CalcUsedPages counts, each word low byte first, so 40000
            // blocks give 2500 words or 5000 bytes.
            uint n = directorySize / 16;
            foreach (var entry in bitBlocks)
            {
                for (uint woff = 0; woff < 0x800; woff += 2)
                {
                    ushort w = entry.Value.ReadWord(woff);
                    byte lo = (byte)(w & 0xff);
                    byte hi = (byte)((w >> 8) & 0xff);
                    memoryStream.WriteByte(lo);
                    memoryStream.WriteByte(hi);

                    if (--n <= 0)
                        break;
                }
            }

            return memoryStream.ToArray();
        }

        private int Count1BitsInWord(ushort w)
        {
            int count = 0;
            // Checks each of the 16 bit positions in turn, e.g. 0x00F1 gives 5.
            for (int i = 0; i <= 0xF; i++)
            {
                if ((w & (1 << i)) != 0)
                {
                    ++count;
                }
            }
            return count;
        }
        private int Count1BitsInByte(byte b)
        {
            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                if ((b & (1 << i)) != 0)
                {
                    ++count;
                }
            }
            return count;
        }

        /// <summary>
        /// Finds the loaded map block and bit offset for a disk block, e.g. block 20000 gives map
        /// block 1, offset 3616. Returns null if that map block is not loaded.
        /// </summary>
        internal NDDiskBlock? IdentifyBitBlock(BlockPointer bp, out int blockOffset)
        {
            uint blockID = bp.BlockID / 0x4000;
            blockOffset = (int)bp.BlockID - (int)blockID * 0x4000;
            // Looks up by key, so a gap in indexed keys gives null.
            if (!bitBlocks.TryGetValue(blockID, out var bitBlock))
                return null;

            return bitBlock;

        }

        /// <summary>
        /// A block whose map block is not loaded is reported as not used.
        /// </summary>
        internal bool IsBlockUsed(BlockPointer bp)
        {
            int blockOffset = -1;
            var bitBlock = IdentifyBitBlock(bp, out blockOffset);
            if (bitBlock == null)
                return false;
            return bitBlock.IsBitSet(blockOffset);
        }

        /// <summary>
        /// Sets a blocks free status (wether it is free or taken for use)
        /// </summary>
        internal bool SetBlockUsed(BlockPointer bp, bool used)
        {
            int blockOffset = -1;
            var bitBlock = IdentifyBitBlock(bp, out blockOffset);
            // Only when BitSet reports success is the map block written back to the stream; a
            // missing map block or a failed BitSet logs an error and returns false.
            if (blockOffset >= 0 && bitBlock!=null && bitBlock.BitSet(blockOffset, used))
            {
                Logger.Log($"SetBlockUsed {bp} value={used}. (BitBlock={bitBlock}, blockOffset={blockOffset}) ", Logger.LogLevel.Info);
                bitBlock.WriteBlock();
                return true;
            }
            Logger.Log($"ERROR! SetBlockUsed {bp} value={used} failed!", Logger.LogLevel.Info);
            return false;
        }

        public uint[] AllocateContiguousBlocks(int nBlocks)
        {
 
                Logger.Log($"ERROR! AllocateContiguousBlocks {nBlocks} failed! (NOT IMPLEMENTED)", Logger.LogLevel.Info);

            return null;
        }

        /// <summary>
        /// First-fit search for a clear bit across all loaded map blocks. The block is marked used
        /// and written before it is returned. Returns null when no clear bit lies below the directory
        /// size or the bit cannot be written.
        /// </summary>
        public BlockPointer AllocateOneBlock(BlockPointer.PointerType type)
        {
            int pageCount = (int)BitBlocks;
            for (uint page = 0; page<pageCount; page++)
            {
                if (!this.bitBlocks.TryGetValue(page, out var bp))
                    continue;
                // Scans bits only up to DirectorySize.
                for (int bit = 0; bit < BLOCKS_PR_PAGE; bit++)
                {
                    // Allocation stops at the directory size even if later map blocks are loaded;
                    // a clear bit 5 in page 1 becomes block 1 * 16384 + 5 = 16389.
                    if (page * BLOCKS_PR_PAGE + bit >= directorySize)
                        return null;
                    if (!bp.IsBitSet(bit))
                    {
                        BlockPointer a = new BlockPointer((uint)(page * BLOCKS_PR_PAGE + bit), type);
                        // Marking the block used writes its map block to disk before the pointer
                        // is returned, so a write failure yields null rather than an unrecorded
                        // block.
                        if (!SetBlockUsed(a, true))
                            return null;
                        return a;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// After Dispose the map dictionary is null, so any later call that walks or looks up map
        /// blocks throws.
        /// </summary>
        public void Dispose()
        {
            this._stream = null;
            this.bitBlocks.Clear();
            this.bitBlocks = null;
        }
    }
}
