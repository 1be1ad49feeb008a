/*
 * Emulates a two-port parallel interface chip in I/O memory. Reads and writes at an offset from
 * the start address go to the data or control register of port A or B. Each port forwards its
 * read, write and control-line-2 callbacks to the chip's events, tagged with the port. Each Port
 * keeps six control bits plus two latched interrupt flags. Edges passed in through SetControlLine
 * latch those flags and may raise IRQFlag, which Clock then moves into the shared InterruptInfo.
 */
using System;
using Emulated.HW.Memory;

namespace Emulated.HW.Motorola.PIA.MC6821
{
   public class MC6821PIA : IOMemoryBase
   {
      /// <summary>
      /// Each port runs Reset in its own constructor before any handler is attached, so the zero
      /// writes made there fire no callback.
      /// </summary>
      public Port portA = new Port(PortType.PORT_A);
      public Port portB = new Port(PortType.PORT_B);
      public delegate void ControlLine2Update(PortType pt, bool value);
      /// <summary>
      /// The byte is passed by reference so a handler can replace what the port uses as its input
      /// latch before the read result is formed.
      /// </summary>
      public delegate void PortRead(PortType pt, ref byte value);
      public delegate void PortWrite(PortType pt, byte value);

      public event PortWrite? OnPortWrite;
      public event PortRead OnPortRead;



      public MC6821PIA(ushort start_address, uint length, string name = "MC6821PIA") : base(start_address, length, name)
      {

         // Handlers are attached before Reset, so the zero writes made during reset are forwarded
         // through OnPortWrite like any other write.
         portA.OnPortRead += PortA_OnPortRead;
         portB.OnPortRead += PortB_OnPortRead;
         portA.OnPortWrite += PortA_OnPortWrite;
         portB.OnPortWrite += PortB_OnPortWrite;
         portA.OnControlLine2Update += PortA_OnControlLine2Update;
         portB.OnControlLine2Update += PortB_OnControlLine2Update;

         Reset();
      }
      public event ControlLine2Update OnControlLine2Update;
      /// <summary>
      /// Port A is clocked before port B. Either port can set ii.IRQ, and nothing here clears it,
      /// so a request from one port is not undone by the other.
      /// </summary>
      public override void Clock(InterruptInfo ii)
      {
         portA.Clock(ii);
         portB.Clock(ii);
      }

      public override void Reset()
      {
         portA.Reset();
         portB.Reset();
      }

      public override byte Read(uint address)
      {
         // The register is the offset from StartAddress cast to Registers. An offset matching none
         // of the four handled members reads as 0 here, and writes to it are dropped below.
         var reg = (Registers)(address - StartAddress);

         switch (reg)
         {
            case Registers.PeripheralRegisterA:
               return portA.ReadData();
            case Registers.ControlRegisterA:
               return portA.ReadControl();
            case Registers.PeripheralRegisterB:
               return portB.ReadData();
            case Registers.ControlRegisterB:
               return portB.ReadControl();
            default:
               return 0;
         }
      }

      public override void Write(uint address, byte value)
      {
         var reg = (Registers)(address - StartAddress);

         switch (reg)
         {
            case Registers.PeripheralRegisterA:
               portA.WriteData(value);
               break;
            case Registers.ControlRegisterA:
               portA.WriteControl(value);
               break;
            case Registers.PeripheralRegisterB:
               portB.WriteData(value);
               break;
            case Registers.ControlRegisterB:
               portB.WriteControl(value);
               break;
         }
      }

      /// <summary>
      /// Pins CA1 and CB1 feed the line-1 flag (control bit 7) of their port, and CA2 and CB2 feed
      /// the line-2 flag (bit 6). Any other ControlPin value is ignored.
      /// </summary>
      public void SetControlLine(ControlPin cp, SignalEdge edge)
      {
         switch (cp)
         {
            case ControlPin.CA1: portA.SetControlLine1(edge); break;
            case ControlPin.CA2: portA.SetControlLine2(edge); break;
            case ControlPin.CB1: portB.SetControlLine1(edge); break;
            case ControlPin.CB2: portB.SetControlLine2(edge); break;
         }
      }

      /// <summary>
      /// These forwarding handlers add the port tag so one chip-level subscriber can serve both
      /// ports.
      /// </summary>
      private void PortB_OnControlLine2Update(bool value)
      {
         OnControlLine2Update?.Invoke(PortType.PORT_B, value);
      }
      private void PortA_OnControlLine2Update(bool value)
      {
         OnControlLine2Update?.Invoke(PortType.PORT_A, value);
      }
      private void PortB_OnPortWrite(byte value)
      {
         OnPortWrite?.Invoke(PortType.PORT_B, value);
      }

      private void PortA_OnPortWrite(byte value)
      {
         OnPortWrite?.Invoke(PortType.PORT_A, value);
      }

      private void PortB_OnPortRead(ref byte value)
      {
         OnPortRead?.Invoke(PortType.PORT_B, ref value);
      }

      private void PortA_OnPortRead(ref byte value)
      {
         OnPortRead?.Invoke(PortType.PORT_A, ref value);
      }
   }

   /// <summary>
   /// Models one side of the chip. portType decides how output drive is computed and how a read
   /// combines output and input levels.
   /// </summary>
   public class Port
   {
      /// <summary>
      /// Holds only the low six control bits. Bits 6 and 7 live in the two flag fields below and
      /// are merged in by ReadControl.
      /// </summary>
      public byte registerControl;
      public byte registerDDR;
      public byte registerData;
      public bool registerControlBit7IRQ1;
      public bool registerControlBit6IRQ2;

      /// <summary>
      /// Pending interrupt request. Enabled control-line edges or WriteControl set it, Clock
      /// consumes it, and a data read clears it.
      /// </summary>
      public bool IRQFlag;

      /// <summary>
      /// Bit masks of pin levels: out_source has 1 where an output drives high and out_sink has 0
      /// where an output pulls low. in_source and in_sink are reset to 0 and 0xFF, values that
      /// leave the read formulas unchanged.
      /// </summary>
      public byte out_source, out_sink;
      public byte in_source, in_sink;

      public delegate void PortRead(ref byte value);
      public delegate void PortWrite(byte value);
      public delegate void ControlLine2Update(bool value);
      public event PortWrite OnPortWrite;
      public event PortRead OnPortRead;
      public event ControlLine2Update OnControlLine2Update;


      private PortType portType;

      /// <summary>
      /// Throws so that every port must be created with a PortType.
      /// </summary>
      public Port()
      {
         throw new Exception("Not allowed to create port without defining PortType");
      }

      public Port(PortType pt)
      {
         this.portType = pt;
         Reset();
      }

      public void Reset()
      {
         // State is cleared first. WriteControl(0) then enables no interrupts and leaves IRQFlag
         // false. Because control bit 2 is now clear, WriteData(0) goes to the direction register
         // and fires OnPortWrite with 0.
         registerControl = 0;
         registerDDR = 0;
         registerData = 0;
         registerControlBit7IRQ1 = false;
         registerControlBit6IRQ2 = false;
         IRQFlag = false;
         in_source = 0;
         in_sink = 0xFF;
         WriteControl(0);
         WriteData(0);
      }

      internal void Clock(InterruptInfo ii)
      {
         // The pending request is handed to ii once and then cleared, so the interrupt is
         // signalled on a single clock. The status flags in control bits 6 and 7 stay set until
         // the data register is read.
         if (IRQFlag == true)
         {
            ii.IRQ = true;
            IRQFlag = false;
         }
      }

      internal void SetControlLine()
      {
         // Latches the line-1 flag whatever the active-edge bit says. It requests an interrupt
         // only when line-1 interrupts are enabled, and never clears an existing request.
         registerControlBit7IRQ1 = true;

         if (InterruptEnabledControl1)
         {
            IRQFlag = true;
         }
      }

      internal void SetTransaction()
      {
         if (ActiveTransitionControl1 == true)
         {
            registerControlBit7IRQ1 = true;
            if (InterruptEnabledControl1)
            {
               IRQFlag = true;
            }
            else
            {
               IRQFlag = false;
            }
         }
      }

      internal void ResetTransaction()
      {
         // Mirrors SetTransaction for a falling edge, acting only when control bit 1 is clear.
         if (ActiveTransitionControl1 == false)
         {
            registerControlBit7IRQ1 = true;
            if (InterruptEnabledControl1)
            {
               IRQFlag = true;
            }
            else
            {
               IRQFlag = false;
            }
         }
      }

      internal void SetControlLine1(SignalEdge edge)
      {
         // Control bit 1 picks the active edge: set means LOW_HIGH, clear means HIGH_LOW. A
         // matching edge latches bit 7 even with the interrupt disabled, so software can still
         // poll it.
         switch (edge)
         {
            case SignalEdge.LOW_HIGH:
               {
                  if (ActiveTransitionControl1 == true)
                  {
                     registerControlBit7IRQ1 = true;
                     if (InterruptEnabledControl1)
                     {
                        IRQFlag = true;
                     }
                  }
               }
               break;
            case SignalEdge.HIGH_LOW:
               {
                  if (ActiveTransitionControl1 == false)
                  {
                     registerControlBit7IRQ1 = true;
                     if (InterruptEnabledControl1)
                     {
                        IRQFlag = true;
                     }
                  }
               }
               break;
         }
      }

      internal void SetControlLine2(SignalEdge edge)
      {
         if (Control2IsOutput == true)
         {
            return;
         }

         switch (edge)
         {
            case SignalEdge.LOW_HIGH:
               {
                  if (ActiveTransitionControl2 == true)
                  {
                     registerControlBit6IRQ2 = true;
                     if (InterruptEnabledControl2)
                     {
                        IRQFlag = true;
                     }
                  }
               }
               break;
            case SignalEdge.HIGH_LOW:
               {
                  if (ActiveTransitionControl2 == false)
                  {
                     registerControlBit6IRQ2 = true;
                     if (InterruptEnabledControl2)
                     {
                        IRQFlag = true;
                     }
                  }
               }
               break;
         }
      }

      public void WriteData(byte value)
      {
         // Clear control bit 2 sends the write to the direction register and set bit 2 sends it to
         // the data register. The value passed to OnPortWrite is then ANDed with the other
         // register. Example: with DDR 0x0F, writing data 0x35 reports 0x05.
         if (DDRSelected)
         {
            registerDDR = value;
            value &= registerData;
         }
         else
         {
            registerData = value;
            value &= registerDDR;
         }

         if (portType == PortType.PORT_A)
         {
            // Port A computes only a sink mask, where an output bit holding 0 becomes 0 and every
            // other bit becomes 1. Example: DDR 0x0F and data 0x05 give ~(0xFA & 0x0F) = ~0x0A =
            // 0xF5.
            out_sink = (byte)~((~registerData) & registerDDR);
         }
         else
         {
            // For the same values, port B gets out_source 0x05 and out_sink 0x05 | 0xF0 = 0xF5, so
            // its input bits never pull low.
            out_source = (byte)(registerData & registerDDR);
            out_sink = (byte)(registerData | (~registerDDR));
         }
         OnPortWrite?.Invoke(value);
      }

      public byte ReadData()
      {
         byte result = 0;
         // Starts as the stored data, so a read with no handler sees the written bits. A handler
         // may overwrite it with the outside pin state.
         byte latch = registerData;

         if (DDRSelected)
         {
            // Reading the direction register fires no callback and leaves the interrupt flags set.
            return registerDDR;
         }
         else
         {
            OnPortRead?.Invoke(ref latch);

            if (portType == PortType.PORT_A)
            {
               // Everything is ANDed, so a bit reads 1 only if nothing pulls it low. Example:
               // out_sink 0xF5, in_sink 0xFF and latch 0xFF give 0xF5.
               result = (byte)((out_sink & in_sink) & latch);
            }
            else
            {
               // Output bits come from the latch. An input bit reads 1 when either side drives it
               // high and neither side pulls it low.
               result = (byte)((latch & registerDDR) | ((out_source | in_source) & out_sink & in_sink & ~registerDDR));
            }

            // A data read acknowledges the port by clearing both status flags and the pending
            // request.
            registerControlBit7IRQ1 = false;
            registerControlBit6IRQ2 = false;

            IRQFlag = false;
         }
         return result;
      }

      internal byte ReadControl()
      {
         // Example: stored control 0x05 with only the line-1 flag set reads back as 0x85.
         byte result = (byte)(registerControl & 0x3F);

         if (registerControlBit6IRQ2)
         {
            result |= 0x40;
         }

         if (registerControlBit7IRQ1)
         {
            result |= 0x80;
         }

         return result;
      }

      internal void WriteControl(byte value)
      {
         // Bits 6 and 7 of the written value are discarded, so software cannot set or clear the
         // status flags through this register.
         registerControl = (byte)(value & 0x3F);

         // With both lines enabled, a pending flag on either line keeps IRQFlag set.
         if (InterruptEnabledControl1)
         {
            if (registerControlBit7IRQ1)
            {
               IRQFlag = true;
            }
            else
            {
               IRQFlag = false;
            }
         }


         // Enabling an interrupt whose flag is already latched raises IRQFlag at once. When
         // neither bit 0 nor bit 3 is set, the request is left as it was.
         if (InterruptEnabledControl2)
         {
            if (registerControlBit6IRQ2)
            {
               IRQFlag = true;
            }
            else if (!(InterruptEnabledControl1 && registerControlBit7IRQ1))
            {
               IRQFlag = false;
            }
         }

         if (Control2IsOutput == true)
         {
            bool value2 = false;
            value2 = ((registerControl & 0x08) != 0);
            if ((registerControl & 0x10) != 0)
            {
               if (OnControlLine2Update != null)
               {
                  OnControlLine2Update(value2);
               }

            }
            else
            {
               switch (portType)
               {
                  case PortType.PORT_A:
                     {
                     } break;
                  case PortType.PORT_B:
                     {
                     } break;
               }  // switch
            } // if CONTROL II
         } // if Control2IsOutput()
      }


      public bool InterruptEnabledControl1
      {
         get { return ((registerControl & 0x01) != 0); }
      }

      public bool ActiveTransitionControl1
      {
         get { return (registerControl & 0x02) != 0; }
      }

      public bool DDRSelected
      {
         get { return (registerControl & 0x04) == 0; }
      }

      public bool InterruptEnabledControl2
      {
         get { return (registerControl & 0x08) != 0; }
      }

      public bool ActiveTransitionControl2
      {
         get { return (registerControl & 0x10) != 0; }
      }

      public bool Control2IsOutput
      {
         get { return (registerControl & 0x20) != 0; }
      }
   }
}
