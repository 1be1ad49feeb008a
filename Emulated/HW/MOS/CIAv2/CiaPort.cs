/*
 * Holds one port's direction, latch, input and output bytes and its owning State; it has no
 * methods.
 */
namespace Emulated.HW.MOS.CIAv2;


class CiaPort
{
    internal byte ddr;
    internal byte latch;
    internal byte port_in;
    internal byte port_out;

    internal byte mask_value;
    State cia;
    internal WhichPort whichPort;

    public CiaPort(State state, WhichPort which)
    {
        cia = state;
        whichPort = which;
    }
}
