/*
 * Loads the object directory into a dictionary keyed by object index and adds or rewrites single
 * entries on disk. Initialize stores the root pointer and empties the dictionary.
 * InitializeObjectFile then walks either a sub-indexed root, where each non-zero entry names an
 * index block, or an indexed root read directly. Each index block leads to entry blocks of 32
 * entries that ReadAllObjectEntryFromBlock loads. AddObjectFileToDirectory and SaveObjectEntry
 * write through the stream kept by InitializeObjectFile, and adding needs SetBitFileRef first
 * because it may allocate a new entry block.
 */
using Emulated.Lib;
using Emulated.Utilities.ND.FileSystem.Common;
using Emulated.Utilities.ND.FileSystem.FSElement;
using System;
using System.Collections.Generic;
using System.IO;

namespace Emulated.Utilities.ND.FileSystem.FSObject
{
    /// <summary>
    /// Object directory: entries keyed by their object index, read through a one- or two-level
    /// index.
    /// </summary>
    public class ObjectFile : IDisposable
    {
        /// <summary>
        /// Root pointer of the directory; its type decides which layout InitializeObjectFile walks.
        /// </summary>
        public BlockPointer IndexPointer { get; internal set; }
        /// <summary>
        /// Stays null until SetBitFileRef is called; AddObjectFileToDirectory dereferences it
        /// whenever a user's pointer slot is empty.
        /// </summary>
        private BitFile _bitFile = null;
        private const uint MAX_OBJECTFILE_IDX = 255;
        /// <summary>
        /// Set by InitializeObjectFile; the block readers return false while it is null.
        /// </summary>
        System.IO.Stream? _stream;
        /// <summary>
        /// Filled only by ReadAllObjectEntryFromBlock, keyed by ObjectIndexOfThisObjectEntry;
        /// MasterBlock walks these values to attach user names.
        /// </summary>
        public Dictionary<uint, ObjectEntry> objectFiles = new Dictionary<uint, ObjectEntry>();


        #region Public functions

        /// <summary>
        /// Reads nothing from disk; InitializeObjectFile must be called afterwards to load entries.
        /// </summary>
        public void Initialize(uint blockPointer)
        {
            IndexPointer = new BlockPointer(blockPointer);
            Clear();
        }

        public void Clear()
        {
            objectFiles.Clear();
        }

        public bool InitializeObjectFile(System.IO.Stream stream)
        {
            this._stream = stream;
            if (IndexPointer.Type == BlockPointer.PointerType.SubIndexed)
            {
                // Complex index, several layers of indexes.
                NDDiskBlock diskBlock = new NDDiskBlock(stream, BlockType.IndexBlock);
                if (!diskBlock.ReadBlock(IndexPointer))
                {
                    return false;
                }

                // 0x200 entries of 4 bytes fill one 2048-byte index block.
                for (uint i = 0; i < 0x200; i++)
                {
                    uint blockID = diskBlock.Read2Word(i * 4);
                    // The masked value is then built explicitly as an Indexed pointer, whatever
                    // type bits it carried.
                    blockID = blockID & 0x3FFFFFFF; // Remove top 2 bits

                    if (blockID != 0)
                    {
                        var bp = new BlockPointer(blockID, Common.BlockPointer.PointerType.Indexed);
                        // A failing index block stops the whole load, leaving the entries read so
                        // far in objectFiles.
                        if (!ReadIndexedObjectFileBlock(bp, i))
                        {
                            return false;
                        }
                    }
                }
            }
            else if (IndexPointer.Type == BlockPointer.PointerType.Indexed)
            {
                // A plain indexed root is one index block, read as sub-index 0.
                if (!ReadIndexedObjectFileBlock(IndexPointer, 0))
                {
                    return false;
                }
            }
            else
            {
                // Contiguous and Reserved roots are refused, so nothing is loaded.
                return false;
            }

            return true;
        }

        #endregion Public functions


        private bool ReadIndexedObjectFileBlock(BlockPointer blockPointer, uint subindex)
        {
            if (_stream == null)
                return false;

            NDDiskBlock diskBlock = new NDDiskBlock(_stream, BlockType.IndexBlock);
            if (!diskBlock.ReadBlock(blockPointer))
            {
                return false;
            }

            // Only Contiguous entries point to entry blocks; other types are skipped.
            for (uint i = 0; i < 0x200; i++)
            {
                uint blockID = diskBlock.Read2Word(i * 4);
                // A zero entry is an empty slot in the index.
                if (blockID != 0)
                {
                    var bp = new BlockPointer(blockID);
                    // The type comes from the pointer built from the raw entry, unmasked, unlike
                    // the sub-index level.
                    switch (bp.Type)
                    {
                        case BlockPointer.PointerType.Contiguous:
                            if (!ReadAllObjectEntryFromBlock(bp))
                            {
                                return false;
                            }
                            break;
                        case BlockPointer.PointerType.Indexed:
                            break;
                        case BlockPointer.PointerType.SubIndexed:
                            break;
                        case BlockPointer.PointerType.Reserved:
                            break;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Each entry block holds 32 object entries. Deleted or invalid entries are skipped. On a
        /// duplicate index the first entry is kept and the error is logged.
        /// </summary>
        public bool ReadAllObjectEntryFromBlock(BlockPointer bp)
        {
            if (_stream == null)
                return false;

            NDDiskBlock diskBlock = new NDDiskBlock(_stream, BlockType.ObjectFile);
            // A read failure returns false but keeps entries added from earlier blocks.
            if (!diskBlock.ReadBlock(bp))
            {
                return false;
            }
            for (uint i = 0; i < 32; i++)
            {
                // Slots that give null are passed over silently.
                ObjectEntry entry = diskBlock.GetObjectEntry(i);
                if (entry != null)
                {
                    if (entry.Deleted || !entry.IsValidFile())
                    {
                        continue;
                    }
                    if (objectFiles.ContainsKey(entry.ObjectIndexOfThisObjectEntry))
                    {
                        Logger.Log($"Duplicate object key {entry.ObjectIndexOfThisObjectEntry}", Logger.LogLevel.Error);
                    }
                    else
                    {
                        this.objectFiles.Add(entry.ObjectIndexOfThisObjectEntry, entry);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// MasterBlock calls this only after the bit file has been read, so allocations see a
        /// loaded map.
        /// </summary>
        internal void SetBitFileRef(BitFile bitFile)
        {
            this._bitFile = bitFile;
        }

        public void Dispose()
        {
            // After this, objectFiles is null, so Clear or any later load throws
            // NullReferenceException.
            objectFiles.Clear();
            objectFiles = null;
            _bitFile = null;
        }

        /// <summary>
        /// Add file to directory.
        /// </summary>
        /// <param name="sourceFile">the fil to add</param>
        /// <returns>True if added, else false</returns>
        internal ObjectEntry? AddObjectFileToDirectory(ObjectEntry sourceFile, int userID)
        {
            Logger.Log($"INFO: Adding new file to directory for user {userID}, Filename {sourceFile.ObjectName}", Logger.LogLevel.Info);

            ObjectEntry? newEntry = null;
            NDDiskBlock? blockNewEntry = null;
            // Stays -1 until the first free slot is found; once set, later empty pointer slots are
            // skipped instead of allocated.
            int dirIndex = -1;
            ObjectEntry? freeEntry = null;
            NDDiskBlock? freeBlock = null;

            // Validation happens before any disk access, so a bad source changes nothing.
            if (!sourceFile.IsValidFile())
            {
                Logger.Log("ERROR! SourceFile doesnt pass validation!!", Logger.LogLevel.Info);
                return null;
            }
            // Only the single-level layout is supported here, where each user owns 8 consecutive
            // pointers in one index block.
            if (this.IndexPointer.Type != BlockPointer.PointerType.Indexed)
            {
                Logger.Log($"ERROR! Unexpected indexpointer type: {this.IndexPointer} for Directory. Must be Indexed!", Logger.LogLevel.Info);
                return null;
            }

            NDDiskBlock indexBlock = new NDDiskBlock(this._stream, BlockType.IndexBlock);
            if (!indexBlock.ReadBlock(IndexPointer))
            {
                Logger.Log($"ERROR! Unable to read indexblock ({IndexPointer}) for Directory", Logger.LogLevel.Info);
                return null;

            }
            for (uint i = 0; i < 8; i++)
            {
                blockNewEntry = null;
                // e.g. user 3 uses index slots 24 to 31.
                var idx = (uint)(userID * 8 + i);
                var userDirectoryBlockPointer = indexBlock.GetBlockPointer(idx);
                if (userDirectoryBlockPointer == null || userDirectoryBlockPointer.BlockID == 0)
                {
                    // At most one new entry block is allocated per call, and only when no free
                    // slot was seen in earlier blocks.
                    if (dirIndex >= 0)
                    {
                        continue;
                    }
                    // Need new block for dir items for this user.
                    userDirectoryBlockPointer = this._bitFile.AllocateOneBlock(BlockPointer.PointerType.Contiguous);
                    // AllocateOneBlock has already marked the block used and written the map, so
                    // any failure after this needs the bit cleared again.
                    if (userDirectoryBlockPointer == null || userDirectoryBlockPointer.BlockID == 0)
                    {
                        Logger.Log("ERROR! Unable to allocate block for directory. No more free pages ?", Logger.LogLevel.Error);
                        return null;
                    }
                    Logger.Log($"Allocated new directory entry at {idx} for user {userID}, New block = {userDirectoryBlockPointer}", Logger.LogLevel.Info);
                    // The pointer is set in the in-memory index block and persisted immediately,
                    // before the new block is cleared.
                    indexBlock.SetBlockPointer(idx, userDirectoryBlockPointer);
                    // If the index cannot be saved, the new block is released again so the bit map
                    // does not leak it.
                    if (!indexBlock.WriteBlock())
                    {
                        Logger.Log($"Unable to save updated directory index for user {userID}, BlockID = {indexBlock.BlockID}", Logger.LogLevel.Error);
                        if (!this._bitFile.SetBlockUsed(userDirectoryBlockPointer, false))
                        {
                            Logger.Log($"Unable to save updated directory index for user {userID}, BlockID = {userDirectoryBlockPointer.BlockID}", Logger.LogLevel.Error);
                        };
                        return null;
                    }


                    blockNewEntry = new NDDiskBlock(_stream, BlockType.ObjectFile);
                    if (blockNewEntry.ReadBlock(userDirectoryBlockPointer))
                    {
                        Logger.Log($"Clearing new directory entry block for user {userID}, BlockID = {userDirectoryBlockPointer.BlockID}", Logger.LogLevel.Info);
                        // Zero-filling clears every header bit, so all 32 slots of the new block
                        // count as free.
                        blockNewEntry.Fill(0x00);
                        if (!blockNewEntry.WriteBlock())
                        {
                            Logger.Log($"Unable to save newly created index block for {userID}, BlockID = {userDirectoryBlockPointer.BlockID}", Logger.LogLevel.Error);
                            return null;
                        }
                    }
                    else
                    {
                        Logger.Log($"ERROR! Unable to load directory index block for user {userID}, BlockID = {userDirectoryBlockPointer.BlockID}", Logger.LogLevel.Error);
                        return null;
                    }
                }

                // Reached with a null block only when the pointer already existed; a newly
                // allocated block was loaded above.
                if (blockNewEntry == null)
                {
                    blockNewEntry = new NDDiskBlock(_stream, BlockType.ObjectFile);
                    if (!blockNewEntry.ReadBlock(userDirectoryBlockPointer))
                    {
                        Logger.Log($"ERROR! Unable to load directory index block for user {userID}, BlockID = {userDirectoryBlockPointer.BlockID}", Logger.LogLevel.Error);
                        return null;
                    }
                }

                for (uint j = 0; j < 32; j++)
                {
                    // Used only in the log message for an unreadable slot.
                    int actualIndex = (int)(i * 32 + j);
                    newEntry = blockNewEntry.GetObjectEntry(j);
                    if (newEntry == null)
                    {
                        Logger.Log($"FileEntry {actualIndex} = (NULL) for Directory Index Block {userDirectoryBlockPointer} ??", Logger.LogLevel.Info);
                        continue;
                    }
                    // A clear top header bit means the slot is free. A used slot with the same
                    // name and type aborts; all slots are checked and the first free one is used.
                    if ((newEntry.Header & 0x8000) == 0) // HEADER.Bit0 == PERM
                    {
                        if (dirIndex < 0)
                        {
                            // Entry number within the user's range, e.g. slot i=2, j=5 gives 69.
                            dirIndex = (int)(i * 32 + j);
                            // The block holding the free slot is kept, because blockNewEntry is
                            // replaced on later iterations.
                            freeEntry = newEntry;
                            freeBlock = blockNewEntry;
                        }
                    }
                    else // Slot taken. Check if by same name/type
                    {
                        if (String.Equals(newEntry.ObjectName, sourceFile.ObjectName, StringComparison.OrdinalIgnoreCase)
                         && String.Equals(newEntry.Type, sourceFile.Type, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Log($"ERROR! File alredy exists ??? {newEntry.ObjectName}, IDX: {newEntry.ObjectIndexOfThisObjectEntry}", Logger.LogLevel.Error);
                            return null;
                        }
                    }
                }
            }

            newEntry = freeEntry;
            blockNewEntry = freeBlock;
            // Still -1 when every slot in the user's blocks was taken or unreadable, e.g. all 8
            // blocks present with 256 used entries.
            if (dirIndex < 0)
            {
                return null;
            }
            if (newEntry == null)
            {
                return null;
            }

            // Source fields are copied into the slot's own entry object, which belongs to
            // freeBlock, and the result is validated again.
            newEntry.CopyFromObjectFile(sourceFile);

            if (!newEntry.IsValidFile())
            {
                Logger.Log("ERROR! ObjectEntry doesnt pass validation!!", Logger.LogLevel.Error);
                return null;
            }
            // Sets the entry's index from user and position; it must be done before
            // SetObjectEntry, which places the entry by BlockIDEntry.
            if (!newEntry.SetObjectEntryIndex((uint)userID, (uint)dirIndex))
            {
                Logger.Log("ERROR! Unable to SetObjectEntryIndex", Logger.LogLevel.Error);
                return null;
            }

            // The entry goes into freeBlock's buffer at its slot, and the whole block is then
            // written, keeping the other 31 entries.
            if (!blockNewEntry.SetObjectEntry((uint)newEntry.BlockIDEntry, newEntry))
            {
                Logger.Log("ERROR! Unable to SetObjectEntry", Logger.LogLevel.Error);
                return null;
            }

            if (!blockNewEntry.WriteBlock())
            {
                Logger.Log($"ERROR! Unable to save updated block ID:{blockNewEntry.BlockID} with new objectEntry IDX:{newEntry.ObjectIndexOfThisObjectEntry}", Logger.LogLevel.Error);
                return null;
            }
            // The new entry is not added to objectFiles, so the dictionary lists it only after a
            // reload.
            return newEntry;
        }
    
    /// <summary>
    /// Writes one entry back in place in its block. Entries without a positive block reference are
    /// refused.
    /// </summary>
    internal bool SaveObjectEntry(ObjectEntry oe)
        {
            // A zero or negative reference means the entry's block on disk is unknown.
            if (oe.BlockIDReference <= 0)
            {
                return false;
            }

            // Read-modify-write of the whole entry block, treating the reference as a contiguous
            // pointer so the other entries in the block are preserved.
            BlockPointer speciblockpointer = new BlockPointer((uint)oe.BlockIDReference, BlockPointer.PointerType.Contiguous);
            NDDiskBlock diskBlock_entry = new NDDiskBlock(_stream, BlockType.ObjectFile);
            if (diskBlock_entry.ReadBlock(speciblockpointer))
            {
                // BlockIDEntry selects the slot within the block; a refused slot leaves the disk
                // unchanged.
                if (!diskBlock_entry.SetObjectEntry((uint)oe.BlockIDEntry, oe))
                {
                    Logger.Log("ERROR! Unable to SetObjectEntry", Logger.LogLevel.Info);
                    return false;
                }

                if (!diskBlock_entry.WriteBlock())
                {
                    Logger.Log($"ERROR! Unable to save updated block ID:{diskBlock_entry.BlockID} with new objectEntry IDX:{oe.ObjectIndexOfThisObjectEntry}", Logger.LogLevel.Info);
                    return false;
                }
                return true;
            }
            // Reached only when the block read fails; no write is attempted.
            Logger.Log($"ERROR! Unable to read block {speciblockpointer}", Logger.LogLevel.Info);
            return false;
        }
    }
}
