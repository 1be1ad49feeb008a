/*
 * Models the two 8-bit I/O ports. Each Port keeps its registers in PortRegs, builds an output byte
 * from latch and direction register, and reports it through OnPortWrite. Reads ask OnPortRead for
 * the input byte. Port B also takes bits 6 and 7 from timer outputs held in the shared State.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.CIAv3;

class PortRegs
{
    internal PortType portType;
    internal byte ddr;  
    internal byte latch; 
    internal byte port_in;
    internal byte port_out;
    internal byte mask_value;
    public PortRegs()
    {
        Reset();
    }
    internal void Reset()
    {
        latch = 0;
        ddr = 0;
        port_in = 0;
        mask_value = 0xff;
    }
}

class Port
{
    internal State ciaState;
    public delegate void PortWrite(PortType pt, byte value);
    public event PortWrite? OnPortWrite;
    public delegate void PortRead(PortType pt, ref byte value);
    public event PortRead? OnPortRead;
    internal PortRegs regs = new PortRegs();

    internal Port(State cs, PortType pt)
    {
        regs.portType = pt;
        ciaState = cs;
    }

    internal void Clock(Memory.InterruptInfo ii)
    {
    }
    
    /// <summary>
    /// Reset clears latch and ddr, so all pins are inputs and the output is 0xff.
    /// </summary>
    internal void Reset()
    {
        regs.Reset();

        SetOutput(0xff);
    }
    internal byte ReadPort()
    {
        return GetInput();
    }

    internal void WritePort(byte portValue)
    {
        regs.latch = portValue;
        RefreshOutput();
    }
    internal void WriteDDR(byte value)
    {
        regs.ddr = value;
        RefreshOutput();
    }
    internal byte ReadDDR()
    {
        return regs.ddr;
    }
    internal void SetOutput(byte outvalue)
    {
        regs.port_out = outvalue;

        if (OnPortWrite != null)
            OnPortWrite(regs.portType, outvalue);
    }
    /// <summary>
    /// The stored input is passed by ref, so a handler's byte is kept for later reads; with no
    /// handler, the last input is returned.
    /// </summary>
    internal byte GetInput()
    {
        if (OnPortRead != null)
            OnPortRead(regs.portType, ref regs.port_in);
        return regs.port_in;
    }
    internal void RefreshOutput()
    {
        byte newVal = 0;
        switch (regs.portType)
        {
            case PortType.PORT_A:
                // Pins with a ddr bit of 0 read high; e.g. latch 0x05 with ddr 0x0F gives 0xF5.
                newVal = (byte)(regs.latch | ~regs.ddr);
                break;
            case PortType.PORT_B:
                newVal = (byte)(regs.latch | ~regs.ddr);

                // Bits set in bPB67TimerMode take the timer's level instead of the latch; e.g.
                // mode 0x40 with timer out 0 forces bit 6 low.
                newVal &= (byte)~ciaState.bPB67TimerMode;
                newVal |= (byte)((ciaState.bPB67TimerOut) & ciaState.bPB67TimerMode);
                break;
            default:
                break;
        }
        SetOutput(newVal);
    }
}
