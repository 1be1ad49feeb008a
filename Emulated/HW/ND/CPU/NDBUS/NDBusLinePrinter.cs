/*
 * Emulates a four-register line printer interface in which each character written is sent to the
 * log as 7-bit ASCII. A control word sets interrupt enable and the active flag, and a status read
 * reports them along with a ready flag. The thumbwheel picks one of two address and ident
 * settings.
 */
using System;

using Emulated.Lib;

namespace Emulated.HW.ND.CPU.NDBUS {
    public class NDBusLinePrinter : NDBusDeviceBase {

        /// <summary>
        /// Ready is never cleared, so status always reports the printer as ready.
        /// </summary>
        Boolean interruptEnabled, active, readyForTransfer = true;

        public NDBusLinePrinter(byte thumbwheel, byte maxunits = 1) : base( "Line Printer", maxunits) {
            switch (thumbwheel) {

                case 0:
                    base.NDBusAddressBase = Numeric.ParseIntValue("0430");
                    base.NDBusAddressLength = 4;
                    this.InterruptLevel = 10;
                    this.IdentCode = (ushort)Numeric.ParseIntValue("03");
                    break;
                case 1:
                    base.NDBusAddressBase = Numeric.ParseIntValue("0434");
                    base.NDBusAddressLength = 4;
                    this.InterruptLevel = 10;
                    this.IdentCode = (ushort)Numeric.ParseIntValue("023");
                    break;
                default:
                    throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {base.MemoryName}");
            }
            // The name number is thumbwheel plus 1, so settings 0 and 1 give printers 1 and 2.
            SetMemoryName("Line Printer " + Numeric.Num2Str(thumbwheel+1, 4, true));
        }

        public override void Reset() {
            interruptEnabled = false;
            active = false;
        }

        // During IDENT instruction the interface's ident will be sent back to the CPU
        // on the UP4-3..15 bus.

        public override ushort Read(int address) {
            Register nreg = (Register)address;
            ushort val = 0;

            switch (nreg) {
                case Register.ReadDataRegister:
                    break;
                case Register.ReadStatusRegister:
                    // The flags are reported in status bits 0, 2 and 3.
                    if (interruptEnabled)   // RSR.1
                        val |= (1 << 0);
                    if (active)             // RSR.4
                        val |= (1 << 2);
                    if (readyForTransfer)   // RSR.5
                        val |= (1 << 3);
                    break;
            }
            return val;
        }

        public override void Write(int address, ushort value) {
            switch ((Register)address) {
                case Register.WriteDataBuffer:
                    // Only the low seven bits are kept, and they are logged as one character.
                    Logger.LogC(((char)(value & 0x7F)).ToString(), Logger.LogLevel.ERROR);
                    break;

                case Register.WriteControlWord:
                    interruptEnabled = (value & (1 << 0)) != 0;
                    SetInterruptStatus(interruptEnabled);
                    active = (value & (1 << 2)) != 0;

                    // Because ready is set just before the check, any control word with bit 0 set
                    // raises an interrupt on level 10 at once.
                    readyForTransfer = true;
                    if (interruptEnabled && readyForTransfer)
                        GenerateInterrupt(InterruptLevel, true);
                    break;
            }
        }

        internal override ushort IDENT(ushort level) {
            // The enable is cleared during IDENT, so no new interrupt is raised until another
            // control word sets bit 0.
            interruptEnabled = false;
            return base.IDENT(level);
        }

        /// <summary>
        /// The address offset selects the register in this order.
        /// </summary>
        internal enum Register {
            ReadDataRegister,       // 0000
            WriteDataBuffer,        // 0001
            ReadStatusRegister,     // 0010
            WriteControlWord        // 0011
        }
    }
}
