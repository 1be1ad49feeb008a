using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus
{
	public class UniBusRK11 : UniBusDeviceBase
	{
		/// <summary>
		/// Register order matches word offsets from 177400 upward, with offset 6 unused.
		/// </summary>
		internal enum Register
		{
			RKDS, RKER, RKCS, RKWC, RKBA, RKDA, RK_NOT_USED, RKDB
		}

		internal enum DriveFunction
		{
			ControlReset, Write, Read, WriteCheck, Seek, ReadCheck, DriveReset, WriteLock
		}

		/// <summary>
		/// Drive status.
		/// </summary>
		private const byte RKDS_SC0 = 0;
		private const byte RKDS_SC1 = 1;
		private const byte RKDS_SC2 = 2;
		private const byte RKDS_SC3 = 3;
		private const byte RKDS_SCA = 4;
		private const byte RKDS_WPS = 5;
		private const byte RKDS_RDY = 6;
		private const byte RKDS_DRY = 7;
		private const byte RKDS_SOK = 8;
		private const byte RKDS_SIN = 9;
		private const byte RKDS_DRU = 10;
		private const byte RKDS_RK05 = 11;
		private const byte RKDS_DPL = 12;
		private const byte RKDS_ID0 = 13;
		private const byte RKDS_ID1 = 14;
		private const byte RKDS_ID2 = 15;

		/// <summary>
		/// Error register.
		/// </summary>
		private const byte RKER_WCE = 0;
		private const byte RKER_CSE = 1;
		private const byte RKER_NXS = 5;
		private const byte RKER_NXC = 6;
		private const byte RKER_NXD = 7;
		private const byte RKER_TE = 8;
		private const byte RKER_DLT = 9;
		private const byte RKER_NXM = 10;
		private const byte RKER_PGE = 11;
		private const byte RKER_SKE = 12;
		private const byte RKER_WLO = 13;
		private const byte RKER_OVR = 14;
		private const byte RKER_DRE = 15;

		/// <summary>
		/// Control.
		/// </summary>
		private const ushort RKCS_BITMAP = 0xF080;

		/// <summary>
		/// RKCS_BITMAP keeps the status bits (RDY, SCP, HE, ERR and 12) as they are when the guest
		/// writes RKCS.
		/// </summary>
		private const ushort RKCS_BITMAL = 0x2DFE;
		private const byte RKCS_GO = 0;
		private const byte RKCS_FUNCTION0 = 1;
		private const byte RKCS_FUNCTION1 = 2;
		private const byte RKCS_FUNCTION2 = 3;
		private const byte RKCS_MEX0 = 4;
		private const byte RKCS_MEX1 = 5;
		private const byte RKCS_IE = 6;
		private const byte RKCS_RDY = 7;
		private const byte RKCS_SSE = 8;
		private const byte RKCS_EXB = 9;
		private const byte RKCS_FMT = 10;
		private const byte RKCS_IBA = 11;
		private const byte RKCS_SCP = 13;
		private const byte RKCS_HE = 14;
		private const byte RKCS_ERR = 15;

		/// <summary>
		/// Disk address.
		/// </summary>
		private const byte RKDA_SUR = 4;

		public bool _driveLock { get; private set; }

		// Tracks per drive; 0 marks a drive that doesn't exist.
		private ushort[] TRACKS = [406, 406, 406, 406, 406, 406, 406, 0];

		private ushort[] SECTORS = [12, 12, 12, 12, 12, 12, 12, 12];

		public UniBusRK11(uint start_address = 0x3FFF00, uint length = 0x10, string name = "RK11 Disk Controller") : base(start_address, length, name, 7)
		{
			this.UseUniBusMapping = true;
			this.InterruptPriority = 5;
			this.InterruptVector = 0x90;
			this.Reset();
		}

		public override void Reset()
		{
			this.ClearRegisters();
			SetBit((uint)Register.RKDS, RKDS_RDY);
			SetBit((uint)Register.RKDS, RKDS_DRY);  // Drive Ready
			SetBit((uint)Register.RKDS, RKDS_SOK);
			SetBit((uint)Register.RKDS, RKDS_RK05);
			SetBit((uint)Register.RKCS, RKCS_RDY); // set controller ready
			_driveLock = false;
			this.ClearInterrupt();
		}

		public override uint ReadW(uint address)
		{
			var register = (Register)this.MapAddressToRegister(address);
			var value = (ushort)ReadRegisterW((uint)register);
			switch (register)
			{
				case Register.RK_NOT_USED:
					return 0;

				case Register.RKDS:
				case Register.RKER:
				case Register.RKCS:
				case Register.RKWC:
				case Register.RKBA:
				case Register.RKDA:
				case Register.RKDB:
					return value;
				default:
					this.GenerateTrap(4, 0x10, address);
					break;
			}
			return value;
		}

		public override bool WriteW(uint address, ushort value)
		{
			var register = (Register)this.MapAddressToRegister(address);
			switch (register)
			{
				case Register.RKCS:

					var wasIE = IsBitSet((uint)register, RKCS_IE);

					WriteRegisterW((uint)register, value, RKCS_BITMAP);
					var isIE = IsBitSet((uint)register, RKCS_IE);
					if (wasIE != isIE)
					{
						if (isIE)
						{
							// Turning IE on while the controller is idle and GO is clear
							// interrupts at once, matching a device that is already ready.
							if (IsBitSet(2, RKCS_RDY) && IsBitClear((uint)register, RKCS_GO))
								this.GenerateInterrupt(this.InterruptVector, this.InterruptPriority, 5);
						}
						else
							ClearInterrupt();
					}

					// GO only starts a command while RDY is set; a GO written during a transfer is
					// left in the register but ignored.
					if (IsBitSet((uint)register, RKCS_GO) && IsBitSet((uint)register, RKCS_RDY))
					{
						ClearBit((uint)register, RKCS_GO);  // Clear GO flag
						ClearBit((uint)register, RKCS_RDY);  // Clear READY flag
						ClearBit((uint)register, RKCS_ERR);  // Clear ERR flag
						ClearBit((uint)Register.RKER, RKER_WCE);
						ClearBit((uint)Register.RKER, RKER_CSE);

						// Process last function
						byte drive = rkdaDriveSelect();
						// A control reset must act now so the guest sees a cleared controller at
						// once; every other function is delayed 20 ticks.
						if (rkcsFunction() == DriveFunction.ControlReset)   // do rk_go at once
							ExecuteGO(drive);
						else
							QueueIODelay(20, ExecuteDelayedGo, drive); // others delayed
					}
					break;

				case Register.RKWC:
					WriteRegisterW((uint)register, value);
					break;

				case Register.RKBA:
					WriteRegisterW((uint)register, value);
					break; ;

				case Register.RKDA:
					// RKDA is ignored while a command is running, so the drive and sector in use
					// can't change mid-transfer.
					if (IsBitSet(2, RKCS_RDY))
						WriteRegisterW((uint)register, value);
					break;

				case Register.RKDB:
					WriteRegisterW((uint)register, value);
					break;

				case Register.RKDS:
				case Register.RKER:
				case Register.RK_NOT_USED:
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

		/// <summary>
		/// Sets the drive id in the RKDS
		/// </summary>
		/// <param name="drive"></param>
		private void rkdsSetDriveID(byte drive)
		{
			// The drive number moves into bits 13 to 15; mask 8191 keeps the low 13 status bits
			// untouched.
			ushort d = (ushort)(drive << 13);
			WriteRegisterW(0, d, 8191);// 0o17777
		}

		/// <summary>
		/// Terminates a seek; returns whether an interrupt is requested.
		/// </summary>
		internal bool SeekEnd(int param)
		{
			byte drive = (byte)param;
			rkdsSetDriveID(drive);
			SetBit(2, RKCS_SCP); // search complete
			return IsBitSet(2, RKCS_IE);
		}

		/// <summary>
		/// Terminates a command; returns whether an interrupt is requested.
		/// </summary>
		internal bool CommandEnd(int drive)
		{
			rkdsSetDriveID((byte)drive);
			SetBit((uint)Register.RKCS, RKCS_RDY);
			// ERR sums up every RKER bit, HE the hard errors in bits 5 to 15.
			SetBitBoolean((uint)Register.RKCS, RKCS_ERR, ReadRegisterW((uint)Register.RKER) != 0);
			SetBitBoolean((uint)Register.RKCS, RKCS_HE, (ReadRegisterW((uint)Register.RKER) & 0xFFE0) != 0);
			return IsBitSet((uint)Register.RKCS, RKCS_IE);
		}

		internal override void DiskIOEnd(UniBusDeviceBase.IoErr err, byte drive, uint position, uint address, uint count)
		{
			// Write back the memory address reached
			WriteRegisterW((uint)Register.RKBA, (ushort)address);
			// Bits 16 and 17 of the final bus address go back into the MEX bits, so a follow-on
			// transfer continues where this one ended.
			SetBitBoolean((uint)Register.RKCS, RKCS_MEX0, (address >> 16 & 1) != 0);
			SetBitBoolean((uint)Register.RKCS, RKCS_MEX1, (address >> 17 & 1) != 0);
			SetBit(2, RKCS_SCP);  // Set search complete

			// Word count is stored as a two's complement negative; 128 words left gives 0x10000 -
			// 128 = 0xFF80.
			ushort word_count = (ushort)((0x10000 - count) & 0xFFFF);// in words
			WriteRegisterW(3, word_count);// word count register
			ushort cda = (ushort)(position / 512);  // current disk addr

			// cda = track * Sectors_per_track + sector (within track)
			ushort cdaSextuples = (ushort)(cda / SECTORS[drive]);
			ushort cdaSectors = (ushort)(cda % SECTORS[drive]);

			ushort cdaTracks = (ushort)((cdaSextuples << 4) | cdaSectors);
			// Mask 0xE000 keeps the drive select bits in RKDA while track and sector are
			// rewritten.
			WriteRegisterW(5, cdaTracks, 0xE000);  // current disk addr

			// Handle errors
			switch (err)
			{
				case IoErr.ReadWriteError:
					SetBit((uint)Register.RKER, RKER_TE);  // transfer error
					SetBit((uint)Register.RKER, RKER_DRE); // data response error
					SetBit((uint)Register.RKCS, RKCS_HE); // controller host(UNIBus) error
					SetBit((uint)Register.RKCS, RKCS_ERR);
					break;

				case IoErr.NoneExistentMemory:
					SetBit((uint)Register.RKER, RKER_DRE); // data response error
					SetBit((uint)Register.RKER, RKER_NXM); // Host Error NXM
					SetBit((uint)Register.RKCS, RKCS_HE);
					SetBit((uint)Register.RKCS, RKCS_ERR);
					break;

				case IoErr.CompareError:
					SetBit((uint)Register.RKER, RKER_DRE);  // data response error
					SetBit((uint)Register.RKER, RKER_WCE); // write check error
					SetBit((uint)Register.RKCS, RKCS_ERR);
					break;
			}
			// The stream is closed before reporting completion so the file is no longer held open
			// when RDY is seen.
			StreamClose(drive);

			// Note: the drive doesn't work instantaneously, but takes some time to move the interface.
			QueueIODelay(10, CommandEnd, drive); // Report things are over
		}

		/// <summary>
		/// Run later, so media changes can be handled by CPU before RK05 status is polled..
		/// </summary>
		private bool ExecuteDelayedGo(int param)
		{
			var drive = (byte)param;
			ExecuteGO(drive);
			// return true to stop requeing
			return false;
		}

		/// <summary>
		/// Executes the current function RKxx on RKDA selected drive.
		/// </summary>
		private void ExecuteGO(byte drive)
		{
			// Drive validity is checked before the function switch, so a nonexistent drive skips
			// the function and goes straight to CommandEnd.
			if (TRACKS[drive] == 0)
			{
				SetBit((uint)Register.RKER, RKER_NXD);  // Drive doesn't exist
				SetBit((uint)Register.RKER, RKER_DRE);
			}
			else
			{
				switch (this.rkcsFunction())
				{
					case DriveFunction.ControlReset:
						ClearInterrupt();
						this.Reset();
						break;

					case DriveFunction.Write:
						// WriteLock sets this flag; a write attempt then records a write-lockout
						// error and only ends the command.
						if (_driveLock)
						{
							SetBit((uint)Register.RKER, RKER_WLO);
							break;
						}
						// Note: the drive doesn't work instantaneously, but takes some time to move the IO interface.
						// Result is, interrupt is set asynchronously after the move is done and process return.
						if (ExecuteRW(drive, DiskIOFunc.Write))
							return;

						break;

					case DriveFunction.Read:
						if (ExecuteRW(drive, DiskIOFunc.Read))
							return;

						break;

					case DriveFunction.WriteCheck:
						if (ExecuteRW(drive, DiskIOFunc.WriteCheck))
							return;

						break;

					case DriveFunction.Seek:
						// All other ops do implicit seeks
						ClearBit((uint)Register.RKCS, RKCS_SCP);// clear search complete
						// Seek frees the controller at once; completion is reported later by
						// SeekEnd through SCP, not through RDY.
						SetBit((uint)Register.RKCS, RKCS_RDY);
						QueueIODelay(64, SeekEnd, drive);
						return;

					case DriveFunction.DriveReset:

						this._driveLock = false;
						// Clear error register and disk address.
						WriteRegisterW((uint)Register.RKER, 0);
						WriteRegisterW((uint)Register.RKDA, 0, 0xE000);
						// Drive reset also performs a seek to cylinder 0, reusing the Seek path.
						goto case DriveFunction.Seek;

					case DriveFunction.WriteLock:
						_driveLock = true;
						break;
				}
			}
			QueueIODelay(10, CommandEnd, drive);
		}

		/// <summary>
		/// Handler for read/write function execution (rk_rw).
		/// </summary>
		/// <returns></returns>
		private bool ExecuteRW(byte drive, UniBusDeviceBase.DiskIOFunc iofunc)
		{
			ClearBit((uint)Register.RKCS, RKCS_SCP);// clear search complete
			if (!this.IsDriveEnabled(drive))
			{
				SetBit((uint)Register.RKER, RKER_NXD); // NoneExistentDrive
				// Drive and attach errors queue the command's end here; the true return keeps
				// ExecuteGO from queuing a second CommandEnd.
				QueueIODelay(10, CommandEnd, drive);
				return true;
			}
			if (!IsDriveAttached(drive))
			{
				SetBit((uint)Register.RKER, RKER_DRE); // DataResponseError
				QueueIODelay(10, CommandEnd, drive);
				return true;
			}

			// decode disk address into byte sector address
			uint track = rkdaTrack();
			// Out-of-range track or sector only sets error bits; ExecuteGO's final CommandEnd then
			// brings back RDY.
			if (track >= TRACKS[drive])
			{
				SetBit((uint)Register.RKER, RKER_DRE); // DataResponseError
				SetBit((uint)Register.RKER, RKER_NXC); //NoneExistentCyl
				return false;
			}
			uint sector = rkdaSector();
			if (sector >= SECTORS[drive])
			{
				SetBit((uint)Register.RKER, RKER_DRE); // DataResponseError
				SetBit((uint)Register.RKER, RKER_NXS); //NoneExistentSect
				return false;
			}
			// The block number is cut to 16 bits before scaling to 512-byte sectors, e.g. track 3,
			// sector 5 gives (3*12+5)*512 = 20992.
			uint pos = (uint)((ushort)(track * SECTORS[drive] + sector)) * 512;
			uint ma = this.ReadRegisterW((uint)Register.RKCS);
			// Mask 48 picks MEX0 and MEX1 (bits 4 and 5); shifting them left by 12 makes bus
			// address bits 16 and 17.
			ma &= 48;
			uint ba = this.ReadRegisterW((uint)Register.RKBA);  // memory address
			ma = (ma << 12) | ba; // (upper 2 bits only in RKCS)
			var dsk_ba = this.ReadRegisterW((uint)Register.RKWC);  // size of operation
			// RKWC holds a negative word count; 0xFF00 means 0x100 words.
			ushort word_count = (ushort)(0x10000 - dsk_ba);// in words
			ExecuteDiskIO(iofunc, drive, pos, ma, word_count);
			return true; // device stays ready until I/O done
		}

		/// <summary>
		/// Returns current drive from disk address.
		/// </summary>
		/// <returns></returns>
		private byte rkdaDriveSelect()
		{
			return (byte)((ReadRegisterW((uint)Register.RKDA) >> 13) & 7);
		}

		/// <summary>
		/// Returns current surface from disk address.
		/// </summary>
		/// <returns></returns>
		private byte rkdaSurface()
		{
			return (byte)((ReadRegisterW((uint)Register.RKDA) >> 4) & 1);
		}

		/// <summary>
		/// Returns current cyl from disk address.
		/// </summary>
		/// <returns></returns>
		private uint rkdaCylinder()
		{
			return (ushort)((ReadRegisterW((uint)Register.RKDA) >> 5) & 255);
		}

		/// <summary>
		/// Returns current sector from disk address.
		/// </summary>
		/// <returns></returns>
		private uint rkdaSector()
		{
			return (ReadRegisterW((uint)Register.RKDA) & 15);
		}

		/// <summary>
		/// Returns current track from disk address.
		/// </summary>
		/// <returns></returns>
		private uint rkdaTrack()
		{
			// The track field covers bits 4 to 12, meaning the surface bit together with the
			// cylinder, which is why sectors max at 12 per track.
			return (ReadRegisterW((uint)Register.RKDA) >> 4) & 511;
		}

		/// <summary>
		/// Returns the current linear sector address.
		/// </summary>
		/// <returns></returns>
		private uint rkdaDiskAddress(byte drive)
		{
			return rkdaTrack() * SECTORS[drive] + rkdaSector();
		}

		/// <summary>
		/// Returns current function from CSR.
		/// </summary>
		/// <returns></returns>
		private DriveFunction rkcsFunction()
		{
			return (DriveFunction)((byte)((ReadRegisterW((uint)Register.RKCS) >> 1) & 7));  // RKCS_FUNCTION
		}
	}
}
