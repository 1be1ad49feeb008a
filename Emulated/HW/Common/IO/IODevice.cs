/*
 * Gives an emulated device byte and 16-bit word access to a disk image, read either through a
 * FileStream or from an in-memory copy. AttachFile records the image, or takes a byte array
 * directly, and decides whether to cache it. Streams are opened lazily by Seek, so reads and
 * writes only work after a successful Seek; AttachFile calls Seek(0) itself. Words are assembled
 * and split in the byte order given by Endian. Most failures come back as -1 or false rather than
 * as exceptions, and Deattach closes both streams and clears the file name.
 */
using System;
using Emulated.Lib;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Common.IO
{
    internal class IODevice
    {
        // 15 megabytes
        const int DEFAULT_MAX_CACHESIZE = 1024 * 1024 * 15;
        /// <summary>
        /// filepath to the disk image
        /// </summary>
        public string FileName;
        /// <summary>
        /// stream to the memory cache image
        /// </summary>
        System.IO.MemoryStream? memoryStream;
        /// <summary>
        /// stream to the disk image
        /// </summary>
        System.IO.FileStream? fileStream;
        /// <summary>
        /// Should the disk be buffered into main memory
        /// </summary>
        bool cacheFileInMem;
        /// <summary>
        /// is the disk read only (write protect)
        /// </summary>
        public bool read_only;
        /// <summary>
        /// max file size for buffering files in ram
        /// </summary>
        int MaxCachingSize;
        /// <summary>
        /// Endianness of the data
        /// </summary>
        Endian Endian;
        /// <summary>
        /// Size of the file in bytes
        /// </summary>
        public long FileLength;
        /// <summary>
        /// maxCachingSize defaults to 15,728,640 bytes; larger images are never cached.
        /// </summary>
        internal IODevice(Endian endian, int maxCachingSize = DEFAULT_MAX_CACHESIZE)
        {
            this.MaxCachingSize = maxCachingSize;
            this.Endian = endian;
        }

        /// <summary>
        /// Open the file passed to as a media file
        /// </summary>        
        /// <param name="fname">filename to the file</param>
        internal bool AttachFile(string fname, bool cache = true, bool readOnly = true, byte[]? data = null)
        {
            this.FileName = fname.Trim();

            // With data given, the file system is never touched: the bytes are copied into a new
            // memory stream, caching is forced on, and FileName only has to be non-null for Seek
            // to accept the device.
            if (data != null) {
                this.memoryStream = new System.IO.MemoryStream();
                this.memoryStream.Write(data, 0, data.Length);
                fileStream = null;
                cacheFileInMem = true;
                read_only = readOnly;
                FileLength = memoryStream.Length;
                // Writing left the position at the end; rewinding means the first read starts at
                // byte 0.
                Seek(0);
                return true;
            }

            
            System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
            
            // Missing or empty files are rejected and FileName is cleared, so any later Seek
            // returns -1.
            if(!fi.Exists)
            {
                FileName=null;
                return false;
            }

            if (fi.Length == 0)
            {
                FileName = null;
                return false;
            }

            // No stream is opened yet; Seek opens the file or loads the cache on first use.
            this.memoryStream = null;
            this.fileStream = null;
            this.cacheFileInMem = cache;
            read_only = readOnly;
            FileLength = fi.Length;

            // With the default limit, a 20 MB image exceeds 15,728,640 bytes and is read from disk
            // even when cache is true.
            if (fi.Length > MaxCachingSize)
                this.cacheFileInMem = false;                        

            // Seeking now opens the stream, so an unreadable file fails at attach time and the
            // device is left detached.
            if (Seek(0) < 0)
            {
                Deattach();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the whole image into a new memory stream, leaving the position at the end; Seek
        /// repositions it after calling this.
        /// </summary>
        internal void CacheFile()
        {
            if (FileName == null) return;
            if (!cacheFileInMem) return;

            memoryStream = new System.IO.MemoryStream();
            memoryStream.Write(System.IO.File.ReadAllBytes(FileName));            
        }

        /// <summary>
        /// close the fileStream and set it to null
        /// </summary>
        internal void CloseDiskStream()
        {
            if(fileStream!=null)
            {
               fileStream.Close();
               fileStream.Dispose();
               fileStream = null;
            }
        }
        internal void CloseMemoryStream()
        {
            if (memoryStream != null)
            {
                memoryStream.Close();
                memoryStream.Dispose();
                memoryStream = null;
            }
        }
        /// <summary>
        /// With FileName null, Seek returns -1; with cacheFileInMem false, GetActiveStream picks
        /// the now-null fileStream, so ReadByte returns -1.
        /// </summary>
        internal void Deattach()
        {
            CloseDiskStream();
            CloseMemoryStream();
            FileName = null;
            cacheFileInMem = false;
        }
        /// <summary>
        /// Follows cacheFileInMem only; either stream may still be null before the first Seek.
        /// </summary>
        private System.IO.Stream GetActiveStream()
        {
            if (cacheFileInMem) return memoryStream;
            return fileStream;
        }
        /// <summary>
        /// Returns the new position or -1. Seeking exactly to the end is allowed; past it fails
        /// unless extend_file grows the stream to file_pos bytes. For a 100-byte image, Seek(150)
        /// returns -1 and Seek(150, true) returns 150.
        /// </summary>
        internal long Seek(long file_pos, bool extend_file = false)
        {
            try            
            {
                if (FileName == null) return -1;

                if (cacheFileInMem)
                {
                    // First seek on a cached device loads the image here.
                    if (memoryStream == null) CacheFile();
                    if (memoryStream.Length < file_pos)
                    {
                        if (extend_file)
                        {
                            memoryStream.SetLength(file_pos);
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    return memoryStream.Seek(file_pos, System.IO.SeekOrigin.Begin);
                }

                // The file is opened for Read only when read_only is set, and for ReadWrite
                // otherwise.
                if (fileStream == null) fileStream = System.IO.File.Open(FileName, System.IO.FileMode.Open, read_only ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite);

                if (fileStream == null) return -1;

                if (fileStream.Length < file_pos)
                {
                    if (extend_file)
                    {
                        fileStream.SetLength(file_pos);
                    }
                    else
                    {
                        return -1;
                    }
                }

                return fileStream.Seek(file_pos, System.IO.SeekOrigin.Begin);
            }
            catch (Exception ex)
            {
                // Any exception, such as SetLength on a file opened read-only, is logged when
                // error logging is enabled and turned into -1.
                if (Logger.IsLogEnabled(Logger.LogLevel.LOGERROR))
                    Logger.Log("IODevice: " + ex.ToString(), Logger.LogLevel.LOGERROR);
                return -1;
            }
        }

        /// <summary>
        /// Read a byte from the Stream at the current position
        /// </summary>
        /// <returns>The next character in the file</returns>
        internal int ReadByte()
        {
            // -1 covers both "no stream yet" and end of stream.
            var ms = GetActiveStream();
            if (ms == null) return -1;
            return ms.ReadByte();                        
        }
        /// <summary>
        /// Bytes 0x34 then 0x12 give 0x1234 little-endian and 0x3412 big-endian. Results lie in
        /// 0..65535, so -1 is unambiguous. If only the first byte exists it has still been
        /// consumed.
        /// </summary>
        internal int ReadWord()
        {
            var ms = GetActiveStream();
            int dat0;
            int dat1;

            // A null active stream throws on ReadByte and is caught as -1.
            try
            {
                dat0 = ms.ReadByte();
                if (dat0 < 0) return -1;
                dat1 = ms.ReadByte();
                if (dat1 < 0) return -1;
                if (Endian == Endian.LittleEndian)
                {
                    return (dat1 & 0xff) << 8 | (dat0 & 0xff);
                }
                else {
                    return (dat0 & 0xff) << 8 | (dat1 & 0xff);
                }
                
            }
            catch (Exception)
            {
                
                return -1; // error state
            }            
        }

        /// <summary>
        /// write a byte to the stream
        /// </summary>
        /// <param name="data"></param>
        /// <returns>false if write failed</returns>
        internal bool WriteByte(byte data)
        {
            // Writes go to the active stream, so on a cached image they change only the memory
            // copy; nothing in this class copies it back to FileName.
            if (this.read_only)
                return false;
            try
            {
                GetActiveStream().WriteByte(data);
            }
            catch (Exception)
            {
                return false; // error state
            }
            return true;
        }

        /// <summary>
        /// Byte order mirrors ReadWord: 0x1234 little-endian writes 0x34 then 0x12. If the second
        /// write fails, false is returned with the first byte already written.
        /// </summary>
        internal bool WriteWord(ushort data)
        {
            if (this.read_only)
                return false;
            var ms = GetActiveStream();
            try
            {
                if (Endian == Endian.LittleEndian)
                {
                    ms.WriteByte((byte)(data & 0xff));
                    ms.WriteByte((byte)((data >> 8) & 0xff));
                }
                else {
                    ms.WriteByte((byte)((data >> 8) & 0xff));
                    ms.WriteByte((byte)(data & 0xff));
                }
            }
            catch (Exception)
            {
                return false; // error state
            }
            return (true);
        }
    }
}
