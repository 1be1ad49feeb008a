/*
 * Holds one file's directory record in memory: name and type, owner and object index, access bits,
 * dates, sizes, and a BlockPointer to its data. The constructor resets the record fields to
 * new-file defaults. InitializeObjectEntryFileInfo, SetFileName, SetFileSize, SetObjectEntryIndex
 * and SetIndexPointer then fill in a new entry, while MarkDeleted overwrites an entry with
 * deletion values. GetFileBytes and GetAllBlockPointersForFile use the Stream given at
 * construction or through SetStream to follow FilePointer to an index block and from there to the
 * data blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Emulated.Lib;
using Emulated.Utilities.ND.FileSystem.Common;

namespace Emulated.Utilities.ND.FileSystem.FSElement
{
    public class ObjectEntry : IDisposable
    {
        public int BlockIDReference { get; internal set; } = -1;
        public int BlockIDEntry { get; internal set; } = -1;
        public bool Deleted { get; internal set; } = true;

        /// <summary>
        /// Source of the disk blocks read by GetFileBytes and GetAllBlockPointersForFile; both
        /// return null while it is null.
        /// </summary>
        private Stream _Stream;

        public ObjectEntry(Stream stream)
        {
            _Stream = stream;
            InitializeObjectEntry();
        }

        public uint Header { get; internal set; }

        public string? ObjectName { get; internal set; }
        public string? Type { get; internal set; }

        public uint ObjectEntryNextVersion { get; internal set; }

        public uint ObjectEntryPrevVersion { get; internal set; }

        public uint AccessBits { get; internal set; } = 0;

        public FileTypes FileType { get; internal set; }
        public string? FileTypeAsText { get; internal set; }

        public uint DeviceNumber { get; internal set; } = 0;

        public uint UserIndexOfReservingUser { get; internal set; }

        public uint ObjectIndexOfThisObjectEntry { get; internal set; }

        public string? UserName { get; internal set; }

        public uint CurrentOpenCount { get; internal set; }

        public uint TotalOpenCount { get; internal set; }

        public uint DateCreated { get; set; }

        public uint LastDateOpenedForRead { get; set; }

        public uint LastDateOpenedForWrite { get; set; }

        public uint PagesInFile { get; set; }

        public uint BytesInFile { get; set; }

        public BlockPointer FilePointer { get; set; }


        /// <summary>
        /// Unlike InitializeObjectEntry, this sets Header and AccessBits to 0 and the name to
        /// DELETED, so a deleted record can be told apart from a freshly initialized one;
        /// DeviceNumber is left as it was.
        /// </summary>
        internal void MarkDeleted()
        {
            Header = 0;
            Type = "";

            ObjectName = "DELETED";

            ObjectIndexOfThisObjectEntry = 0;

            ObjectEntryNextVersion = ObjectIndexOfThisObjectEntry;
            ObjectEntryPrevVersion = ObjectIndexOfThisObjectEntry;

            AccessBits = 0;

            FileType = 0;

            UserIndexOfReservingUser = 0;

            PagesInFile = 0;

            BytesInFile = 0;

            CurrentOpenCount = 0;

            TotalOpenCount = 0;

            DateCreated = 0;

            LastDateOpenedForRead = 0;

            LastDateOpenedForWrite = 0;

            // Block 0 with the Contiguous type, which Native encodes as 0.
            FilePointer = new BlockPointer(0, BlockPointer.PointerType.Contiguous);
        }

        /// <summary>
        /// Resets the record to the defaults of a new, empty entry; InitializeObjectEntryFileInfo
        /// calls this before naming, so any earlier contents are discarded.
        /// </summary>
        void InitializeObjectEntry()
        {
            Type = "";
            ObjectName = "";
            ObjectIndexOfThisObjectEntry = 0;
            // A lone version: next and previous both equal the entry's own object index.
            ObjectEntryNextVersion = ObjectIndexOfThisObjectEntry;
            ObjectEntryPrevVersion = ObjectIndexOfThisObjectEntry;
            Header = 0x9000;

            AccessBits = 0x3ff;

            FileType = 0;

            DeviceNumber = 0;

            UserIndexOfReservingUser = 0;

            CurrentOpenCount = 0;

            TotalOpenCount = 0;

            DateCreated = 0;

            LastDateOpenedForRead = 0;

            LastDateOpenedForWrite = 0;

            PagesInFile = 0;

            BytesInFile = 0;

            // A raw pointer of 0 decodes to Contiguous block 0, which GetAllBlockPointersForFile
            // treats as having no blocks.
            FilePointer = new BlockPointer(0);
        }

        /// <summary>
        /// Rebuilds the name through SetFileName from NAME.TYPE, then copies size, access bits and
        /// dates. FilePointer and the object indexes keep the defaults set by the reset, so the
        /// copy refers to no data blocks until they are set.
        /// </summary>
        internal void CopyFromObjectFile(ObjectEntry sourceFile)
        {
            InitializeObjectEntryFileInfo(sourceFile.ObjectName + "." + sourceFile.Type);
            BytesInFile = sourceFile.BytesInFile;
            PagesInFile = sourceFile.PagesInFile;
            AccessBits = sourceFile.AccessBits;
            DateCreated = sourceFile.DateCreated;
            LastDateOpenedForRead = sourceFile.LastDateOpenedForRead;
            LastDateOpenedForWrite = sourceFile.LastDateOpenedForWrite;
        }

        /// <summary>
        /// Steps the date back one year at a time until its year is 1995 or earlier, so a year of
        /// 2003 becomes 1995 with month and day kept; the result is stored as the created,
        /// last-read and last-written date.
        /// </summary>
        public void SetDateCreated(DateTime dateCreated)
        {
            while (dateCreated.Year > 1995)
            {
                dateCreated = dateCreated.AddYears(-1);
            }

            DateCreated = dateCreated.ToNDDate();
            LastDateOpenedForRead = DateCreated;
            LastDateOpenedForWrite = DateCreated;
        }

        /// <summary>
        /// Always returns true; because the entry is reset first, only the name and type come from
        /// the argument.
        /// </summary>
        public bool InitializeObjectEntryFileInfo(string filname)
        {
            InitializeObjectEntry();

            SetFileName(filname);

            return true;
        }

        public bool SetObjectEntryIndex(uint userIndex, uint fileEntry)
        {
            // The entry number must fit in the low byte of the object index.
            if (fileEntry > 255)
            {
                return false;
            }

            UserIndexOfReservingUser = userIndex;

            // Example: user 3 with entry 5 gives (3 << 8) | 5 = 773 (0x305).
            ObjectIndexOfThisObjectEntry = (userIndex << 8) | fileEntry;
            ObjectEntryNextVersion = ObjectIndexOfThisObjectEntry;
            ObjectEntryPrevVersion = ObjectIndexOfThisObjectEntry;

            return true;
        }

        internal void SetFileName(string filename)
        {
            // Colons count as extension separators, so NAME:SYMB is handled like NAME.SYMB.
            filename = filename.Replace(":", ".");

            var tmpFile = Path.GetFileNameWithoutExtension(filename);
            var tmpExt = Path.GetExtension(filename);

            // Inner dots are removed and both parts uppercased; for example, my.prog.symb becomes
            // name MYPROG and type SYMB.
            tmpFile = tmpFile.Replace(".", "").ToUpper();

            tmpExt = tmpExt.Replace(".", "").ToUpper();

            // Types longer than four characters are cut to four (TEXTX becomes TEXT), and names
            // are cut to 16 characters below.
            if (tmpExt.Length > 3)
            {
                Type = tmpExt.Substring(0, 4);
            }
            else
            {
                Type = tmpExt;
            }

            if (tmpFile.Length > 16)
            {
                ObjectName = tmpFile.Substring(0, 16);
            }
            else
            {
                ObjectName = tmpFile;
            }
        }

        /// <summary>
        /// Pages are 2048 bytes, counted by integer division plus one: 4095 bytes give 2 pages,
        /// 4096 give 3, and 0 give 1.
        /// </summary>
        public void SetFileSize(uint fileSize)
        {
            BytesInFile = fileSize;
            PagesInFile = (fileSize / 2048) + 1;
        }

        /// <summary>
        /// FilePointer, typed Indexed, names the index block that GetFileBytes reads first.
        /// </summary>
        public void SetIndexPointer(uint blockID)
        {
            FileType = FileTypes.IndexedFile;
            FilePointer = new BlockPointer(blockID, BlockPointer.PointerType.Indexed);
        }

        bool IsValidFilename(string input)
        {
            // One or more uppercase letters, digits or hyphens; the empty string does not match.
            string pattern = @"^[A-Z0-9\-]+$";
            return Regex.IsMatch(input, pattern);
        }

        /// <summary>
        /// Only ObjectName is checked: at most 16 characters, all from the set accepted by
        /// IsValidFilename. Type is not examined.
        /// </summary>
        public bool IsValidFile()
        {
            if (ObjectName.Length > 16)
            {
                return false;
            }

            if (!IsValidFilename(ObjectName))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Appends one letter for each flag that FileType has, always in the order T, P, S, I, C,
        /// A, M, L.
        /// </summary>
        public void CalculateAttributes()
        {
            string attributes = "";

            if (FileType.HasFlag(FileTypes.TerminalFile))
            {
                attributes += "T";
            }

            if (FileType.HasFlag(FileTypes.PeripheralFile))
            {
                attributes += "P";
            }

            if (FileType.HasFlag(FileTypes.SpoolingFile))
            {
                attributes += "S";
            }

            if (FileType.HasFlag(FileTypes.IndexedFile))
            {
                attributes += "I";
            }

            if (FileType.HasFlag(FileTypes.ContiguousFile))
            {
                attributes += "C";
            }

            if (FileType.HasFlag(FileTypes.AllocatedFile))
            {
                attributes += "A";
            }

            if (FileType.HasFlag(FileTypes.MagneticTapeFile))
            {
                attributes += "M";
            }

            if (FileType.HasFlag(FileTypes.LibraryFile))
            {
                attributes += "L";
            }

            FileTypeAsText = attributes;
        }

        public void SetStream(Stream stream)
        {
            _Stream = stream;
        }

        /// <summary>
        /// Reads the index block at FilePointer, then each data block it lists, copying 2048 bytes
        /// per block and only the remainder from the last one, so at most BytesInFile bytes are
        /// written. Returns null when there is no stream or when any block read fails. The returned
        /// stream is left positioned at its end.
        /// </summary>
        public Stream? GetFileBytes()
        {
            if (_Stream == null)
            {
                return null;
            }

            var block = new NDDiskBlock(_Stream, Common.BlockType.IndexBlock);
            var tmpData = new NDDiskBlock(_Stream, Common.BlockType.Data);
            var outStream = new MemoryStream((int)BytesInFile);

            if (!block.ReadBlock(FilePointer))
            {
                Logger.Dbg($"Unable to read Index Block for file '{ObjectName}', FilePointer={FilePointer}");
                return null;
            }

            // Bytes still to copy, reduced per block so that the final block is trimmed.
            uint fileSize = BytesInFile;

            foreach (var aBlockID in block.GetAllBlockPointersForFile(BytesInFile))
            {
                bool blkRead = false;


                // Block id 0 is not read from disk; it yields a zero-filled block so later data
                // keeps its offset.
                if (aBlockID.BlockID == 0)
                {
                    tmpData.Fill(0x0);
                    blkRead = true;
                }
                else
                {
                    blkRead = tmpData.ReadBlock(aBlockID);
                }

                if (blkRead)
                {
                    // Example: with BytesInFile 5000 this writes 2048, 2048 and then 904 bytes;
                    // any further blocks add nothing once fileSize reaches 0.
                    if (fileSize > 2048)
                    {
                        outStream.Write(tmpData.Bytes, 0, 2048);
                        fileSize -= 2048;
                    }
                    else
                    {
                        outStream.Write(tmpData.Bytes, 0, (int)fileSize);
                        fileSize = 0;
                    }
                }
                else
                {
                    Logger.Dbg($"Unable to read Data Block {aBlockID} for file {ObjectName} IndexBlock type={FilePointer.Type}");
                    return null;
                }
            }

            return outStream;
        }

        /// <summary>
        /// Returns null when there is no stream, when FilePointer is block 0 as on a freshly
        /// initialized entry, or when the index block cannot be read; otherwise the list comes from
        /// the index block, sized by BytesInFile.
        /// </summary>
        public List<BlockPointer>? GetAllBlockPointersForFile()
        {
            if (_Stream == null)
            {
                return null;
            }

            var block = new NDDiskBlock(_Stream, Common.BlockType.IndexBlock);

            if (FilePointer.BlockID == 0)
            {
                return null;
            }

            if (!block.ReadBlock(FilePointer))
            {
                Logger.Dbg("Unable to read Index Block for file " + ObjectName);
                return null;
            }

            return block.GetAllBlockPointersForFile(BytesInFile);
        }

        #region IDispose

        private bool disposedValue;

        /// <summary>
        /// Only drops the Stream reference; the stream itself is not closed here. Repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _Stream = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
