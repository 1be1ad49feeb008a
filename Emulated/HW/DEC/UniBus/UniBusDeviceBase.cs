/*
 * Common base for emulated UniBus devices. It keeps each device's word registers in a private RAM
 * block moved to the high address area. It turns bus addresses and byte accesses into register
 * reads and writes, and it raises interrupts and traps through events the host subscribes to.
 * Derived devices override ReadW, WriteW, Reset and Clock. The byte-wide Read and Write here are
 * built on those overrides, so their side effects also happen on byte access. For disk-like
 * devices it holds per-unit IODevice file attachments, moves blocks of words between a file and
 * memory in ExecuteDiskIO, and reports the result through DiskIOEnd.
 */
namespace Emulated.HW.DEC.UniBus;

using System.Collections.ObjectModel;
using Common.IO;
using Common.Memory;
using Lib;
using Memory;
using static Lib.Logger;
using static Lib.Numeric;

public abstract class UniBusDeviceBase : MemoryBase32
{
    /// <summary>
    /// Bit numbers, not masks, for the control/status registers of derived devices. SetBit,
    /// ClearBit and IsBitSet turn them into masks with 1 &lt;&lt; bit, so CSR_DONE 7 becomes
    /// 0x0080.
    /// </summary>
    internal const byte CSR_BUSY = 11;
    internal const byte CSR_DONE = 7;
    internal const byte CSR_ERR = 15;

    internal const byte CSR_GO = 0;
    internal const byte CSR_IE = 6;
    /// <summary>
    /// OR-ed into device addresses so that registers live in the block from 0x3F0000 up.
    /// MapAddressToRegister applies the same OR to low addresses, so the low and the high alias of
    /// a register reach the same register.
    /// </summary>
    private const int HighAddress = 0x3F0000;
    /// <summary>
    /// Holds the register contents as two bytes per register, low byte first. Only ReadRegisterW,
    /// WriteRegisterW and ClearRegisters touch it.
    /// </summary>
    private RAM32 _registerRam;
    /// <summary>
    /// One slot per unit, and a null slot means nothing is attached to that unit. The array itself
    /// stays null when the constructor gets maxunits 0.
    /// </summary>
    internal IODevice[] IOdevices;

    /// <summary>
    /// Pending delayed actions, added by QueueIODelay and counted down and run by Clock.
    /// </summary>
    private Collection<DelayedIoInfo> IODelays = [];

    protected UniBusDeviceBase(uint start_address, uint length, string name, byte maxunits = 7) :
        base(start_address, length, name)
    {
        // The start address is forced into the high block, so 0x00FF70 becomes 0x3FFF70. The
        // register RAM and UniBusAddressBase use this moved value, not the one passed to the base
        // constructor.
        _startAddress = start_address | HighAddress;
        _registerRam = new RAM32(_startAddress, Length, name); //create high block of ram, cant use base class one, so fudge it
        UniBusAddressBase = _startAddress;
        UniBusAddressLength = length;
        if (maxunits > 0) //allow it to be null, not all device types have drives
        {
            IOdevices = new IODevice[maxunits];
        }
    }

    public bool UseUniBusMapping { get; set; }
    /// <summary>
    /// Every GenerateInterrupt and ClearInterrupt call that does not name its own priority and
    /// vector uses these. Unless a derived constructor sets them, the priority is 3 and the vector
    /// is 0.
    /// </summary>
    public byte InterruptPriority { get; set; } = 3;
    public ushort InterruptVector { get; set; }
    public uint UniBusAddressBase { get; set; }
    public uint UniBusAddressLength { get; set; }

    //---------------------------

    /// <summary>
    ///     Checks if a file is attached to the unit
    /// </summary>
    /// <param name="unit">Which drive it is referring to</param>
    internal bool IsDriveAttached(byte unit)
    {
        var iod = GetIODevice(unit);

        // A unit counts as attached only when its slot holds a device and that device reports a
        // file name.
        if (iod != null && iod.FileName != null)
        {
            return true;
        }

        return false;
    }

    internal bool IsDriveEnabled(byte drive)
    {
        return true; //never disabled for now
    }
    //--------------------------- emulator functions - not for I/O to diks drives

    public virtual bool AttachFile(byte unit, string fileName, bool read_only = false, byte[] data = null)
    {
        if (IOdevices == null)
        {
            return false;
        } //this device doesnt support drives, so just fail to attach

        if (unit >= IOdevices.Length)
        {
            return false;
        }
        // The old file is detached first, so a failed attach leaves the unit empty instead of
        // keeping its previous file.
        DetachFile(unit); //deattach file in any case before checking for error

        var dfd = new IODevice(Endian.LittleEndian, 15728640); //hard limit on file size

        // The new device is stored in the slot only when its own AttachFile succeeds.
        if (dfd.AttachFile(fileName, true, read_only, data))
        {
            IOdevices[unit] = dfd;
            return true;
        }

        return false;
    }

    internal IODevice GetIODevice(byte unit)
    {
        if (IOdevices == null)
        {
            return null;
        } //no devices in this object !

        // Returns null when there is no unit array, the unit is out of range or the slot is empty.
        // The Stream methods turn that null into -1 or false.
        return unit < IOdevices.Length ? IOdevices[unit] : null;
    }

    public virtual void DetachFile(byte unit)
    {
        if (IOdevices == null)
        {
            return;
        }

        var iod = GetIODevice(unit);

        if (iod != null)
        {
            // Detaching an empty or out-of-range unit does nothing. Otherwise the device detaches
            // and then its slot is cleared.
            iod.Deattach();
            IOdevices[unit] = null;
        }
    }

    public string GetAttachedFilename(byte unit)
    {
        var iod = GetIODevice(unit);

        if (iod != null)
        {
            return iod.FileName;
        }

        return null;
    }
    //----------------------- Program binary file I/O calls

    public bool StreamSeek(byte unit, uint file_pos)
    {
        long rslt = -1;
        var iod = GetIODevice(unit);

        if (iod != null)
        {
            rslt = iod.Seek(file_pos);
        }

        // Succeeds only when the device lands exactly on file_pos. With no device, rslt stays -1,
        // which never equals a uint position, so the seek fails.
        return rslt == file_pos ? true : false;
    }

    public void StreamClose(byte unit)
    {
        var iod = GetIODevice(unit);
        iod?.CloseDiskStream();
    }

    public int StreamReadByte(byte unit)
    {
        var iod = GetIODevice(unit);

        if (iod != null)
        {
            return iod.ReadByte();
        }

        return -1; //invalid unit!
    }

    public bool StreamWriteByte(byte unit, byte data)
    {
        var iod = GetIODevice(unit);

        return iod == null ? false : iod.WriteByte(data);
    }

    public int StreamReadWord(byte unit)
    {
        var iod = GetIODevice(unit);

        // -1 marks failure both for a missing unit and for a failed read, and ExecuteDiskIO tests
        // for it.
        return iod != null ? iod.ReadWord() : -1;
    }

    public bool StreamWriteWord(byte unit, ushort data)
    {
        var iod = GetIODevice(unit);

        return iod == null ? false : iod.WriteWord(data);
    }
    //---------------------- IO Support Functions - routines for IO to / from UniBus virtual address space

    internal uint RemapUniBusAddress(uint address, bool writeToMemoryFlag)
    {
        // Addresses pass through unchanged unless mapping is switched on and an OnMapUniBus
        // handler is subscribed. The flag tells the handler whether memory will be written.
        if (!UseUniBusMapping)
        {
            return address;
        }

        return OnMapUniBus != null ? OnMapUniBus(address, writeToMemoryFlag) : address;
    }

    /// <summary>
    /// Called once at the end of each ExecuteDiskIO run. It gets the error, and the position,
    /// address and count as they stood when the run stopped, so an override can tell how many words
    /// were left.
    /// </summary>
    internal virtual void DiskIOEnd(IoErr err, byte drive, uint position, uint address, uint count)
    {
        //-empty virtual function to over ridden in inheritance
    }

    //----------------------- virtual function for IO commands - override in inherited function to process it

    internal void ExecuteDiskIO(DiskIOFunc func, byte unit, uint position, uint address, uint count)
    {
        // Moves count 16-bit words between memory at address and the unit's file at position. Each
        // step advances address and position by 2 and lowers count by 1. With count 0 the loop is
        // skipped and None is reported after a successful seek. Memory is reached only through the
        // OnReadWordByVirtualAddress and OnWriteWordByVirtualAddress handlers, with each address
        // first passed through RemapUniBusAddress.
        int dataWord;

        //-----------------------PERFORM I/O FUNCTION -----------------------
        if (!StreamSeek(unit, position))
        {
            // A failed seek, including one on a unit with no attached file, ends the run before
            // any word moves.
            DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);

            return;
        } //seek fail = error out

        Log($"{MemoryName}: IO {func} - Moving {count} words to/from memory starting at {Num2Str(address, 8, false)} - Disk position {position}", LogLevel.UniBus);

        while (count > 0)
        {
            switch (func)
            {
                case DiskIOFunc.Write:
                    // Preset to -1 so that, with no read handler subscribed, the word counts as
                    // unreadable and the run ends with NoneExistentMemory.
                    dataWord = -1;

                    if (OnReadWordByVirtualAddress != null)
                    {
                        OnReadWordByVirtualAddress(RemapUniBusAddress(address, false), out dataWord);
                    }

                    if (dataWord < 0)
                    {
                        if (IsLogEnabled(LogLevel.UniBus))
                        {
                            Log($"{MemoryName}: IO {func} - Write error", LogLevel.UniBus);
                        }

                        DiskIOEnd(IoErr.NoneExistentMemory, unit, position, address, count);

                        return;
                    }

                    // Address, count and position advance only after the word is written, so on
                    // error DiskIOEnd gets the position of the word that failed.
                    if (StreamWriteWord(unit, (ushort)dataWord))
                    {
                        address += 2;
                        count--;
                        position += 2; //move to next word
                    }
                    else
                    {
                        DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);

                        return;
                    } //write errror !

                    break;

                case DiskIOFunc.Read: //read
                    // A read error stops at the current word, and words already copied stay in
                    // memory.
                    dataWord = StreamReadWord(unit);

                    if (dataWord == -1)
                    {
                        DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);

                        return;
                    }

                    // With no write handler, the word is read from the file and dropped, but the
                    // counters still advance.
                    if (OnWriteWordByVirtualAddress != null)
                    {
                        OnWriteWordByVirtualAddress(RemapUniBusAddress(address, true), (ushort)dataWord);
                    }

                    address += 2;
                    count--;
                    position += 2; //move to next word

                    break;

                case DiskIOFunc.WriteCheck: //compare disk words with memory
                    dataWord = StreamReadWord(unit);

                    if (dataWord == -1)
                    {
                        DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);

                        return;
                    }

                    // Preset to -1 for the same reason as in the Write case: no handler means
                    // non-existent memory.
                    var memoryWord = -1;

                    if (OnReadWordByVirtualAddress != null)
                    {
                        OnReadWordByVirtualAddress(RemapUniBusAddress(address, false), out memoryWord);
                    }

                    if (memoryWord < 0)
                    {
                        DiskIOEnd(IoErr.NoneExistentMemory, unit, position, address, count);

                        return;
                    }

                    // The first mismatch ends the run with CompareError, and address and count
                    // still point at the mismatched word.
                    if (memoryWord != dataWord)
                    {
                        DiskIOEnd(IoErr.CompareError, unit, position, address, count);

                        return;
                    }

                    address += 2;
                    count--;
                    position += 2; //move to next word

                    break;

                case DiskIOFunc.AccumulateRecordCount: //accumulate record count to upper 16 bits of address
                    dataWord = StreamReadWord(unit);

                    if (dataWord < 0)
                    {
                        DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);

                        return;
                    }

                    // The previous high word shifts down and the new word goes on top. After the
                    // run, address holds the last word read in its high half and the word before
                    // it in its low half: words 0x0012 then 0x0034 give 0x00340012, whatever
                    // address was at the start.
                    address = (uint)(dataWord << 16) | (address >> 16); //accumulate till end of file is get count
                    count--;
                    position += 2;

                    break;

                case DiskIOFunc.ReadOneByte: //Emulato only support
                    dataWord = StreamReadByte(unit);

                    if (dataWord == -1)
                    {
                        DiskIOEnd(IoErr.ReadWriteError, unit, position, address, count);

                        return;
                    }

                    // The byte read is handed back through the address argument of DiskIOEnd.
                    // Position is not advanced, and count set to 0 ends the loop after this single
                    // byte.
                    address = (uint)dataWord;
                    count = 0; //count down to zero stops it

                    break;
            }
        }

        // Reached only after the loop finishes, so count is 0 here.
        DiskIOEnd(IoErr.None, unit, position, address, count);
    }

    internal void ClearInterrupt()
    {
        ClearInterrupt(InterruptVector, InterruptPriority);
    }

    internal void ClearInterrupt(ushort vector, byte priority)
    {
        // A clear goes out through the same OnInterrupt event, marked only by a delay of -1.
        GenerateInterrupt(vector, priority, -1);
    }

    internal void GenerateInterrupt()
    {
        GenerateInterrupt(InterruptVector, InterruptPriority, 5);
    } //interrupt RSX

    internal void GenerateInterrupt(short delay)
    {
        GenerateInterrupt(InterruptVector, InterruptPriority, delay);
    }

    /// <summary>
    /// Nothing happens when no handler is subscribed. The delay goes to the subscriber unchanged,
    /// and it is 5 unless the caller gives another.
    /// </summary>
    internal void GenerateInterrupt(ushort vector, byte priority, short delay = 5)
    {
        //Should be local, for UniBus, interrupts are always global
        OnInterrupt?.Invoke(vector, priority, delay, MemoryName);
    } //queue the interrupt RSX

    internal void GenerateTrap(ushort vector, ushort error, uint address = 0)
    {
        // Like interrupts, traps reach the host only through a subscribed handler, tagged with
        // this device's MemoryName.
        OnTrap?.Invoke(vector, error, address, MemoryName);
    } //generate trap type instructon

    //--------------------------- delay queue

    internal void QueueIODelay(ushort ticks, IODelayedDelegate command, int param)
    {
        if (IsLogEnabled(LogLevel.UniBus))
        {
            Log($"{MemoryName}: Creating IO delegate, delay = {ticks}", LogLevel.UniBus);
        }

        // Nothing runs here; the action waits until Clock has counted its ticks down to zero or
        // below.
        IODelays.Add(new DelayedIoInfo(ticks, command, param));
    }

    public virtual void Clock(InterruptInfo ii)
    {
        // Each call lowers the ticks of entries in queue order until one reaches 0 or below. That
        // entry runs, raises the default interrupt if it returns true, and is removed. Entries
        // after it are not lowered on that call: with entries of 1 and 3 ticks, the first call
        // runs the first entry and leaves the second at 3.
        if (IODelays.Count > 0) //clock and delay ticks until interrupt can be executed
        {
            foreach (var di in IODelays)
            {
                di.delayTicks--;

                if (di.delayTicks <= 0)
                {
                    Log(MemoryName + ": Executing IO delegate", LogLevel.UniBus);

                    if (di.delayedDelegate(di.parameter))
                    {
                        Log(MemoryName + ": IO delegate triggered Interrupt", LogLevel.UniBus);

                        GenerateInterrupt();
                    }

                    // Removing an entry inside the foreach works only because the loop breaks at
                    // once. Going on with the enumeration after the collection changed would
                    // throw.
                    IODelays.Remove(di);

                    break; //can only execute one per clock cycle
                }
            }
        }
    }
    //------------ trap / interrupt generation

    internal uint MapAddressToRegister(uint address)
    {
        // An odd address traps with vector 4 and returns 0, which callers cast to their first
        // register.
        if ((address & 1) != 0) //cannot be odd, must be byte boundary
        {
            GenerateTrap(4, 64, address);

            return 0;
        }

        // With StartAddress 0x3FFF70, address 0x00FF74 becomes 0x3FFF74. Subtracting the start
        // gives byte offset 4, and dividing by 2 gives register 2.
        if (address < HighAddress) //if address is low area, map to high address
        {
            address |= HighAddress;
        }

        address -= StartAddress; //get to zero based
        address /= 2; //change to register #

        return address;
    }

    internal uint ReadRegisterW(uint register)
    {
        var address = register * 2;
        // Registers are little-endian byte pairs: byte offset register*2 is the low byte and the
        // next offset is the high byte.
        var low = _registerRam.ReadZ(address);
        var temp = _registerRam.ReadZ((byte)(address + 1));

        return (ushort)((temp << 8) | low);
    }

    internal bool WriteRegisterW(uint register, ushort word, ushort readOnlyMask = 0)
    {
        // Extracting the low and high byte from the word

        byte low; // Low byte

        byte high; // High byte

        var address = register * 2;

        // Bits set in readOnlyMask keep their current value and the other bits take the new word.
        // With mask 0x0080, register 0x0080 and word 0x0040 the result is 0x00C0, so software
        // cannot clear a protected DONE bit.
        if (readOnlyMask != 0)
        {
            var reg = ReadRegisterW(register);
            word = (ushort)(((word & ~readOnlyMask) | (reg & readOnlyMask)) & 0xffff);
        }

        low = (byte)(word & 0xff);
        high = (byte)((word >> 8) & 0xff);

        _registerRam.WriteZ(address, low);
        _registerRam.WriteZ(address + 1, high);

        return true;
    }
    //----------

    public override uint Read(uint address)
    {
        // Byte reads go through the word-wide ReadW, so any side effect of reading a register,
        // such as clearing a status flag, also happens on a byte read. An odd address returns the
        // high byte of the word below it.
        if ((address & 1) != 0)
        {
            return (byte)((ReadW(address - 1) >> 8) & 0xff);
        }

        return (byte)(ReadW(address) & 0xff);
    }

    public override bool Write(uint address, byte value)
    {
        uint rd = value;

        // Byte writes are read-modify-write: the other byte of the word comes from ReadW, and the
        // merged word goes through WriteW, so both read and write side effects occur. Writing 0xAB
        // to an odd address whose word is 0x1234 writes 0xAB34.
        if ((address & 1) != 0)
        {
            var val = ReadW(address - 1);
            rd = ((uint)(value << 8) & 0xff00) | (val & 0x00ff);

            // The ushort cast drops the bits above 16. For derived devices that call
            // MapAddressToRegister, OR-ing HighAddress puts them back.
            return WriteW((ushort)(address - 1), (ushort)rd);
        }

        var v = ReadW(address);
        rd = (ushort)((v & 0xff00) | (value & 0x00ff));

        return WriteW(address, (ushort)rd);
    }

    public virtual bool WriteW(uint address, ushort value)
    {
        // Default for devices that do not override: the byte distance from UniBusAddressBase is
        // used directly as the register number.
        var reg = address - UniBusAddressBase;
        WriteRegisterW(reg, value);

        return true;
    }

    public virtual uint ReadW(uint address)
    {
        var reg = address - UniBusAddressBase;

        return ReadRegisterW(reg);
    }
    //-------base functions

    public event Interrupt OnInterrupt;
    public event Trap OnTrap;
    /// <summary>
    /// The read handler returns a word through data, and ExecuteDiskIO treats a negative value as
    /// non-existent memory.
    /// </summary>
    public event ReadWordByVirtualAddress OnReadWordByVirtualAddress;
    public event WriteWordByVirtualAddress OnWriteWordByVirtualAddress;
    public event MapUniBus OnMapUniBus;
    public delegate void Interrupt(ushort vector, byte priority, short delay, string source);

    public delegate void ReadWordByVirtualAddress(uint address, out int data);

    public delegate void Trap(ushort vector, ushort error, uint address, string source);

    public delegate void WriteWordByVirtualAddress(uint address, int data);

    public delegate uint MapUniBus(uint address, bool writeToMemoryFlag);

    /// <summary>
    /// These helpers read the whole register word, and for set and clear write it back with no
    /// read-only mask. They return the register's new value.
    /// </summary>
    public uint SetBitBoolean(uint register, byte bit, bool doSetBit)
    {
        if (doSetBit)
        {
            return SetBit(register, bit);
        }

        return ClearBit(register, bit);
    }

    public uint SetBit(uint register, byte bit)
    {
        var value = ReadRegisterW(register);

        value |= (ushort)(1 << bit);

        WriteRegisterW(register, (ushort)value);

        return value;
    }

    public uint ClearBit(uint register, byte bit)
    {
        var value = ReadRegisterW(register);
        ushort mask = (ushort)(1 << bit);
        value &= (ushort)(~mask & 0xffff);

        WriteRegisterW(register, (ushort)value);

        return value;
    }

    public bool IsBitSet(uint register, byte bit)
    {
        var value = ReadRegisterW(register);
        var mask = (ushort)(1 << bit);

        return (value & mask) == mask ? true : false;
    }

    public bool IsBitClear(uint register, byte bit)
    {
        return !IsBitSet(register, bit);
    }
    //-----------------

    public void ClearRegisters()
    {
        // Clears every register to zero. Derived Reset methods call this first and then set their
        // power-up bits.
        if (_registerRam != null)
        {
            _registerRam.ClearMemory(); //clear our register RAM too
        }
    }

    public enum DiskIOFunc //types of I/O function to perform on a ReadByte / WordIO
    {
        Read = 0, //Read data
        Write = 1, //Write data
        WriteCheck = 2, //Write and compare
        AccumulateRecordCount = 3, //used by YF device 
        ReadOneByte = 4 //Emulator only support - does not advance position
    }

    /// <summary>
    /// None, NoError and OkCompleted all share the value 0, so any of them compares equal to the
    /// others.
    /// </summary>
    public enum IoErr
    {
        None = 0,
        NoError = None,
        OkCompleted = None,
        ReadWriteError = 1,
        NoneExistentMemory = 2,
        CompareError = 3
    }
}
