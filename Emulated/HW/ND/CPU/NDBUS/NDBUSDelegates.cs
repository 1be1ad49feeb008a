/*
 * Callback signatures for the bus: a device raising or clearing an interrupt level, delayed I/O,
 * failure reports, virtual-address word reads and writes, and terminal character output.
 */
namespace Emulated.HW.ND.CPU.NDBUS
{
    public delegate void ExternalInterrupt(NDBusDeviceBase sender, byte level, bool set);

    public delegate bool IODelayedDelegate(int param);

    public delegate void IOFailedEvent(string source, uint address);

    public delegate void InterruptBitsChanged();

    public delegate void ReadWordByVirtualAddress(uint address, out int data);

    public delegate void TextOutput(ushort terminalId, char out_char);

    public delegate void WriteWordByVirtualAddress(uint address, ushort data);
}
