/*
 * Reads the header of a PROG file from a path, a byte array or a stream, and leaves the stream
 * positioned at the program code. The three LoadPROG overloads check their input and then all call
 * LoadStream. LoadStream reads six big-endian 16-bit header words in order into the address
 * properties, decides between one and two banks, and seeks to offset 0x200. The stream is kept in
 * Code by reference, so after a true result callers read the program body from Code.
 */
using Emulated.Lib;

namespace Emulated.Utilities.ND.FileLoader
{

    /// <summary>
    /// Encapsulates the concept of a ND PROG (format) file 
    /// </summary>
    public class PROG
    {
        public uint StartAddress { get; internal set; }
        public uint RestartAddress { get; internal set; }
        public uint FirstAddressBank1 { get; internal set; }
        public uint LastAddressBank1 { get; internal set; }
        public uint FirstAddressBank2 { get; internal set; }
        public uint LastAddressBank2 { get; internal set; }
        public long FileSize { get; internal set; }

        public Stream Code;
        public int Banks { get; set;}

        /// <summary>
        /// Loads and parses a PROG file into this object 
        /// </summary>
        public bool LoadPROG(string fileName)
        {

            if (!File.Exists(fileName))
            {
                Logger.Dbg("LoadPROG: File doesnt exist [" + fileName + "]", Logger.LogLevel.Debug);
                return false;
            }

            var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);

            return LoadStream(fs);
        }


        public bool LoadPROG(byte[] data)
        {
            if (data == null)
            {
                Logger.Dbg("LoadPROG: No data", Logger.LogLevel.Debug);
                return false;
            }

            var fs = new MemoryStream(data);
            return LoadStream(fs);
        }

        public bool LoadPROG( Stream stream)
        {
            if (stream == null)
            {
                Logger.Dbg("LoadPROG: No data", Logger.LogLevel.Debug);
                return false;
            }
            
            return LoadStream(stream);
        }

        /// <summary>
        /// Combines two bytes high byte first: the bytes 0x12 and 0x34 give 0x1234. It returns -1
        /// if the stream ends before either byte; that value can't be confused with a real word,
        /// which lies in 0 to 65535.
        /// </summary>
        public int ReadWord(Stream s)
        {
            int r = 0;
            int b = 0;
            b = s.ReadByte();
            if (b < 0 )
                return -1;
            r = b << 8;
            b = s.ReadByte();
            if (b < 0)
                return -1;
            r |= (byte)b;
            return r;
        }

        internal bool LoadStream(Stream progStream)
        {
            // Code is assigned before any check, so after a false result it can still hold the
            // stream whose header was rejected.
            Code = progStream;

            progStream.Seek(0, SeekOrigin.Begin);
            FileSize = progStream.Length;

            // Streams shorter than 0x201 (513) bytes are rejected before any header word is read.
            if (FileSize < 0x201)
            {
                Logger.Dbg($"Filesize to small, minimum 512 bytes. Length = {FileSize}", Logger.LogLevel.Error);
                return false;
            }


            int b;


            b = ReadWord(progStream);

            if (b < 0)
                return false;

            StartAddress = (uint)b;

            b = ReadWord(progStream);
            if (b < 0)
                return false;
            RestartAddress = (uint)b;



            b = ReadWord(progStream);
            if (b < 0)
                return false;
            FirstAddressBank1 = (uint)b;

            b = ReadWord(progStream);
            if (b < 0)
                return false;
            LastAddressBank1 = (uint)b;


            b = ReadWord(progStream);
            if (b < 0)
                return false;
            FirstAddressBank2 = (uint)b;

            b = ReadWord(progStream);
            if (b < 0)
                return false;
            LastAddressBank2 = (uint)b;

            // A second bank counts as absent only when its first address is 0xFFFF and its last
            // address is 0; any other pair gives two banks.
            if (FirstAddressBank2 == 0xffff && LastAddressBank2 == 0)
            {
                Banks = 1;
            }
            else
            {
                Banks = 2;
            }

            // The six header words use only the first 12 bytes; everything up to byte 512 is
            // skipped, so the next read from Code starts at the code.
            progStream.Seek(0x200, SeekOrigin.Begin);
            return true;
        }


    }
}
