namespace Emulated.HW.DEC.UniBus;

using System.Timers;
using Memory;

public class UniBusKW11L : UniBusDeviceBase
{
    private const int KW11L_ADDRESS = 4194150;

    //PA90 - 60hz time base device

    internal enum Register
    {
        CSR = 0
    }

    private ushort clockTick;
    private bool timerFlag;
    private const byte KW_CSR_INTERRUPT_MONITOR = 7;
    private const byte CSR_INTERRUPT_ENABLE = 6;

    public UniBusKW11L(uint start_address = KW11L_ADDRESS, uint length = 1 * 2,
        string name = "KW11-L Line Time Clock") : base(start_address, length, name)
    {
        InterruptVector = 64;
        InterruptPriority = 6;
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        timerFlag = true;
    }

    private void ClockInteruptAck()
    {
        ClearBit((uint)Register.CSR, KW_CSR_INTERRUPT_MONITOR);
    }

    public override void Clock(InterruptInfo ii)
    {
        //without this clock running too fast, the KW slows then stops doing anything

        if (clockTick++ > 18_700) //60 hertz = 60 per second = 16.666 milliseconds
        {
            timerFlag = true;
        }

        if (!timerFlag)
        {
            return;
        }

        // Bit 7 is set on every tick whether or not interrupts are enabled. Its flag is read-only
        // to writes, and the ack helper is the only code here that clears it.
        SetBit((uint)Register.CSR, KW_CSR_INTERRUPT_MONITOR);

        if (IsBitSet((uint)Register.CSR, CSR_INTERRUPT_ENABLE))
        {
            GenerateInterrupt(0);
        }

        clockTick = 0;

        timerFlag = false;
    }

    //-----------

    public override bool WriteW(uint address, ushort value)
    {
        var register = (Register)MapAddressToRegister(address);

        switch (register)
        {
            case Register.CSR:

                //preserve this states to detect schange
                var oldEnableint = IsBitSet((uint)Register.CSR, CSR_INTERRUPT_ENABLE);
                // Bit 7 and the low 6 bits are kept, and only interrupt enable and the high bits
                // take the written value.
                WriteRegisterW((uint)register, value, 0b1011_1111); //block R/O bits KW_CSR_INTERRUPT_MONITOR

                //detecte change of state
                var newEnableInt = IsBitSet((uint)Register.CSR, CSR_INTERRUPT_ENABLE);

                //new state is change, so turn interrupt on or off
                if (newEnableInt != oldEnableint)
                {
                    if (newEnableInt)
                    {
                        if (IsBitSet((uint)Register.CSR, KW_CSR_INTERRUPT_MONITOR))
                        {
                            GenerateInterrupt(10);
                        }
                    }
                    else
                    {
                        ClearInterrupt();
                    }
                }

                break;

            default:
                GenerateTrap(4, 16, address);

                return false;
        }

        return true;
    }

    public override uint ReadW(uint address)
    {
        var register = (Register)MapAddressToRegister(address);

        uint rslt = 0;

        switch (register)
        {
            case Register.CSR:
                rslt = ReadRegisterW((uint)register);

                break;

            default: //doesnt exist
                GenerateTrap(4, 16, address);
                rslt = 0;

                break;
        }

        return rslt;
    }

    //------------
    public override void Reset()
    {
        ClearRegisters();

        // Bit 7 starts set, so enabling interrupts raises one at once.
        SetBit((uint)Register.CSR, KW_CSR_INTERRUPT_MONITOR);
        //machine starts with interrupt on, weird but otherwise clock wouldnt run
    }
}
