/*
 * Emulates a SCSI controller chip attached to an emulated SCSIBus: the host reads and writes
 * registers selected by the low four address bits, and all chip state lives in one shared
 * Registers instance. Writing the command register either runs the command at once through
 * MoveState, or marks it loaded and arms a countdown. Clock decrements that countdown, and at the
 * end ExecuteTimerTick runs the command and raises OnInterrupt if any interrupt bit is latched.
 * Commands check the chip state (Disconnected, Initiator, Target, ChipDisabled), drive bus control
 * lines, set phase bits in the auxiliary status and latch interrupt flags. The host collects those
 * flags by reading the interrupt register, which clears them.
 */
using Emulated.HW.Common.SCSI;
using Emulated.Lib;

namespace Emulated.HW.NCR.SCSI.NCR5386;

public class NCR5386SCSI : SCSIDevice
{
    /// <summary>
    /// Reasons passed to HandleError along with a text detail: MoveState uses ReservedCommand for
    /// the reserved codes and CommandReceivedNotValidState when the chip state does not allow the
    /// command.
    /// </summary>
    internal enum ErrorCode
    {
        Unknown = 0,
        HardwareError = 1,
        ReservedCommand = 2,
        CommandReceivedNotValidState = 3
    }

    /// <summary>
    /// Signature of OnInterrupt; the byte is the value given to GenerateInterrupt, which is 1 at
    /// every call in this class.
    /// </summary>
    public delegate void InterruptEvent(byte intr);

    /// <summary>
    /// All chip registers and internal state, created once in the constructor and shared by every
    /// method, so each handler sees the effects of earlier writes and commands.
    /// </summary>
    private Registers regs;

    /// <summary>
    /// Cached copy of the bus control lines, refreshed by scsi_ctrl_changed.
    /// </summary>
    private SCSIControl bus_phase;


    /// <summary>
    /// Puts the chip into its reset condition: Disconnected and IDLE, no interrupt bits, and an
    /// auxiliary status holding only TransferCounterZero, so the phase read back is 0. Diagnostics
    /// are marked complete and the command byte is cleared. The control register, IDs, transfer
    /// counter, pause request, loaded-command flag and command timer are left as they were.
    /// </summary>
    private void CommandChipReset()
    {
        regs.ChipState = ChipState.Disconnected;

        regs.CurrentState = State.IDLE;
        regs.int_reg = 0;
        regs.aux_status_reg = AuxilaryStatusRegisterFlags.TransferCounterZero;
        regs.diag_status_reg = DiagnosticStatusFlags.SelfDiagnosticComplete;
        regs.command_reg = 0;

    }

    public event InterruptEvent? OnInterrupt;

    /// <summary>
    /// Registers itself with the bus and connects only when AddDevice returns a non-negative id;
    /// the reset runs either way, so the registers hold defined values even when no bus slot was
    /// granted.
    /// </summary>
    public NCR5386SCSI(SCSIBus bus, ushort controller_id)
    {
        device_name = "NCR5386";
        // regs must exist before CommandChipReset writes into it.
        regs = new();
        var id = bus.AddDevice(this);
        if (id >= 0)
        {
            ConnectToBus(bus, id, controller_id);
        }
        CommandChipReset();

    }

    /// <summary>
    /// Is the device disabled
    /// </summary>
    /// <returns></returns>
    public bool ChipDisabled()
    {
        // True only after the ChipDisable command has run; a chip reset returns the state to
        // Disconnected.
        return regs.ChipState == ChipState.ChipDisabled;
    }

    /// <summary>
    /// Raises OnInterrupt only if something has subscribed; with no subscriber the latched bits
    /// still wait in int_reg for a register read.
    /// </summary>
    private void GenerateInterrupt(byte intr)
    {
        if (OnInterrupt != null)
        {
            OnInterrupt(intr);
        }
    }

    /// <summary>
    /// Counts down a deferred command. With timerTicks at 100, as AdjustTimer in Registers loads
    /// it, the next 100 calls decrement it to 0 and the 101st call runs the command. A command
    /// written to the register therefore takes 101 clock calls to execute.
    /// </summary>
    internal override void Clock()
    {
        if (regs.timerEnabled)
        {
            if (regs.timerTicks <= 0)
            {
                // The timer is cleared before the command runs, so an OnInterrupt handler that
                // writes a new command can re-arm it without this call turning it off again.
                regs.timerEnabled = false;
                ExecuteTimerTick();
                return;
            }
            regs.timerTicks--;
        }
    }
    /// <summary>
    /// Execute a timer tick
    /// </summary>
    private void ExecuteTimerTick()
    {
        // Runs the loaded command only if one is pending, then drops the flag so a later tick
        // cannot run it twice; the interrupt follows only when this command, or an earlier one,
        // left bits in int_reg.
        MoveState(regs.CommandCodeLoaded);
        regs.CommandCodeLoaded = false;
        if (regs.int_reg != 0)
            GenerateInterrupt(1);

    }

    public override void DeviceReset()
    {
        // Same as the ChipReset command, plus clearing the control register, which
        // CommandChipReset keeps.
        CommandChipReset();
        //Special for diag
        regs.ctrl_reg = 0;

    }

    public override void DeviceStart()
    {

    }

    public override void scsi_ctrl_changed()
    {
        // Stores the current control lines each time the bus reports a change.
        bus_phase = (SCSIControl)scsi_bus?.ControlRead();
    }

    public void Write(byte address, byte value)
    {
        // Only the low four address bits select the register, so addresses 0x03 and 0x13 reach the
        // same register; a value that matches no case is logged and otherwise ignored.
        var reg = (SCSIRegisters)(address & 0x0F);
        Log($"Write to {reg} value {Numeric.Num2Str(value)}");
        switch (reg)
        {
            case SCSIRegisters.DataRegister:
                WriteDataRegister(value);
                break;
            case SCSIRegisters.CommandRegister:
                WriteCommandRegister(value);
                break;
            case SCSIRegisters.ControlRegister:
                WriteControlRegister(value);
                break;
            case SCSIRegisters.DestinationID:
                // This ID is the one passed as the drive to every select, reselect and transfer
                // helper that MoveState runs.
                regs.destinationID = value;
                break;
            case SCSIRegisters.AuxilaryStatus:
                Log("Unexpected - Write to AuxilaryStatus");
                break;
            case SCSIRegisters.IDRegister:
                WriteIDRegister(value);
                break;
            case SCSIRegisters.InterruptRegister:
                Log("Unexpected - Write to InterruptRegister");
                break;
            case SCSIRegisters.SourceID:
                // The byte is stored as SourceIDFlags without masking and reads back unchanged.
                regs.sourceID = (SourceIDFlags)value;
                break;
            case SCSIRegisters.DataRegisterII:
                WriteDataRegisterII(value);
                break;
            case SCSIRegisters.TransferCounterMSB:
                // The three bytes form the 24-bit TransferCounter in Registers, and writing one
                // byte keeps the other two. Writing 0x01, 0x02 and 0x03 to MSB, middle and LSB,
                // starting from 0, gives 0x010203.
                regs.SetTransferCounterMSB(value);
                break;
            case SCSIRegisters.TransferCounterMiddleByte:
                regs.SetTransferCounterMIB(value);
                break;
            case SCSIRegisters.TransferCounterLSB:
                regs.SetTransferCounterLSB(value);
                break;

        }
    }

    public byte Read(byte address)
    {
        // Registers that match no case, including DataRegisterII, read as 0, as does the data
        // register when no bus is attached.
        byte ret = 0;
        var reg = (SCSIRegisters)(address & 0x0F);
        switch (reg)
        {
            case SCSIRegisters.DataRegister:
                if (scsi_bus is not null)
                {
                    // Data is read straight from the bus lines; the data buffer in Registers is
                    // not involved.
                    ret = scsi_bus.DataRead();
                }
                break;
            case SCSIRegisters.CommandRegister: //Not Readable (but can be ORd with 0x40 so it's "Readable")
                ret = ReadCommandRegister();
                break;
            case SCSIRegisters.ControlRegister:
                ret = ReadControlRegister();
                break;
            case SCSIRegisters.DestinationID:
                ret = regs.destinationID;
                Log($"Read Destination ID 0x{ret:X4}");
                break;
            case SCSIRegisters.AuxilaryStatus:
                // The value returned is the stored flag byte; the text built below only feeds the
                // log.
                ret = (byte)regs.aux_status_reg;

                string description = "";
                if ((ret & 0b0000_0010) != 0)
                {
                    description += "[Transfer Counter Zero] ";
                }
                if ((ret & 0b0000_0100) != 0)
                {
                    description += "[Paused ] ";
                }
                if ((ret & 0b0000_1000) != 0)
                {
                    description += "[I/o=In] ";
                }
                else
                {
                    description += "[i/O=Out] ";
                }
                if ((ret & 0b0001_0000) != 0)
                {
                    description += "[C/d=Command] ";
                }
                else
                {
                    description += "[c/D=Data] ";
                }
                if ((ret & 0b0010_0000) != 0)
                {
                    description += "[MSG] ";
                }
                // The phase is rebuilt from I/O (bit 0), C/D (bit 1) and MSG (bit 2) of the
                // status, so with I/O and C/D set and MSG clear it logs phase 3.
                var phase = regs.GetCurrentPhase();
                description += $"[Phase: {(int)phase}-{phase}]";

                if ((ret & 0b0100_0000) != 0)
                {
                    description += "[Parity Error] ";
                }
                if ((ret & 0b1000_0000) != 0)
                {
                    description += "[Data Register Full] ";
                }
                // The I/O and C/D branches always append text, so this log line is written on
                // every status read.
                if (!string.IsNullOrEmpty(description))
                    Log($"Read Axuilary Status 0x{ret:X2}=> {description}");

                break;
            case SCSIRegisters.IDRegister:
                ret = ReadIDRegister();
                break;
            case SCSIRegisters.InterruptRegister:
                ret = ReadInterruptRegister();
                break;
            case SCSIRegisters.SourceID:
                ret = (byte)regs.sourceID;
                break;
            case SCSIRegisters.DiagnosticStatus:
                // Diagnostic status is set by CommandChipReset and by the data write that ends a
                // diagnostic.
                ret = (byte)regs.diag_status_reg;
                break;
            case SCSIRegisters.TransferCounterMSB:
                ret = regs.GetTransferCounterMSB();
                break;
            case SCSIRegisters.TransferCounterMiddleByte:
                ret = regs.GetTransferCounterMIB();
                break;
            case SCSIRegisters.TransferCounterLSB:
                ret = regs.GetTransferCounterLSB();
                break;
        }
        Log($"Read from {reg} value {Numeric.Num2Str(ret)}");
        return ret;
    }

    /// <summary>
    /// So, techically this should only be used in timeless-mode between Initiator->Target or Target->Initiator
    /// Presently transfer done by executing data out/in.
    /// </summary>
    /// <param name="value"></param>
    private void WriteDataRegister(byte value)
    {
        // In DIAGNOSTIC state a data write completes the diagnostic started by the Diagnostic
        // command instead of driving the bus. Both paths latch FunctionComplete, set
        // DataRegisterFull and return to IDLE. Both also raise interrupt 1 at once rather than
        // through the timer.
        if (regs.CurrentState == State.DIAGNOSTIC)
        {
            // Bits 3 to 5 of the last command byte choose the result. Only the pattern 100 (bit 5
            // set, bits 3 and 4 clear) takes the bad-parity path; 000, 110 or any other pattern
            // takes the good-parity path.
            if (((byte)regs.command_reg & 0b0011_1000) == 0b0010_0000)
            {
                //Write bad parity value on bus
                regs.aux_status_reg |= AuxilaryStatusRegisterFlags.DataRegisterFull | AuxilaryStatusRegisterFlags.ParityError;
                // FunctionComplete stays latched until the host reads the interrupt register.
                regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
                regs.diag_status_reg = DiagnosticStatusFlags.SelfDiagnosticComplete | DiagnosticStatusFlags.TurnaroundBadParity;
                regs.CurrentState = State.IDLE;
                GenerateInterrupt(1);
                Log("Diagnostic w/bad parity");
            }
            else
            {
                // ParityError is cleared here because a previous bad-parity run leaves it set.
                regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.ParityError;
                regs.aux_status_reg |= AuxilaryStatusRegisterFlags.DataRegisterFull;
                regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
                regs.diag_status_reg = DiagnosticStatusFlags.SelfDiagnosticComplete | DiagnosticStatusFlags.TurnaroundMiscompareFinal | DiagnosticStatusFlags.TurnaroundMiscompareInitial;
                regs.CurrentState = State.IDLE;
                GenerateInterrupt(1);
                Log("Diagnostic w/good parity");
            }
        }
        else
        {
            // Outside diagnostics the byte goes straight to the bus under this device's reference
            // id; with no bus attached it is dropped.
            scsi_bus?.DataWrite(scsi_refid, value);
        }


    }

    private void WriteDataRegisterII(byte value)
    {
    }

    /// <summary>
    /// Returns the last byte written to the command register unchanged: the low five bits are the
    /// command code, bit 6 is single-byte transfer and bit 7 is DMA mode. The log is always written
    /// because the text starts with the code.
    /// </summary>
    private byte ReadCommandRegister()
    {
        byte ret = (byte)regs.command_reg;
        CommandCode cc = (CommandCode)(ret & 0b0001_1111);
        string desc = $"[Command Code : {cc}] ";
        if ((ret & 0b0100_0000) != 0)
        {
            desc += "[Single Byte Transfer] ";
        }
        if ((ret & 0b1000_0000) != 0)
        {
            desc += "[DMAMode ] ";
        }
        if (!string.IsNullOrEmpty(desc))
            Log($"Read Command Register 0x{ret:X4}=> {desc}");
        return ret;

    }
    private void WriteCommandRegister(byte value)
    {
        regs.command_reg = (CommandRegisterFlags)value;
        regs.command_code = (CommandCode)(value & 0b0001_1111);
        string desc = "";
        desc += $"[CommandCode {regs.command_code})] ";
        if (regs.command_reg.HasFlag(CommandRegisterFlags.SingleByteTransfer))
            desc += $"[Single-byte transfer] ";
        if (regs.command_reg.HasFlag(CommandRegisterFlags.DMAMode))
            desc += $"[DMA Mode] ";

        Log($"Writing Command Register 0x{value:X4}=> {desc}");


        // Both tests rely on the numeric order of CommandCode: codes from SelectWithATN upward
        // clear DataRegisterFull before anything else happens.
        if (regs.command_code >= CommandCode.SelectWithATN)
        {
            regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.DataRegisterFull;
        }
        // Codes below SelectWithATN, and Diagnostic, run synchronously inside this write and raise
        // no OnInterrupt themselves; the host sees their effects only by reading registers.
        if (regs.command_code < CommandCode.SelectWithATN || regs.command_code == CommandCode.Diagnostic)
        {
            //Commands that update state straight away
            MoveState(true);
        }
        else
        {
            // Other commands wait for Clock. Writing another command before the countdown ends
            // replaces command_code and restarts the timer, so only the newest command runs.
            regs.CommandCodeLoaded = true;
            regs.AdjustTimer(2);
        }
    }
    private void WriteControlRegister(byte value)
    {
        // Only the low five bits are kept, while the log below is built from the raw value:
        // writing 0xE2 stores 0x02 and logs Reselect Enable.
        regs.ctrl_reg = (ControlRegisterFlags)((byte)(value & 0b0001_1111));
        // Records that the host has written this register; CommandChipReset does not clear the
        // flag.
        regs.ControlRegisterWritten = true;
        string desc = "";
        if ((value & 0b0000_0001) != 0)
        {
            desc += "[Select Enable] ";
        }
        if ((value & 0b0000_0010) != 0)
        {
            desc += "[Reselect Enable] ";
        }
        if ((value & 0b0000_0100) != 0)
        {
            desc += "[Parity Enable] ";
        }
        if ((value & 0b0000_1000) != 0)
        {
            desc += "[Phase valid on REQ] ";
        }
        if ((value & 0b0001_0000) != 0)
        {
            desc += "[Reserved for synchronized Operation] ";
        }

        if (!string.IsNullOrEmpty(desc))
            Log($"Writing Control Register 0x{value:X4}=> {desc}");

        // Setting reselect enable while idle moves the internal state to ARBITRATE at once; in any
        // other state, or with the bit clear, CurrentState is unchanged.
        if (regs.CurrentState == State.IDLE && regs.ctrl_reg.HasFlag(ControlRegisterFlags.ReselectEnanble))
        {
            regs.CurrentState = State.ARBITRATE;

        }
    }
    private byte ReadControlRegister()
    {
        // Returns the five stored bits, so bits 5 to 7 always read as 0.
        byte ret = (byte)regs.ctrl_reg;
        string desc = "";
        if ((ret & 0b0000_0001) != 0)
        {
            desc += "[Select Enable] ";
        }
        if ((ret & 0b0000_0010) != 0)
        {
            desc += "[Reselect Enable] ";
        }
        if ((ret & 0b0000_0100) != 0)
        {
            desc += "[Parity Enable] ";
        }
        if ((ret & 0b0000_1000) != 0)
        {
            desc += "[Phase valid on REQ] ";
        }
        if ((ret & 0b0001_0000) != 0)
        {
            desc += "[Reserved for synchronized Operation] ";
        }
        if (!string.IsNullOrEmpty(desc))
            Log($"Read Controller Register 0x{ret:X4}=> {desc}");
        return ret;
    }
    private byte ReadDestinationIDRegister()
    {
        return regs.destinationID;
    }
    private void WriteIDRegister(byte value)
    {
        // Stored as given; ReadIDRegister returns the same byte.
        regs.id_register = value;
    }

    private byte ReadIDRegister()
    {
        return regs.id_register;
    }

    private byte ReadInterruptRegister()
    {
        // Reading services the latched bits and raises no new interrupt.
        byte ret = (byte)regs.int_reg;
        // Clear-on-read: if bits 0 and 3 are latched, the read returns 0x09 and logs Function
        // Complete and Selected. An immediate second read returns 0 unless a command has latched
        // new bits in between.
        regs.int_reg = 0;

        string desc = "";
        if ((ret & 0b0000_0001) != 0)
        {
            desc += $"[Function Complete] ";
        }
        if ((ret & 0b0000_0010) != 0)
        {
            desc += $"[Bus Service] ";
        }
        if ((ret & 0b0000_0100) != 0)
        {
            desc += $"[Disconnected ] ";
        }
        if ((ret & 0b0000_1000) != 0)
        {
            desc += $"[Selected] ";
        }
        if ((ret & 0b0001_0000) != 0)
        {
            desc += $"[Reselected] ";
        }
        if ((ret & 0b0010_0000) != 0)
        {
            desc += $"[Testability] ";
        }
        if ((ret & 0b0100_0000) != 0)
        {
            desc += $"[Invalid Command] ";
        }
        if ((ret & 0b1000_0000) != 0)
        {
            desc += "[Not used] ";
        }
        if (!string.IsNullOrEmpty(desc))
            Log($"Read Interrupt Register 0x{ret:X2}=> {desc}");
        return ret;
    }

    internal void InitiateResetSCSIBus()
    {
    }

    /// <summary>
    /// Execute Command Code
    /// </summary>
    /// <param name="commandLoaded"></param>
    private void MoveState(bool commandLoaded)
    {
        // ExecuteTimerTick passes the loaded flag, so a tick with nothing loaded does nothing;
        // WriteCommandRegister passes true for the commands it runs at once.
        if (!commandLoaded)
            return;
        Log($"Executing command: {regs.command_code}");
        // Each case checks the chip state the command needs and otherwise reports
        // CommandReceivedNotValidState through HandleError. No case raises an interrupt itself;
        // they only latch bits that ExecuteTimerTick or a register read picks up.
        switch (regs.command_code)
        {
            case CommandCode.ChipReset:
                CommandChipReset();
                break;
            case CommandCode.Disconnect:
                // Disconnect only changes the chip state; it writes nothing to the bus lines.
                if (regs.ChipState == ChipState.Initiator || regs.ChipState == ChipState.Target)
                {
                    regs.ChipState = ChipState.Disconnected;
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.Pause:
                if (regs.ChipState == ChipState.Disconnected || regs.ChipState == ChipState.Target)
                {
                    // Pause only records the request; the Paused status bit is set when a later
                    // ReceiveData command runs.
                    regs.PauseRequested = true;
                    return;
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.SetATN:
                if (regs.ChipState == ChipState.Initiator)
                {
                    var flags = SCSIControl.S_ATN;
                    // Passes S_ATN as both of the last two arguments, the same form the select
                    // commands use, whereas MessageAccepted passes 0 and S_ACK to release ACK.
                    scsi_bus?.ControlWrite(scsi_refid, flags, flags);
                    break;
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.MessageAccepted:
                if (regs.ChipState == ChipState.Initiator)
                {
                    // Releases ACK to end the handshake of the message byte received.
                    scsi_bus?.ControlWrite(scsi_refid, 0, SCSIControl.S_ACK);
                    break;
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.ChipDisable:
                // There is no state check, so the chip can be disabled from any state, and
                // ChipDisabled reports true until a reset.
                regs.ChipState = ChipState.ChipDisabled;
                break;
            case CommandCode.Reserved6:
                HandleError(ErrorCode.ReservedCommand, $"{regs.command_code}");
                break;
            case CommandCode.Reserved7:
                HandleError(ErrorCode.ReservedCommand, $"{regs.command_code}");
                break;
            case CommandCode.SelectWithATN:           //Select with ATN                
                if (regs.ChipState == ChipState.Disconnected)
                {
                    // The transfer counter is only logged as the selection timeout; selection
                    // completes at once without counting it down.
                    Log($"SelectWithATN, timeout = {regs.TransferCounter}");
                    SelectWithATNEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.SelectWithoutATN: //Select without ATN
                if (regs.ChipState == ChipState.Disconnected)
                {
                    Log($"SelectWithoutATN, timeout = {regs.TransferCounter}");
                    SelectWithoutATNEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;

            case CommandCode.Reselect:
                if (regs.ChipState == ChipState.Disconnected)
                {
                    // Reselect only latches FunctionComplete through ReselectEnd; the chip state
                    // stays Disconnected.
                    ReselectEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.Diagnostic:
                if (regs.ChipState == ChipState.Disconnected)
                {
                    // DataRegisterFull is cleared so the status shows the diagnostic waiting for
                    // its data byte, which WriteDataRegister then consumes to finish it.
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.DataRegisterFull;
                    regs.CurrentState = State.DIAGNOSTIC;
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.ReceiveCommand: //Only target
                if (regs.ChipState != ChipState.Target)
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                    return;
                }
                break;
            case CommandCode.ReceiveData:
                if (regs.ChipState != ChipState.Target)
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                // After the state check the command continues: Paused is set if a Pause command
                // came earlier, and ReceiveDataEnd latches FunctionComplete.
                if (regs.PauseRequested)
                {
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.Paused;
                }
                ReceiveDataEnd(regs.destinationID);
                return;
            case CommandCode.ReceiveMessageOut: //Only target
                if (regs.ChipState != ChipState.Target)
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                // ReceiveMessageOutEnd latches no interrupt bit.
                ReceiveMessageOutEnd(regs.destinationID);

                return;
            case CommandCode.ReceiveInfoOut:
                if (regs.ChipState == ChipState.Target)
                {
                    ReceiveInfoOutEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.SendStatus:
                if (regs.ChipState == ChipState.Target)
                {
                    // Status phase bits: I/O and C/D set, MSG clear, which GetCurrentPhase reads
                    // back as phase 3.
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.DataRegisterFull;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.IO;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.CD;
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.MSG;
                    SendStatusEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.SendData:
                if (regs.ChipState == ChipState.Target)
                {
                    // Data phase bits: only I/O set, read back as phase 1.
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.DataRegisterFull;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.IO;
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.CD;
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.MSG;
                  
                    SendDataEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.SendMessageOut:
                if (regs.ChipState == ChipState.Target)
                {
                    // I/O, C/D and MSG all set, read back as phase 7.
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.DataRegisterFull;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.IO;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.CD;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.MSG;
                    SendMessageOutEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.SendInfoIn:
                if (regs.ChipState == ChipState.Target)
                {
                    // I/O and MSG set with C/D clear, read back as phase 5.
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.DataRegisterFull;
                    regs.aux_status_reg |= AuxilaryStatusRegisterFlags.IO | AuxilaryStatusRegisterFlags.MSG;
                    regs.aux_status_reg &= ~AuxilaryStatusRegisterFlags.CD;
                    SendInfoInEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.TransferInfo: //Initiator only
                if (regs.ChipState == ChipState.Initiator)
                {
                    TransferInfoEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.TransferPad: //Initiator only
                if (regs.ChipState == ChipState.Initiator)
                {
                    TransferPadEnd(regs.destinationID);
                }
                else
                {
                    HandleError(ErrorCode.CommandReceivedNotValidState, $"State={regs.ChipState}");
                }
                break;
            case CommandCode.Reserved16:
            case CommandCode.Reserved17:
            case CommandCode.Reserved18:
            case CommandCode.Reserved19:
            case CommandCode.Reserved1A:
            case CommandCode.Reserved1B:
            case CommandCode.Reserved1C:
            case CommandCode.Reserved1D:
            case CommandCode.Reserved1E:
            case CommandCode.Reserved1F:
                // The remaining reserved codes report ReservedCommand and change no register.
                HandleError(ErrorCode.ReservedCommand, $"{regs.command_code}");
                break;
        }
    }

    private void HandleError(ErrorCode errorCode, string description)
    {

    }

    /// <summary>
    /// Select Without ATN.
    /// </summary>
    private bool SelectWithoutATNEnd(int drive)
    {

        // Reached only from MoveState after its Disconnected check: it latches FunctionComplete
        // and Selected, drives SEL and INP on the bus, and makes this chip the initiator.
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        regs.int_reg |= InterruptRegisterFlags.Selected;
        var cflags = (SCSIControl.S_SEL | SCSIControl.S_INP);
        scsi_bus?.ControlWrite(scsi_refid, cflags, cflags);

        regs.ChipState = ChipState.Initiator;

        return ReadEnd(drive);
    }
    internal bool SelectWithATNEnd(int drive)
    {
        // Being internal, this method repeats the Disconnected check itself. From Disconnected it
        // latches FunctionComplete, Reselected, BusService and Selected, drives SEL, ATN and INP,
        // sets TransferCounterZero and becomes initiator. From any other state it only latches
        // BusService.
        if (regs.ChipState == ChipState.Disconnected)
        {
            regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
            regs.int_reg |= InterruptRegisterFlags.Reselected;
            regs.int_reg |= InterruptRegisterFlags.BusService;
            regs.int_reg |= InterruptRegisterFlags.Selected;
            var cflags = (SCSIControl.S_SEL | SCSIControl.S_ATN | SCSIControl.S_INP);
            scsi_bus?.ControlWrite(scsi_refid, cflags, cflags);
            regs.aux_status_reg |= AuxilaryStatusRegisterFlags.TransferCounterZero;
            regs.ChipState = ChipState.Initiator;

        }
        else
        {
            regs.int_reg |= InterruptRegisterFlags.BusService;
        }

        return ReadEnd(drive);

    }
    private void ExecuteInitiatorSendIdentify()
    {
        // Starts the identify step for the current destination by way of ReceiveIdentify.
        ReceiveIdentify(regs.destinationID);

    }
    private bool ReceiveIdentify(int drive)
    {
        // Switches the status phase bits to MessageOut and latches BusService; no data moves here.
        regs.SetCurrentPhase(Phase.MessageOut);
        regs.int_reg |= InterruptRegisterFlags.BusService;
        return ReadEnd(drive);
    }

    private bool TransferPadEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool TransferInfoEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool SendInfoInEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool SendMessageOutEnd(int drive)
    {
        // Unlike most *End helpers, the message-out ones latch no bit, so when reached from
        // ExecuteTimerTick an interrupt follows only if bits were already latched.
        return ReadEnd(drive);
    }

    private bool SendDataEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool SendStatusEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool ReceiveInfoOutEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool ReceiveMessageOutEnd(int drive)
    {
        return ReadEnd(drive);
    }

    private bool ReceiveDataEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool ReceiveCommandEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool ReselectEnd(int drive)
    {
        regs.int_reg |= InterruptRegisterFlags.FunctionComplete;
        return ReadEnd(drive);
    }

    private bool ReadEnd(int drive)
    {
        // Common tail of every *End helper; its true result is what each of them returns, and
        // MoveState does not inspect it.
        return true;

    }
}
