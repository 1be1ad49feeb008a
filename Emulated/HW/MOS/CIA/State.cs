/*
 * Groups one chip's parts (two ports, two timers, interrupt state, time-of-day clock and serial
 * register), so replacing the State object resets them all at once; each port keeps a back
 * reference to it.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.CIA
{
    internal class State
    {
        internal Port pa;
        internal Port pb;
        internal m6526_timer ta;
        internal m6526_timer tb;
        internal m6526_int intr;
        internal TimeOfDay tod;
        internal Serial serial;

        public State()
        {
            pa = new Port(this, PortType.PORT_A);
            pb = new Port(this, PortType.PORT_B);

            ta = new m6526_timer();
            tb = new m6526_timer();
            intr = new m6526_int();
            tod = new TimeOfDay();
            serial = new Serial();


        }

    }
}
