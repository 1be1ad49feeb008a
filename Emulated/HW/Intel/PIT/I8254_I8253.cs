using Emulated.HW.Memory;

namespace Emulated.HW.Intel.PIT
{
    internal class DownCounter
    {
        private byte Id;
        internal ReadLoad ReadLoadMode;
        internal bool LatchLSB;
        internal BCDMode BCDMode;


        public DownCounter(byte id)
        {
            Id = id;
        }
        private Mode CounterMode { get; set; }
        internal bool Enabled { get; set; }

        
        internal ushort Counter { get; set; }
        private ushort initialCount;
        private bool latched;
        private ushort latchedCount;



        /// <summary>
        /// In LsbMsb mode reads alternate low then high byte, starting with the low byte after a
        /// control write.
        /// </summary>
        internal byte Read()
        {
            byte val = 0;

            switch (ReadLoadMode)
            {
                default:
                    break;
                case ReadLoad.Latch:
                    val = DoRead(!LatchLSB);
                    // get the next byte from latch
                    LatchLSB = !LatchLSB;
                    // catch up LLSB then we need MSB
                    break;
                case ReadLoad.Lsb:
                    val = DoRead(false);
                    break;
                case ReadLoad.Msb:
                    val = DoRead(true);
                    break;
                case ReadLoad.LsbMsb:
                    if (LatchLSB)
                        val = DoRead(false);
                    else
                        val = DoRead(true);
                    LatchLSB = !LatchLSB;
                    break;
            }
            // A latched count is held until it has been read in the counter's access mode.
            if (ReadLoadMode != ReadLoad.LsbMsb || LatchLSB)
                latched = false;
            return val;
        }

        /// <summary>
        /// In LsbMsb mode writes alternate low then high byte, sharing the LatchLSB toggle with
        /// reads.
        /// </summary>
        internal void Write(byte value)
        {
            switch (ReadLoadMode)
            {
                default:
                    break;
                case ReadLoad.Lsb:
                    DoLatch(value, false);
                    StartCounting();
                    break;
                case ReadLoad.Msb:
                    DoLatch(value, true);
                    StartCounting();
                    break;
                case ReadLoad.LsbMsb:
                    // write next out of two bytes; counting stops until the high byte
                    if (LatchLSB)
                    {
                        DoLatch(value, false);
                        Enabled = false;
                    }
                    else
                    {
                        DoLatch(value, true);
                        StartCounting();
                    }
                    LatchLSB = !LatchLSB;
                    break;
                case ReadLoad.Latch:
                    // Nothing is gained, due to the latch-mechanism is handled while reading 
                    break;
            }
        }

        /// <summary>
        /// A complete count starts the counter; it is also the value modes 2 and 3 reload.
        /// </summary>
        private void StartCounting()
        {
            initialCount = Counter;
            Enabled = true;
        }

        private byte DoRead(bool isMSB)
        {
            ushort count = latched ? latchedCount : Counter;
            if (isMSB)
                return (byte)(count >> 8);
            else return (byte)count;
        }

        /// <summary>
        /// Replaces one byte of Counter while keeping the other.
        /// </summary>
        private void DoLatch(byte value, bool isMSB)
        {
            if (isMSB)
                Counter = (ushort)((Counter & 0xFF) | (value << 8));
            else
                Counter = (ushort)((Counter & 0xFF00) | value);
        }

        /// <summary>
        /// Bits 4-5 select the access mode and bits 1-3 the counting mode; two-byte modes restart at
        /// the low byte. A latch command keeps both modes and holds the count for the next reads.
        /// </summary>
        internal void WriteControl(byte value)
        {
            if ((ReadLoad)(value >> 4 & 0x3) == ReadLoad.Latch)
            {
                latchedCount = Counter;
                latched = true;
                LatchLSB = true;
                return;
            }
            ReadLoadMode = (ReadLoad)(value >> 4 & 0x3);
            CounterMode = (Mode)(value >> 1 & 0x07);
            // A new mode stops the counter until its count is loaded; a latch command does not.
            if (ReadLoadMode != ReadLoad.Latch)
                Enabled = false;
            if (ReadLoadMode == ReadLoad.Latch || ReadLoadMode == ReadLoad.LsbMsb)
                LatchLSB = true;
            else LatchLSB = false;

        }

        /// <summary>
        /// Counts down once per clock from the loaded count; at terminal count modes 2 and 3
        /// reload it, the other modes run on from 0xFFFF.
        /// </summary>
        internal void Clock(InterruptInfo ii)
        {
            if (!Enabled)
                return;
            Counter--;
            if (Counter == 0 && (CounterMode == Mode.Mode2 || CounterMode == Mode.Mode3 || CounterMode == Mode.Mode2x || CounterMode == Mode.Mode3x))
                Counter = initialCount;
        }
    }

    public class I8253 : IOMemoryBase
    {
        DownCounter[] counters;
        bool Is8254;

        public I8253(uint start_address, uint length, string name, bool is8254 = false) : base(start_address, length, name)
        {
            Is8254 = is8254;
            counters = new DownCounter[3];
            for (byte i = 0; i < counters.Length; i++)
                counters[i] = new DownCounter(i);
        }

        public override void Clock(InterruptInfo ii)
        {
            for (byte i = 0; i < counters.Length; i++)
                counters[i].Clock(ii);
        }

        public override byte Read(uint address)
        {
            // The register is the offset from the start address, 0-2 the counters and 3 the
            // control word.
            var regsiter = (Registers)(address - StartAddress);
            byte val = 0;
            if (regsiter <= Registers.Counter2)
                val = counters[(byte)regsiter].Read();
            else
                val = 0;    // undefined 

            Emulated.Lib.Logger.Log($"{MemoryName} {regsiter}: Read {val} <= {address:X4}");

            return val;
        }

        public override void Reset()
        {
        }

        public override void Write(uint address, byte value)
        {
            var regsiter = (Registers)(address - StartAddress);
            Emulated.Lib.Logger.Log($"{MemoryName} {regsiter}: Write {value:X2} => {address:X4}");
            switch (regsiter)
            {
                case Registers.Counter0:
                case Registers.Counter1:
                case Registers.Counter2:
                    counters[(byte)regsiter].Write(value);
                    break;

                case Registers.ControlWord:
                    WriteControlWord(value);
                    break;

                default:    // discard external write attempt
                    break;
            }
        }

        private void WriteControlWord(byte value)
        {
            // Bits 6-7 pick the counter; value 3 is a read-back command and is ignored here.
            var cntr = (SelectCounter)(value >> 6);
            if (cntr > SelectCounter.Counter2)  // readback command 8254 only
                return;
            counters[(byte)cntr].WriteControl(value);
        }
    }
}
