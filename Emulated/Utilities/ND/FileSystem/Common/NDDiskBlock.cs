/*
 * Holds one 2048-byte page of a disk image in memory and reads or writes it at byte BlockID × 2048
 * of a stream. Callers load a block with ReadBlock, get or set fields through the big-endian word,
 * double-word, string and bit helpers, then store it with WriteBlock. The setters mark the buffer
 * dirty. The same page can be decoded as a table of 32 object entries of 64 bytes each, or as an
 * index of 512 four-byte block pointers, which GetAllBlockPointersForFile follows to list the
 * pages of a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Emulated.Lib;
using Emulated.Utilities.ND.FileSystem.FSElement;

namespace Emulated.Utilities.ND.FileSystem.Common
{
    /// <summary>
    /// Encapsulates the concept of a ND disk block
    /// </summary>
	public class NDDiskBlock : IDisposable
	{
        private BlockType BlockType;
        public const int PAGE_SIZE = 2048;
        private byte[] blockData;
        /// <summary>
        /// readFromDisk gates WriteBlock(): only a block filled by a successful ReadBlock can be
        /// written back without naming a target block.
        /// </summary>
        private bool readFromDisk;
        private bool isDirty;
        /// <summary>
        /// The stream is shared: index blocks built in GetBlockPointersSubIndexed get the same
        /// stream, and Dispose only drops this reference without closing it.
        /// </summary>
        private Stream _stream;

        /// <summary>
        /// A block built without a stream can still be filled and edited in memory, but ReadBlock,
        /// the write methods and the pointer walks fail until SetStream supplies one.
        /// </summary>
        public NDDiskBlock()
        {
            BlockType = BlockType.Unknown;
            Clear();
        }

        public NDDiskBlock(Stream stream)
        {
            BlockType = BlockType.Unknown;
            _stream = stream;
            Clear();
        }

        public NDDiskBlock(BlockType type)
        {
            BlockType = type;
            Clear();
        }

        public NDDiskBlock(Stream stream, BlockType type)
        {
            _stream = stream;
            BlockType = type;
            Clear();
        }

        /// <summary>
        /// Gives a fresh zeroed page and resets both flags, so a new block counts as neither read
        /// from disk nor changed.
        /// </summary>
        private void Clear()
        {
            blockData = new byte[PAGE_SIZE];
            Array.Fill(blockData, (byte)0);
            readFromDisk = false;
            isDirty = false;
        }

        public void Fill(byte fillValue)
        {
            Array.Fill(blockData, fillValue);
            isDirty = true;
        }
        /// <summary>
        /// Stays -1 until ReadBlock has stored a BlockPointer.
        /// </summary>
        public int BlockID 
        {
            get
            {
                if (BlockPointer != null)
                    return (int)BlockPointer.BlockID;
                return -1;
            }
        }
        public BlockPointer BlockPointer{ get; private set; }

        public byte[] Bytes
        {
            get
            {
                return blockData;
            }
        }

        public void SetStream(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// bp is stored before the length and seek checks, so BlockPointer and BlockID change even
        /// if the read then fails. Example: block 3 seeks to byte 6144 and reads bytes 6144 to
        /// 8191.
        /// </summary>
        public bool ReadBlock(BlockPointer bp)
        {
            if (_stream == null)
                return false;

            if (bp == null)
                return false;

            BlockPointer = bp;

            var seekPos = bp.BlockID * PAGE_SIZE;

            if (_stream.Length < seekPos)
                return false;

            if (_stream.Seek(seekPos, SeekOrigin.Begin) != seekPos)
                return false;

            if (_stream.Read(blockData, 0, blockData.Length) < 0)
                return false;

            readFromDisk = true;
            isDirty = false;
            return true;
        }


        public bool ReadBlock( uint blockID)
        {
            return ReadBlock(new BlockPointer(blockID));
        }


        /// <summary>
        /// Writes the buffer back to the block it was read from and flushes the stream; it refuses
        /// if ReadBlock has not succeeded. A write exception becomes false and leaves isDirty set.
        /// </summary>
        public bool WriteBlock() 
        {
            if (!readFromDisk)
                return false;

            if ( _stream == null)
                return false;

            var seekPos = BlockPointer.BlockID * PAGE_SIZE;
            if ( _stream.Seek(seekPos, SeekOrigin.Begin) != seekPos)
                return false;
            try
            {
                _stream.Write(blockData, 0, blockData.Length);
                _stream.Flush();
            }
            catch(Exception)
            {
                return false;
            }
            isDirty = false;
            return true;
        }

        /// <summary>
        /// Writes the buffer to any block number, with no earlier read required, without changing
        /// BlockPointer, and, unlike WriteBlock(), without flushing.
        /// </summary>
        public bool WriteBlock(uint blockID)
        {

            if (_stream == null)
                return false;

            var seekPos = blockID * PAGE_SIZE;
            if (_stream.Seek(seekPos, SeekOrigin.Begin) != seekPos)
                return false;
            try
            {
                _stream.Write(blockData, 0, blockData.Length);
            }
            catch (Exception)
            {
                return false;
            }
            isDirty = false;
            return true;
        }


        /// <summary>
        /// Turns each byte into one character until an apostrophe (0x27) or maxSize bytes,
        /// whichever comes first; the apostrophe is not included. Example: 'A', 'B', 0x27 read with
        /// maxSize 16 give "AB".
        /// </summary>
        public string ReadString(uint offset, int maxSize)
        {
            string s = string.Empty;

            for(int i = 0; i < maxSize; i++)
            {
                var b = blockData[offset + i];

                if ((b == '\'')) // 0x27 Apostrophe 
                {
                    return s; // string terminates with apostrophe character
                }
                s = s + Convert.ToChar(b).ToString();
            }
            return s;
        }

        /// <summary>
        /// Always fills exactly maxSize bytes: the text, then an apostrophe if it fits, then zeros.
        /// Example: "AB" with maxSize 4 stores 'A', 'B', 0x27, 0. A string of maxSize or more
        /// characters is cut to maxSize with no apostrophe, which ReadString still reads because it
        /// stops at maxSize. Each character is cast to byte, so only its low 8 bits are kept.
        /// </summary>
        public bool WriteString(uint offset, int maxSize, string s )
        {
            if (s.Length < maxSize)
                s += '\'';      // string terminates with apostrophe character

            for (int i = 0; i < maxSize; i++)
            {
                byte b = 0;
                if (i < s.Length)
                    b = (byte)s[i];
                
                blockData[offset + i] = b;
                isDirty = true;
            }
            return true;
        }

        public byte ReadByte(uint offset)
        {
            return blockData[offset];
        }

        public void WriteByte(uint offset, byte b)
        {
            blockData[offset] = b;
            isDirty = true;
        }

        /// <summary>
        /// Words are big-endian: the bytes 0x12, 0x34 at offset read as 0x1234, and WriteWord
        /// stores bytes in the same order.
        /// </summary>
        public UInt16 ReadWord(uint offset)
        {
            uint b1 = blockData[offset];
            uint b2 = blockData[offset+1];
            return  (UInt16)((b1 << 8) | b2);
        }

        public void WriteWord(uint offset, UInt16 w)
        {
            var b = (byte)((w >> 8) & 0xff);
            var b2 = (byte)((w & 0xff));
            blockData[offset] = b;
            blockData[offset+1] = b2;
            isDirty = true;
        }

        /// <summary>
        /// Reads four bytes high byte first into one 32-bit value; the bytes 0x00, 0x01, 0x02, 0x03
        /// give 0x00010203. Write2Word stores a value in the same layout.
        /// </summary>
        public uint Read2Word(uint offset)
        {
            int s = 24;
            uint w2 = 0;

            for (int i = 0; i < 4; i++)
            {
                uint b = blockData[offset + i];
                w2 |= (UInt32)(b << s);
                s -= 8;
            }
            return w2;
        }

		/// <summary>
		/// Pointer n sits at byte n × 4, so n runs from 0 to 511; n = 512 gives offset 2048, which
		/// is past 2044 and returns null.
		/// </summary>
		public BlockPointer GetBlockPointer(uint pointerOffset)
		{
			uint offset = pointerOffset * 4;
			if (offset > PAGE_SIZE-4)
				return null;
		
			return new BlockPointer(Read2Word(offset));
		}

		public bool SetBlockPointer(uint pointerOffset, BlockPointer pt)
        {
			uint offset = pointerOffset * 4;
			if (offset > PAGE_SIZE-4)
				return false;
            
            Write2Word(offset, pt.Native);
            return true;
        }

        public uint Write2Word(uint offset, uint w2)
        {
            int s = 24;
            uint r = 0;

            for (int i = 0; i < 4; i++)
            {
                byte b = (byte)((w2 >> s) & 0xff);
                blockData[offset + i] = b;
                s -= 8;
            }
            isDirty = true;
            return r;
        }

		/// <summary>
		/// Copies into the page only if the whole array fits: 10 bytes at offset 2040 would end at
		/// 2050, so they are refused with nothing copied.
		/// </summary>
		internal bool WriteBytes(int offset, byte[] bytes)
		{
			if (bytes == null) 
				return false;
			
			if (bytes.Length > PAGE_SIZE)
			{
				return false;
			}

			if ((offset + bytes.Length) > PAGE_SIZE)
			{
				return false;
			}

			for(int i = 0; i < bytes.Length; i++)
			{
				blockData[offset + i] = bytes[i];
			}
			isDirty = true;
			return true;
		}

		/// <summary>
		/// Returns the MD5 of the full 2048-byte buffer as uppercase hex, so blocks with equal
		/// contents give the same string whatever their BlockID.
		/// </summary>
		public string md5()
		{
			using(var md5 = MD5.Create())
			{
				var hash = md5.ComputeHash(blockData);
				var s = Convert.ToHexString(hash);
				return s;
			}

		}

		/// <summary>
		/// Treats the page as 1024 big-endian 16-bit words of 16 bits each; bit n lives in word n /
		/// 16, at position n % 16 counted from that word's least significant bit. Example: n = 37
		/// reads bytes 4 and 5 and tests mask 0x20. Indexes past 16383 return false instead of
		/// throwing.
		/// </summary>
		internal bool IsBitSet(int blockOffset)
		{
            // assuming 16 bits per word, byte per 16 bytes
            uint w = (uint)(blockOffset / 16);
            if (w >= PAGE_SIZE / 2)
                return false;

            var word = ReadWord(w * 2);
            
            // An all-zero word has no bit set, so the mask test is skipped.
            if (word == 0)
                return false;
            
            UInt16 bitOffset = (UInt16)(blockOffset - (w * 16));
			var bit = word & (1 << bitOffset);
			return (bit != 0);
		}

		/// <summary>
		/// Uses the same word and bit mapping as IsBitSet. The read-modify-write keeps the other 15
		/// bits of the word, so only the chosen bit changes; indexes past 16383 return false with
		/// the page unchanged.
		/// </summary>
		internal bool BitSet(int blockOffset, bool value)
		{
            // assuming 16 bits per word, byte per 16 bytes
            uint w = (uint)(blockOffset / 16);
            if (w >= PAGE_SIZE / 2)
                return false;

            var word = ReadWord(w * 2);

            UInt16 bitOffset = (UInt16)(blockOffset - (w * 16));

            if (value)
                word = (UInt16)(word | (1 << bitOffset));
            else
                word = (UInt16)(word & ~(1 << bitOffset));

			WriteWord(w * 2, word);
			return true;
		}

        /// <summary>
        /// Entry n occupies bytes n × 64 to n × 64 + 63, so 32 entries fill the page, and n of 32
        /// or more gives null. The entry is tagged with its slot and this block's ID, which
        /// SetObjectEntry checks before writing it back. If bit 15 of the header word is clear, the
        /// entry comes back marked Deleted with only the header read.
        /// </summary>
        internal ObjectEntry GetObjectEntry(uint entry)
        {

            if (entry >= 32)
                return null;

            var fe = new ObjectEntry(_stream);
            fe.BlockIDEntry = (int)entry;
            fe.BlockIDReference = BlockID;

            uint offset = entry * 64;

            fe.Header = ReadWord(offset);
         
            if ((fe.Header & 0x8000) != 0)
            {
                fe.ObjectName = ReadString(offset+2, 16);
                fe.Type = ReadString(offset + 18, 4);
                fe.ObjectEntryNextVersion = ReadWord(offset + 22);
                fe.ObjectEntryPrevVersion = ReadWord(offset + 24);
                fe.AccessBits = ReadWord(offset + 26);
                fe.FileType = (FileSystem.FSElement.FileTypes)ReadWord(offset + 28);
                fe.CalculateAttributes();
                fe.DeviceNumber = ReadWord(offset + 30);
                fe.UserIndexOfReservingUser = ReadByte(offset + 34);
                fe.ObjectIndexOfThisObjectEntry = ReadWord(offset + 34);
                fe.CurrentOpenCount = ReadWord(offset + 36);
                fe.TotalOpenCount = ReadWord(offset + 38);
                fe.DateCreated = Read2Word(offset + 40);
                fe.LastDateOpenedForRead = Read2Word(offset + 44);
                fe.LastDateOpenedForWrite = Read2Word(offset + 48);
                fe.PagesInFile = Read2Word(offset + 52);
                // The stored value is the byte count minus one, so one is added here: a stored
                // 2047 reads as 2048, and SetObjectEntry subtracts it again.
                fe.BytesInFile = Read2Word(offset + 56) + 1;
                fe.FilePointer = new BlockPointer( Read2Word(offset + 60));
                fe.Deleted = false;
                return fe;
            }
            else
            {
                fe.Deleted = true;
                return fe;
            }
        }

		/// <summary>
		/// Writes only to the slot and block the entry was read from; a mismatched BlockIDEntry or
		/// BlockIDReference returns false with nothing changed. The header word is always written,
		/// and the other fields only when its bit 15 is set, so an entry without that bit keeps its
		/// old field bytes.
		/// </summary>
		internal bool SetObjectEntry(uint entry, ObjectEntry file)
		{
			if (entry >= 32)
				return false;
			
			if (file.BlockIDEntry != entry) 
				return false;

			if (file.BlockIDReference != BlockID)
				return false;
			
			uint offset = entry * 64;

			WriteWord(offset, (UInt16)file.Header);
			if ((file.Header & 0x8000) != 0)
			{

				WriteString(offset + 2, 16, file.ObjectName);
				WriteString(offset + 18, 4, file.Type);
				WriteWord(offset + 22, (UInt16)file.ObjectEntryNextVersion);
				WriteWord(offset + 24, (UInt16)file.ObjectEntryPrevVersion);
				WriteWord(offset + 26, (UInt16)file.AccessBits);
				WriteWord(offset + 28, (UInt16)file.FileType);
				WriteWord(offset + 30, (UInt16)file.DeviceNumber);

				WriteWord(offset + 34, (UInt16)file.ObjectIndexOfThisObjectEntry);
				WriteByte(offset + 34, (byte)file.UserIndexOfReservingUser);

				WriteWord(offset + 36, (UInt16)file.CurrentOpenCount);
				WriteWord(offset + 38, (UInt16)file.TotalOpenCount);
				Write2Word(offset + 40, file.DateCreated);
				Write2Word(offset + 44, file.LastDateOpenedForRead);
				Write2Word(offset + 48, file.LastDateOpenedForWrite);
				Write2Word(offset + 52, file.PagesInFile);
				Write2Word(offset + 56, file.BytesInFile-1);
				Write2Word(offset + 60, file.FilePointer.Native);

				return true;
			}
			// else cant handle write of a deleted fe yet
			return true;
		}


        /// <summary>
        /// ReadBlock must have run first, because the walk is chosen by the type of the pointer
        /// this block was read with; an unrecognised type is logged and gives null.
        /// </summary>
        public List<BlockPointer>? GetAllBlockPointersForFile(uint BytesInFile)
        {
            if (_stream == null)
                return null;

            List<BlockPointer> l = new();

            // Rounds up to whole 2048-byte pages: 5000 bytes give (5000 + 2047) / 2048 = 3 pages,
            // and 0 bytes give 0.
            uint filePages = (BytesInFile + 0x7ff) / 2048;

            switch (BlockPointer.Type)
            {
                case BlockPointer.PointerType.Contiguous:
                    var l2 = GetBlockPointersContigous(BlockPointer, filePages);
                    l.AddRange(l2);
                    break;

                case BlockPointer.PointerType.Indexed:
                    List<BlockPointer>? l3 = GetBlockPointersIndexed(BlockPointer, ref filePages);
                    l.AddRange(l3);
                    break;

                case BlockPointer.PointerType.SubIndexed:
                    List<BlockPointer>? l4 = GetBlockPointersSubIndexed(BlockPointer, ref filePages);
                    l.AddRange(l4);
                    break;

                default:
                    Logger.Dbg($"ERROR - Unexpected BlockPointer type: {BlockPointer}", Logger.LogLevel.Error);
                    return null;
            }
            return l;
        }

        /// <summary>
        /// Lists filePages consecutive block numbers starting at bp's block without any disk read:
        /// start 100 with 3 pages gives 100, 101, 102.
        /// </summary>
        private List<BlockPointer>? GetBlockPointersContigous(BlockPointer bp, uint filePages)
        {
            if (_stream == null)
                return null;

            List<BlockPointer> blockPointers = new();
            uint startBlock = bp.BlockID;
            for (int i=0; i < filePages; i++)
            {
                blockPointers.Add(new BlockPointer(startBlock, BlockPointer.PointerType.Contiguous));
                startBlock++;
            }
            return blockPointers;
        }

        /// <summary>
        /// Reads this page as an array of 4-byte pointers and takes the first filePages of them, up
        /// to the 512 a page holds. It lowers the caller's filePages by the number taken, so a
        /// caller walking several index blocks knows how many are left. bp is not used; the
        /// pointers come from this block's buffer. Example: 600 pages take 512 and leave 88.
        /// </summary>
        public List<BlockPointer>? GetBlockPointersIndexed(BlockPointer bp, ref uint filePages)
        {
            if (_stream == null)
                return null;

            List<BlockPointer> blockPointers = new();

            var MaxIndexedPointers = filePages;
            if (MaxIndexedPointers > 512)
                MaxIndexedPointers = 512;

            for (uint i = 0; i < MaxIndexedPointers; i++)
            {
                uint nativeBP = this.Read2Word(i * 4);
                blockPointers.Add(new BlockPointer(nativeBP));
                filePages--;
            }
            return blockPointers;
        }
        /// <summary>
        /// Each nonzero entry of this page must point to an index block, which is read through the
        /// same stream and its pointers appended. filePages is shared by ref, so the count runs
        /// down across index blocks: 600 pages take 512 from the first and 88 from the second. Zero
        /// entries are skipped, and an entry of any other type is logged and ends the walk with the
        /// pointers gathered so far.
        /// </summary>
        public List<BlockPointer>? GetBlockPointersSubIndexed(BlockPointer bp, ref uint filePages)
        {
            if (_stream == null)
                return null;

            List<BlockPointer> blockPointers = new();

            if (bp.Type != BlockPointer.PointerType.SubIndexed)
                return null;

            var MaxSubIndexedPointers = 512;

            for (uint i = 0; i < MaxSubIndexedPointers; i++)
            {
                uint nativeBP = this.Read2Word(i * 4);
                if (nativeBP != 0)
                {
                    var p = new BlockPointer(nativeBP);
                    if (p.Type == BlockPointer.PointerType.Indexed)
                    {
                        var dBlock = new NDDiskBlock(this._stream, BlockType.IndexBlock);
                        if (dBlock.ReadBlock(p))
                        {
                            var l3 = dBlock.GetBlockPointersIndexed(bp, ref filePages);
                            blockPointers.AddRange(l3);
                        }
                    }
                    else
                    {
                        Logger.Dbg($"ERROR - INVALID BlockPointer type in GetBlockPointersSubIndexed(): {p}", Logger.LogLevel.Error);
                        return blockPointers;
                    }
                    // filePages is unsigned, so this ends the walk only when it is exactly 0.
                    if (filePages <= 0)
                        return blockPointers;
                }
            }
            return blockPointers;
        }

        #region IDisposable Support
        private bool disposedValue;


        // For more info, see: https://learn.microsoft.com/dotnet/standard/garbage-collection/implementing-dispose
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Only the reference is dropped; afterwards ReadBlock, the write methods and
                    // the pointer walks fail because no stream is left. Repeated Dispose calls do
                    // nothing.
                    _stream = null;
                }
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }


}
