using System.Linq;

using Emulated.HW.Common.SCSI;

namespace Emulated.HW.NCR.SCSI.NCR5380
{
    /// <summary>
    /// Register file and internal state of the controller, shared by the bus-facing logic and the
    /// timer-driven state machine.
    /// </summary>
    internal class Registers
    {
        internal byte odata;           // output data
        internal icmd_mask icmd;          // initiator command
        internal mode_mask mode;          // mode
        internal tcmd_mask tcmd;          // target command
        internal bas_mask bas;           // bus and status

        internal byte idata;           // input data
        internal bool timerEnabled;     // arb/dma timer enabled
        internal int timerTicks;       // timer ticks
        internal State state;         // state of controller state machine

        internal SCSIControl scsi_ctrl;       // scsi control signals from the previous call

        internal bool IrqState;         // irq line state
        internal bool DrqState;         // drq line state

        internal bool has_lbs;        // local bus support

        /// <summary>
        /// Unlike DeviceReset, this also drops the IRQ and DRQ line states and stops the timer.
        /// </summary>
        internal void Clear()
        {
            IrqState = false;
            DrqState = false;
            DeviceReset();
            timerEnabled = false;
        }

        internal void DeviceReset()
        {
            odata = 0;
            icmd = 0;
            mode = 0;
            tcmd = 0;
            bas = 0;
            idata = 0;
        }

        /// <summary>
        /// Each nanosecond becomes 10 Clock calls. For example, 2200 ns gives 22000 calls before
        /// the step runs, and 0 runs it on the next Clock.
        /// </summary>
        internal void AdjustTimer(int nsdelay)
        {
            timerEnabled = true;
            timerTicks = nsdelay * 10;
        }

        internal void DisableTimer()
        {
            timerEnabled = false;
        }
    }
}
