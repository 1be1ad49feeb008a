/*
 * Emulates a multi-drive disk controller behind a window of word registers. Controller registers
 * live in the base class's register store; per-drive registers live in arrays indexed by the unit
 * in rpcs2 bits 0-2. Writing GO to rpcs1 while ready runs ExecuteGO, which either changes drive
 * state at once, queues DelayedIO_Go to raise attention later, or turns cylinder/track/sector into
 * a byte offset and calls ExecuteDiskIO. Transfer completion comes back through DiskIOEnd, which
 * writes the word count and both addresses back and queues DelayedIO_End to set ready again.
 */
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus {
   public class UniBusRP11 :UniBusDeviceBase {
      /// <summary>
      /// Number of drive units. It sizes every per-drive array and matches the 3-bit unit field
      /// returned by rp11GetUnit.
      /// </summary>
      private const byte rp11units=8;

      /// <summary>
      /// Ordinals serve as register indexes for ReadRegisterW/WriteRegisterW and are what
      /// MapAddressToRegister's result is cast to.
      /// </summary>
      internal enum Register {
         rpcs1=0,
         rpwc,
         rpba,
         rpda,
         rpcs2,
         rpds,
         rper,
         rpas,
         rpla,
         rpdb,
         rpmr,
         rpdt,
         rpsn,
         rpof,
         rpdc,
         rpcc,
         rper2,
         rper3,
         rpec1,
         rpec2,
         rpbae,
         rpcs3
      }

      /// <summary>
      /// Values are the low six bits of rpcs1 including the GO bit 0, so each is odd: Seek=5 is
      /// function 2 shifted left with GO set.
      /// </summary>
      internal enum DriveFunction {
         Null=1,Unload=3,Seek=5,Recalibrate=7,Init=9,Release=11,Offset=13,ReturnToCentreLine=15,ReadInPreset=17,PackAck=19,Search=25,Write=49,Read=57
      }

      /// <summary>
      /// Per-unit tables indexed by unit number 0-7. DTYPE is returned unchanged by rpdt reads.
      /// </summary>
      private ushort[] DTYPE = { 0x2012,0x2012,0x2010,0x2010,0x2010,0x2010,0x2012,0x2022 };
      /// <summary>
      /// Geometry per unit: IsMBAValid bounds the disk address by these, and CalculateSector and
      /// DiskIOEnd convert between disk address and linear sector with them.
      /// </summary>
      private ushort[] SECTORS = {  22,  22,  22,  22,  22,  22,  22,  50 };
      private ushort[] SURFACES = { 19, 19, 19, 19, 19, 19, 19, 32 };
      private ushort[] CYLINDERS = { 815, 815, 815, 815, 815, 411, 815, 630 };

      /// <summary>
      /// 22-bit bus address of the transfer. Bits 0-15 come from rpba, bits 16-17 also through
      /// rpcs1 bits 8-9, and bits 16-21 through rpbae.
      /// </summary>
      private uint rp11_rpba = 0;
      /// <summary>
      /// Per-drive registers indexed by unit. rpda holds the track in the high byte and the sector
      /// in the low byte; rpdc holds the cylinder.
      /// </summary>
      private ushort[] rpda = new ushort[rp11units];
      private ushort[] rpof = new ushort[rp11units];
      private ushort[] rpdc = new ushort[rp11units];
      private ushort[] rper1 = new ushort[rp11units];
      private ushort[] rper3 = new ushort[rp11units];
      /// <summary>
      /// Drive status bits: 15 is attention (summarised by rpas reads), 8 must be set for
      /// drive-register access, 7 is set at transfer end, 10 marks last sector, 6 is set by pack
      /// acknowledge.
      /// </summary>
      private ushort[] rpds = new ushort[rp11units];

      /// <summary>
      /// Countdown for a deferred ExecuteGO, decremented by Clock; -1 means nothing is pending.
      /// </summary>
      private int tickGo = -1;
      public bool _driveLock { get; private set; }

      public UniBusRP11(uint start_address=0x3FFDC0,uint length=0x3F,string name="RP11 Disk Controller") : base(start_address,length,name,8) {
         InterruptPriority=5;
         InterruptVector=0xAC;

         Reset();
         UseUniBusMapping=false;
      }

      public override void Reset() {
         ClearRegisters();
         tickGo=-1;

         WriteRegisterW((uint)Register.rpcs1,0x880,0); // set controller ready and Get Status function.
         WriteRegisterW((uint)Register.rpcs2,0,0);
         for(int rpUnit=0;rpUnit<rp11units;rpUnit++) {
            rpda[rpUnit]=0x0;
            rpdc[rpUnit]=0x0;
            rpof[rpUnit]=0x0;
            rper1[rpUnit]=0x0;
            rper3[rpUnit]=0x0;
            // 0x11c0 includes bit 8, so only units 0-4 accept drive-register access; units 5-7 get
            // 0 and any access to their drive registers sets the error bits instead.
            rpds[rpUnit]=(ushort)(rpUnit<=4 ? 0x11c0 : 0x0);
         }
         rp11_rpba=0;
         _driveLock=false;
         ClearInterrupt();
      }

      /// <summary>
      /// Builds the value software sees in rpcs1. It clears stored bits 0, 8, 9 and 11 and fills
      /// bits 8-9 from address bits 16-17. For a drive with status bit 8 it sets bit 11, adding GO
      /// while ready (bit 7) is clear; otherwise it clears ready. Example: rp11_rpba 0x20000 yields
      /// 0x200.
      /// </summary>
      private uint CalculateRPCS1(byte drive) {
         uint val=0;
         uint cs1=ReadRegisterW((uint)Register.rpcs1);
         val=(ushort)((cs1 & ~0xb01) | ((rp11_rpba>>8) & 0x300));
         if((rpds[drive] & 0x100)!=0) {
            val|=0x800;
            if(((ushort)cs1 & 0x80)==0) {
               val|=1;
            }
         } else
            val&=0xff7f;
         return val;
      }

      public override uint ReadW(uint address) {
         // The unit is read from rpcs2 on every access, so drive registers always reflect the unit
         // last selected.
         Register reg=(Register)MapAddressToRegister(address);
         uint value=ReadRegisterW((uint)reg);
         byte drive=rp11GetUnit();
         switch(reg) {
            case Register.rpcs1: // RPCS1
               value=CalculateRPCS1(drive);
               break;
            case Register.rpba: // RPBA
               value=(ushort)(rp11_rpba & 0xffff);
               break;
            case Register.rpas: // RPAS
               value=0;
               // Attention summary: bit a is set when drive a has status bit 15; attention on
               // units 0 and 2 reads 0x0005.
               for(byte a=0;a<8;a++) {
                  if((rpds[a] & 0x8000)!=0) {
                     value|=(ushort)(1<<a); ;
                  }
               }
               break;
            case Register.rpdb: // RPDB
               value=0;
               break;
            case Register.rpbae: // RPBAE
               // Address bits 16-21 are returned in bits 0-5.
               value=(ushort)((rp11_rpba>>16) & 0x3F);
               break;
            case Register.rpcs3: // RPCS3
               value=0;
               break;
            case Register.rpwc: // RPWC
            case Register.rpcs2: // RPCS2
               break;
            default: {
               // Drive registers are served only when the selected drive has status bit 8.
               if((rpds[drive] & 0x100)!=0) {
                  switch(reg) {
                     case Register.rpcs3: // RPCS3
                        break;
                     case Register.rpda: // RPDA
                        value=rpda[drive];
                        break;
                     case Register.rpds: // RPDS
                        value=rpds[drive];
                        break;
                     case Register.rper: // RPER
                        value=0;
                        break;
                     case Register.rpla: // RPLA
                        value=0;
                        break;
                     case Register.rpmr: // RPMR
                        value=0;
                        break;
                     case Register.rpdt:// RPDT
                        value=DTYPE[drive];
                        break;
                     case Register.rpsn: // RPSN
                        // Serial number is the unit number plus one.
                        value=(byte)(drive+1);
                        break;
                     case Register.rpof:// RPOF
                        value=rpof[drive];
                        break;
                     case Register.rpdc:// RPDC
                        value=rpdc[drive];
                        break;
                     case Register.rpcc: // RPCC
                        // No separate current cylinder is kept, so the desired cylinder is
                        // returned.
                        value=rpdc[drive];
                        break;
                     case Register.rper2: // RPER2
                        value=0;
                        break;
                     case Register.rper3: // RPER3
                        value=0;
                        break;
                     case Register.rpec1: // RPEC1
                        value=0;
                        break;
                     case Register.rpec2: // RPEC2
                        value=0;
                        break;
                     default:
                        GenerateTrap(4,0x10,address);
                        value=0;
                        break;
                  }
               } else {
                  // Missing-drive path: rpcs2 bit 12 and rpcs1 bits 15 and 14 are set, an
                  // interrupt is raised if enabled, and the read returns 0.
                  SetBit((uint)Register.rpcs2,12);
                  SetBit((uint)Register.rpcs1,15); // trap error
                  SetBit((uint)Register.rpcs1,14); // hard error. 
                  if(IsBitSet((uint)Register.rpcs1,6)) { // IE is set 
                     GenerateInterrupt(5);
                  }
                  value=0;
               }
               break;
            }
         }
         return value;
      }

      public override bool WriteW(uint address,ushort data) {
         Register reg=(Register)MapAddressToRegister(address);
         byte drive=rp11GetUnit();
         uint cs1;
         switch(reg) {
            case Register.rpcs1: { // RPCS1
               // The computed view, not the stored word, supplies ready and the read-only bits. A
               // GO is therefore accepted only when the selected drive has status bit 8 and the
               // controller is ready.
               cs1=CalculateRPCS1(drive);

               // Data bits 8-9 become address bits 16-17; the 0x3cffff mask keeps bits 0-15 and
               // 18-21.
               rp11_rpba=(uint)((rp11_rpba & 0x3cffff) | ((data & 0x300)<<8));
               // Bits 15, 13, 12, 11 and 7 cannot be written; they keep the computed value and the
               // rest come from data.
               ushort csr=(ushort)((data & ~0xb880) | (cs1 & 0xb880));
               // Clearing IE (bit 6) withdraws any pending interrupt.
               if((csr & 0x40)==0) {
                  ClearInterrupt();
               }
               // Setting bit 6 without GO while the controller is ready raises an interrupt at once.
               if((data & 0x41)==0x40 && (cs1 & 0x80)!=0) {
                  GenerateInterrupt(5); // Unibus interrupt BR5
               }
               // The word must be stored before ExecuteGO, which reads the function code back from
               // rpcs1.
               WriteRegisterW((uint)reg,csr);
               if((csr & 1)!=0 && (cs1 & 0x80)!=0) {// GO and CONTROLLER READY
                  ExecuteGO();
               }
               
               break;
            }
            case Register.rpwc: // RPWC
               WriteRegisterW((uint)reg,data);
               break;
            case Register.rpba: // RPBA
               // Bit 0 is cleared, keeping the address even; bits 16-21 are kept.
               rp11_rpba=(rp11_rpba & 0x3f0000)|(uint)(data & 0xfffe);
               break;
            case Register.rpcs2: // CS2
               uint cs2=ReadRegisterW((uint)reg);
               // Only bits 0-5 are writable; bits 0-2 pick the unit used by drive-register access
               // and by ExecuteGO.
               cs2=(ushort)(data & 0x3F | (cs2 & ~0x3F));
               WriteRegisterW((uint)reg,(ushort)cs2);
               if(IsBitSet((uint)reg,5)) { // Initialize bit? 
                  // Reset rewrites rpcs2 to 0, so this clear also reselects unit 0.
                  Reset();
               }
               break;
            case Register.rpas: // write to RPAS register clears attention bits. 
               for(int driveAs=0;driveAs<8;driveAs++) {
                  if((rpds[driveAs] & 0x8000)!=0 && (data & (1<<driveAs))!=0) {
                     rpds[driveAs]&=0x7fff;
                  }
               }
               // Clear at least one ATA bit before clearing the master bit.
               if(data>0) {
                  ClearBit((uint)Register.rpcs1,15);
               }
               break;
            case Register.rpbae: // RPBAE
               rp11_rpba=(uint)(((data & 0x3F)<<16) | (rp11_rpba & 0xFFFF));
               break;
            case Register.rpdb: // RPDB
            case Register.rpcs3:
               break; // RPCS3 - not implemented 
            default: // all drive registers here.
               if((rpds[drive] & 0x100)!=0) {
                  switch(reg) {
                     case Register.rpda: // RPDA
                        // Keeps track bits 8-12 and sector bits 0-4. The range against the drive's
                        // geometry is checked only when a read or write starts, by IsMBAValid.
                        rpda[drive]=(ushort)(data & 0x1F1F);
                        // SECTORS and SURFACES unimplemented. 
                        break;
                     case Register.rpds: // RPDS
                     case Register.rper: // RPER
                     case Register.rpla: // RPLA
                     case Register.rpdt: // RPDT
                     case Register.rpsn: // RPSN
                     case Register.rpcc: // RPCC
                     case Register.rpcs3: // RPCS3
                        break;
                     case Register.rpmr: // RPMR - Not Implemented. 
                        break;
                     case Register.rpof: // RPOF
                        rpof[drive]=data;
                        break;
                     case Register.rpdc: // RPDC
                        // Cylinder is masked to 10 bits (0-1023) with no range check here.
                        rpdc[drive]=(ushort)(0x3FF & data);
                        // CYLINDERS unimplemented
                        break;
                     case Register.rper2: // RPER2
                     case Register.rper3: // RPER3
                     case Register.rpec1: // RPEC1
                     case Register.rpec2: // RPEC2
                        break;
                     default:
                        GenerateTrap(4,0x10,address);
                        break;
                  }
               } else {
                  SetBit((uint)Register.rpcs2,12);
                  SetBit((uint)Register.rpcs1,15); // trap error
                  SetBit((uint)Register.rpcs1,14); // hard error. 
                  if(IsBitSet((uint)Register.rpcs1,6)) {// IE is set 
                     GenerateInterrupt(5);
                  }
               }
               break;
         }
         return true;
      }

      /// <summary>
      /// Once tickGo counts down from a positive value to 0 it is disarmed to -1 and ExecuteGO runs
      /// once; while it is -1 nothing happens.
      /// </summary>
      public override void Clock(InterruptInfo ii) {
         base.Clock(ii);
         if(tickGo>0) {
            tickGo--;
         }
         if(tickGo==0) {
            tickGo=-1;
            ExecuteGO();
         }
      }

      /// <summary>
      /// Delayed end of a positioning function: it sets attention on the unit and rpcs1 bit 15,
      /// returning true only when IE (rpcs1 bit 6) is set.
      /// </summary>
      public bool DelayedIO_Go(int param) {
         byte unit=(byte)param;
         rpds[unit]|=(1<<15); // 0x8000 - ATA
         SetBit((uint)UniBusRP11.Register.rpcs1,15);
         if(IsBitSet((uint)UniBusRP11.Register.rpcs1,6)) {
            return true;
         }
         return false;
      }

      /// <summary>
      /// Delayed end of a transfer, queued by DiskIOEnd. It sets status bit 7 and controller ready,
      /// which ClearErrorBits cleared when the transfer started.
      /// </summary>
      public bool DelayedIO_End(int param) {
         byte unit=(byte)param;
         rpds[unit]|=(1<<7); // 0x80 - DA
         SetBit((uint)UniBusRP11.Register.rpcs1,7);
         if(IsBitSet((uint)UniBusRP11.Register.rpcs1,6)) {
            return true;
         }
         return false;
      }

      /// <summary>
      /// Same attention update as DelayedIO_Go, taking the unit as a byte.
      /// </summary>
      internal bool InterruptCallBackGo(byte drive) {
         rpds[drive]|=(1<<15); // 0x8000 - ATA
         SetBit((uint)UniBusRP11.Register.rpcs1,15);
         if(IsBitSet((uint)UniBusRP11.Register.rpcs1,6)) {
            return true;
         }
         return false;
      }

      internal override void DiskIOEnd(IoErr err,byte drive,uint position,uint address,uint count) {
         // Total sectors on the drive, used for the last-sector test below.
         int cyl=CYLINDERS[drive]*SURFACES[drive]*SECTORS[drive];
         // Rounds the byte offset up to a whole sector: 1000 gives 2, 1024 gives 2.
         uint sector=(position+511)/512;
         // Stored in two's complement form, as CalculateWordCount expects: count 256 gives 0xFF00,
         // count 0 gives 0.
         uint wc=(uint)(0x10000-count & 0xffff);
         WriteRegisterW((uint)Register.rpwc,(ushort)wc);
         rp11_rpba=address & 0x3FFFFF;
         uint lcv;
         // Inverse of CalculateSector: on unit 0 (22 sectors, 19 surfaces) sector 500 gives lcv
         // 22, rpda 0x0310 and rpdc 1.
         lcv=sector/SECTORS[drive];
         rpda[drive]=(ushort)((lcv % SURFACES[drive])<<8|(sector % SECTORS[drive]));
         rpdc[drive]=(ushort)(lcv/SURFACES[drive]);

         if(sector>=cyl)
            rpds[drive]|=1<<10; // Last Sector
         switch(err) {
            case IoErr.ReadWriteError:
               if(Logger.IsLogEnabled(Logger.LogLevel.debug))
                  Logger.Log($"{base.MemoryName}: ReadWrite Error");
               SetBit((uint)Register.rpcs2,13); // R/W header error?
               break;
            case IoErr.NoneExistentMemory:
               if(Logger.IsLogEnabled(Logger.LogLevel.debug))
                  Logger.Log($"{base.MemoryName}: NoneExistentMemory Error");
               SetBit((uint)Register.rpcs2,15); // NXM
               break;
         }

         // The stream is closed before ready returns through DelayedIO_End after a delay of 20.
         StreamClose(drive);

         QueueIODelay(20,DelayedIO_End,drive); // ok.
      }

      private void StartDelayedGo() {
         // Once GO action is called tock the otherside...
         // Give it a few cycles before doing anything. 
         tickGo=10;
      }

      private bool IsMBAValid(byte unit) {
         // Rejects a cylinder, track or sector at or beyond the unit's geometry. The caller still
         // queues DelayedIO_Go, so the failure surfaces as attention.
         if(rpdc[unit]>=CYLINDERS[unit] || (rpda[unit]>>8)>=SURFACES[unit] || (rpda[unit] & 0xff)>=SECTORS[unit]) {
            rper1[unit]|=0x400;     //Invalid Disk Address Error
            SetBit((uint)Register.rpcs1,15);
            SetBit((uint)Register.rpcs1,14);
            return false;
         }
         return true;
      }

      /// <summary>
      /// Clearing rpcs1 bit 7 marks the controller not ready, so GO writes are ignored until
      /// DelayedIO_End sets it after the transfer.
      /// </summary>
      private void ClearErrorBits(byte unit) {
         ClearBit((uint)Register.rpcs1,14);    //Clear Hard Error
         ClearBit((uint)Register.rpcs1,13);    //Clear RPER1 Error
         ClearBit((uint)Register.rpcs1,12);    //Clear NXD
         ClearBit((uint)Register.rpcs1,7);     //Clear Done
         ClearBit((uint)Register.rpcs2,11);    //Clear Programming Error
         rpds[unit]=(ushort)(rpds[unit] & 0xffff-0x480); //Clear Bits 10 and 7 - lastsector & Seek End
      }

      private int CalculateSector(byte unit) {
         // Linear sector = (cylinder*surfaces + track)*sectors + sector; cylinder 1, track 3,
         // sector 16 on unit 0 gives (19+3)*22+16 = 500.
         return (((rpdc[unit]*SURFACES[unit])+(rpda[unit]>>8))*SECTORS[unit])+(rpda[unit] & 0xff);
      }

      private uint CalculateWordCount(byte unit) {
         uint wc=ReadRegisterW((uint)UniBusRP11.Register.rpwc);
         // rpwc holds the negated word count: 0xFF00 gives 256, while 0 gives 0 rather than 65536.
         return (ushort)(0x10000-wc & 0xffff);
      }

      /// <summary>
      /// Positioning functions move nothing and only report attention after a delay. Init,
      /// ReadInPreset and PackAck change drive state at once without attention. Read and Write
      /// start a transfer that finishes in DiskIOEnd, and unlisted codes only clear attention.
      /// </summary>
      private void ExecuteGO() {
         int sector=0;
         byte unit=rp11GetUnit();
         rpds[unit]&=0x7fff; // clear attenton.

         switch(rp11GetFunction()) {
            case DriveFunction.Null: // 1
               break;
            case DriveFunction.Unload: // 3
            case DriveFunction.Seek: // 5
            case DriveFunction.Recalibrate:// 7
               QueueIODelay(12,DelayedIO_Go,unit); // Wait cycles before callback. 
               break;
            case DriveFunction.Init: // 9
               rpds[unit]=0x11c0;	// Set Bits 12, 10, 7 and 6 Clear All Error bits for drive.
               rpda[unit]=0;
               rpdc[unit]=0;
               // Rewriting rpcs1 also clears IE (bit 6).
               WriteRegisterW((uint)Register.rpcs1,0x880);// Controller Ready and Return to get status!!
               break;
            case DriveFunction.Release: // 11 - not implemented
               break;
            case DriveFunction.Offset: // 13
            case DriveFunction.ReturnToCentreLine: // 15
               QueueIODelay(12,DelayedIO_Go,unit); // Wait cycles before callback.
               break;
            case DriveFunction.ReadInPreset: // 17
               rpda[unit]=rpdc[unit]=0;
               rpds[unit]=0x11c0;// Set Bits 12, 10, 7 and 6 Clear All Error bits for drive.
               rpof[unit]=0;
               break;
            case DriveFunction.PackAck: // 19
               rpds[unit]|=0x40;// Pack Ack
               break;
            case DriveFunction.Search: // 25
               QueueIODelay(12,DelayedIO_Go,unit); // Wait cycles before callback.
               break;
            case DriveFunction.Write: // 49
               if(!IsMBAValid(unit)) {
                  QueueIODelay(12,DelayedIO_Go,unit);
                  return;
               }
               // Do error R/W error check
               ClearErrorBits(unit);
               sector=CalculateSector(unit);

               // Starts at byte offset sector*512 and the current bus address, with the word count
               // decoded from rpwc.
               ExecuteDiskIO(DiskIOFunc.Write,unit,(uint)(sector*512),rp11_rpba,CalculateWordCount(unit));
               break;
            case DriveFunction.Read: // 57
               if(!IsMBAValid(unit)) {
                  QueueIODelay(12,DelayedIO_Go,unit);
                  return;
               }

               ClearErrorBits(unit);
               sector=CalculateSector(unit);

               ExecuteDiskIO(DiskIOFunc.Read,unit,(uint)(sector*512),rp11_rpba,CalculateWordCount(unit));
               break;
         }
      }

      private DriveFunction rp11GetFunction() {
         // Includes GO in bit 0, matching the odd DriveFunction values.
         return (DriveFunction)(byte)(ReadRegisterW((uint)UniBusRP11.Register.rpcs1) & 0x3F);
      }

      private byte rp11GetUnit() {
         return (byte)(ReadRegisterW((uint)UniBusRP11.Register.rpcs2) & 7);
      }
   }
}
