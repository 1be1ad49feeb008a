/*
 * Provides the shared base for devices on the emulated ND bus: register access through abstract
 * Read and Write, a per-unit array of file-backed IODevice images, interrupt raising with an
 * interrupt bit mask, and a queue of delayed operations. Disk transfers go through ExecuteDiskIO,
 * which seeks the unit's image, moves words between the image and memory through the
 * virtual-address read and write events, and reports the result once through the overridable
 * DiskIOEnd. Delayed work is added with QueueIODelay and counted down by Clock, which runs the
 * handler when its ticks run out and can then raise an interrupt.
 */
using Emulated.HW.Common.IO;
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.Lib;
using System.Collections.Generic;

namespace Emulated.HW.ND.CPU.NDBUS
{
    /// <summary>
    /// One pending delayed operation; Clock decrements delayTicks on each call, and a level of 0
    /// means no interrupt is raised when the handler returns true.
    /// </summary>
    internal class DelayedIoInfo
    {
        internal int delayTicks;
        internal IODelayedDelegate delayedDelegate;
        internal int parameter;
        internal byte level;
        internal DelayedIoInfo( int ticks, IODelayedDelegate command, int param,byte irqLevel)
        {
            delayTicks = ticks;
            delayedDelegate = command;
            parameter = param;
            level = irqLevel;
        }
    }
    /// <summary>
    /// Derived devices supply register decoding and Reset; the base keeps the unit array, interrupt
    /// state and delay queue.
    /// </summary>
    public abstract class NDBusDeviceBase
    {
        public abstract void Reset();

        public abstract ushort Read(int address);

        public abstract void Write(int address, ushort value);

        /// <summary>
        /// One slot per unit; a null slot means no image is attached, and the array itself stays
        /// null when the constructor gets maxunits of 0.
        /// </summary>
        internal IODevice[] IOdevices;

        private RAM? _deviceRAM;
        protected string _memoryName = string.Empty;

        public event ExternalInterrupt? OnExternalInterrupt;

        public event ReadWordByVirtualAddress? OnReadWordByVirtualAddress;
        public event WriteWordByVirtualAddress? OnWriteWordByVirtualAddress;
        public event IOFailedEvent? OnIOFailedEvent;
        public string MemoryName { get {  return _memoryName; } }

        public string DeviceType { get; set; } = "";

        /// <summary>
        /// Contains a queue of operations that has to bee delayed when perfoming IO
        /// </summary>
        private HashSet<DelayedIoInfo> IODelays = new HashSet<DelayedIoInfo>();
        internal readonly ushort IODELAY_TERMINAL = 100;
        internal readonly ushort IODELAY_FLOPPY = 300;
        internal readonly ushort IODELAY_HDD = 10;
        internal readonly ushort IODELAY_HDD_SMD = 10;
        internal readonly ushort IODELAY_SLOW = 10;
        internal readonly ushort IODELAY_SCSI_SHORT = 10;
        /// <summary>
        /// With the default maxunits of 4, units 0 to 3 can hold images; passing 0 leaves IOdevices
        /// null, which every unit method checks for.
        /// </summary>
        protected NDBusDeviceBase(string name, byte maxunits = 4)
        {
            _memoryName = name;

            if (maxunits > 0)
            {
                IOdevices = new IODevice[maxunits];
            }
        }
        internal void SetMemoryName( string name)
        {
            _memoryName = name;
        }
        public ushort IdentCode { get; set; }

        public byte InterruptLevel { get; set; }

        public int NDBusAddressBase { get; set; }



        public ushort NDBusAddressLength { get; set; }

        public ushort InterruptBits { get; set; }

        internal void SetInterruptStatus(bool active,byte level)
        {
            GenerateInterrupt(level, active);
        }

        internal void SetInterruptStatus(bool active)
        {
            GenerateInterrupt(InterruptLevel, active);
        }
        /// <summary>
        /// Only levels 10 to 13 are accepted, and each maps to the same bit number in
        /// InterruptBits, so raising level 12 sets bit 12 (0x1000).
        /// </summary>
        internal void GenerateInterrupt(byte level, bool active=true)
        {
            if (level<10 || level > 13)
            {

                this.Log($"Invalid Interrupt Level {level}");
                return;
            }
            ushort _oldint = InterruptBits;

            if (active)
                InterruptBits =InterruptBits.SetBIT(level);
            else
                InterruptBits =InterruptBits.ClearBIT(level);
            // The event fires only on a real change, so raising an already active level twice
            // notifies listeners once.
            if (_oldint != InterruptBits)
            {
                if (OnExternalInterrupt != null)
                    OnExternalInterrupt.Invoke(this, level,active);
            }
        }
        /// <summary>
        /// Handle IDENT / IKSA request
        /// </summary>
        /// <remarks>
        /// This code handles the default case where the device only drives the level requested
        /// </remarks>
        internal virtual ushort IDENT(ushort level)
        {
            ushort _oldint = InterruptBits;
            InterruptBits = InterruptBits.ClearBIT(level);
            if (_oldint != InterruptBits)
            {
                if (OnExternalInterrupt != null)
                    OnExternalInterrupt.Invoke(this, (byte)level,false);
            }
            return IdentCode;
        }
        public virtual bool IsMappedAddress(int address)
        {
            // The range is inclusive at both ends: base 0x100 with length 8 matches 0x100 to
            // 0x107, and a length of 0 matches nothing.
            if (address >= NDBusAddressBase && address <= (NDBusAddressBase + NDBusAddressLength - 1))
                return true;
            else return false;
        }
        public RAM? DeviceRAM { get { return this._deviceRAM; } internal set { this._deviceRAM = value; } }




        public void Log(string message)
        {
            Emulated.Lib.Logger.Log($"{MemoryName}: {message}", Lib.Logger.LogLevel.debug);
        }
        public bool EnableInterruptLogging { get; internal set; }
        public enum IoErr
        {
            None,
            ReadWriteError,
            NoneExistentMemory,
            CompareError
        }
        internal void GenerateDelayedInterrupt() { GenerateDelayedInterrupt(InterruptLevel); }
        /// <summary>
        /// DelayedIRQ always returns true, so this raises the given level after IODELAY_SLOW (10)
        /// calls to Clock.
        /// </summary>
        internal void GenerateDelayedInterrupt(byte InterruptLevel) {            QueueIODelay(IODELAY_SLOW, DelayedIRQ, 0, InterruptLevel); }
        internal bool DelayedIRQ(int param) {  return true; }
        internal bool IsDriveAttached(byte unit)
        {

            // A unit counts as attached only if its slot holds a device that also has a file name.
            var iodevice = GetIODevice(unit);

            if (iodevice != null && iodevice.FileName != null)
                return true;

            return false;
        }
        internal bool IsDriveEnabled(byte drive)
        {


            return true;
        }
        public virtual long CalculateImageSize()
        {
            return -1;
        }
        public virtual long CalculateImageDataSize()
        {
            return -1;
        }
        public virtual bool AttachFile(byte unit, string fileName, bool cache = true, bool read_only = true, byte[]? data = null)
        {
            if (IOdevices == null)
                return false;
            if (unit >= this.IOdevices.Length)
                return false;

            // Any existing image is detached first, so a failed attach leaves the slot empty
            // rather than keeping the old image.
            DetachFile(unit);

            IODevice new_iodevice = new IODevice(Endian.BigEndian,1024*1024*15);

            if (new_iodevice.AttachFile(fileName, cache, read_only, data))
            {
                this.IOdevices[unit] = new_iodevice;
                return true;
            }
            else
            {
                this.IOdevices[unit] = null;
                return false;
            }



        }
        /// <summary>
        /// Returns null for a missing array, an out-of-range unit or an empty slot, which the
        /// Stream methods turn into -1 or false.
        /// </summary>
        internal IODevice? GetIODevice( byte unit)
        {
            if (IOdevices == null) return null;
            if (unit < IOdevices.Length)
            {
                return IOdevices[unit];
            }

            return null;
        }

        public virtual void DetachFile(byte unit)
        {
            if (IOdevices == null) return;

            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
                ioper.Deattach();

                IOdevices[unit] = null;
            }
        }

        public string GetAttachedFilename(byte unit)
        {
            var ioperipheral = GetIODevice(unit);
            if (ioperipheral != null)
            {
                if (ioperipheral.FileName == null)
                    return "";
                return ioperipheral.FileName;
            }
            return "";
        }

        /// <summary>
        /// Succeeds only when the position the device reports equals the requested one; an empty
        /// unit leaves -1, so the result is false.
        /// </summary>
        public virtual bool StreamSeek(byte unit, long file_pos, bool extend_file = false)
        {
            long _diskPos = -1;
            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
                _diskPos = ioper.Seek(file_pos, extend_file);
            }
            if (_diskPos == file_pos)
            {
                return true;
            }
            return false;
        }

        public void StreamClose(byte unit)
        {
            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
                ioper.CloseDiskStream();
            }
        }
        /// <summary>
        /// Returns -1 when no device is attached; otherwise the device's own ReadByte result is
        /// passed through.
        /// </summary>
        public int StreamReadByte(byte unit)
        {
            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
                return ioper.ReadByte();
            }
            return (-1);
        }

        public bool StreamWriteByte(byte unit, byte data)
        {
            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
               return ioper.WriteByte(data);
            }
            return false;
        }
        public virtual int StreamReadWord(byte unit)
        {
            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
                return ioper.ReadWord();
            }
            return (-1);


        }

        public bool StreamWriteWord(byte unit, ushort data)
        {
            var ioper = GetIODevice(unit);
            if (ioper != null)
            {
                return ioper.WriteWord(data);
            }
            return false;
        }

        public void DMAWrite(uint coreAddress, ushort data)
        {
            if (OnWriteWordByVirtualAddress != null)
                OnWriteWordByVirtualAddress(coreAddress, data);
        }
        /// <summary>
        /// Stays -1 when no handler is hooked up or the handler leaves -1, which callers treat as a
        /// missing-memory failure.
        /// </summary>
        public int DMARead(uint coreAddress)
        {
            int val = -1;
            if (OnReadWordByVirtualAddress != null)
                 OnReadWordByVirtualAddress(coreAddress, out val);
            return val;
        }


        public enum DiskIOFunc
        {

            Read =           0,
            Write =          1,
            WriteCheck =     2,
            AccumulateRecordCount = 3,
            ReadOneByte = 4
        }

        /// <summary>
        /// Called exactly once per ExecuteDiskIO, with the error and the position, address and
        /// remaining count at the point it stopped.
        /// </summary>
        internal virtual void DiskIOEnd(IoErr err,byte drive, int position, uint address, int count) {}
        /// <summary>
        /// Count is in words and position in bytes; each transferred word advances position by 2
        /// and address by 2. A count of 0 or less only seeks and then reports IoErr.None.
        /// </summary>
        internal void ExecuteDiskIO(DiskIOFunc func,byte unit,int position, uint address, int count)
        {
            if (!StreamSeek(unit, position))
            {
                DiskIOEnd(IoErr.ReadWriteError,unit,position,address,count);
                return;
            }

            while (count > 0)
            {
                int val;
                switch (func)
                {
                    case DiskIOFunc.Write:
                        // Val is reset before the handler so that a missing handler reads as
                        // non-existent memory rather than as a word to write.
                        val = -1;
                        if (OnReadWordByVirtualAddress != null)
                            OnReadWordByVirtualAddress(address, out val);

                        if (val < 0)
                        {
                            DiskIOEnd(IoErr.NoneExistentMemory, unit, position, address, count);
                            return;
                        }
                        // On a failed write, position and count are left at the failing word, so
                        // DiskIOEnd sees where the transfer stopped.
                        if (StreamWriteWord(unit, (ushort)val) )
                        {
                            address += 2;
                            count--;
                            position += 2;
                        }
                        else
                        {
                            DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);
                            return ;
                        }
                        break;
                    case DiskIOFunc.Read:


                        val = StreamReadWord(unit);
                        if (val == -1)
                        {
                            DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);
                            return ;
                        }
                        if ( OnWriteWordByVirtualAddress != null)
                            OnWriteWordByVirtualAddress( address, (ushort)val);

                        address += 2;
                        count--;
                        position += 2;

                        break;
                    case DiskIOFunc.WriteCheck:
                        val = StreamReadWord(unit);
                        if (val == -1)
                        {
                            DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);
                            return ;
                        }
                        // Each disk word is compared against memory; the first mismatch ends the
                        // transfer with CompareError without changing memory.
                        int memVal = DMARead(address);
                        if (memVal < 0)
                        {
                            DiskIOEnd(IoErr.NoneExistentMemory, unit, position, address, count);
                            return ;
                        }
                        if (memVal != val)
                        {
                            DiskIOEnd(IoErr.CompareError, unit, position, address, count);
                            return ;
                        }
                        address += 2;
                        count--;
                        position += 2;
                        break;
                    case DiskIOFunc.AccumulateRecordCount:
                        val = StreamReadWord(unit);
                        // Shifts the previous value down and puts the new word on top, so with
                        // count 2 reading 0x1234 then 0x5678 leaves address as 0x56781234.
                        address = (uint)((val << 16)) | (address >> 16);
                        count--;
                        position += 2;

                        break;
                    case DiskIOFunc.ReadOneByte:

                        // Ends the loop after a single byte whatever the count was.
                        val = StreamReadByte(unit);
                        if (val < 0)
                        {
                            DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);
                            return ;
                        }
                        // The byte is returned in address, and one byte ends the loop whatever
                        // the count was.
                        address = (uint)val;
                        position++;
                        count = 0;
                        break;
                }
            }

            // Reached only when count has been used up without an error, so the completion reports
            // IoErr.None.
            DiskIOEnd(IoErr.None, unit,position, address, count);

                

        }
        /// <summary>
        /// The ticks are counted in Clock calls, so a delay of IODELAY_FLOPPY (300) completes on
        /// the 300th call.
        /// </summary>
        internal void QueueIODelay(ushort ticks, IODelayedDelegate command,int param, byte irqlevel)
        {
            int n = (int)IODelays.Count;
            IODelays.Add (new DelayedIoInfo (ticks, command,param,irqlevel));
        }

        /// <summary>
        /// Each call decrements the entries enumerated up to the first one that completes, runs
        /// that one's handler, and removes it. At most one delayed operation finishes per call.
        /// </summary>
        public virtual void Clock(InterruptInfo ii)
        {
            if (IODelays.Count > 0)
            {
                foreach (var ioinfo in IODelays)
                {
                    ioinfo.delayTicks--;
                    if (ioinfo.delayTicks <= 0)
                    {
                        // Delay completed - invoke handler

                        if (ioinfo.delayedDelegate(ioinfo.parameter))
                        {
                            // request interrupt
                            if (ioinfo.level > 0)
                                GenerateInterrupt( ioinfo.level);
                        }
                        // The loop returns right after removing the entry, because continuing to
                        // enumerate a HashSet that has just been changed would throw.
                        IODelays.Remove(ioinfo);
                        return;
                    }
                }

            }

        }



    }
}
