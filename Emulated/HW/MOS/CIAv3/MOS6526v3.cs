/*
 * Connects the chip to the memory bus through one shared State. Read and Write map an offset to
 * the port, timer, time-of-day and serial parts, or to the control and interrupt registers. Clock
 * advances ports and timers, calls CNT.InvertInput and runs State.OnClockC once per cycle, then
 * sets IRQ or NMI on the InterruptInfo while the interrupt line is low. Port events are re-raised
 * on this class so a host can supply input bytes and see output bytes. Construction attaches the
 * port events, installs the helper-timer callbacks and then resets.
 */
using Emulated.HW.Memory;


namespace Emulated.HW.MOS.CIAv3;

/// <summary>
/// Register-mapped chip. Read and Write decode only the low four address bits, so the register
/// block repeats every 16 bytes across the mapped range. Clock advances the chip by one cycle.
/// </summary>
public class MOS6526v3 : IOMemoryBase
{
    public delegate void PortWrite(PortType pt, byte value);
    /// <summary>
    /// Raised with the port and its new output byte each time a port sets its output.
    /// </summary>
    public event PortWrite? OnPortWrite;
    public delegate void PortRead(PortType pt, ref byte value);
    /// <summary>
    /// Raised on each port data read; a handler may change value, and that byte is what Read
    /// returns.
    /// </summary>
    public event PortRead? OnPortRead;
    State state = new State();
    /// <summary>
    /// irqIsNMI sends the chip's interrupt to ii.NMI instead of ii.IRQ in Clock.
    /// </summary>
    public MOS6526v3(ushort start_address, uint length, DeviceType device, bool irqIsNMI = false) : base(start_address, length, "CIAv2")
    {
        state.deviceType = device;
        state.irqIsNMI = irqIsNMI;
        state.portA.OnPortRead += Port_OnPortRead;
        state.portB.OnPortRead += Port_OnPortRead;
        state.portA.OnPortWrite += Port_OnPortWrite;
        state.portB.OnPortWrite += Port_OnPortWrite;
        DoInit();
    }
    /// <summary>
    /// With no subscriber, the output byte is dropped.
    /// </summary>
    void Port_OnPortWrite(PortType pt, byte value)
    {
        if(OnPortWrite != null)
            OnPortWrite(pt, value);
    }
    /// <summary>
    /// value stays by ref through both forwarders, so a subscriber's byte lands in the port's
    /// stored input.
    /// </summary>
    void Port_OnPortRead(PortType pt, ref byte value)
    {
        if(OnPortRead != null)
            OnPortRead(pt, ref value);
    }
    public override byte Read(uint address)
    {
        // Only the low four bits select a register. Offset 0x11 reaches the same register as 0x01.
        Registers reg = (Registers)(address & 0x0F);
        switch (reg)
        {
        case Registers.CIA_PRA:
            return state.portA.ReadPort();
        case Registers.CIA_PRB:
            return state.portB.ReadPort();
        case Registers.CIA_DDRA:
            return state.portA.ReadDDR();
        case Registers.CIA_DDRB:
            return state.portB.ReadDDR();

        case Registers.CIA_TALO:
            return state.timerA.ReadTimerLow();
        case Registers.CIA_TAHI:
            return state.timerA.ReadTimerHigh();
        case Registers.CIA_TBLO:
            return state.timerB.ReadTimerLow();
        case Registers.CIA_TBHI:
            return state.timerB.ReadTimerHigh();

        case Registers.CIA_TOD0:
            return state.timeOfDay.ReadTOD10ths();
        case Registers.CIA_TOD1:
            return state.timeOfDay.ReadTODSec();
        case Registers.CIA_TOD2:
            return state.timeOfDay.ReadTODMin(); 
        case Registers.CIA_TOD3:
            return state.timeOfDay.ReadTODHr();            
        case Registers.CIA_SDR:
            return state.serial.ReadSDR();
        // Reading returns the flags, with bit 7 set for a pending interrupt, and clears them; see
        // State.ReadICR.
        case Registers.CIA_ICR:
            return state.ReadICR();
        case Registers.CIA_CRA:
            return state.ReadCRA();
        case Registers.CIA_CRB:
            return state.ReadCRB();
        default:
            return 0xff;
        }
    }
    public override void Write(uint address, byte value)
    {
        Registers reg = (Registers)(address & 0x0F);
        switch(reg)
        {
            case Registers.CIA_PRA:
                state.portA.WritePort(value);
            break;
            case Registers.CIA_PRB:
                state.portB.WritePort(value);
                break;
            case Registers.CIA_DDRA:
                state.portA.WriteDDR(value);
                break;
            case Registers.CIA_DDRB:
                state.portB.WriteDDR(value);
                break;
            
            case Registers.CIA_TALO:
                state.timerA.WriteTimerLow(value);
            break;
            case Registers.CIA_TAHI:
                state.timerA.WriteTimerHigh(value);
                break;
            case Registers.CIA_TBLO:
                state.timerB.WriteTimerLow(value);
                break;
            case Registers.CIA_TBHI:
                state.timerB.WriteTimerHigh(value);
                break;

            case Registers.CIA_TOD0:
                state.timeOfDay.WriteTOD10ths(value);
                break;
            case Registers.CIA_TOD1:
                state.timeOfDay.WriteTODSec(value);
                break;
            case Registers.CIA_TOD2:
                state.timeOfDay.WriteTODMin(value);
                break;
            case Registers.CIA_TOD3:
                state.timeOfDay.WriteTODHr(value);
                break;
            
            case Registers.CIA_SDR:
                state.serial.WriteSDR(value);
                break;
            // Writes at this offset set the interrupt mask, not the flags, so the same address
            // reads and writes different registers.
            case Registers.CIA_ICR:
                state.WriteIMR(value);
                break;
            case Registers.CIA_CRA:
                state.WriteCRA(value);
                break;
            case Registers.CIA_CRB:
                state.WriteCRB(value);
                break;
        }
    }
    /// <summary>
    /// Ports and timers clock first, then the CNT line and OnClockC; the interrupt check runs last
    /// so a line pulled low this cycle is reported now. Flags on ii are only set here, never
    /// cleared.
    /// </summary>
    public override void Clock(InterruptInfo ii)
    {
        state.portA.Clock(ii);
        state.portB.Clock(ii);
        state.timerA.Clock(ii);
        state.timerB.Clock(ii);
        state.CNT.InvertInput();
        state.OnClockC();
        if (state.HaveIRQ())
        {
            if (state.irqIsNMI)
                ii.NMI = true;
            else
                ii.IRQ = true;
        }
    }
    /// <summary>
    /// Installs the PCNextClock and TimerIdle callbacks, then resets.
    /// </summary>
    void DoInit()
    {
        InitPorts();
        InitTimers();
        InitControl();
        Reset();
    }
    /// <summary>
    /// Ports reset first, then timers, then control state.
    /// </summary>
    public override void Reset()
    { 
        ResetPorts();
        ResetTimers();
        ResetControl();
    }

    void InitControl()
    {
    }
    void ResetControl()
    {
        state.Reset();
    }

    #region ports
    /// <summary>
    /// A low PC line is raised, and the PCNextClock that was pending to raise it is stopped.
    /// </summary>
    void ResetPorts()
    {
        state.portA.Reset();
        state.portB.Reset();
        if (!state.PC.IsOutputHigh())
        {
            state.PC.SetOutputHigh();
            state.PCNextClock.StopCounter();
        }
    }
    void OnPCNextClock() { state.PC.SetOutputHigh(); }

    #endregion
    #region timers
    void InitTimers()
    {
        state.TimerIdle.SetOnFire(OnTimerIdleFire);
    }

    void ResetTimers()
    {
        state.timerA.Reset();
        state.timerB.Reset();
    }
    void OnTimerIdleFire() { state.SetBusy(); }
    #endregion
    void InitPorts()
    {
        state.PCNextClock.SetOnFire(OnPCNextClock);
    }
}
