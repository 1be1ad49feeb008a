using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus {
   /// <summary>
   /// Emulates a tape controller; each tape is a file of records framed by 4-byte length headers,
   /// and tm11_position tracks the byte offset into each file.
   /// </summary>
   public class UniBusTM11:UniBusDeviceBase {
      private const int TM11_ADDRESS=0x3FF550;

      // Status register bit names - all offsets from start.
      internal const int MTS_IllegalCommand=15; // Illegal Function or Direction
      internal const int MTS_EOF=14;
      internal const int MTS_CRE=13;
      internal const int MTS_PAE=12;
      internal const int MTS_BGL=11;
      internal const int MTS_EOT=10;
      internal const int MTS_RLE=9;
      internal const int MTS_BTE=8;
      internal const int MTS_NXM=7;
      internal const int MTS_SELR=6;
      internal const int MTS_BOT=5;
      internal const int MTS_7CH=4;
      internal const int MTS_SDWN=3;
      internal const int MTS_WRL=2;
      internal const int MTS_RWS=1;
      internal const int MTS_TUR=0;

      // MTC Command register bit names. 
      internal const int MTC_ERR=15;
      internal const int MTC_DEN8_5=13;
      internal const int MTC_PCLR=12;
      internal const int MTC_PEVN=11;
      internal const int MTC_Unit_Select=8;
      internal const int MTC_CUR=7;
      internal const int MTC_INT_ENB=6;
      internal const int MTC_Extended_Memory=4;
      internal const int MTC_Function=1;
      internal const int MTC_GO=0;

      internal enum Register {
         MTS=0,
         MTC,
         MTBRC,
         MTCMA,
         MTD,
         MTRD
      }

      internal enum DriveFunction {
         OffLine=0,Read,Write,WriteEOF,SpaceForward,SpaceReverse,WriteWithExtendedIRG,Rewind

         /*
       Controller Registers:
       MTS   17 72 520 MTS  This register contains the Tape Drive Unit r
                            Status Drive Status and Transport Status.
       MTC   17 72 522 MTC  This register is used to select drive units an
                            and functions and to clear conditions before or
                            during the command execution. It is implement
                            as four flip-flops (Bits 15, 12, 11, and 2-0)
                            kept in the controller and 3 RAMS that are
                            associated with each drive-The flip-flops are
                            reset when INIT is asserted.
       MTBRC 17 72 524 MTC  This register contains the 2's complement of
                            the number of words to be 2's complement of
                            the number of words to be transferred.
       MTCMA 17 72 526 MTC  This register contains the low order 16 bits
                            of the Unibus address.
       MTD   17 72 530 MTC   Read or write data buffer.
       MTRD  17 72 532 MTC   Read-only fabric test register.

         */
      }

      // Tape unit position in bytes in the tape file.
      private uint[] tm11_position=new uint[8];
      /// <summary>
      /// Remembers the function in progress per unit so DiskIOEnd knows how to continue a
      /// multi-step operation.
      /// </summary>
      private DriveFunction[] tm11_command=new DriveFunction[8];

      public UniBusTM11(uint start_address=TM11_ADDRESS,uint length=14,string name="TM11 Tape Controller") : base(start_address,length,name,7) {
         UseUniBusMapping=true;
         InterruptVector=0x94;
         InterruptPriority=5;
         UseUniBusMapping=true;
         Reset();
      }

      public override void Reset() {
         InitDriveDefault();
         for(int lcv=0;lcv<8;lcv++) { // Reset all tape positions
            tm11_position[lcv]=0;
         }
      }

      private void InitDriveDefault() {
         // Ready, write-lock, at-beginning and select-remote status after a reset or power clear.
         WriteRegisterW((uint)Register.MTS,0x65); // TUR, WRL, BOT, SELR (b6,5,2,0)
         WriteRegisterW((uint)Register.MTC,0x6080); // CUR(b7), DEN(b13,14)
      }

      private byte tmGetDriveUnit() {
         // Only two unit bits are used, so units 0-3 can be selected although the arrays hold
         // eight.
         return (byte)((ReadRegisterW((uint)Register.MTC)>>8) & 3);
      }

      public override uint ReadW(uint address) {
         Register reg=(Register)MapAddressToRegister(address);
         switch(reg) {
            case Register.MTS: // 172520
               UpdateMTS();
               // Status and command reads fall through to the shared register read after
               // refreshing derived bits.
               goto case Register.MTBRC;
            case Register.MTC:
               MTC_ClearError();
               goto case Register.MTBRC;
            case Register.MTD:
            case Register.MTRD:
               return 0;
            default:
               GenerateTrap(4,0x10,address);
               return 0;
            case Register.MTBRC:
            case Register.MTCMA:
               uint value=ReadRegisterW((uint)reg);
               if(Logger.IsLogEnabled(Logger.LogLevel.debug))
                  Logger.Log($"{MemoryName}: Read from {reg} ({Numeric.Num2Str(address,4)}) value = {Numeric.Num2Str(value,4)}");
               return value;
         }
      }

      private void MTC_ClearError() {
         ClearBit((uint)Register.MTC,MTC_ERR);
         // The error summary in MTC bit 15 is set whenever any MTS bit from 7 to 15 is set.
         if((ReadRegisterW((uint)Register.MTS) & 0xff80)!=0) { // SetError if bit set.
            SetBit((uint)Register.MTC,MTC_ERR);
         }
      }

      private void UpdateMTS() {
         byte unit=tmGetDriveUnit();
         ClearBit((uint)Register.MTS,MTS_BOT); // Not at the BOT
         if(tm11_position[unit]==0)  { //  Beginning of tape marker. 
            SetBit((uint)Register.MTS,MTS_BOT); // At the BOT
         }
      }

      public override bool WriteW(uint address,ushort value) {
         Register reg=(Register)MapAddressToRegister(address);
         if(Logger.IsLogEnabled(Logger.LogLevel.debug))
            Logger.Log($"{MemoryName}: Write to {reg} ({Numeric.Num2Str(address,4)}) value {Numeric.Num2Str(value,4)}");
         uint mtc_value;
         switch(reg) {
            case Register.MTS: // 172520
               UpdateMTS();
               return true;
            case Register.MTC: // 172522 - Write Only.
               #region write to MTC
               MTC_ClearError();

               /* Handle init of the tape drive. */
               if((value & (1<<MTC_PCLR))!=0)
                  InitDriveDefault();

               // Transfers - test INT_ENB first before writing.
               bool ieb=IsBitSet((uint)reg,MTC_INT_ENB);
               bool wbit=(value & (1<<MTC_INT_ENB))!=0;
               // Enabling interrupts while the controller is idle raises one at once; disabling
               // clears any pending request.
               if(ieb!=wbit) { // bit changed, raise or queue interrupt.
                  if(wbit) { // Raise interrupt.
                     GenerateInterrupt((short)MTS_EOT);
                  } else
                     ClearInterrupt();
               }

               // The third argument keeps bit 7 (ready) from being changed by the processor's
               // write.
               WriteRegisterW((uint)reg,value,0x80); 

               // See if were committing a go if yes call a function
               if(IsBitSet((uint)reg,MTC_CUR) && ((value & 1)!=0)) {
                  tm11_go();
               }
               break;
            #endregion
            case Register.MTBRC: // 172524
               return WriteRegisterW((uint)reg,value);
            case Register.MTCMA: // 172526
               return WriteRegisterW((uint)reg,value);
            case Register.MTD: // 172530
            case Register.MTRD: // 172532
               return false; //not implemented
            default:
               GenerateTrap(4,0x10,address);
               return false;
         }

         mtc_value=ReadRegisterW((uint)reg);
         if(Logger.IsLogEnabled(Logger.LogLevel.debug))
            Logger.Log($"{MemoryName}: Write to {reg} >>> Updateded Value = {Numeric.Num2Str(mtc_value,4)}");

         return true;
      }

      #region Tape functions
      private void tm11_go() { 
         byte unit=tmGetDriveUnit();
         #region Function GO - fire a little computer to tape. 
         ClearBit((uint)Register.MTC,MTC_CUR); // Clear the CUR bit
         ClearBit((uint)Register.MTC,MTC_GO);
         uint mts=ReadRegisterW((uint)Register.MTS);
         // Mask 0x4fe clears bit 0 (ready) and bit 8 and above except bit 10, so error bits from
         // the previous command do not linger.
         WriteRegisterW((uint)Register.MTS,(ushort)(mts & 0x4fe)); // Clear errors and TUR

         uint mtc=ReadRegisterW((uint)Register.MTC);
         tm11_command[unit]=(DriveFunction)(int)((mtc >> 1) & 0x7);
         if(Logger.IsLogEnabled(Logger.LogLevel.debug))
            Logger.Log($"{MemoryName}: Function {tm11_command[unit]} on drive {unit}");

         switch(tm11_command[unit]) {
            case DriveFunction.Read:
               ExecuteDiskIO(DiskIOFunc.AccumulateRecordCount,unit,tm11_position[unit],0,2);
               break;
            case DriveFunction.SpaceForward:
               ExecuteDiskIO(DiskIOFunc.AccumulateRecordCount,unit,tm11_position[unit],0,2);
               break;
            case DriveFunction.SpaceReverse: // Initiate spacereverse			
               if(tm11_position[unit]>0) {
                  // Reverse space reads the trailing length word of the previous record, four
                  // bytes before the current position; at position 0 there is nothing to pass
                  // and the command finishes at once.
                  ExecuteDiskIO(DiskIOFunc.AccumulateRecordCount,unit,tm11_position[unit]-4,0,2);
               } else
                  tm11_finish(unit);
               break;
            case DriveFunction.Rewind:
               tm11_position[unit]=0;
               SetBit((uint)Register.MTS,MTS_BOT); // Beginning of Tape Marker
               tm11_finish(unit);
               break;
            case DriveFunction.OffLine:
               tm11_finish(unit);
               break;
            default:
               tm11_finish(unit);
               break;
         }
      }
      #endregion

      internal override void DiskIOEnd(IoErr err,byte drive,uint position,uint address,uint count) {
         // Updates the MTBRC - word count register.
         if(Logger.IsLogEnabled(Logger.LogLevel.debug))
            Logger.Log($"{MemoryName}: DiskIOEnd Err={err}, drive={drive}, position={position}, address={Numeric.Num2Str(address,4)}, count = {count}");
         uint mtbrc;
         // For commands that need more steps, address carries the record length just read; 0 or a
         // value with the top bit set marks a tape mark or end of data.
         if(err==IoErr.OkCompleted && tm11_command[drive]>DriveFunction.OffLine) {
            // Normally we just callback and have the read stream close. we do post
            // processing etc. Need return an error to files on read past EOF. If 
            // this completed without an error. We need to search for an EOF.
            if(address==0 || address>0x80000000) { 
               // At the EOF Mark; space reverse ends before the mark, the others after it.
               tm11_position[drive]=(uint)((position+1) & 0xfffffffffffffffe)-(tm11_command[drive]==DriveFunction.SpaceReverse ? 4u : 0);
               SetBit((uint)Register.MTS,MTS_EOF);
            } else {
               // Still have more data to read past the 4 byte block header.
               switch(tm11_command[drive]) {
                  case DriveFunction.Read:
                     // position is past the 4-byte header here: skips the data, its padding and
                     // the 4-byte trailing length; a 10-byte record at 0 gives (4+4+10+1)&~1 = 18.
                     tm11_position[drive]=(uint)((position+4+address+1) & 0xfffffffffffffffe);
                     // Setting OffLine makes the next completion for this unit, the data read,
                     // fall into the register update and finish path.
                     tm11_command[drive]=DriveFunction.OffLine;
                     mtbrc=ReadRegisterW((uint)Register.MTBRC);
                     count=(ushort)(0x10000-mtbrc & 0xffff);
                     // A buffer at least as large as the record, or a zero count, takes the whole
                     // record; a smaller buffer sets record-length error and transfers only the
                     // buffer's worth.
                     if((count>=address) || (count==0)) {
                        count=address;
                        WriteRegisterW((uint)Register.MTBRC,(ushort)((mtbrc+count) & 0xffff));
                     } else {
                        SetBit((uint)Register.MTS,MTS_RLE);
                        WriteRegisterW((uint)Register.MTBRC,0);
                     }
                     uint tm11_mtc=ReadRegisterW((uint)Register.MTC);
                     uint mtcma=ReadRegisterW((uint)Register.MTCMA);
                     // MTC bits 4-5 supply bus address bits 16-17 above the 16-bit MTCMA value.
                     address=((tm11_mtc & 0x30) << 12)|mtcma;
                     ExecuteDiskIO(DiskIOFunc.Read,drive,position,address,(count+1)>>1);
                     return;
                  case DriveFunction.SpaceForward:
                     position=(uint)((position+4+address+1) & 0xfffffffffffffffe);
                     tm11_position[drive]=position;
                     mtbrc=ReadRegisterW((uint)Register.MTBRC);
                     // MTBRC counts up toward zero, one record per step; spacing stops when it
                     // wraps to 0.
                     mtbrc=(mtbrc+1) & 0xffff;
                     WriteRegisterW((uint)Register.MTBRC,(ushort)mtbrc);
                     if(mtbrc!=0) {
                        ExecuteDiskIO(DiskIOFunc.AccumulateRecordCount,drive,position,0,2);
                        return;
                     }
                     break;
                  case DriveFunction.SpaceReverse:
                     // Steps back over the trailing length, data with its pad byte and leading
                     // length: record length 11 at position 24 gives 24-8-((11+1)&~1) = 4.
                     position=(uint)(position-8-((address+1) & 0xfffffffffffffffe));
                     tm11_position[drive]=position;
                     mtbrc=ReadRegisterW((uint)Register.MTBRC);
                     mtbrc=(mtbrc+1) & 0xffff;
                     WriteRegisterW((uint)Register.MTBRC,(ushort)mtbrc);
                     if((mtbrc!=0) && (position>0)) {
                        ExecuteDiskIO(DiskIOFunc.AccumulateRecordCount,drive,position-4,0,2);
                        return;
                     }
                     break;
                  default:
                     return; // exit so we do not have to finish and write any status bits. 
               }
            }
         }

         if(tm11_command[drive]==DriveFunction.OffLine) {
            mtbrc=ReadRegisterW((uint)Register.MTBRC);
            mtbrc=(mtbrc-count) & 0xffff;
            WriteRegisterW((uint)Register.MTBRC,(ushort)mtbrc);
            WriteRegisterW((uint)Register.MTCMA,(ushort)(address & 0xffff));

            uint mtcmd=ReadRegisterW((uint)Register.MTC);
            // Writes bus address bits 16-17 back into MTC bits 4-5 so the extended address stays
            // consistent with MTCMA.
            mtcmd=(uint)((mtcmd & ~0x30u) | ((address>>12) & 0x30));
            WriteRegisterW((uint)Register.MTC,(ushort)mtcmd);
         }
         switch(err) {
            case IoErr.ReadWriteError:
               SetBit((uint)Register.MTS,MTS_BTE);
               break;
            case IoErr.NoneExistentMemory:
               SetBit((uint)Register.MTS,MTS_NXM);
               break;
         }
         tm11_finish(drive);
      }

      private void tm11_finish(int unit) {
         if(IsBitSet((uint)Register.MTC,MTC_INT_ENB)) {
            // With interrupts enabled, completion is delayed so the interrupt fires after ready is
            // set; otherwise ready is set at once.
            QueueIODelay(UniBusTM11.MTS_EOT,tm11_commandEnd,unit);
         } else {
            tm11_commandEnd(unit);
         }
      }

      private bool tm11_commandEnd(int param) {
         SetBit((uint)Register.MTS,MTS_TUR); // Controller Ready for next command
         SetBit((uint)Register.MTC,MTC_CUR); // Controller Ready for next command

         if(IsBitSet((uint)Register.MTC,MTC_INT_ENB)) {
            return true;
         }
         return false;
      }
      #endregion
   }
}
