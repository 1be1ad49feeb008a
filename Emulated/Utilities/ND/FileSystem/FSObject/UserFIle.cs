/*
 * Keeps the disk's user table in memory, keyed by user index, and writes single users back.
 * IndexPointer, set through Initialize, must be an Indexed pointer to a block whose first eight
 * 4-byte pointers each name a contiguous block of 32 records of 64 bytes; so user index n lives in
 * slot n / 32, record n % 32. InitializeUserFile loads the records. AddUser and DeleteUser update
 * a record on disk first and then the dictionary. A BitFile given through SetBitFile supplies a
 * new block when a user's block does not exist yet.
 */
using System.Collections.Generic;
using System.IO;
using Emulated.Utilities.ND.FileSystem.Common;
using Emulated.Utilities.ND.FileSystem.FSElement;

namespace Emulated.Utilities.ND.FileSystem.FSObject
{
    public class UserFile
    {
        public BlockPointer IndexPointer { get; internal set; }

        public void Initialize(uint blockPointer)
        {
            IndexPointer = new BlockPointer(blockPointer);
        }

        internal void Clear()
        {
            userEntries.Clear();
        }

        const uint MAX_USER_IDX = 255;

        BitFile _bitFile = null;

        public Dictionary<uint, UserEntry> userEntries = new Dictionary<uint, UserEntry>();

        public bool InitializeUserFile(Stream fs)
        {
            var indexBlock = new NDDiskBlock(fs);
            var userBlock = new NDDiskBlock(fs);

            // Clearing before the checks means a failed load leaves an empty table, or a partial
            // one if a later user block read fails.
            Clear();

            if (IndexPointer == null)
            {
                return false;
            }

            if (IndexPointer.Type != BlockPointer.PointerType.Indexed)
            {
                return false;
            }

            if (!indexBlock.ReadBlock(IndexPointer.BlockID))
            {
                return false;
            }

            // Read the BlockPointers:
            for (uint i = 0; i < 8; i++)
            {
                var tmpBlockPointer = new BlockPointer(indexBlock.Read2Word(i * 4));
                // Unused slots (block 0) and pointers of any other type are skipped rather than
                // treated as errors.
                if (tmpBlockPointer.BlockID > 0 && tmpBlockPointer.Type == BlockPointer.PointerType.Contiguous)
                {
                    if (!userBlock.ReadBlock(tmpBlockPointer.BlockID))
                    {
                        return false;
                    }

                    ProcessBlock(userBlock);
                }
            }

            return true;
        }

        public bool ProcessBlock(NDDiskBlock block)
        {
            // 32 records of 64 bytes fill 2048 bytes of the block.
            for (uint i = 0; i < 32; i++)
            {
                InitializeUserEntry(i, block);
            }

            return true;
        }

        /// <summary>
        /// Parses the record at entry * 64 only when UF has bit 0x01 or 0x80 set; otherwise the
        /// slot is ignored. When two records carry the same user index, the first one read is kept
        /// and later ones are dropped.
        /// </summary>
        void InitializeUserEntry(uint entry, NDDiskBlock block)
        {
            uint blockPos = entry * 64;

            var userEntry = new UserEntry();

            userEntry.UF = block.ReadByte(blockPos + 0);

            if ((userEntry.UF & 0x81) != 0) // Exists and was initialized
            {
                userEntry.EnterCount = block.ReadByte(blockPos + 1);

                userEntry.UserName = block.ReadString(blockPos + 2, 16);

                userEntry.Password = block.ReadWord(blockPos + 18);

                userEntry.DateCreated = block.Read2Word(blockPos + 20);

                userEntry.LastDateEntered = block.Read2Word(blockPos + 24);

                userEntry.PagesReserved = block.Read2Word(blockPos + 28);

                userEntry.PagesUsed = block.Read2Word(blockPos + 32);

                userEntry.DirectoryIndex = block.ReadByte(blockPos + 36);

                userEntry.UserIndex = block.ReadByte(blockPos + 37);

                userEntry.DefaultFileAccess = block.ReadWord(blockPos + 40);

                // Eight friend words at offsets 48 to 62 close out the 64-byte record.
                for (uint i = 0; i < 8; i++)
                {
                    var aEntry = block.ReadWord(blockPos + 48 + (i * 2));
                    userEntry.userFriends[i].Initialize(aEntry);
                }

                if (!userEntries.ContainsKey(userEntry.UserIndex))
                {
                    userEntries.Add(userEntry.UserIndex, userEntry);
                }
            }
        }

        /// <summary>
        /// Writes the same offsets that InitializeUserEntry reads, leaving bytes 38-39 and 42-47 of
        /// the record untouched.
        /// </summary>
        void WriteUserEntryToBlock(uint entry, UserEntry user, NDDiskBlock block)
        {
            uint blockPos = entry * 64;

            block.WriteByte(blockPos + 0, user.UF);

            block.WriteByte(blockPos + 1, user.EnterCount);

            block.WriteString(blockPos + 2, 16, user.UserName);

            block.WriteWord(blockPos + 18, user.Password);

            block.Write2Word(blockPos + 20, user.DateCreated);

            block.Write2Word(blockPos + 24, user.LastDateEntered);

            block.Write2Word(blockPos + 28, user.PagesReserved);

            block.Write2Word(blockPos + 32, user.PagesUsed);

            block.WriteByte(blockPos + 36, user.DirectoryIndex);

            block.WriteByte(blockPos + 37, user.UserIndex);

            block.WriteWord(blockPos + 40, user.DefaultFileAccess);

            for (uint i = 0; i < 8; i++)
            {
                block.WriteWord(blockPos + 48 + (i * 2), user.userFriends[i].Bits);
            }
        }


        /// <summary>
        /// Returns the block that holds the user's record, with entry set to the record number
        /// inside it, or null on any failure. Example: UserIndex 70 reads the pointer at offset 8
        /// (slot 2) and gives entry 6. A missing block is allocated through the BitFile and
        /// recorded in the index block on disk before it is used.
        /// </summary>
        private NDDiskBlock FindUserBlock(UserEntry user, Stream fs, ref uint entry)
        {
            var tmpBlk = new NDDiskBlock(fs);
            var indexBlock = new NDDiskBlock(fs);
            entry = 0;

            if (user.UserIndex < 0)
            {
                return null;
            }

            if (user.UserIndex > MAX_USER_IDX)
            {
                return null;
            }

            if (!indexBlock.ReadBlock(IndexPointer.BlockID))
            {
                return null;
            }

            // Read the BlockPointers:

            uint pos = (uint)(user.UserIndex / 32);

            var tmpBlockPointer = new BlockPointer(indexBlock.Read2Word(pos * 4));

            if (tmpBlockPointer.BlockID == 0)
            {
                var tmpNewBlockPointer = AllocateOneBlock(BlockPointer.PointerType.Contiguous);

                if (tmpNewBlockPointer != null)
                {
                    // The index block is written back first, so the new block stays reachable even
                    // if the later user write fails.
                    indexBlock.Write2Word(pos * 4, tmpNewBlockPointer.Native);

                    if (!indexBlock.WriteBlock())
                    {
                        return null;
                    }

                    tmpBlockPointer = tmpNewBlockPointer;
                }
                else
                {
                    return null; // No space to add more users (this means to many users and not enough disk space)
                }
            }

            if (tmpBlockPointer.BlockID == 0)
            {
                return null;
            }

            if (tmpBlockPointer.Type != BlockPointer.PointerType.Contiguous)
            {
                return null;
            }

            // The whole block is read so the other 31 records survive when SaveUserToDisk writes
            // it back.
            if (!tmpBlk.ReadBlock(tmpBlockPointer.BlockID))
            {
                return null;
            }


            entry = user.UserIndex - (pos * 32);

            return tmpBlk;
        }


        /// <summary>
        /// A read-modify-write of one 64-byte record; returns false if the block cannot be found,
        /// allocated or written.
        /// </summary>
        internal bool SaveUserToDisk(UserEntry user, Stream fs)
        {
            uint entry = 0;

            NDDiskBlock block = FindUserBlock(user, fs, ref entry);

            if (block == null)
            {
                return false;
            }

            WriteUserEntryToBlock(entry, user, block);

            return block.WriteBlock();
        }

        /// <summary>
        /// Names match case-insensitively, and an existing user's index is returned with nothing
        /// written. Otherwise the lowest free index from 0 to 255 is taken, and the record is saved
        /// with UF 0x81 so a later load picks it up. The user joins the dictionary only after the
        /// write succeeds. Returns -1 when all 256 indices are used or saving fails.
        /// </summary>
        internal int AddUser(string username, Stream fs)
        {
            int idx = -1;

            username = username.ToUpper();

            foreach (var aUserEntry in userEntries)
            {
                if (aUserEntry.Value.UserName.ToUpper().Equals(username))
                {
                    return aUserEntry.Value.UserIndex;
                }
            }

            for (uint i = 0; i <= MAX_USER_IDX; i++)
            {
                if (!userEntries.ContainsKey(i))
                {
                    idx = (int)i;
                    break;
                }
            }

            if (idx < 0)
            {
                return -1;
            }

            var user = new UserEntry();
            user.UserIndex = (byte)idx;
            user.SetName(username);
            user.UF = 0x81;

            if (SaveUserToDisk(user, fs))
            {
                userEntries.Add(user.UserIndex, user);
                return user.UserIndex;
            }

            return -1;
        }

        /// <summary>
        /// Blanks the name, UF and password and writes the record; with UF 0 the slot is skipped on
        /// the next load. The entry leaves the dictionary only if the write succeeds.
        /// </summary>
        internal bool DeleteUser(string username, Stream fs)
        {
            UserEntry userToDelete = null;
            username = username.ToUpper();

            foreach (var aUserEntry in userEntries)
            {
                if (aUserEntry.Value.UserName.ToUpper().Equals(username))
                {
                    userToDelete = aUserEntry.Value;
                    break;
                }
            }

            if (userToDelete == null)
            {
                return false;
            }

            userToDelete.SetName("");
            userToDelete.UF = 0;
            userToDelete.Password = 0;

            if (SaveUserToDisk(userToDelete, fs))
            {
                userEntries.Remove(userToDelete.UserIndex);
                return true;
            }

            return false;
        }


        private uint[]? AllocateContiguousBlocks(int nBlocks)
        {
            if (_bitFile == null)
            {
                return null;
            }

            return _bitFile.AllocateContiguousBlocks(nBlocks);
        }

        /// <summary>
        /// Returns null when no BitFile has been set, which makes FindUserBlock fail for users
        /// whose block does not exist yet.
        /// </summary>
        private BlockPointer? AllocateOneBlock(BlockPointer.PointerType type)
        {
            if (_bitFile == null)
            {
                return null;
            }

            return _bitFile.AllocateOneBlock(type);
        }

        internal void SetBitFile(BitFile bitFile)
        {
            _bitFile = bitFile;
        }

        /// <summary>
        /// Drops the table and the BitFile reference; the instance holds no stream, so nothing is
        /// closed.
        /// </summary>
        public void Dispose()
        {
            userEntries.Clear();
            userEntries = null;

            _bitFile = null;
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        internal UserEntry? FindUserByID(ushort userID)
        {
            if (userEntries.ContainsKey(userID))
            {
                return userEntries[userID];
            }
            return null;
        }
    }
}
