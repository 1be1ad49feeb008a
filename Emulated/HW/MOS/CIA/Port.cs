/*
 * Models one parallel port as a latch written by the CPU, a data direction register (DDR), and two
 * events that let outside code supply pin levels and see the driven value. Writing the latch or
 * the DDR recomputes the output and raises OnPortWrite. Reading asks OnPortRead for the external
 * levels, then replaces the bits of output lines with latch bits.
 */
using Emulated.HW.Common;
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.CIA
{
    /// <summary>
    /// Raw register storage for one port; Port reads and writes these fields directly.
    /// </summary>
    internal class PortRegs
    {
        internal PortType portType;
        internal Byte ddr;
        internal Byte latch;
        internal Byte port_in;
        internal Byte port_out;
        /// <summary>
        /// Every read result is ANDed with this; after Reset it is 0xFF, so no bits are removed.
        /// </summary>
        internal Byte mask_value;
        public PortRegs()
        {
            Reset();
        }
        internal void Reset()
        {
            latch = 0;
            ddr = 0;
            port_in = 0;
            mask_value = 0xFF;
        }
    }

    internal class Port
    {
        internal PortRegs regs = new PortRegs();
        internal State ciaState;

        public delegate void PortRead(PortType pt, ref byte value);

        public delegate void PortWrite(PortType pt, byte value);
        public event PortWrite OnPortWrite;
        public event PortRead OnPortRead;


        internal Port(State cs, PortType pt)
        {
            regs.portType = pt;
            ciaState = cs;
        }

        /// <summary>
        /// Does nothing; the port changes only through register reads and writes.
        /// </summary>
        internal void Clock(InterruptInfo ii)
        {
        }

        internal void Reset()
        {
            this.regs.Reset();
            // With DDR 0 after the register reset, every line counts as an input, so 0xFF is sent
            // to listeners as the driven value.
            SetOutput(0xFF);
        }

        internal byte ReadPort()
        {
            return GetInput();
        }

        internal void WritePort(byte portValue)
        {

            regs.latch = portValue;
            RefreshOutput();
        }

        internal void WriteDDR(byte value)
        {
            this.regs.ddr = value;
            RefreshOutput();
        }
        internal byte ReadDDR()
        {
            return this.regs.ddr;
        }
        internal void SetOutput(byte outvalue)
        {
            this.regs.port_out = outvalue;
            if (OnPortWrite != null)
            {
                OnPortWrite(this.regs.portType, outvalue);
            }
        }

        internal byte GetInput()
        {
            // Starting at 0xFF makes every input line read high when no handler is attached or the
            // handler leaves the value alone.
            byte value = 0xFF;
            if (OnPortRead != null)
            {
                OnPortRead(this.regs.portType, ref value);
            }
            // DDR bits that are 1 take the latch bit and bits that are 0 take the external level:
            // ddr 0x0F, latch 0x05 and external 0xA0 give (0xA0 & 0xF0) | (0x05 & 0x0F) = 0xA5.
            value = (byte)((((value & ~regs.ddr) | (regs.latch & regs.ddr)) & this.regs.mask_value));
            regs.port_in = value;
            return this.regs.port_in;
        }
        internal void RefreshOutput()
        {
            byte value = 0;
            switch (regs.portType)
            {
                case PortType.PORT_A:
                    // Output lines drive their latch bit and input lines show as 1: ddr 0xF0 with
                    // latch 0x30 gives 0x3F. Any other port type sends 0.
                    value = (byte)(this.regs.latch | ~this.regs.ddr);
                    break;
                case PortType.PORT_B:
                    value = (byte)(this.regs.latch | ~this.regs.ddr);
                    break;
            }
            this.SetOutput(value);
        }
    }
}
