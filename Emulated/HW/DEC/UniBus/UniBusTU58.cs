/*
 * Presents four word registers with no device behaviour behind them: reads return and writes store
 * whatever a register holds, and Reset clears them all. Both paths log under debug logging. An
 * address mapping to none of the four calls GenerateTrap with 4, after which the access still goes
 * ahead.
 */
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus {
   public class UniBusTU58: UniBusDeviceBase {

      enum Register {
         ddrcsr=0,
         ddrbuf,
         ddxcsr,
         ddxbuf
      }


      /// <summary>
      /// The bus address base is set to the start address; no interrupt vector or priority is
      /// assigned.
      /// </summary>
      public UniBusTU58(uint start_address=0x3FFD40,uint length=0x8,string name="TU58 DECTapeII") : base(start_address,length,name,7) {
         UniBusAddressBase=start_address;
      }

      public override void Reset() {
         ClearRegisters();
      }

      public override uint ReadW(uint address) {
         Register reg=(Register)MapAddressToRegister(address);
         switch(reg) {
            case Register.ddrcsr: // DDRCSR
            case Register.ddrbuf: // DDRBUF
            case Register.ddxcsr: // DDXCSR
            case Register.ddxbuf: // DDXBUF
               break;
            default:
               GenerateTrap(4,0x10,address);
               break;
         }
         if(Logger.IsLogEnabled(Logger.LogLevel.debug))
            Logger.Log($"{MemoryName}: Read from {reg}");
         return ReadRegisterW((uint)reg);
      }

      public override bool WriteW(uint address,ushort value) {
         Register reg=(Register)MapAddressToRegister(address);
         if(Logger.IsLogEnabled(Logger.LogLevel.debug))
            Logger.Log($"{MemoryName}: Write to {reg} value {Numeric.Num2Str(value,4)}");
         switch(reg) {
            case Register.ddrcsr: // DDRCSR
            case Register.ddrbuf: // DDRBUF
            case Register.ddxcsr: // DDXCSR
            case Register.ddxbuf: // DDXBUF
               break;
            default:
               GenerateTrap(4,0x10,address);
               break;
         }
         return WriteRegisterW((uint)reg,value);
      }
   }
}
