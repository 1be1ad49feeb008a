/*
 * Enumerations for an emulated SCSI controller: its state, register indexes, bus phases and
 * command codes, and byte layouts for the interrupt, source ID, command, control and diagnostic
 * status registers. Mask members let a register byte be split into its fields with a bitwise AND.
 */
using System;

namespace Emulated.HW.NCR.SCSI.NCR5386
{
    public enum State
    {
        IDLE,
        DIAGNOSTIC,
        ARBITRATE
    }

    /// <summary>
    /// Members count up from DataRegister at 0 to DiagnosticStatus at 9. TransferCounterMSB is
    /// pinned to 12, so 10 and 11 have no member and Reserved lands on 15.
    /// </summary>
    public enum SCSIRegisters
    {
        DataRegister,

        // output register
        CommandRegister,

        // output register
        ControlRegister,

        // output register
        DestinationID,

        // output register
        AuxilaryStatus,

        // input register
        IDRegister,

        // input register + reset
        InterruptRegister,

        // input register
        SourceID,

        // input register
        DataRegisterII,

        // input register
        DiagnosticStatus,

        // input register
        TransferCounterMSB = 12,

        // input register
        TransferCounterMiddleByte,

        // input register
        TransferCounterLSB,

        // input register
        // reserved (always 1)
        Reserved,
    }

    public enum Phase
    {
        DataOut = 0x00,
        DataIn = 0x01,
        Command = 0x02,
        Status = 0x03,
        Unknown4 = 0x04,
        Unknown5 = 0x05,
        MessageOut = 0x06,
        MessageIn = 0x07,
    }

    /// <summary>
    /// Each member is one bit, so several can be set at once; FunctionComplete | Disconnected is
    /// 0x05.
    /// </summary>
    [Flags]
    public enum InterruptRegisterFlags : byte
    {
        FunctionComplete = 0x01,
        BusService = 0x02,
        Disconnected = 0x04,
        Selected = 0x08,
        Reselected = 0x10,
        Testability = 0x20,
        InvalidCommand = 0x40,
        NotUsed = 0x80,
    }

    /// <summary>
    /// Codes run without gaps from 0x00 to 0x1F, so a command register byte ANDed with
    /// COMMAND_CODE_MASK always maps to a member. For example, 0x91 gives 0x11, which is SendData,
    /// and the same byte also has DMAMode set.
    /// </summary>
    public enum CommandCode
    {
        ChipReset = 0x00,
        Disconnect = 0x01,
        Pause = 0x02,
        SetATN = 0x03,
        MessageAccepted = 0x04,
        ChipDisable = 0x05,
        Reserved6 = 0x06,
        Reserved7 = 0x07,
        SelectWithATN = 0x08,
        SelectWithoutATN = 0x09,
        Reselect = 0x0A,
        Diagnostic = 0x0B,
        ReceiveCommand = 0x0C,
        ReceiveData = 0x0D,
        ReceiveMessageOut = 0x0E,
        ReceiveInfoOut = 0x0F,
        SendStatus = 0x10,
        SendData = 0x11,
        SendMessageOut = 0x12,
        SendInfoIn = 0x13,
        TransferInfo = 0x14,
        TransferPad = 0x15,
        Reserved16 = 0x16,
        Reserved17 = 0x17,
        Reserved18 = 0x18,
        Reserved19 = 0x19,
        Reserved1A = 0x1A,
        Reserved1B = 0x1B,
        Reserved1C = 0x1C,
        Reserved1D = 0x1D,
        Reserved1E = 0x1E,
        Reserved1F = 0x1F,
    }
    
    /// <summary>
    /// The low three bits hold an ID from 0 to 7 and bit 7 marks it valid; 0x85 is ID 5, valid.
    /// </summary>
    [Flags]
    public enum SourceIDFlags : byte
    {
        SOURCE_ID_MASK = 0x07,
        IDValid = 0x80
    }
    
    [Flags]
    public enum CommandRegisterFlags : byte
    {
        COMMAND_CODE_MASK = 0x1F,
        Reserved = 0x20,
        SingleByteTransfer = 0x40,
        DMAMode = 0x80,
    }
    
    [Flags]
    public enum ControlRegisterFlags : byte
    {
        SelectEnanble = 0x01,
        ReselectEnanble = 0x02,
        ParityEnable = 0x04,
        PhaseValidOnREQ = 0x08,
        ReservedSyncOperation = 0x10,
        CONTROL_REGISTER_MASK = 0x1F,
    }
    
    [Flags]
    public enum DiagnosticStatusFlags : byte
    {
        /// <summary>
        /// The low three bits are a single code from 0 to 7, numbered on from
        /// SuccessfullCompletion, not independent flags. Bits 3 to 5 hold a second code, 1 to 4
        /// shifted left by three. For example, 0x83 reads as SelfDiagnosticComplete with code 3,
        /// InitialConditionsIncorrect.
        /// </summary>
        SELF_DIAGNOSTIC_STATUS_MASK = 0x07,
        SuccessfullCompletion = 0x00,
        UnconditionalBrancFail,
        DataRegFullFailed,
        InitialConditionsIncorrect,
        InitialCommandBitsIncorrect,
        DiagnosticFlagFailed,
        DataTurnAroundFailed,
        NotUsed,
        
        DIAGNOSTIC_COMMAND_STATUS_MASK = 0x38,
        TurnaroundMiscompareInitial = 0x08,
        TurnaroundMiscompareFinal = 0x10,
        TurnaroundGoodParity = 0x18,
        TurnaroundBadParity = 0x20,
        SelfDiagnosticComplete = 0x80,
    }
}
