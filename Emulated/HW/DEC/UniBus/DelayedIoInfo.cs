/*
 * Holds one pending delayed I/O call: its tick count, delegate and integer argument.
 */
namespace Emulated.HW.DEC.UniBus;

internal class DelayedIoInfo(int ticks, IODelayedDelegate command, int param) {
    internal int delayTicks = ticks;
    internal IODelayedDelegate delayedDelegate = command;
    internal int parameter = param;
}
