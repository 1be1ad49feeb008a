/// <summary>
/// HW.CPU.IOPorts
/// </summary>

using System;

namespace Emulated.HW.Common.CPU
{
    public class IOEventArgs : EventArgs
    {
        public IOEventArgs(UInt16 port, UInt16 value)
        {
            IOPort = port;
            IOValue = value;
            handled = false;
        }



        public UInt16 IOPort { get; internal set; }
        public UInt16 IOValue { get; set; }

        /// <summary>
        /// A read handler must set this for its IOValue to be used; a write handler sets it to
        /// report that it took the data.
        /// </summary>
        public bool handled { get; set; } = false; // Can wait for reading to be implemented.
    }

    public class IOPorts
    {


        public event EventHandler<IOEventArgs> OnIOReadEvent;
        public event EventHandler<IOEventArgs> OnIOWriteEvent;

        /// <summary>
        /// Handlers receive a fresh args object with value 0. If none sets handled, the read yields
        /// 0. With several handlers attached, all share the same args, so the last one to write
        /// IOValue decides the result.
        /// </summary>
        public UInt16 ReadIOPort(UInt16 port)
        {
            IOEventArgs t = new IOEventArgs(port, 0);
            if (OnIOReadEvent != null)
            {
                OnIOReadEvent(this, t);
            }
            if (t.handled)
            {
                return t.IOValue;
            }


            return 0;
        }

        /// <summary>
        /// Returns false when no handler is attached or none set handled.
        /// </summary>
        public bool WriteIOPort(UInt16 port, UInt16 data)
        {

            IOEventArgs t = new IOEventArgs(port, data);
            if (OnIOWriteEvent != null)
            {
                OnIOWriteEvent(this, t);
            }


            return t.handled;
        }
    }
}
