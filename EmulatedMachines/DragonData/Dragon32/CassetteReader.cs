/*
 * Plays a tape image file into the emulated machine as a stream of one-sample signal levels.
 * MountCasFile names the file, StartCasetteMotor loads it on first use, and each ReadBitFromTape
 * call returns the next level. Every byte is expanded least significant bit first into pulses
 * whose length encodes the bit. Writes are only logged while the motor runs.
 */
using Emulated.Lib;

namespace EmulatedMachines.DragonData.Dragon32
{
    public class CassetteReader
    {
        private byte cassette_byte;
        private int cassette_bit_index;
        /// <summary>
        /// Length in samples of the current bit's period; the counter runs from 0 up to it.
        /// </summary>
        private int cassette_bit_timing_threshold;
        private int cassette_bit_timing_count;
        private int data_offset;
        private byte[]? cassette_data;

        private bool casetteStarted;

        /// <summary>
        /// A set bit lasts 4 samples and a clear bit lasts 20.
        /// </summary>
        private readonly byte BIT_THRESHOLD_HI = 4;
        private readonly byte BIT_THRESHOLD_LO = 20;
        string cas_file="";

        public CassetteReader()
        {
        }

        public void MountCasFile(string fname)
        {
            cas_file = fname;
        }

        /// <summary>
        /// Marks the motor on and returns true if data is already loaded or the file loads now.
        /// </summary>
        public bool StartCasetteMotor()
        {
            casetteStarted = true;
            return cassette_data != null || LoadCasette();

        }

        public bool StopCasetteMotor()
        {
            casetteStarted = false;
            return true;
        }

        /// <summary>
        /// Dropping the data makes the next motor start reload the file from its beginning.
        /// </summary>
        public void Reset()
        {
            casetteStarted = false;
            cassette_data = null;
        }
       
        /// <summary>
        /// Keeps already loaded data and its read position; only a fresh load resets the position
        /// to the start. A read failure leaves no data and returns false.
        /// </summary>
        public bool LoadCasette()
        {
            if(cassette_data!=null)
            {
                return true;
            }
            data_offset = 0;
            cassette_bit_index = 0;

            try
            {
                cassette_data=File.ReadAllBytes(cas_file);
                return true;
            }
            catch(Exception)
            {
                cassette_data = null;
                return false;
            }

        }

        public bool RewindCasette()
        {
             if(cassette_data==null)
                return false;

            data_offset = 0;
            cassette_bit_index = 0;
            return true;
        }

        public bool UnloadCasette()
        {
            cassette_data=null;
            return true;
        }

        internal void WriteCassetteBit(bool data)
        {
            if (!casetteStarted)
                return;

            Logger.Log($"Cassete Write: {data}");
        }

        public bool ReadBitFromTape()
        {
            bool bReadBit = false;
            bool useIDLE=false;

            if(cassette_data==null)
            {
                return false;
            }

            // If we have read all the bits, then read a new byte.
            if (cassette_bit_index == 0)
            {
                if (cassette_data.Length > data_offset)
                {
                    cassette_byte = cassette_data[data_offset++];
                }
                else
                {
                    // Past the end of the data the offset stays put, so 0x55 is fed again for
                    // every later byte.
                    useIDLE = true;
                }

                // Nine steps per byte: eight data bits, then a ninth shift of the emptied byte.
                // That shift starts a zero period lasting one sample, because the next call sees
                // the index at 0 and fetches a new byte. Thresholds of 0 make the first bit start
                // on this same call.
                cassette_bit_index = 9;
                cassette_bit_timing_threshold = 0;
                cassette_bit_timing_count = 0;

                if (useIDLE)
                {
                    cassette_byte = 0x55; // Send idle pattern after tape signal is read
                }
            }
            if (cassette_bit_timing_count == cassette_bit_timing_threshold)
            {
                if ((cassette_byte & 0x01) != 0)
                {
                    cassette_bit_timing_threshold = BIT_THRESHOLD_HI;
                }
                else
                {
                    cassette_bit_timing_threshold = BIT_THRESHOLD_LO;
                }

                cassette_bit_timing_count = 0;
                cassette_byte >>= 1;
                cassette_bit_index--;
            }

            // Each period is low for its first half and high for its second. A set bit (threshold
            // 4) gives low, low, high, high, and a clear bit gives 10 lows then 10 highs.
            if (cassette_bit_timing_count < cassette_bit_timing_threshold / 2)
            {
                bReadBit = false;
            }
            else
            {
                bReadBit = true;
            }

            cassette_bit_timing_count++;

            return bReadBit;
        }
    }
}
