/*
 * Extends mapped memory with a Clock step, through which each device advances its state once per
 * call and sets interrupt flags in the InterruptInfo it receives. File attach and detach default
 * to logging and refusing. A VIC-mode flag is toggled by the two public methods and left in a
 * protected field for subclasses to read.
 */
using Emulated.Lib;

namespace Emulated.HW.Memory
{
    public abstract class IOMemoryBase : MemoryBase
    {
        protected IOMemoryBase(uint start_address, uint length, string name) : base(start_address, length, name)
        {
        }

        /// <summary>
        /// overriden in FDD 
        /// </summary>
        public virtual bool AttachDeviceFile(int deviceID, string fname, bool copyToMemory = true, bool writeProtect = false, byte[] data = null)
        {
            // false tells the caller that nothing was attached.
            Logger.Dbg(MemoryName + " AttachDeviceFile not implemented");
            return false;
        }

        /// <summary>
        /// overriden in FDD 
        /// </summary>
        public virtual void DeattachDeviceFile(int deviceID)
        {
            Logger.Dbg(MemoryName + " DeattachDeviceFile not implemented");
        }

        public abstract void Clock(InterruptInfo ii);

        protected bool _isInVicMode;

        public void EnableVicMode()
        {
            _isInVicMode = true;
        }

        public void DisableVicMode()
        {
            _isInVicMode = false;
        }
    }
}
