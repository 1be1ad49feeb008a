/*
 * Reads the directory header in block 0 of a disk image and builds the three directory files it
 * points to. The 32 bytes from byte offset 2016 hold the directory name, block pointers for the
 * object file, user file and bit file, and the unreserved page count. The 16 bytes below them hold
 * optional extended fields guarded by a checksum. ReadMasterBlock loads the user file first,
 * because a directory size without a valid extension is derived from it, then the object file,
 * then the bit file, which needs that size. ReserveNewPages and UnReservePages adjust the
 * unreserved count directly in block 0.
 */
using Emulated.Lib;
using Emulated.Utilities.ND.FileSystem.Common;
using Emulated.Utilities.ND.FileSystem.FSElement;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Emulated.Utilities.ND.FileSystem.FSObject
{
    public class MasterBlock : IDisposable
    {
        private bool disposedValue;
        private System.IO.Stream? _fs;

        /// <summary>
        /// Image length in 2048-byte blocks, rounded up.
        /// </summary>
        public uint ImageSize { get; set; }
        public string DirectoryName { get; internal set; }
        public ObjectFile ObjectFile { get; internal set; }
        public UserFile UserFile { get; internal set; }
        public BitFile BitFile { get; internal set; }
        public uint UnreservedPages { get; internal set; }
        public uint DirectorySize { get; internal set; }
        public uint ExtPagesAvailable { get; internal set; }
        public uint ExtLastSystemNumber { get; internal set; }
        public uint ExtFlagWord { get; internal set; }
        public uint ExtReserved1 { get; internal set; }
        public uint ExtReserved2 { get; internal set; }
        public uint ExtReserved3 { get; internal set; }
        public uint ExtCheckSum { get; internal set; }
        public bool ExtValid { get; internal set; }

        public MasterBlock()
        {
            this.ObjectFile = new ObjectFile();
            this.UserFile = new UserFile();
            this.BitFile = new BitFile();
        }

        /// <summary>
        /// Must succeed before ReserveNewPages or UnReservePages, which read and write block 0
        /// through the stream stored here.
        /// </summary>
        public bool Initialize(System.IO.Stream fs)
        {
            _fs = fs;
            return ReadMasterBlock();
        }

        internal bool ReadMasterBlock()
        {

            DirectorySize = 0;
            uint wofs = 2016;

            // Rounds the stream length up to whole 2048-byte blocks, e.g. 4097 bytes gives 3;
            // images under 154 blocks are rejected before anything is read.
            ImageSize = (uint)((_fs.Length + 2047) / 2048);
            if (ImageSize < 154) // 8'' Floopy !.
            {
                Logger.Dbg("Corrupt directory. Image size smaller than 8'' Floppy", Logger.LogLevel.Warning);
                return false;
            }
            NDDiskBlock diskBlock = new NDDiskBlock(_fs);
            if (!diskBlock.ReadBlock(0))
            {
                return false;
            }
            // The extended fields sit in the eight words just below offset 2016: W3 at 2014, W2 at
            // 2012, down to the checksum at 2000. W2 and W3 form a 32-bit directory size, high
            // word first, e.g. W2 = 1 and W3 = 0x2000 give 73728.
            uint W3 = diskBlock.ReadWord(wofs - 2);
            uint W2 = diskBlock.ReadWord(wofs - 4);
            uint extDirectorySize = (W2 << 16) | W3;

            ExtLastSystemNumber = diskBlock.ReadWord(wofs - 6);
            ExtFlagWord = diskBlock.ReadWord(wofs - 8);
            ExtReserved1 = diskBlock.ReadWord(wofs - 10);
            ExtReserved2 = diskBlock.ReadWord(wofs - 12);
            ExtReserved3 = diskBlock.ReadWord(wofs - 14);
            ExtCheckSum = diskBlock.ReadWord(wofs - 16);

            // The checksum is the XOR of W3, W2, the flag word and three reserved words, plus the
            // last system number, e.g. W3 = 0x0100, the others zero and last system number 2 give
            // 0x0102.
            uint x = W3 ^ W2 ^ ExtFlagWord ^ ExtReserved1 ^ ExtReserved2 ^ ExtReserved3;
            x += ExtLastSystemNumber;
            ExtValid = (x == ExtCheckSum);

            // A zero checksum, or 0xf6f6 in W2 or in the last system number, marks the extension
            // invalid even if the sum matches.
            if (ExtCheckSum == 0)
            {
                ExtValid = false;
            }

            if (W2 == 0xf6f6) ExtValid = false;
            if (ExtLastSystemNumber == 0xf6f6) ExtValid = false;

            DirectoryName = diskBlock.ReadString(wofs, 16);


            // The three pointers and the unreserved page count are 32-bit values at byte offsets
            // 2032, 2036, 2040 and 2044, ending the block.
            uint bpa = diskBlock.Read2Word(wofs + 16);
            uint bpb = diskBlock.Read2Word(wofs + 20);
            uint bpc = diskBlock.Read2Word(wofs + 24);
            UnreservedPages = diskBlock.Read2Word(wofs + 28);

            ObjectFile.Initialize(bpa);
            UserFile.Initialize(bpb);
            BitFile.Initialize(bpc);

            // The user file must be loaded before the directory size is computed, since the
            // fallback adds up its reservations.
            if (!UserFile.InitializeUserFile(_fs))
                return false;



            if (ExtValid)
            {
                DirectorySize = extDirectorySize;
            }
            else
            {
                // Without a valid extension the size is the unreserved pages plus every user's
                // reserved pages, e.g. 1000 unreserved and users reserving 500 and 300 give 1800.
                DirectorySize = UnreservedPages;
                foreach (var entry in UserFile.userEntries.Values)
                {
                    DirectorySize += entry.PagesReserved;
                }
            }

            if (!ObjectFile.InitializeObjectFile(_fs))
                return false;

            // Each object's owner name is resolved from the user file; an owner index with no user
            // entry gets a placeholder user named UNKNOWN-n added to the user file, so later
            // objects with that index reuse it.
            if (ObjectFile.objectFiles.Count > 0)
            {
                foreach (var fle in ObjectFile.objectFiles.Values)
                {
                    fle.UserName = $"[{fle.UserIndexOfReservingUser}]";
                    UserEntry user;
                    if (UserFile.userEntries.TryGetValue(fle.UserIndexOfReservingUser, out user))
                    {
                        fle.UserName = user.UserName;
                    }
                    else
                    {
                        UserEntry newUser = new UserEntry();
                        newUser.UF = 0x81;
                        newUser.UserIndex = (byte)fle.UserIndexOfReservingUser;
                        newUser.SetName($"UNKNOWN-{newUser.UserIndex}");
                        UserFile.userEntries.Add(newUser.UserIndex, newUser);
                        fle.UserName = newUser.UserName;
                    }
                }
            }

            // The bit file is read last because its block count comes from DirectorySize; only
            // then is it handed to the user and object files.
            if (!BitFile.ReadBitFile(_fs, DirectorySize))
                return false;

            UserFile.SetBitFile(BitFile);
            ObjectFile.SetBitFileRef(BitFile);


            return true;
        }



        /// <summary>
        /// Re-reads the unreserved count from block 0 rather than using the cached value, and
        /// returns false without writing when fewer pages remain than requested, e.g. reserving 200
        /// of 1000 leaves 800 on disk and in UnreservedPages.
        /// </summary>
        internal bool ReserveNewPages(uint blocks)
        {
            uint wofs = 2016;

            NDDiskBlock diskBlock = new NDDiskBlock(_fs);
            if (!diskBlock.ReadBlock(0))
            {
                return false;
            }
            UnreservedPages = diskBlock.Read2Word(wofs + 28);
            if (UnreservedPages < blocks)
                return false;

            UnreservedPages -= blocks;
            diskBlock.Write2Word(wofs + 28, UnreservedPages);
            if (!diskBlock.WriteBlock())
                return false;
            return true;
        }

        /// <summary>
        /// Adds the pages back to the count read from block 0 and writes it, with no upper bound
        /// checked.
        /// </summary>
        internal bool UnReservePages(uint blocks)
        {
            uint wofs = 2016;

            NDDiskBlock diskBlock = new NDDiskBlock(_fs);
            if (!diskBlock.ReadBlock(0))
            {
                return false;
            }
            UnreservedPages = diskBlock.Read2Word(wofs + 28);

            UnreservedPages += blocks;
            diskBlock.Write2Word(wofs + 28, UnreservedPages);
            if (!diskBlock.WriteBlock())
                return false;

            return true;
        }

        #region IDisposable

        /// <summary>
        /// Disposes the object, user and bit files once; disposedValue makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.ObjectFile.Dispose();
                    this.ObjectFile = null;
                    this.UserFile.Dispose();
                    this.UserFile = null;
                    this.BitFile.Dispose();
                    this.BitFile = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Only drops the stream reference; the stream itself is not disposed here.
            _fs = null;
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }
}
