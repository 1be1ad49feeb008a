using System.Linq;

namespace Emulated.HW.NCR.SCSI.NCR5386;

/// <summary>
/// Register file and emulation state for one NCR5386. The chip class reads and writes these fields
/// directly.
/// </summary>
public class Registers
{
    private const int DataBufferSize = 1024;

    #region UI Related
    /// <summary>
    /// Execution timer enabled
    /// </summary>
    public bool timerEnabled;
    /// <summary>
    /// Ticks till next operation
    /// </summary>
    public int timerTicks;
    #endregion

    /// <summary>
    /// Chip State
    /// </summary>
    internal ChipState ChipState;
    /// <summary>
    /// Current state 
    /// </summary>
    public State CurrentState;
    /// <summary>
    /// Data buffer of 1024 bytes.
    /// </summary>
    internal byte[] DataBuffer;
    internal int bufferPointer;


    /// <summary>
    /// Command register 
    /// </summary>
    public CommandRegisterFlags command_reg;
    /// <summary>
    /// Command Register code set
    /// </summary>
    internal CommandCode command_code;
    /// <summary>
    /// Has command code been loaded, awaiting execution after  may include delays
    /// </summary>
    internal bool CommandCodeLoaded;
    /// <summary>
    /// Control register 
    /// </summary>
    public ControlRegisterFlags ctrl_reg;
    internal bool ControlRegisterWritten;

    public byte destinationID;

    public AuxilaryStatusRegisterFlags aux_status_reg;

    internal bool PauseRequested;

    /// <summary>
    /// ID Register flags
    /// Not real ID Register, emulated ID Register
    /// </summary>
    internal byte id_register;

    /// <summary>
    /// Interrupt register from latched to be reset on read
    /// </summary>

    public InterruptRegisterFlags int_reg;

    internal SourceIDFlags sourceID;
    public DiagnosticStatusFlags diag_status_reg;

    public uint TransferCounter;

    private readonly int BUFFER_MAX = (DataBufferSize - 1);

    public Registers()
    {
        DataBuffer = new byte[DataBufferSize];
    }

    /// <summary>
    /// The argument is ignored, and every call loads 100 ticks. Clock then counts them down before
    /// running the pending command.
    /// </summary>
    public void AdjustTimer(int ticks)
    {
        timerEnabled = true;
        timerTicks = 100;
    }

    /// <summary>
    /// Phase as is in the machine.
    /// </summary>
    /// <returns></returns>
    internal Phase GetCurrentPhase()
    {
        byte p = 0;
        if (aux_status_reg.HasFlag(AuxilaryStatusRegisterFlags.IO))
            p |= 0b001;
        if (aux_status_reg.HasFlag(AuxilaryStatusRegisterFlags.CD))
            p |= 0b010;
        if (aux_status_reg.HasFlag(AuxilaryStatusRegisterFlags.MSG))
            p |= 0b100;

        return (Phase)p;
    }

    /// <summary>
    /// The reverse of GetCurrentPhase. All three bits are always written, so no bit from an earlier
    /// phase survives.
    /// </summary>
    internal void SetCurrentPhase(Phase newP)
    {
        var ph = (byte)newP;
        if ((ph & 0b001) != 0)
        {
            aux_status_reg |= AuxilaryStatusRegisterFlags.IO;
        }
        else
        {
            aux_status_reg &= ~AuxilaryStatusRegisterFlags.IO;
        }
        if ((ph & 0b010) != 0)
        {
            aux_status_reg |= AuxilaryStatusRegisterFlags.CD;
        }
        else
        {
            aux_status_reg &= ~AuxilaryStatusRegisterFlags.CD;
        }
        if ((ph & 0b100) != 0)
        {
            aux_status_reg |= AuxilaryStatusRegisterFlags.MSG;
        }
        else
        {
            aux_status_reg &= ~AuxilaryStatusRegisterFlags.MSG;
        }
    }

    /// <summary>
    /// The counter is 24 bits, set one byte at a time in any order. Each setter masks off only its
    /// own byte, so bits 24 to 31 stay zero. For example, MSB 0x01, MIB 0x02, LSB 0x03 gives
    /// 0x010203.
    /// </summary>
    public void SetTransferCounterMSB(byte b)
    {
        uint v = b;
        TransferCounter &= 0x0000FFFF;
        TransferCounter |= (v << 16);
    }
    public void SetTransferCounterMIB(byte b)
    {
        uint v = b;
        TransferCounter &= 0x00FF00FF;
        TransferCounter |= (v << 8);
    }
    public void SetTransferCounterLSB(byte b)
    {
        uint v = b;
        TransferCounter &= 0x00FFFF00;
        TransferCounter |= v;
    }
    public byte GetTransferCounterMSB()
    {
        return (byte)((TransferCounter >> 16) & 0x000000FF);
    }
    public byte GetTransferCounterMIB()
    {
        return (byte)((TransferCounter >> 8) & 0x000000FF);
    }
    public byte GetTransferCounterLSB()
    {
        return (byte)(TransferCounter & 0x000000FF);
    }

}
