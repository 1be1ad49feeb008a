/*
 * Counts down the serial data register's shift after a byte is written, and raises a serial
 * interrupt request when the count runs out in output mode.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.CIA
{
    internal class Serial
    {

        private int sdrShiftCnt;
        private byte sdr;
        private bool pendingIrq;
        private bool serialDirectionWrite;


        public Serial()
        {
            this.Reset();
        }

        internal void Reset()
        {
            sdrShiftCnt = 0;
            sdr = 0;
            pendingIrq = false;
            serialDirectionWrite = false;
        }

        internal byte ReadSDR(State c)
        {
            return (byte)0;
        }

        internal void WriteSDR(State c, byte data)
        {
            this.sdr = data;
            // Sixteen rightShiftSerial calls, one per timer A underflow, must pass before the
            // interrupt is requested.
            this.sdrShiftCnt = 8 * 2;
        }

        internal void SetSerialShiftDirection(byte timerA_ControlRegister)
        {
            // Bit 6 of control register A selects output mode; in input mode rightShiftSerial
            // leaves the count untouched.
            serialDirectionWrite = (timerA_ControlRegister & (1 << 6)) != 0;
        }
        internal void rightShiftSerial()
        {
            if (serialDirectionWrite && sdrShiftCnt > 0)
            {
                sdrShiftCnt--;
                if (sdrShiftCnt == 0)
                {
                    // Set only on the step that reaches zero, and held until ClearIrqRequest.
                    pendingIrq = true;
                }
            }
        }

        internal bool IrqRequest()
        {
            return this.pendingIrq;
        }

        internal void ClearIrqRequest()
        {
            this.pendingIrq = false;
        }

    }
}
