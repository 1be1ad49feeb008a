/*
 * Places a device in the I/O memory range through the base class. Its clock, read, write and reset
 * overrides each throw NotSupportedException.
 */
using System;
using Emulated.HW.Memory;

namespace Emulated.HW.Motorola.Video.Motorola6845CRT
{
   public class MC6845 : IOMemoryBase
   {
      /// <summary>
      /// Only passes the address, length and name to the base class and holds no state of its own.
      /// </summary>
      public MC6845(ushort start_address, uint length, string name) : base(start_address, length, name) { }
      public override void Clock(InterruptInfo ii)
      {
         throw new NotSupportedException();
      }

      public override byte Read(uint address)
      {
         throw new NotSupportedException();
      }

      public override void Reset()
      {
         throw new NotSupportedException();
      }

      public override void Write(uint address, byte value)
      {
         throw new NotSupportedException();
      }
   }
}
