namespace Emulated.HW.IEC;
using System;

#region Main class

/// <summary>
/// Generic IEC device implemetation 
///
/// The business logic for all IEC devices is implemented here:
///   - detecting commands for this device
///   - processing received commands and data
///   - asynchronous sending to the IEC bus
///   
/// The actual business logic for processing commands is implemented in a subclass that overrides
/// from this generic implementation the following methods in the protected section (but it does not have to):
///
///   virtual void ParseCommand(DeviceState s)
///   virtual void FileOpen(DeviceState s)
///
/// </summary>
public class IECDeviceBase
{
    #region bus handling and execution mode variables
    #region bus handling - private
    /// <summary>
    /// Per-device bus state: bus mode, device role, flags and the command, data and send buffers;
    /// the state machine works only through this instance.
    /// </summary>
    private DeviceState state = new DeviceState();
    /// <summary>
    /// Bits still to latch for the byte being read; StartReadByte resets it to 8 and LatchBit
    /// counts it down to 0.
    /// </summary>
    private byte remainingBits = 8;
    /// <summary>
    /// Variable for managing the EOI timeout
    /// </summary>
    private long ticksTimeoutEOI = -1;
    /// <summary>
    /// Variable for managing timeouts
    /// </summary>
    private long ticksTimeout = -1;
    /// <summary>
    /// the next IEC state, after data was read from the bus
    /// </summary>
    internal IECBusMode busModeAfterReadByte = IECBusMode.IDLE;
    /// <summary>
    /// the next IEC state, after data was written to the bus
    /// </summary>
    internal IECBusMode busModeAfterWriteByte = IECBusMode.IDLE;
    /// <summary>
    /// the next IEC state, after a failure reading data from the bus
    /// </summary>
    internal IECBusMode busModeAfterFail = IECBusMode.IDLE;
    /// <summary>
    /// the next IEC state, after a general timeout was reached
    /// </summary>
    internal IECBusMode busModeAfterTimeout = IECBusMode.IDLE;
    /// <summary>
    /// the next IEC state, after bus release is done
    /// </summary>
    private IECBusMode busModeAfterDebounce = IECBusMode.IDLE;
    /// <summary>
    /// the next IEC state after a clock wait state
    /// </summary>
    internal IECBusMode busModeAfterWaitForClock = IECBusMode.IDLE;

    /// <summary>
    /// internal state variable to wait of bus activity for NN usecond
    /// </summary>
    internal bool bClockWaitState = false;
    #endregion
    #region transport - private
    /// <summary>
    /// Set on every ATN change: slow while ATN is grounded, fast otherwise.
    /// </summary>
    internal IECBusTransportMode transportMode;
    private ATNCommands currentCommand;
    private byte receivedData;
    private byte sentBits;
    private Action _doAfterTimeout;
    #endregion
    #region misc - private
    private byte my_deviceid;
    /// <summary>
    /// Cached peripheral status for ATN line
    /// </summary>
    private bool bATN = false;
    /// <summary>
    /// Cached peripheral status for CLK line
    /// </summary>
    private bool bCLK = false;
    /// <summary>
    /// Cached peripheral status for DATA line
    /// </summary>
    private bool bDATA = false;
    /// <summary>
    /// Cached peripheral status for SRQIN line
    /// </summary>
    private bool bSRQIN = false;
    internal IECBus _bus;
    internal IECPort _port;
    #endregion
    #endregion
    #region public link to bus
    /// <summary>
    /// Attach an IEC device to a bus as a specific unit
    /// 
    /// The constructor will create an IEC port for this device
    /// that can be directly manipulated.
    ///  
    /// The port will be register on the bus managed by issuing
    /// notifications to watching ports when port state are changed
    /// and the ports are asked periodically to check if something
    /// has changed at their end.
    /// 
    /// The port will be registered with the port
    /// </summary>
    /// <param name="bus"></param>
    /// <param name="unit"></param>
    public void AttachIECBus(IECBus bus, byte unit)
    {
        // Order matters: the port must exist and be registered before the handler is hooked, and
        // INIT is set last so the next Clock drives the idle line levels.
        my_deviceid = unit;
        _bus = bus;
        _port = new IECPort(unit, false);
        _bus.RegisterUnit(_port);
        _port.OnUpdateDeviceController += _port_OnUpdateDeviceController;
        SetBusMode(IECBusMode.INIT);
    }
    #endregion

    #region clocking
    /// <summary>
    /// STATE MACHINE
    /// Progresses timeouts and physical transport layer
    /// </summary>
    public void Clock()
    {
        // The EOI timer counts down only while CLK is released; a grounded CLK means the talker is
        // still active, so the timer is cancelled.
        if (!bCLK)
        {
            if (ticksTimeoutEOI > 0)
            {
                ticksTimeoutEOI--;
                if (ticksTimeoutEOI == 0)
                {
                    IECDebug.Log("EOI!", IECDebugLog.PHYSICAL);
                }
            }
        }
        else
        {
            ticksTimeoutEOI = -1;
        }
        // A value of -1 means no timeout is armed; the counter stops at 0 until IsTimeout consumes
        // it.
        if (ticksTimeout > 0)
        {
            ticksTimeout--;
        }

        ProcessBusState();
    }
    /// <summary>
    /// Converts microseconds to ticks at 985248 ticks per second; for example 1000 us gives 985
    /// ticks and 70 us gives 68 ticks. Values are truncated, so under about 1.02 us this gives 0.
    /// </summary>
    private long convertuSec2Ticks(int usec)
    {
        return usec * 985248L / 1000000L;
    }
    private int convertTicksToUs(long ticks)
    {
        // Inverse of convertuSec2Ticks; for example 985 ticks gives 999 us, because of truncation.
        return (int)(ticks * 1000000 / 985248);
    }
    private void StartTimeout(int usec)
    {
        ticksTimeout = convertuSec2Ticks(usec);
    }
    private void StartEOITimeout(int usec)
    {
        ticksTimeoutEOI = convertuSec2Ticks(usec);
    }
    /// <summary>
    /// Reports true once per expiry: it disarms the timer, so a second call returns false until a
    /// new timeout is started.
    /// </summary>
    private bool IsTimeout()
    {
        if (ticksTimeout == 0)
        {
            ClearTimeout();
            return true;
        }
        return false;
    }
    private void ClearTimeout()
    {
        ticksTimeout = -1;
    }
    private void ClearEOITimeout()
    {
        ticksTimeoutEOI = -1;
    }
    /// <summary>
    /// Same one-shot rule as IsTimeout, but for the EOI timer.
    /// </summary>
    private bool IsEOITimeout()
    {
        if (ticksTimeoutEOI == 0)
        {
            ClearEOITimeout();
            return true;
        }
        return false;
    }
    #endregion

    #region bus handling processes
    /// <summary>
    /// Handle the event a port has reported a bus state change.
    /// 
    /// Update the device cached state to prepare receiving a command.
    /// 
    /// </summary>
    /// <param name="port"></param>
    /// <param name="line"></param>
    /// <param name="value"></param>
    private void _port_OnUpdateDeviceController(IECPort port, IECBusLine line, IECPortValue value, IECPortValue lastValue)
    {
        // after updating local cache variable state, we can "fold back" the readout so it is easier to sort/read
        // for things to do within this funtion...
        bool fValueIsGround = value == IECPortValue.GROUND;
        switch (line)
        {
            case IECBusLine.ATN:
                {
                    bool oldVal = bATN;
                    bATN = fValueIsGround;
                    // ATN is treated as active when its line is grounded, so every flag here is
                    // "line grounded", not "line high".
                    transportMode = bATN ? IECBusTransportMode.IECBusSlow : IECBusTransportMode.IECBusFast;
                    if (oldVal != bATN)
                    {
                        IECDebug.Log($"ATN input changed to {bATN}", IECDebugLog.PHYSICAL);
                        // Latches only the first ATN falling edge while interrupts are enabled;
                        // ProcessBusState clears the flag and disables interrupts again.
                        if (state.flags.ATNInterruptEnabled && bATN && !state.flags.ATNInterruptHappened)
                        {
                            IECDebug.Log("ATN Interrupt", IECDebugLog.PHYSICAL);
                            state.flags.ATNInterruptHappened = true;
                        }
                    }
                    break;
                }
            case IECBusLine.CLOCK:
                {
                    bool oldVal = bCLK;
                    bCLK = fValueIsGround;
                    if (oldVal != fValueIsGround)
                    {
                        IECDebug.Log($"CLK input changed to {bCLK}", IECDebugLog.PHYSICAL);
                        // Bits are latched on the CLK release edge, only while a byte is being
                        // read.
                        if (state.busMode == IECBusMode.READ_BYTE && !bCLK)
                        {
                            LatchBit();
                        }
                    }
                    break;
                }
            case IECBusLine.DATA:
                {
                    bool oldVal = bDATA;
                    bDATA = fValueIsGround;
                    if (oldVal != fValueIsGround)
                    {
                        IECDebug.Log($"DATA input changed to {bDATA}", IECDebugLog.PHYSICAL);
                    }
                    break;
                }
            case IECBusLine.SRQIN:
                {
                    bool oldVal = bSRQIN;
                    bSRQIN = fValueIsGround;
                    if (oldVal != fValueIsGround)
                    {
                        IECDebug.Log($"SRQIN input changed to {bSRQIN}", IECDebugLog.PHYSICAL);
                    }
                    break;
                }
            case IECBusLine.RESET:
                {
                    if (fValueIsGround)
                    {
                        IECDebug.Log("RESET requested", IECDebugLog.PHYSICAL);
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Shifts one bit in LSB first: each new bit enters at bit 7 and moves down, so after 8 latches
    /// the first bit sits in bit 0. A released DATA line counts as 1.
    /// </summary>
    private void LatchBit()
    {
        byte b = 0;
        if (!bDATA) { b = 1; }
        // Extra clock edges after 8 bits are ignored, so the received byte cannot be overwritten.
        if (remainingBits > 0)
        {
            remainingBits--;
            IECDebug.Log($"Latching Value {b}, Remainingbits {remainingBits}", IECDebugLog.PHYSICAL);
            receivedData >>= 1;
            if (b == 1) { receivedData |= 128; }
            // Any latched bit cancels the general read timeout.
            ClearTimeout();
        }
    }

    private void StartDebounce(IECBusMode nextState, IECBusMode failedState, IECBusMode afterDebounceState)
    {
        busModeAfterReadByte = nextState;
        busModeAfterFail = failedState;
        busModeAfterDebounce = afterDebounceState;
    }

    /// <summary>
    /// Releases DATA to signal ready, then arms a 256 us EOI timer and a 1000 us failure timer.
    /// </summary>
    private void StartReadByte(IECBusMode nextState, IECBusMode failedState)
    {
        //Start bus activity
        _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
        busModeAfterReadByte = nextState;
        busModeAfterFail = failedState;
        remainingBits = 8;
        receivedData = 0;
        StartEOITimeout(256);
        StartTimeout(1000);
        SetBusMode(IECBusMode.READ_BYTE);
    }
    /// <summary>
    /// Both timers are cleared so that a stale read timeout cannot fire while the byte is written.
    /// </summary>
    private void StartWriteByte(IECBusMode nextState, IECBusMode failedState)
    {
        busModeAfterWriteByte = nextState;
        busModeAfterFail = failedState;
        sentBits = 0;
        state.sendState = SendState.WRITE_INIT;
        ClearEOITimeout();
        ClearTimeout();
        SetBusMode(IECBusMode.WRITE_BYTE);
    }

    private void ProcessBusState()
    {
        // An ATN edge aborts whatever the device was doing and drops it back to IDLE before the
        // mode switch below runs.
        if (state.flags.ATNInterruptHappened)
        {
            IECDebug.Log("ATN Interrupt!", IECDebugLog.INFORMATION);
            SetBusMode(IECBusMode.IDLE);
            state.flags.ATNInterruptHappened = false;
            state.flags.ATNInterruptEnabled = false;
        }
        // Checked once per clock for every mode. Because it is one-shot, the READ_BYTE branch's
        // own EOI check only fires if the timer reaches 0 later in the same call.
        if (IsEOITimeout())
        {
            SetBusMode(IECBusMode.EOI_HAPPENED);
        }
        switch (state.busMode)
        {
            case IECBusMode.INIT:
                // Idle line levels: CLK released and DATA held grounded.
                _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);  // Physical state that the device is ready for the bus
                _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);  // But we are not in bus communications, so data has to be LO!
                SetBusMode(IECBusMode.IDLE);
                SetDeviceRole(IECDeviceRole.IDLE);
                state.flags.ATNInterruptEnabled = true;
                ClearTimeout();
                break;

            case IECBusMode.IDLE:
                switch (state.deviceRole)
                {
                    default:
                        if (bATN)
                        {
                            SetBusMode(IECBusMode.FOUND_ATN);
                            //first byte of the command should be read quickly, so at start don't wait for timeout     
                        }
                        break;
                }
                break;
            case IECBusMode.FOUND_ATN:
                // We return to PET we are busy
                SetDeviceRole(IECDeviceRole.IDLE);
                state.flags.ATNInterruptEnabled = false;
                _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);  // short (30 us?) low pulse on clock - "I am lister for ATN command"
                _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);  // short (30 us?) low pulse on data         
                SetBusMode(IECBusMode.ATN_ACKED);
                StartTimeout(250);
                break;

            // Waits for the controller to release CLK. A released ATN at that point goes straight
            // to reading; otherwise the command byte is read with ATN_PROCESS_COMMAND as its next
            // step.
            case IECBusMode.ATN_ACKED:    // if ready_for_data - read from bus, push it to fifo
                if (!bCLK)
                {
                    //short 30us pulse was detected on data line (ready to clock out)
                    state.flags.ATNInterruptEnabled = true;
                    if (!bATN)
                    {
                        // this is the first entry of the interrupt request
                        SetBusMode(IECBusMode.READ_BYTE);
                    }
                    else if (IsTimeout() || bCLK)
                    {
                        StartReadByte(IECBusMode.ATN_PROCESS_COMMAND, IECBusMode.IDLE);
                    }
                }
                break;
            case IECBusMode.READ_BYTE:
                if (IsTimeout())
                {
                    SetBusMode(busModeAfterFail);
                }
                if (IsEOITimeout())
                {
                    SetBusMode(IECBusMode.EOI_HAPPENED);
                    _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);
                }
                // The byte is complete once all 8 bits are in and the talker has grounded CLK with
                // DATA released. Grounding DATA acknowledges it, and the 70 us hold gives the
                // acknowledge time on the bus.
                if (remainingBits == 0 && bCLK && !bDATA)
                {
                    _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);
                    WaitForTimeOut(busModeAfterReadByte, 70);
                }
                break;
            // Generic delay state: it runs the optional callback once, then moves to the mode
            // stored by WaitForTimeOut.
            case IECBusMode.WAIT_FOR_TIMEOUT:
                if (IsTimeout())
                {
                    ClearTimeout();
                    if (_doAfterTimeout != null)
                    {
                        _doAfterTimeout.Invoke();
                        _doAfterTimeout = null;
                    }
                    SetBusMode(busModeAfterTimeout);
                }
                break;
            case IECBusMode.ATN_PROCESS_COMMAND:
                // Walk npc line sequence
                ProcessReceivedCommand();
                // If ProcessReceivedCommand left the mode unchanged, the byte is treated as not
                // addressed to this device.
                if (state.busMode == IECBusMode.ATN_PROCESS_COMMAND)
                {
                    SetBusMode(IECBusMode.NOT_THIS_DEVICE);                 // Initialize to false if nothing changed.
                }
                break;
            // The EOI acknowledge grounds DATA for 70 us, then releases it.
            case IECBusMode.EOI_HAPPENED:
                _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);
                WaitForTimeOut(IECBusMode.EOI_ACKED, 70);
                break;
            case IECBusMode.EOI_ACKED:
                state.flags.EOIReceived = true;
                _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                if (state.deviceRole == IECDeviceRole.LISTENER)
                {
                    SetBusMode(IECBusMode.HANDLE_LISTENER);
                }
                else
                {
                    SetBusMode(IECBusMode.IDLE);
                }
                break;

            // After being addressed, a grounded ATN means more command bytes follow, so another
            // byte is read; otherwise the device acts on its role.
            case IECBusMode.FOR_THIS_DEVICE:
                if (!bCLK)
                {
                    if (bATN)
                    {
                        // There is more...
                        state.flags.ATNInterruptEnabled = true;
                        _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                        StartReadByte(IECBusMode.ATN_PROCESS_COMMAND, IECBusMode.IDLE);
                    }
                    else
                    {
                        SetBusMode(IECBusMode.ATN_PROCESS);
                    }
                }
                break;
            case IECBusMode.NOT_THIS_DEVICE:
                state.flags.ATNInterruptEnabled = false;
                _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);
                SetDeviceRole(IECDeviceRole.IDLE);
                SetBusMode(IECBusMode.ATN_FINISH);
                break;

            // Wait for the device to release the bus
            case IECBusMode.ATN_FINISH:
                if (!bATN)
                {
                    SetBusMode(IECBusMode.ATN_PROCESS);
                }
                break;
            case IECBusMode.ATN_PROCESS:
                state.flags.ATNInterruptEnabled = true;
                if (state.deviceRole == IECDeviceRole.LISTENER)
                {
                    state.flags.EOIReceived = false;
                    SetBusMode(IECBusMode.HANDLE_LISTENER);
                }
                else
                {
                    // A talker takes CLK and releases DATA before it starts sending.
                    if (state.deviceRole == IECDeviceRole.TALKER)
                    {
                        _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                        _port.SetLine(IECBusLine.CLOCK, IECPortValue.GROUND);
                        SetBusMode(IECBusMode.HANDLE_TALKER);
                    }
                    else
                    {
                        SetBusMode(IECBusMode.BUS_CLEANUP);
                    }
                }
                break;
            case IECBusMode.HANDLE_LISTENER:
                state.flags.ATNInterruptEnabled = true;
                SetBusMode(IECBusMode.HANDLE_LISTENER_DEBOUNCE1);
                iec_listen_handler();
                break;
            // The two debounce steps wait first for CLK release and then for DATA release. A new
            // ATN check can redirect the mode instead.
            case IECBusMode.HANDLE_LISTENER_DEBOUNCE1:
                if (!iec_check_atn() && !bCLK)
                {
                    SetBusMode(IECBusMode.HANDLE_LISTENER_DEBOUNCE2);
                }
                break;
            case IECBusMode.HANDLE_LISTENER_DEBOUNCE2:
                if (!iec_check_atn() && !bDATA)
                {
                    SetBusMode(IECBusMode.HANDLE_LISTENER_GETCHAR);
                }
                break;
            case IECBusMode.HANDLE_LISTENER_GETCHAR:
                StartReadByte(IECBusMode.HANDLE_LISTENER_BYTE_RECEIVED, IECBusMode.BUS_CLEANUP);
                break;
            case IECBusMode.HANDLE_LISTENER_BYTE_RECEIVED:
                // we have read a bus line...
                // what does the upper layer do with it - 
                if (state.flags.EOIReceived)
                {
                    IECDebug.Log($"Received LISTENER data 0x{receivedData:X2} '{(char)receivedData}' with EOI", IECDebugLog.SESSION);
                }
                else
                {
                    IECDebug.Log($"Received LISTENER data 0x{receivedData:X2} '{(char)receivedData}'", IECDebugLog.SESSION);
                }
                // Bytes that arrive after OPEN, UNLISTEN or UNTALK go to the command buffer, and
                // EOI marks the command as complete. Any other bytes are stored as data, keyed by
                // the command.
                if (currentCommand == ATNCommands.ATN_CODE_UNLISTEN ||
                    currentCommand == ATNCommands.ATN_CODE_UNTALK ||
                    currentCommand == ATNCommands.ATN_CODE_OPEN)
                {
                    // Received a command string.
                    state.commandbuffer.Add(receivedData);
                    if (state.flags.EOIReceived) { state.flags.CommandReceived = true; }
                }
                else
                {
                    state.databuffer.Add(currentCommand, receivedData);
                }
                state.flags.EOIReceived = false;
                if (state.flags.CommandReceived)
                {
                    IECDebug.Log("Received COMMAND '" + state.commandbuffer.GetCommand() + "'", IECDebugLog.APPLICATION);
                }

                WaitForTimeOut(IECBusMode.HANDLE_LISTENER, 70);
                break;

            // talker will begin the part for preparing to clock out a byte - ready even if there is no data to send !!
            case IECBusMode.HANDLE_TALKER:
                if (!iec_talk_handler())
                {
                    // When send data exists, sending restarts at position 0 with the full buffer
                    // length each time this state is entered.
                    if (state.sendBuffer.DataBuffer() != null)
                    {
                        state.sendPos = 0;
                        state.sendLen = state.sendBuffer.DataBuffer().Length;
                    }

                    if (state.sendLen > 0)
                    {
                        SetBusMode(IECBusMode.HANDLE_TALKER_WAIT_FOR_LISTENER);
                        _port.SetLine(IECBusLine.CLOCK, IECPortValue.GROUND);
                        StartTimeout(1000);
                    }
                    else
                    {
                        state.sendBuffer.Clear();
                        SetBusMode(IECBusMode.IDLE);
                    }
                }
                break;
            case IECBusMode.HANDLE_TALKER_WAIT_FOR_LISTENER:
                // wait for a listner to start clocking - then push the data out
                if (!bDATA)
                {
                    busModeAfterDebounce = IECBusMode.HANDLE_TALKER_WRITECHAR;
                    SetBusMode(IECBusMode.HANDLE_TALKER_DEBOUNCE1);
                }
                else if (IsTimeout())
                {
                    SetBusMode(IECBusMode.IDLE);
                }
                break;
            case IECBusMode.HANDLE_TALKER_DEBOUNCE1:
                if (!iec_check_atn() && !bCLK)
                {
                    SetBusMode(IECBusMode.HANDLE_TALKER_DEBOUNCE2);
                }
                break;
            case IECBusMode.HANDLE_TALKER_DEBOUNCE2:
                if (!iec_check_atn() && !bDATA)
                {
                    SetBusMode(busModeAfterDebounce);
                }
                break;
            case IECBusMode.HANDLE_TALKER_WRITECHAR:
                StartWriteByte(IECBusMode.HANDLE_TALKER_BYTE_SENT, IECBusMode.UNDO_TURNAROUND);
                break;
            case IECBusMode.SEND_EOI:
                switch (state.eoiState)
                {
                    default:
                        break;
                }

                break;
            case IECBusMode.UNDO_TURNAROUND:
                // cf1541x.asm ToIdle
                //  a)  Check for ATN low - no - 
                //  b)  iec local set clock low
                //  c)  iec local set data low
                _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);
                _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);
                SetDeviceRole(IECDeviceRole.IDLE);
                SetBusMode(IECBusMode.IDLE);
                break;
            case IECBusMode.WRITE_BYTE:
                // Indexes the send buffer before the step switch runs, so it requires a non-null
                // buffer and sendPos less than its length in every write step.
                byte value = state.sendBuffer.DataBuffer()[state.sendPos];
                switch (state.sendState)
                {
                    default:
                        break;
                    case SendState.WRITE_INIT:
                        state.sendState = SendState.WRITE_SET_CLOCK_TRUE;
                        IECDebug.Log($"WRITE_BYTE '{value:X2}'", IECDebugLog.TRANSPORT);
                        WaitForTimeOut(IECBusMode.WRITE_BYTE, 20);
                        break;
                    case SendState.WRITE_SET_CLOCK_TRUE:
                        _port.SetLine(IECBusLine.CLOCK, IECPortValue.GROUND);
                        state.sendState = SendState.WRITE_BIT;
                        break;
                    case SendState.WRITE_BIT:
                        // Bits go out LSB first, with a released DATA line for a 1, as LatchBit
                        // reads them.
                        byte i = (byte)(1 << sentBits);
                        if ((value & i) > 0)
                        {
                            IECDebug.Log($"Sending data bit {sentBits} = TRUE", IECDebugLog.PHYSICAL);
                            _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                        }
                        else
                        {
                            IECDebug.Log($"Sending data bit {sentBits} = FALSE", IECDebugLog.PHYSICAL);
                            _port.SetLine(IECBusLine.DATA, IECPortValue.GROUND);
                        }
                        sentBits++;
                        state.sendState = SendState.WRITE_SET_CLOCK_FALSE;
                        WaitForTimeOut(IECBusMode.WRITE_BYTE, 70);
                        break;
                    case SendState.WRITE_SET_CLOCK_FALSE:
                        _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);
                        state.sendState = SendState.WRITE_RELEASE_DATA;
                        WaitForTimeOut(IECBusMode.WRITE_BYTE, 22);  // between 22-60us depending on line length
                        break;
                    case SendState.WRITE_RELEASE_DATA:
                        _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                        state.sendState = SendState.WRITE_DELAY_AFTER_CLOCK_FALSE;
                        WaitForTimeOut(IECBusMode.WRITE_BYTE, 20);  // let's wait a bit to make sure the receiver catches the bit.
                        break;
                    case SendState.WRITE_DELAY_AFTER_CLOCK_FALSE:
                        // After the 8th bit, CLK is grounded and DATA released to hand over for
                        // the listener's acknowledge.
                        if (sentBits < 8)
                        {
                            state.sendState = SendState.WRITE_SET_CLOCK_TRUE;
                        }
                        else
                        {
                            _port.SetLine(IECBusLine.CLOCK, IECPortValue.GROUND);
                            _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                            state.sendState = SendState.WRITE_DELAY_STABELIZE;
                            WaitForTimeOut(IECBusMode.WRITE_BYTE, 20);
                            break;
                        }
                        break;

                    case SendState.WRITE_DELAY_STABELIZE:
                        // 100000 us, which is about 98524 ticks, is allowed for the listener to
                        // ground DATA. Expiry resets the device to INIT.
                        StartTimeout(100000);
                        state.sendState = SendState.WAIT_FOR_ACCEPT;
                        break;
                    case SendState.WAIT_FOR_ACCEPT:
                        // The acknowledge is DATA grounded then released; the release then runs
                        // through the talker debounce.
                        if (bDATA)
                        {
                            state.sendState = SendState.WAIT_FOR_ACCEPT2;
                            WaitForTimeOut(IECBusMode.WRITE_BYTE, 60);
                        }
                        else if (IsTimeout())
                        {
                            IECDebug.Log("Sending data failed, waiting for ACCEPT", IECDebugLog.ERROR);
                            _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);
                            _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);
                            SetBusMode(IECBusMode.INIT);
                        }
                        break;
                    case SendState.WAIT_FOR_ACCEPT2:
                        if (!bDATA)
                        {
                            busModeAfterDebounce = IECBusMode.HANDLE_TALKER_BYTE_SENT;
                            SetBusMode(IECBusMode.HANDLE_TALKER_DEBOUNCE1);
                        }
                        break;
                }
                break;

            case IECBusMode.HANDLE_TALKER_BYTE_SENT:
                // we have pushed out the byte - let's get more
                state.sendPos++;
                // After the last byte the device gives the bus back through UNDO_TURNAROUND.
                if (state.sendPos >= state.sendLen)
                {
                    SetBusMode(IECBusMode.UNDO_TURNAROUND);
                }
                else
                {
                    state.sendState = SendState.WRITE_INIT;
                    StartWriteByte(IECBusMode.HANDLE_TALKER_BYTE_SENT, IECBusMode.IDLE);
                }
                break;

            case IECBusMode.BUS_CLEANUP:
                state.flags.ATNInterruptEnabled = true;
                _port.SetLine(IECBusLine.CLOCK, IECPortValue.VOLTAGE);
                _port.SetLine(IECBusLine.DATA, IECPortValue.VOLTAGE);

                if (state.flags.CommandReceived)
                {
                    // Channel 15 carries commands; any other secondary address is handled as a
                    // file open. The command buffer is cleared either way.
                    if (state.SecondaryDevice == 15)
                    {
                        ParseCommand(state);
                    }
                    else
                    {
                        FileOpen(state);
                    }
                    state.commandbuffer.Clear();
                    state.flags.CommandReceived = false;
                }
                SetBusMode(IECBusMode.IDLE);
                break;

            case IECBusMode.ACK_READ_BYTE:
                break;
        }
    }

    /// <summary>
    /// Has a side effect: a changed ATN line switches the bus mode itself and returns true, so
    /// callers only advance when it returns false.
    /// </summary>
    private bool iec_check_atn()
    {
        if (state.busMode == IECBusMode.READ_BYTE)
        {
            if (!bATN)
            {
                SetBusMode(IECBusMode.ATN_PROCESS);
                return true;
            }
        }
        else if (bATN)
        {
            SetBusMode(IECBusMode.FOUND_ATN);
            return true;
        }
        return false;
    }
    private bool iec_talk_handler()
    {
        if (state.sendBuffer.DataBuffer() != null)
        {
            // there is data to send
            return false;
        }
        return true;
    }

    private bool iec_listen_handler()
    {
        return true;
    }
    internal virtual void ParseCommand(DeviceState s)
    {
        IECDebug.Log("Unhandled ParseCommand '" + state.commandbuffer.GetCommand() + "'", IECDebugLog.ERROR);
    }
    internal virtual void FileOpen(DeviceState s)
    {
        IECDebug.Log($"Unhandled FileOpen '{s.commandbuffer.GetCommand()}' Channel {s.SecondaryDevice}", IECDebugLog.ERROR);
    }

    /// <summary>
    /// Any earlier pending callback is replaced, not chained.
    /// </summary>
    private void WaitForTimeOut(IECBusMode timeoutMode, int usec, Action DoAfterTimeout = null)
    {
        _doAfterTimeout = DoAfterTimeout;
        busModeAfterTimeout = timeoutMode;
        StartTimeout(usec);
        SetBusMode(IECBusMode.WAIT_FOR_TIMEOUT);
    }



    /// <summary>
    /// Only logs on a real change; setting the current mode again is a no-op.
    /// </summary>
    internal void SetBusMode(IECBusMode newMode)
    {
        if (newMode == state.busMode)
        {
            return;     // no change
        }
        IECDebug.Log($"#{_port.UnitNumber} Switcing bus to role {newMode}", IECDebugLog.TRANSPORT);
        state.busMode = newMode;
    }

    internal void SetDeviceRole(IECDeviceRole newRole)
    {
        if (newRole == state.deviceRole)
        {
            return;     // no change
        }
        IECDebug.Log($"#{_port.UnitNumber} Switcing device to role {newRole}", IECDebugLog.TRANSPORT);
        state.deviceRole = newRole;
    }
    /// <summary>
    /// The high nibble selects the command and the low nibble carries the device or secondary
    /// address. For example, 0x28 is masked to 0x20 with address 8.
    /// </summary>
    private void ProcessReceivedCommand()
    {
        // Walk state chart
        currentCommand = (ATNCommands)(receivedData & 0xF0);  // mask off Device #
        switch (currentCommand)
        {
            case ATNCommands.ATN_CODE_LISTEN:
                state.Device = (byte)(receivedData & 0x0F);                      // Store listen # for next pass...
                IECDebug.Log($"Received LISTEN for device {state.Device}", IECDebugLog.SESSION);
                if (state.Device == _port.UnitNumber)                  // Look for it to be our device
                {
                    SetDeviceRole(IECDeviceRole.LISTENER);                // Set to true if we are, indeed, listening.
                    SetBusMode(IECBusMode.FOR_THIS_DEVICE);
                }
                else
                {
                    SetBusMode(IECBusMode.NOT_THIS_DEVICE);
                }
                break;

            case ATNCommands.ATN_CODE_TALK:
                state.Device = (byte)(receivedData & 0x0F);                      // Store talk # for next pass
                IECDebug.Log($"Received TALK for device {state.Device}", IECDebugLog.SESSION);
                if (state.Device == _port.UnitNumber)                  // look for it to be for our device
                {
                    SetDeviceRole(IECDeviceRole.TALKER);                  // Set to true if we are, indeed, talking.
                    SetBusMode(IECBusMode.FOR_THIS_DEVICE);
                }
                else
                {
                    SetBusMode(IECBusMode.NOT_THIS_DEVICE);
                }
                break;
            case ATNCommands.ATN_CODE_DATA:                    // Look through all the Secondary commmands
                state.SecondaryDevice = (byte)(receivedData & 0x0F);
                IECDebug.Log($"Received DATA for secondary address {state.SecondaryDevice}", IECDebugLog.SESSION);
                SetBusMode(IECBusMode.FOR_THIS_DEVICE);
                break;
            case ATNCommands.ATN_CODE_CLOSE:
                state.SecondaryDevice = (byte)(receivedData & 0x0F);
                IECDebug.Log($"Received CLOSE for secondary address {state.SecondaryDevice}", IECDebugLog.SESSION);
                SetBusMode(IECBusMode.BUS_CLEANUP);
                break;
            case ATNCommands.ATN_CODE_OPEN:
                state.SecondaryDevice = (byte)(receivedData & 0x0F);
                IECDebug.Log($"Received OPEN for secondary address {state.SecondaryDevice}", IECDebugLog.SESSION);
                SetBusMode(IECBusMode.ATN_FINISH);
                break;
            default:
                // Codes that match no high-nibble command are compared again as the full byte, so
                // UNLISTEN and UNTALK must be complete byte values.
                currentCommand = (ATNCommands)(receivedData);
                switch (currentCommand)
                {
                    case ATNCommands.ATN_CODE_UNLISTEN:
                        IECDebug.Log("Received UNLISTEN", IECDebugLog.SESSION);
                        SetDeviceRole(IECDeviceRole.IDLE);                     // Make sure there are no other interpretations...
                        SetBusMode(IECBusMode.ATN_FINISH);
                        break;
                    case ATNCommands.ATN_CODE_UNTALK:
                        IECDebug.Log("Received UNTALK", IECDebugLog.SESSION);
                        SetDeviceRole(IECDeviceRole.IDLE);                     // Make sure there are no other interpretations...
                        SetBusMode(IECBusMode.ATN_FINISH);
                        break;
                    default:                                    // We missed everything...
                        IECDebug.Log($"Received UNKNOWN ATN command {receivedData:X2}", IECDebugLog.SESSION);
                        SetBusMode(IECBusMode.NOT_THIS_DEVICE);
                        break;
                }
                break;
        }
    }
    #endregion
}
#endregion
#region Main class - IEC Port
public class IECPort
{
    public byte UnitNumber { get; }
    public bool IsController { get; }
    /// <summary>
    /// Indexed by the IECBusLine value cast to byte, so every line value must stay below 5.
    /// </summary>
    private IECPortValue[] portValues = new IECPortValue[(int)IECBusLine.BusLines];
    private IECPortValue[] busValues = new IECPortValue[(int)IECBusLine.BusLines];

    #region controller interface
    /// <summary>
    /// Port constructor
    /// </summary>
    /// <param name="unit">unit number for the port</param>
    /// <param name="isController">if the port instanciates a bus controller</param>
    public IECPort(byte unit, bool isController)
    {
        UnitNumber = unit;
        IsController = isController;
        Reset();
    }
    private int timeoutCounter;
    /// <summary>
    /// Shift the timeout counter
    /// </summary>
    /// <param name="ms"></param>
    internal void NotifyTimeout(byte ms)
    {
        timeoutCounter += ms;
    }
    private void ClearTimeout()
    {
        timeoutCounter = 0;
    }

    public void Reset()
    {
        for (int i = 0; i < (int)IECBusLine.BusLines; i++)
        {
            busValues[i] = IECPortValue.VOLTAGE;
            portValues[i] = IECPortValue.VOLTAGE;
        }
    }

    /// <summary>
    /// Subscribed event to look for changes on the local device port
    /// (Physical level interface - Simular to what IEC state machine in the original board would do)
    /// </summary>
    public event NotifyLineChange? OnUpdateDeviceController;
    /// <summary>
    /// Subscribed event managed by the port controller so remote devices are notified of bus level state updates
    /// (I.e the general bus level state controller implementin the IEC bus level handling)
    /// </summary>
    public event NotifyLineChange? OnUpdateBusController;
    /// <summary>
    /// busValues is always updated, but the device is only notified for changes from other units,
    /// so a port never reacts to its own writes.
    /// </summary>
    internal void SetLineFromBus(IECBusLine line, IECPortValue value, IECPortValue oldValue, byte sourceUnit)
    {
        busValues[(byte)line] = value;
        if (sourceUnit != UnitNumber)
        {
            OnUpdateDeviceController?.Invoke(this, line, value, oldValue);
        }
    }
    /// <summary>
    /// Set the value for the line on the general IEC bus
    /// </summary>
    /// <param name="line"></param>
    /// <param name="value"></param>
    public void SetLine(IECBusLine line, IECPortValue value)
    {
        // Stores only this port's own output; the bus-wide level comes back later through
        // SetLineFromBus.
        IECPortValue oldValue = portValues[(byte)line];
        portValues[(byte)line] = value;
        OnUpdateBusController?.Invoke(this, line, value, oldValue);
    }

    /// <summary>
    /// Get the line level value on the general IEC bus
    /// </summary>
    /// <param name="line"></param>
    /// <returns></returns>
    public IECPortValue GetBusValue(IECBusLine line)
    {
        return busValues[(byte)line];
    }
    public IECPortValue GetPortValue(IECBusLine line)
    {
        return portValues[(byte)line];
    }


    #endregion

    #region Device interface
    public void Clock()
    {
    }
    #endregion
}
#endregion
