using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus
{
	public class UniBusRL11 : UniBusDeviceBase
	{
		/// <summary>
		/// Register index equals word offset from the controller base.
		/// </summary>
		internal enum Register
		{
			csr, bar, dar, mpr, ber
		}

		internal enum DriveFunction
		{
			NoOp, WriteCheck, GetStatus, Seek,
			ReadHeader, Write, Read, ReadWithoutCheck
		}

		private const byte CSR_DRIVE_ERROR = 0x0E;

		private const byte NXM = 0x0D;

		private const byte CSR_HNF = 0x0C;

		private const byte CSR_OperationIncomplete = 0x0A;

		// No error
		private const byte CSR_OK = 0x00;

		public bool _driveLock { get; private set; }

		/// <summary>
		/// 40 sectors of 256 bytes per track; the first two units are larger with 1024 tracks, the
		/// last two have 512.
		/// </summary>
		private ushort[] SECTORS = new ushort[] { 40, 40, 40, 40 };
		private ushort[] TRACKS = new ushort[] { 1024, 1024, 512, 512 };

		// drive status words returned
		private ushort[] STATUS = new ushort[] { 0x9d, 0x9d, 0x1d, 0x1d };

		/// <summary>
		/// dar_internal holds the current head position (cylinder, head, sector) as returned by
		/// read header and updated by seeks.
		/// </summary>
		internal int dar_internal { get; set; }

		/// <summary>
		/// transferBuffer is declared but not referenced in this class.
		/// </summary>
		internal byte[] transferBuffer = new byte[0x10000];

		public UniBusRL11(uint start_address = 0x3FF900, uint length = 0x3F, string name = "RL11 Disk Controller") : base(start_address, length, name, 4)
		{
			this.UseUniBusMapping = true;
			this.InterruptPriority = 5;
			this.InterruptVector = 0x70;
			this.Reset();
		}

		public override void Reset()
		{
			if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
				Logger.Log(this.MemoryName + ": >>>>> Reset RL11 Registers!", Logger.LogLevel.Debug);
			this.ClearRegisters();
			SetBit((uint)Register.csr, 7); // Drive Ready
			SetBit((uint)Register.csr, 0);
			this._driveLock = false;
			this.ClearInterrupt();
		}

		public override uint ReadW(uint address)
		{
			var register = (Register)this.MapAddressToRegister(address);
			var value = (ushort)ReadRegisterW((uint)register);
			switch (register)
			{
				case Register.csr:
				case Register.bar:
				case Register.dar:
				case Register.mpr:
				case Register.ber:
					break;
				default:
					this.GenerateTrap(4, 0x10, 0);
					break;
			}
			if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
				Logger.Log($"{MemoryName}: Read from {Numeric.Num2Str(address, 8)}-{register} value = {Numeric.Num2Str(value, 4)}", Logger.LogLevel.Debug);
			return value;
		}

		public override bool WriteW(uint address, ushort value)
		{
			var register = (Register)this.MapAddressToRegister(address);
			if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
				Logger.Log($"{MemoryName}: Write to {Numeric.Num2Str(address, 8)}-{register} value {Numeric.Num2Str(value, 4)}", Logger.LogLevel.Debug);
			switch (register)
			{
				case Register.csr:

					// IE state before and after the write is compared, so disabling it withdraws
					// any pending interrupt.
					var was_IE = IsBitSet((uint)register, 6);
					var is_IE = ((value & 0x40) != 0);
					if (was_IE != is_IE)
					{
						if (!is_IE) // turn off
							ClearInterrupt();
					}

					ClearBit((uint)register, 15);   // Clear CSR_ERROR flag
					ClearBit((uint)register, 14);   // Clear RDY flag

					// CSR bit 7 is controller ready; the guest writes it as 0 to start a function,
					// so a clear bit here runs ExecuteGO.
					if ((value & 0x80) == 0) // go bit not set
					{
						// Mask 0xFC01 keeps the error bits and drive ready bit 0 while the guest
						// writes function, drive, IE and bus extension bits.
						WriteRegisterW((uint)register, value, 0xFC01);
						ExecuteGO();
					}
					else
					{
						// Setting IE while idle (bit 7 written as 1) raises an interrupt right
						// away, so the guest gets the completion it waits on.
						if (is_IE && (!was_IE))
							GenerateInterrupt(InterruptVector, InterruptPriority, 5);
						WriteRegisterW((uint)register, value, 0xFC01);
					}
					break;

				case Register.bar:
					WriteRegisterW((uint)register, value, 0x0001);
					break;

				case Register.dar:
					WriteRegisterW((uint)register, value);
					break;

				case Register.mpr:
					WriteRegisterW((uint)register, value);
					break;

				case Register.ber:
					WriteRegisterW((uint)register, value);
					break;

				default:
					this.GenerateTrap(4, 0x10, 0);
					return false;
			}
			return true;
		}

		public override void Clock(InterruptInfo? ii)
		{
			base.Clock(ii);
		}

		internal bool CommandEnd(int param)
		{
			if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
				Logger.Log($"{MemoryName}: CommandEnd, drive={param}", Logger.LogLevel.Debug);
			SetBit((uint)Register.csr, 7);
			SetBit((uint)Register.csr, 0);
			return IsBitSet((uint)Register.csr, 6);
		}

		internal void FinishFunction(byte drive)
		{
			if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
				Logger.Log($"{MemoryName}: FinishFunction, drive={drive}", Logger.LogLevel.Debug);
			// CPU expects RDY=1 on return, and the interrupt when IE is set.
			if (CommandEnd(drive))
				GenerateInterrupt();
		}

		internal override void DiskIOEnd(UniBusDeviceBase.IoErr err, byte drive, uint position, uint address, uint count)
		{
			var debug = Logger.IsLogEnabled(Logger.LogLevel.Debug);
			if (debug)
				Logger.Log($"{MemoryName}: DiskIOEnd, err={err} drive={Numeric.Num2Str(drive, 4)} position={Numeric.Num2Str(position, 4)} address={Numeric.Num2Str(address, 4)} count={Numeric.Num2Str(count, 4)}", Logger.LogLevel.Debug);
			uint sector = position / 0x100; // absolute 256 byte sector
												  // Lower 16 bits in memory address register.
			WriteRegisterW((uint)Register.bar, (ushort)(address & 0xFFFF));

			uint dx = ReadRegisterW((uint)Register.csr);     // expand bits
			// Bus address bits 16 and 17 return to CSR bits 4 and 5; for example 0x2_0000 sets bit
			// 5.
			dx = (ushort)((dx & 0xFFFFFFCF) | ((address >> 12) & 0x30));     // bits 12:13
			WriteRegisterW((uint)Register.csr, (ushort)dx);

			// Move 256 byte units to cylinder/track/sector
			uint temp = (ushort)(((sector / SECTORS[drive]) << 6) | (sector % SECTORS[drive]));

			dar_internal = (ushort)temp;

			// Words left are stored negated, like the guest wrote them; 256 words left gives
			// 0xFF00.
			ushort word_count = (ushort)((0x10000 - count) & 0xFFFF);// in words
			WriteRegisterW((uint)Register.mpr, word_count);  // word count

			if (debug)
				Logger.Log($"{MemoryName}: Landed at filepos {Numeric.Num2Str(position, 4)}  sector {Numeric.Num2Str(sector, 4)}", Logger.LogLevel.Debug);
			// Handle errors
			switch (err)
			{
				case UniBusDeviceBase.IoErr.ReadWriteError:
					SetBit((uint)Register.csr, 15); // error
					SetBit((uint)Register.csr, CSR_OperationIncomplete);
					break;

				case UniBusDeviceBase.IoErr.NoneExistentMemory:
					SetBit((uint)Register.csr, 15); // error
					SetBit((uint)Register.csr, NXM);
					break;
			}
			this.StreamClose(drive);
			QueueIODelay(20, this.CommandEnd, drive); // Report things are over
		}

		internal void ExecuteGO()
		{
			byte drive = csrDrive();
			ClearBit((uint)Register.csr, 0);

			var function = csrFunction();
			// also get drive info dependend BA, DAR, MPR
			uint dar = ReadRegisterW((uint)Register.dar);
			uint ba = ReadRegisterW((uint)Register.bar);  // expand bits
			uint mpr = ReadRegisterW((uint)Register.mpr);

			if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
				Logger.Log($"{MemoryName}: Function {function} on drive {drive}", Logger.LogLevel.Debug);

			switch (function)
			{
				case DriveFunction.GetStatus:
					// Bit 3 of DAR asks for a reset of the drive's errors; the status words hold
					// none, so it changes nothing here.
					// Bit 6 of the current position marks the head selected, merged into the fixed
					// status word for the drive.
					mpr = (ushort)(STATUS[drive] | (dar_internal & 64));
					// return status in MPR
					WriteRegisterW((uint)Register.mpr, (ushort)mpr);
					break;

				case DriveFunction.Seek:
					// Seek runs only when the low DAR bits hold the seek marker 01; otherwise the
					// function ends without moving.
					if ((dar & 3) != 1)
						break;

					// Bit 2 gives seek direction; bits 7 and up give the cylinder difference added
					// to or subtracted from the current cylinder, and bit 4 gives the new head,
					// moved to bit 6.
					if ((dar & 4) != 0)
						dar_internal = (ushort)(((dar_internal + (dar & 0xFF80)) & 0xFF80) | ((dar << 2) & 0x40));
					else
						dar_internal = (ushort)(((dar_internal - (dar & 0xFF80)) & 0xFF80) | ((dar << 2) & 0x40));
					break;

				case DriveFunction.ReadHeader:
					// return current position
					WriteRegisterW((uint)Register.mpr, (ushort)dar_internal);
					break;

				case DriveFunction.Write:
					// Get the cyl, track, sector destination from DAR
					if ((dar >> 6) >= TRACKS[drive])       // cyl > (per-drv)
					{
						SetBit((uint)Register.csr, 15); // error
						SetBit((uint)Register.csr, 12);  // invalid sector addr error
						break;
					}
					if ((dar & 0x3F) >= SECTORS[drive])    // sec >= sec/track
					{
						SetBit((uint)Register.csr, 15); // error
						SetBit((uint)Register.csr, 12);  // invalid sector addr error
						break;
					}
					// Calculate sector
					uint rw_sector = ((dar >> 6) * SECTORS[drive] + (dar & 0x3F));
					uint rw_memory = ReadRegisterW((uint)Register.csr);
					rw_memory = (rw_memory & 48) << 12;
					rw_memory |= ba;

					uint t = ReadRegisterW((uint)Register.ber);
					// Only writes add BER bits 0 to 5 as address bits 16 to 21; reads use the CSR
					// bits alone.
					rw_memory |= (uint)((t & 63) << 16); // extended memory addressing bits from BER
					uint word_count = (ushort)(0x10000 - mpr);  // in 16 bit words
					ExecuteDiskIO(UniBusDeviceBase.DiskIOFunc.Write, drive, rw_sector * 256, rw_memory, word_count);

					// Returning skips FinishFunction; completion comes from DiskIOEnd through the
					// delayed CommandEnd.
					return; // go bit now activated purely by DiskIODone

				case DriveFunction.Read:
				case DriveFunction.ReadWithoutCheck:
					// Get the cyl, track, sector destination from DAR
					if ((dar >> 6) >= TRACKS[drive])       // cyl > (per-drv)
					{
						SetBit((uint)Register.csr, 15); // error
						SetBit((uint)Register.csr, 12);  // invalid sector addr error
						break;
					}
					if ((dar & 0x3F) >= SECTORS[drive])    // sec >= sec/track
					{
						SetBit((uint)Register.csr, 15); // error
						SetBit((uint)Register.csr, 12);  // invalid sector addr error
						break;
					}
					// Calculate sector
					rw_sector = ((dar >> 6) * SECTORS[drive] + (dar & 0x3F));
					// Convert into Unibus reqs.
					rw_memory = ReadRegisterW((uint)Register.csr);
					rw_memory = (rw_memory & 48) << 12;
					rw_memory |= ba;

					word_count = (ushort)(0x10000 - mpr);  // in 16 bit words
					var position = rw_sector * 256;
					if (Logger.IsLogEnabled(Logger.LogLevel.Debug))
						Logger.Log($"{MemoryName}: GO: Disk address {Numeric.Num2Str(position, 4)}, Memory address {Numeric.Num2Str(rw_memory, 4)}, Byte count {Numeric.Num2Str(word_count, 4)} => @ Sector:{Numeric.Num2Str(rw_sector, 4)}", Logger.LogLevel.Debug);
					ExecuteDiskIO(UniBusDeviceBase.DiskIOFunc.Read, drive, position, rw_memory, word_count);
					return; // go bit now activated purely by DiskIODone
				case DriveFunction.NoOp:
				case DriveFunction.WriteCheck:
					break;
			}
			FinishFunction(drive);
		}

		/// <summary>
		/// Returns the drive number selected.
		/// </summary>
		/// <returns></returns>
		private byte csrDrive()
		{
			return (byte)((ReadRegisterW((uint)Register.csr) >> 8) & 3);
		}

		/// <summary>
		/// Returns the drive function bits from CSR.
		/// </summary>
		/// <returns></returns>
		private DriveFunction csrFunction()
		{
			return (DriveFunction)((byte)((ReadRegisterW((uint)Register.csr) >> 1) & 7));
		}
	}
}
