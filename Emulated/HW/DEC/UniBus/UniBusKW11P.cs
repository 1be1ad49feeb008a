/*
 * Emulates a programmable clock as a UniBus device whose registers are plain stored words. Its
 * Clock override is empty, so the counter never changes and the base class's queued delayed
 * actions never run. Interrupts come only from turning interrupt enable on in the CSR.
 */
namespace Emulated.HW.DEC.UniBus;

using Memory;

public class UniBusKW11P : UniBusDeviceBase
{
    private const int KW11P_ADDRESS = 4191584;
    private const int KW11P_LEN = 6; //bytes

    internal enum Register
    {
        CSR = 0,
        CountSetBuffer = 1,
        Counter = 2,
        XX = 3
    }

    private ushort clockTick;

    /// <summary>
    /// Bit numbers within the CSR. Of these, only DONE and interrupt enable are acted on here.
    /// </summary>
    private const byte CSR_ERROR = 15;
    private const byte CSR_DONE = 7;
    private const byte CSR_INTR_ENB = 6;

    private const byte CSR_FIX = 5;
    private const byte CSR_UP_DN = 4;
    private const byte CSR_MODE = 3;
    private const byte CSR_BD02 = 2;
    private const byte CSR_BD01 = 1;
    private const byte CSR_RUN = 0;

    public UniBusKW11P(uint start_address = KW11P_ADDRESS, uint length = KW11P_LEN,
        string name = "KW11P - Programmable Clock") : base(start_address, length, name)
    {
        InterruptVector = 68;
        InterruptPriority = 6;
    }

    //-----------

    public override void Clock(InterruptInfo ii)
    {

    } //timer is handled in KW11L device

    public override bool WriteW(uint address, ushort value)
    {
        var register = (Register)MapAddressToRegister(address);

        switch (register)
        {
            case Register.CSR:
                // Only interrupt enable survives this mask, and the read-only mask then keeps
                // DONE, so every CSR write clears all other bits. Writing 0xFFFF while the CSR
                // holds 0x0080 leaves 0x00C0.
                value &= 0b0100_0000; //mask to r/w bits only

                //preserve this states to detect schange
                var oldEnableint = IsBitSet((uint)Register.CSR, CSR_INTR_ENB);
                WriteRegisterW((uint)register, value, 0b1000_0000); //block R/O bits CSR_DONE

                //detecte change of state
                var newEnableInt = IsBitSet((uint)Register.CSR, CSR_INTR_ENB);

                //new state is change, so turn interrupt on or off
                if (newEnableInt != oldEnableint)
                {
                    if (newEnableInt)
                    {
                        // Enabling raises an interrupt at once with the default delay, whether or
                        // not DONE is set, and DONE is set afterwards.
                        GenerateInterrupt(); //enabling generates interrupt
                        SetBit((uint)Register.CSR, CSR_DONE); //queue has been serviced
                    }
                    else
                    {
                        ClearInterrupt();
                    }
                }

                break;

            case Register.CountSetBuffer:
                WriteRegisterW((uint)register, value);

                break;			// no write-protect bits

            case Register.Counter:
                WriteRegisterW((uint)register, value);

                break;

            case Register.XX:
                WriteRegisterW((uint)register, value);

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

        switch (register)
        {
            case Register.CSR:

                return ReadRegisterW((uint)register);

            case Register.CountSetBuffer:

                // Reads return 0 even though writes to this register store the value.
                return 0; //write only register

            case Register.Counter:

                return ReadRegisterW((uint)register);

            case Register.XX:

                return ReadRegisterW((uint)register);

            default: //doesnt exist
                GenerateTrap(4, 16, address);

                return 0;
        }
    }

    //------------

    public override void Reset()
    {
        ClearRegisters();

        // After all registers are cleared to zero, DONE is the only bit set.
        SetBit((uint)Register.CSR, CSR_DONE); //ready for first request
    }
}
