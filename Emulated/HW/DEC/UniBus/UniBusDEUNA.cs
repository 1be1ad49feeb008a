/*
 * Defines an Ethernet device on the UniBus at a fixed default base, with interrupt vector 0x50 and
 * priority 5; Reset does nothing.
 */
namespace Emulated.HW.DEC.UniBus;

//https://www.util.com/downloads/index.cfm?chld=documentation&topic=Interface&filename=DEUNA_Users_Manual.pdf&path=marketing/Network
public class UniBusDEUNA : UniBusDeviceBase {
    private const int DEUNA_ADDRESS = 0x3CF948;

    internal enum Register {
        FIRST = 0,
        SECOND = 1
    }


    /// <summary>
    /// The last base argument, 7, is passed to the base class.
    /// </summary>
    public UniBusDEUNA(
        uint start_address = DEUNA_ADDRESS,
        uint length = 7,
        string name = "Ethernet interface")
        : base(start_address, length, name, 7) {
        InterruptVector = 0x50;
        InterruptPriority = 5;
    }


    public override void Reset() {
    }
}
