/*
 * Reads one ND BPUN record from a file, a byte array or a stream into the public properties. All
 * three LoadBPUN overloads pass a stream to LoadStream, which rewinds it and runs a byte-by-byte
 * state machine. It reads a text preamble that sets the start and boot addresses, then big-endian
 * 16-bit address, word count, data words and checksum, and finally an action word. A zero address,
 * count and checksum leads instead into the FloMon layout: a one-byte count followed by
 * zero-separated address and data bytes. Each call parses only the first record and leaves any
 * later bytes unread.
 */
using Emulated.Lib;

namespace Emulated.Utilities.ND.FileLoader
{

    /// <summary>
    /// Encapsulates the concept of a ND BPUN (format) file
    /// </summary>
	public class BPUN
	{
        /// <summary>
        /// Set from the number in front of '/' in the preamble.
        /// </summary>
        public uint Start { get; internal set; }
        /// <summary>
        /// Set when '!' ends the preamble, either from the number in front of '!' or from the last
        /// CR-terminated number.
        /// </summary>
        public uint Boot { get; internal set; }
        public uint Address { get; internal set; }
        /// <summary>
        /// Checksum is read from the record and CalculatedChecksum is summed over the data words;
        /// this class stores both but does not compare them.
        /// </summary>
        public uint Checksum { get; internal set; }
        public uint CalculatedChecksum { get; internal set; }
        public int Action { get; internal set; }
        public uint Count { get; internal set; }
        /// <summary>
        /// Receives the data bytes in stream order and is replaced on each load, so it stays null
        /// if a load fails before the count is read.
        /// </summary>
        public MemoryStream Code;

        // If FloMon is set then various fields are obsolete or have slightly different meanings
        public bool IsFloMon { get; set; }


        /// <summary>
        /// Loads and parses a BPUN file into this object 
        /// </summary>
        public bool LoadBPUN(string fileName)
        {

            // A missing file gives false rather than an exception.
            if (!File.Exists(fileName))
            {
                Logger.Dbg("LoadBPUN: File doesnt exist [" + fileName + "]", Logger.LogLevel.Debug);
                return false;
            }

            // The file stream is disposed when this method returns, but Code is a separate
            // MemoryStream and stays usable.
            using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read );

            return LoadStream(fs);
        }


        public bool LoadBPUN(byte[] data)
        {
            if (data == null)
            {
                Logger.Dbg("LoadBPUN: No data", Logger.LogLevel.Debug);
                return false;
            }

            var fs = new MemoryStream(data);
            return LoadStream(fs);
        }

        public bool LoadBPUN(Stream ms)
        {
            return LoadStream(ms);
        }

        /// <summary>
        /// The states follow the field order of a record; the two FloMon states are reached only
        /// after an all-zero address, count and checksum.
        /// </summary>
        internal enum LoadState
        {
            Preamble = 0,
            Address = 1,
            Count = 2,
            Data = 3,
            Checksum = 4,
            Action = 5,
            FloMonCount = 6,
            FloMonLoad = 7,
        };

		/// <summary>
		/// Parses one BPUN record. The text preamble (digits, '/', '!', and CR) sets the start and
		/// boot addresses. It is followed by big-endian binary words for address, count, data
		/// (count words), checksum and action. All-zero address, count and checksum switch to the
		/// FloMon layout.
		/// </summary>
		internal bool LoadStream(Stream bpunStream)
        {

            // CalculatedChecksum is a running sum, so it and the other header fields must be
            // cleared or a second load would build on the first.
            Code = null;
            LoadState state = LoadState.Preamble;
            string curr = string.Empty;
            uint lc = 0;        // location counter
            uint lastHiDataStart = 0; // used for the record before the 0x21 record so we know the range of recors loaded
            uint numBytes = 0;

            CalculatedChecksum = 0;
            Address = 0;
            Count = 0;
            Checksum = 0;
            Action = 0;

            // Parsing always restarts at the beginning, so the stream must support seeking.
            bpunStream.Seek(0, SeekOrigin.Begin);

            int b = 0;
            while (b >= 0)
            {
                // Each state uses the byte read here as its first byte and reads any further bytes
                // itself; end of stream at any point fails the load.
                b = bpunStream.ReadByte();
                if (b < 0)
                    return false;

                switch(state)
                {
                    case LoadState.Preamble: // !n/nn !
                        // Only the low 7 bits count here, so preamble characters with the high bit
                        // set are still recognised.
                        var c = (char)(b & 0x7f);
                        if (c == '!')
                        {
                            Logger.DbgC(c);
                            // If '!' directly follows digits, those digits become lastHiDataStart;
                            // after a CR the text is empty and the earlier value is kept.
                            if ((string.IsNullOrEmpty(curr) == false))
                            {
                                int n = Numeric.ParseIntValue(curr);
                                if (n < 0)
                                    Logger.Dbg($"LoadAddress value '{curr}' is not a number", Logger.LogLevel.Error);
                                lastHiDataStart = (uint)n;
                            }
                            // When the value before '!' equals the '/' start address, boot comes
                            // from the last CR-terminated number instead.
                            if (lastHiDataStart == Start)
                                Boot = lc;
                            else
                                Boot = lastHiDataStart;

                            // Example: "12/", then "34" and CR, then "!" gives Start 12,
                            // lastHiDataStart 12 and lc 34, so Boot is 34; "12/40!" gives Boot 40.
                            state = LoadState.Address;
                        }
                        else if (c == '/')
                        {
                            Logger.DbgC(c);
                            // A negative parse result is logged, but it is still used as the
                            // location counter.
                            int n = Numeric.ParseIntValue(curr);
                            if (n < 0)
                                Logger.Dbg($"LocationCounter value '{curr}' is not a number", Logger.LogLevel.Error);

                            lc = (uint)n;

                            if (lc >= 0)
                                Start = lc;
                            // lastHiDataStart takes the '/' value only while it is still zero, so
                            // a later '/' changes Start but leaves it alone.
                            if (lastHiDataStart <= 0)
                                lastHiDataStart = lc;
                            curr = string.Empty;
                        }
                        else if (Char.IsNumber(c))
                        {
                            Logger.DbgC(c);
                            curr += c;
                            // Digits build up as text, and more than 50 of them end the load.
                            if (curr.Length > 50)
                            {
                                Logger.DbgC("INVALID INPUT LEN!!");
                                return false;
                            }
                        }
                        else if (c == 13) // newline
                        {
                            Logger.DbgC("\r\n");
                            // A CR stores the pending number as the location counter; LF, spaces
                            // and other characters are ignored.
                            if (curr.Length > 0)
                            {
                                var n = Numeric.ParseIntValue(curr);
                                if (n < 0)
                                    Logger.Dbg($"Data value '{curr}' is not a number", Logger.LogLevel.Error);
                                lc = (uint)n;
                                curr = string.Empty;
                            }
                        }
                        break;
                    case LoadState.Address: 		// Address n/nn
                        // Big-endian, so the bytes 0x01 0x23 give Address 0x0123.
                        Address = (uint)b << 8;
                        b = bpunStream.ReadByte();
                        if (b < 0)
                            return false;
                        Address |= (byte)b;
                        state = LoadState.Count;
                        break;

                    case LoadState.Count:
                        Count = (uint)b<<8 ;
                        b = bpunStream.ReadByte();
                        if (b < 0)
                            return false;
                        Count |= (byte)b;

                        // Count is in 16-bit words: a count of 3 reads 6 data bytes.
                        numBytes = Count << 1;
                        Code = new MemoryStream((int)numBytes);
                        // A zero count goes straight to the checksum and leaves Code empty.
                        state = numBytes > 0 ? LoadState.Data : LoadState.Checksum;
                        break;

                    case LoadState.Data:
                        // Each pass takes two bytes as one big-endian word, for example 0x12 0x34
                        // gives 0x1234; numBytes is always even, so both branches run.
                        int c16 = 0;
                        if (numBytes > 0)
                        {
                            Code.WriteByte((byte)b);
                            numBytes--;
                            c16 = (b << 8) & 0xff00;
                        }
                        if (numBytes > 0)
                        {
                            b = bpunStream.ReadByte();
                            if (b < 0)
                                return false;

                            Code.WriteByte((byte)b);
                            numBytes--;
                            c16 |= (b & 0xff);
                        }
                        if (numBytes == 0)
                        {
                            state = LoadState.Checksum;
                        }
                        // The checksum is the 16-bit wrapping sum of the data words.
                        CalculatedChecksum = (UInt16)(CalculatedChecksum + c16);
                        break;

                    case LoadState.Checksum:
                        Checksum = (uint)b << 8;
                        b = bpunStream.ReadByte();
                        if (b < 0)
                            return false;

                        Checksum |= (byte)b;
                        state = LoadState.Action;
                        // All three being zero marks a FloMon record, which is read in place of an
                        // action word.
                        if (Address == 0 && Count == 0 && Checksum == 0)
                        {
                            state = LoadState.FloMonCount;
                        }
                        break;

                    case LoadState.Action:
                        // The action word ends the record, and any bytes after it stay in the
                        // stream.
                        Action = b << 8;
                        b = bpunStream.ReadByte();
                        if (b < 0)
                            return false;

                        Action |= (byte)b;
                        // Record complete
                        return true;

                    case LoadState.FloMonCount:
                        IsFloMon = true;
                        // In FloMon records the count is a single byte, not a word.
                        Count = (uint) b;
                        state = LoadState.FloMonLoad;
                        break;

                    case LoadState.FloMonLoad:
                        // 00 addr 00 data 00
                        for (uint addr = 0;  addr < Count; addr++)
                        {
                            // The byte that entered this state must be zero. Each entry then reads
                            // the address high byte, a zero, the data high byte and a zero, and
                            // that trailing zero is the leading zero checked by the next entry.
                            // Example with Count 2: 00 05 00 07 00 06 00 08 00 puts 05 07 06 08
                            // into Code and returns true.
                            if (b != 0)
                                return false;

                            b = bpunStream.ReadByte();  // address hi
                            Code.WriteByte((byte)b);

                            b = bpunStream.ReadByte();      // address lo

                            if (b != 0)
                                return false;

                            b = bpunStream.ReadByte();      // data hi
                            c16 = (b << 8) & 0xff00;
                            Code.WriteByte((byte)b);

                            b = bpunStream.ReadByte();      // data lo
                            if (b != 0)
                                return false;
                        }
                        // With Count 0 the loop is skipped, and the record ends after its single
                        // leading byte.
                        return true;
                }

            }
            Logger.Dbg($"Unexpected end of BPUN file when in state {state}", Logger.LogLevel.Debug);
            return false;
        }

	}
}
