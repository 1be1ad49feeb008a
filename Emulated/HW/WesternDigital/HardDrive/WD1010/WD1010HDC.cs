using Emulated.Lib;
namespace Emulated.HW.WesternDigital.HardDrive.WD1010;

/// <summary>
/// WD1010 was hard disc drive unit manufactured by Western Digital in 1982
/// http://bitsavers.trailing-edge.com/components/westernDigital/_dataBooks/1982_Western_Disk_Controllers_Winchester_Peripheral_Chips_Jan82.pdf
/// This implementation uses SASI/SCSI rather than original WD protocol.
/// This was used in Epson QX-10 computer which was very popular in Japan where 512 sectors are used rather than 256
/// 
/// I: 0xDE Data R/W
/// I: 0xDF Status Register, Read only
/// O: 0xE0 Error Register, Read-only
/// O: 0xDF Write Precomp Cyl
/// O: 0xE2 SectorCount
/// O: 0xE3 LBA0 (sectors)
/// O: 0xE4 LBA1 (tracks)
/// O: 0xE5 LBA3 (tracks & head & mode)
/// O: 0xE6 LBA4 (mode)
/// </summary>
public class WD1010HDC
{
    /// <summary>
    /// One sector is 512 bytes. With 16 sectors, a head-track is 8192 bytes, and two heads per
    /// image cylinder give 16384.
    /// </summary>
    private const UInt16 SectorSize = 512;
    private const UInt16 TotalDiskTracks = 256; //0-255
    private const UInt16 TotalDiskSectors = 16;
    private const UInt16 MaxHeads = 4;
    private const UInt16 MaxDisks = 4;
    private ExecutingCommand activeCommand = ExecutingCommand.NoActiveCommand;

    /// <summary>
    /// Internal 512 byte buffer where read sector command saves data
    /// </summary>
    public byte[] Data = new byte[SectorSize];

    /// <summary>
    /// Pointer which is incremented every time one byte is read/write
    /// </summary>
    public UInt16 dataPointer;

    /// <summary>
    /// Indexed by PhysicalDrive. Slots stay null until attached.
    /// </summary>
    private Stream[] physicalDisc = new Stream[MaxDisks];
    public WD1010HDC()
    {
        DriveBusy = false;
        DriveReady = true;
        // Until a sector is read, reads return the pattern 0x00..0xFF repeated twice.
        for (int i = 0; i < SectorSize; i++)
        {
            Data[i] = (byte)i;
        }
    }

    /// <summary>
    /// Rejects an index of 4 or more and null streams. Attaching again replaces the earlier stream.
    /// </summary>
    public bool attachPhysicalDisc(byte diskNo, Stream disc)
    {
        if (diskNo >= MaxDisks)
        {
            return false;
        }
        if (disc == null)
        {
            return false;
        }
        physicalDisc[diskNo] = disc;
        return true;
    }

    /// <summary>
    /// False is ready. True is busy.
    /// </summary>
    public bool DriveBusy
    {
        get;
        internal set;
    }

    public bool DriveReady
    {
        get;
        internal set;
    }
    public bool DriveDRQ
    {
        get;
        internal set;
    }

    private bool SeekComplete
    {
        get;
        set;
    }

    public bool IntrQ
    {
        get;
        internal set;
    }

    public byte SectorCount
    {
        get;
        internal set;
    }
    public byte Sector
    {
        get; set;
    }
    public byte NumSectors
    {
        get;
        set;
    }

    /// <summary>
    /// !!ATTENTION!! This is only used when file controller is set to WD1010. QX-10 is using SASI
    /// and these ports have different meaning
    /// </summary>
    public byte WrPrecompCyl
    { get; set; }

    public byte Track
    {
        get; set;
    }
    public byte TrackHigh
    {
        get; set;
    }
    public byte PhysicalDrive
    {
        get;
        internal set;
    }
    public byte SDH
    {
        get; set;
    }
    public byte LBAMode
    {
        get;
        set;
    }
    public byte Command
    {
        get; set;
    }
    public long CalculateMaxDiscSize()
    {
        // 4 × 256 × 16 × 512 = 8,388,608 bytes.
        return MaxHeads * TotalDiskTracks * TotalDiskSectors * SectorSize;
    }

    internal long CalculateOffset()
    {
        long offset = 0;

        // Head 0-3 and 7 is ignored
        int head = SDH & 0x7;

        // Allows 0-3. LBA uses 4-7 to replace int head
        int drive = (SDH >> 3) & 0x3;
        // TrackHigh 1 with Track 2 gives cylinder 258.
        int cylinder = TrackHigh * 256 + Track;
        int sector = Sector;
        // Sectors are 1-based; sector 0 maps to the same offset as sector 1.
        if (sector > 0)
        {
            sector--;
        }

        PhysicalDrive = 0;

        // Heads 0-1 are on image 0 and heads 2-3 on image 1, with the head reduced by 2. Cylinder
        // 3, head 3, sector 5 gives image 1 at 3×16384 + 8192 + 4×512 = 59392.
        if (head < 2)
        {
            offset = cylinder * 16384 + head * 8192 + sector * SectorSize;
        }
        else
        {
            PhysicalDrive = 1;
            head -= 2;
            offset = cylinder * 16384 + head * 8192 + sector * SectorSize;
        }

        return offset;
    }


    /// <summary>
    /// Read 512 byte sector of active HD file at Track, Sector. Sector is from 1 to 16
    /// </summary>
    internal bool copyFromPhysicalDisc()
    {
        if (activeCommand != ExecutingCommand.ReadSector)
        {
            return false;
        }
        // DriveReady stays false if the read fails.
        DriveReady = false;
        long offset = CalculateOffset();
        if (PhysicalDrive >= MaxDisks)
        {
            return false;
        }
        Stream fileStream = physicalDisc[PhysicalDrive];
        if (fileStream == null)
        {
            return false;
        }

        // Seek must land exactly on offset. The count from Read is not checked, so after a short
        // read the rest of Data keeps its previous bytes.
        if (fileStream.Seek(offset, SeekOrigin.Begin) == offset)
        {
            fileStream.Read(Data, 0, SectorSize);
            DriveReady = true;
            return true;
        }
        return false;
    }

    internal bool copyToPhysicalDisc()
    {
        if (activeCommand != ExecutingCommand.WriteSector)
        {
            return false;
        }
        long offset = CalculateOffset();
        if (PhysicalDrive >= MaxDisks)
        {
            return false;
        }
        Stream fileStream = physicalDisc[PhysicalDrive];
        if (fileStream == null)
        {
            return false;
        }

        if (fileStream.Seek(offset, SeekOrigin.Begin) == offset)
        {
            fileStream.Write(Data, 0, SectorSize);
            // Each sector is flushed so the image holds it as soon as it is written.
            fileStream.Flush();
            return true;
        }
        return false;
    }
    public void Execute()
    {
        // Set before every command. A failed read clears it again.
        DriveReady = true;
        switch (Command)
        {
            case 0x10: //Restore
                activeCommand = ExecutingCommand.Restore;
                Track = 0;
                Sector = 0;
                dataPointer = 0;
                SeekComplete = false;
                DriveDRQ = false;
                break;
            case 0x20: //Read Sector
                activeCommand = ExecutingCommand.ReadSector;
                if (Track > TotalDiskTracks)
                {
                    Logger.Dbg($"FAIL! Track is bigger than {TotalDiskTracks}");
                    activeCommand = ExecutingCommand.NoActiveCommand;
                }
                else if (Sector > TotalDiskSectors)
                {
                    Logger.Log($"FAIL! Sector is bigger than {TotalDiskSectors}");
                    activeCommand = ExecutingCommand.NoActiveCommand;
                }
                else
                {
                    if (copyFromPhysicalDisc())
                    {
                        dataPointer = 0;
                        SeekComplete = true;
                        DriveDRQ = true;
                    }
                    else
                    {
                        activeCommand = ExecutingCommand.NoActiveCommand;
                    }
                }
                break;
            // This only arms the buffer. The disk write happens when writeNextByte receives the
            // 512th byte.
            case 0x30: //Write Sector
                activeCommand = ExecutingCommand.WriteSector;
                Logger.Log($"WRITE sector => HD#:{PhysicalDrive} Track:{Track | (TrackHigh << 8)}  Sector:{Sector}  Drive:{(SDH >> 3) & 3} Head:{SDH & 7}");
                dataPointer = 0;
                SeekComplete = true;
                DriveDRQ = true;
                break;
            // An unknown command leaves the active command unchanged.
            default:
                Logger.Log($"Unknown disk command {Command:X2} => DiskNo:{PhysicalDrive} Track:{Track} Sector:{Sector} SectorCount:{SectorCount} LBAMode:{LBAMode:X2}");
                break;
        }
    }

    public void writeNextByte(byte data)
    {
        // Bytes beyond 512 are dropped.
        if (dataPointer < SectorSize)
        {
            Data[dataPointer] = data;
            dataPointer++;
            // The offset is computed now from the current Track, Sector and SDH, not from their
            // values when the command was issued.
            if (dataPointer >= SectorSize)
            {
                DriveDRQ = false;
                if (!copyToPhysicalDisc())
                {
                    // A failed write is reported only through DriveReady.
                    DriveReady = false;
                }
                activeCommand = ExecutingCommand.NoActiveCommand;
            }
        }
    }
    public byte readNextByte()
    {
        byte data = 0;
        // Reads past the end of the buffer return 0.
        if (dataPointer < SectorSize)
        {
            data = Data[dataPointer];
            dataPointer++;
            if (dataPointer >= SectorSize)
            {
                DriveDRQ = false;
                activeCommand = ExecutingCommand.NoActiveCommand;
            }
        }
        return data;
    }

    public byte StatusRegister()
    {
        // Busy is 0x80, ready 0x40, seek complete 0x10 and DRQ 0x08. Ready with seek complete and
        // DRQ reads 0x58.
        return (byte)((DriveBusy ? 0x80 : 0) | (DriveReady ? 0x40 : 0) | (SeekComplete ? 0x10 : 0) | (DriveDRQ ? 0x08 : 0));
    }

    public byte ReadErrorRegister()
    {
        return 0;
    }
}
