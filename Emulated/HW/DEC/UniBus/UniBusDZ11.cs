namespace Emulated.HW.DEC.UniBus;

public class UniBusDZ11 : UniBusDeviceBase
{
    private const int DZ11_ADDRESS = 3989568;

    internal enum Register //addresses relative to the base address, low to high order
    {
        FIRST,
        SECOND,
        THIRD
    }

    public UniBusDZ11(uint start_address = DZ11_ADDRESS, uint length = 3 * 2,
        string name = "DZ11 Terminal Interface") : base(start_address, length, name)
    {
        // Only the vector and priority are set; reads and writes use the base word access.
        InterruptVector = 200;
        InterruptPriority = 5; //4 for these lines? - RT11 issue
    }

    //--------

    public override void Reset()
    {
        ClearRegisters();
    }
}
