/*
 * Emulates a Winchester disk controller on the ND bus. The CPU reads and loads eight register
 * offsets, and loading a control word that leaves the controller active starts a disk operation on
 * the selected unit's image stream. All register state lives in one Regs instance shared by every
 * method. Write decodes the control word. ExecuteGO turns cylinder, head and sector into a byte
 * position, seeks, and moves words between stream and memory by DMA until the word counter reaches
 * zero. Completion is deferred through QueueIODelay to ReadEnd, failures go through HandleError,
 * and the geometry from SetDiskType drives both the size calculations and the position check.
 */
using System;
using System.Collections.Concurrent;
using Emulated.HW.Common.IO;
using static Emulated.Lib.Logger;
using static Emulated.Lib.Logger.LogLevel;
using static Emulated.Lib.Numeric;
using static Emulated.HW.ND.CPU.NDBUS.Regs;

namespace Emulated.HW.ND.CPU.NDBUS
{
	public class NDBusDiscControllerWinchester : NDBusDeviceBase 
	{
		/// <summary>
		/// Read and Write cast the incoming register offset straight to this enum, so an offset
		/// outside 0..7 matches no case: Read then returns 0 and Write does nothing.
		/// </summary>
		internal enum Register
		{
			ReadMemoryAddress = 0,
			LoadMemoryAddress = 1,
			ReadSectorCounter = 2,
			LoadBlockAddress = 3,
			ReadStatusRegister = 4,
			LoadControlWord = 5,
			ReadBlockAddress = 6,
			LoadWordCounterRegister = 7
		}

		public enum DiskTypes
		{
			CDC_9415_5_WREN		= 0,
			MicroPolis1304		= 1,
			Rodmi_RO208			= 2,
			CMI_CM6640			= 3,
			MicroPolis1325		= 4
		};


		private Regs regs = new Regs();

		public NDBusDiscControllerWinchester(byte thumbwheel, byte maxunits = 1): 
			base("Winchester Bus", maxunits)
		{

			// The thumbwheel code selects one of two register blocks, each eight registers long on
			// interrupt level 11 with its own ident code; any other code throws before a name or
			// geometry is set.
			switch(thumbwheel)
			{
				case 0:
					NDBusAddressBase = ParseIntValue("0500");
					NDBusAddressLength = 8;
					InterruptLevel = 11;
					IdentCode = (ushort)ParseIntValue("1");
					break;

				case 1:
					NDBusAddressBase = ParseIntValue("0510");
					NDBusAddressLength = 8;
					InterruptLevel = 11;
					IdentCode = (ushort)ParseIntValue("5");
					break;

				default:
					throw new Exception($"Unexpected thumbwheel code {thumbwheel} in {MemoryName}");
			}

			// The displayed unit number is the thumbwheel code plus one, so code 0 shows as 1.
			SetMemoryName($"Winchester Bus {Num2Str(thumbwheel+1, 4, true)}");
			// A geometry is set at construction, so the image size calculations work before any
			// later call to SetDiskType.
			SetDiskType(DiskTypes.MicroPolis1325);
		}

		public override void Reset()
		{
			regs.Clear();
		}

		internal override ushort IDENT(ushort level)
		{
			// Interrupts are disabled as soon as the CPU identifies this device, so no further
			// interrupt is requested until a control word enables them again.
			regs.interruptEnabled = false;

			return base.IDENT(level);
		}

		public override long CalculateImageSize()
		{
			// For MicroPolis1325 this is 1024 * 8 * 9 * 1024 = 75,497,472 bytes.
			return regs.bytesPrSector 
				* regs.headsPrCylinder 
				* regs.sectorsPrTrack 
				* regs.maxCylinders;
		}

		public override long CalculateImageDataSize()
		{
			var imgsize = CalculateImageSize();
			// A non-positive size means the geometry gives no usable image, reported as -1.
			if(imgsize <= 0)
				return -1;

			// badTracks is multiplied by a whole track set of heads and sectors. For
			// MicroPolis1325: 1024 * 8 * 9 * 14 = 1,032,192 bytes, leaving 74,465,280 bytes of
			// data.
			long padding = (regs.bytesPrSector 
							* regs.headsPrCylinder
							* regs.sectorsPrTrack
							* regs.badTracks);

			return imgsize - padding;
		}

		/// <summary>
		/// Overwrites only the geometry fields in regs. Both size calculations and the position
		/// check in ExecuteGO read these fields at call time.
		/// </summary>
		public void SetDiskType(DiskTypes dt)
		{
			// All are 1024 bytes pr. sector
			switch(dt)
			{
				case DiskTypes.CDC_9415_5_WREN:
					regs.bytesPrSector = 1024;
					regs.headsPrCylinder = 5;
					regs.sectorsPrTrack = 9;
					regs.maxCylinders = 697;
					regs.badTracks = 90;
					break;

				case DiskTypes.MicroPolis1304:
					regs.bytesPrSector = 1024;
					regs.headsPrCylinder = 6;
					regs.sectorsPrTrack = 9;
					regs.maxCylinders = 830;
					regs.badTracks = 120;
					break;

				case DiskTypes.Rodmi_RO208:
					regs.bytesPrSector = 1024;
					regs.headsPrCylinder = 8;
					regs.sectorsPrTrack = 9;
					regs.maxCylinders = 640;
					regs.badTracks = 0;
					break;

				case DiskTypes.CMI_CM6640:
					regs.bytesPrSector = 1024;
					regs.headsPrCylinder = 6;
					regs.sectorsPrTrack = 9;
					regs.maxCylinders = 640;
					regs.badTracks = 18;
					break;
			
				case DiskTypes.MicroPolis1325:
					regs.bytesPrSector = 1024;			// Always 1024
					regs.headsPrCylinder = 8;
					regs.sectorsPrTrack = 9;
					regs.maxCylinders = 1024;
					regs.badTracks = 14;
					break;
				
				default:
					throw new Exception("Invalid disk type");
			}
			Dbg($"Setting disk type '{dt}': BytesPrSector={regs.bytesPrSector}, HeadsPrCylinder={regs.headsPrCylinder}, SectorsPrTrack={regs.sectorsPrTrack}, MaxCylinders={regs.maxCylinders}");
			Dbg($"=> Image size: {CalculateImageSize()} bytes, Data size: {CalculateImageDataSize()} bytes");

		}

		public override ushort Read(int address)
		{
			var register = (Register)address;
			ushort retval = 0;

			switch(register)
			{
				case Register.ReadMemoryAddress:
					retval = regs.ReadMemoryAddress();
					break;

				case Register.ReadSectorCounter:
					retval = regs.sectorCounter;
					break;

				// SET REDCY - Must be set before issuing command???
				case Register.ReadStatusRegister:
					retval = regs.ReadStatusRegister();
					break;

				// Interrogate drive for stats ???
				// Always seems to write the control word after. Status could be all zeros?
				case Register.ReadBlockAddress:
					// The block address is rebuilt by SetBlockAddress on every read, so the value
					// reflects the current register state rather than the last value loaded.
					regs.SetBlockAddress();
					retval = regs.blockAddress;
					break;
			}

			return retval;
		}

		public override void Write(int address, ushort value)
		{
			var register = (Register)address;

			switch(register)
			{
				// Load TDA flipflop
				case Register.LoadMemoryAddress:
					regs.LoadMemoryAddress(value);
					break;
				
				case Register.LoadBlockAddress:
					regs.LoadBlockAddress(value);
					break;
				
				// Load SMD Control Word
				case Register.LoadControlWord:
					// Cleared before the new control word is decoded so the status cannot report a
					// completion from the previous operation.
					regs.transferComplete = false;
					regs.LoadControlWord(value);
					// A control word that leaves interrupts disabled also drops any interrupt
					// already being signalled.
					if(!regs.interruptEnabled)
					{
						SetInterruptStatus(false);
					}

					if(regs.active)
					{
						regs.ClearFlipFlops();
					}

					// An active control word runs the operation at once. Otherwise no disk access
					// happens, and the interrupt line follows the enable bit in test mode, or the
					// enable bit together with readyForTransfer outside it.
					if(regs.active 
						&& regs.deviceOperation != DeviceOperation.LoadAdditionalControlBits)
					{
						ExecuteGO();
					}
					else
					{
						if(regs.testMode)
						{
							SetInterruptStatus(regs.interruptEnabled);
						}
						else
						{
							SetInterruptStatus(regs.interruptEnabled && regs.readyForTransfer);
						}
					}
					break;

				// Set words to transfer
				case Register.LoadWordCounterRegister:
					// This counter holds words for transfers but a cylinder count for Seek.
					regs.wordCounter = value;
					break;
			}
		}
		
		/// <summary>
		/// Sectors count from zero here. With 8 heads and 9 sectors per track, C=2 H=3 S=4 gives
		/// ((2*8)+3)*9+4 = 175, and ExecuteGO turns that into byte position 175 * 1024 = 179,200.
		/// </summary>
		private long ConvertCHStoLBA(int cylinder, int head, int sector)
		{
			if(cylinder == 0 && head == 0 && sector == 0)
				return 0;

			return ((cylinder * regs.headsPrCylinder) + head) * regs.sectorsPrTrack + sector;
		}

		private void ExecuteGO()
		{
			int retval;
			
			// A unit number with no attached image fails immediately with error code 0.
			var unit = GetIODevice(regs.selectedUnit);
			if(unit == null)
			{
				HandleError(0);
				return;
			}

			var isReadOnly = unit.read_only;

			// Absolute position in stream
			var lba = ConvertCHStoLBA(regs.cylinder, regs.head, regs.sector);

			// Calc stream pos
			long streampos = lba * regs.bytesPrSector;

			// Validations
			long maxStreamSize = ConvertCHStoLBA(regs.maxCylinders, 
												regs.headsPrCylinder, 
												regs.sectorsPrTrack) 
												* regs.bytesPrSector;
			// The limit is computed from the maximum values themselves. For MicroPolis1325 it is
			// ((1024*8)+8)*9+9 = 73,809 sectors, or 75,580,416 bytes. Test mode skips this check.
			if(streampos > maxStreamSize)
			{
				if(!regs.testMode)
				{
					regs.addressMismatch = true;
					HandleError(1);
					return;
				}
			}

			// If this seek fails, bail out
			if(!StreamSeek(regs.selectedUnit, streampos, 
				regs.deviceOperation == DeviceOperation.WriteFormat))
			{
				// The seek is told whether the operation is WriteFormat. A failed seek sets
				// seekError and reports the error instead of transferring.
				regs.seekError = true;
				HandleError(1);
				return;
			}

			var testmode = "";
			if(regs.testMode) testmode = "[TESTMODE]";
			Log($"{testmode}[CoreAddress {Num2Str(regs.memoryAddress | (regs.memoryAddressHiBits << 16), 4, false)}] {regs.deviceOperation} on drive {regs.selectedUnit}. WC {regs.wordCounter} CHS [ {regs.cylinder} {regs.head} {regs.sector}] => LBA [{lba}] => Position {streampos} ");
		
			// Check Disk Activity
			switch(regs.deviceOperation)
			{
				// Write to core memory
				case DeviceOperation.ReadTransfer:
					// Each word read is stored by DMA at the 32-bit address formed from
					// memoryAddressHiBits and memoryAddress. If the stream ends early, wordCounter
					// and the addresses are left at the failing word.
					while(regs.wordCounter > 0)
					{
						retval = StreamReadWord(regs.selectedUnit);
						if(retval == -1)
						{
							//Since we read beyond what is "allocated" for this disk,
							//return error
							HandleError(1);
							return;
						}

						uint address = (uint) regs.memoryAddressHiBits << 16;
						address |= regs.memoryAddress;
						DMAWrite(address, (ushort) retval);
						// When the low address is 0xffff before the increment, the carry goes into
						// the high bits. For example, hi 0 and low 0xffff continue at hi 1.
						if(regs.memoryAddress == 0xffff)
						{
							regs.memoryAddressHiBits += 1;
						}
						regs.memoryAddress++;
						regs.wordCounter -= 1;
					}
					// The interrupt and ready state are not set here. ReadEnd applies them once
					// the HDD delay expires.
					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;
				
				// Write from core memory
				case DeviceOperation.WriteTransfer:
					// if bad track, write 0's
					if(regs.badTrack)
					{
						// On a bad track the controller writes wordCounter zero words without
						// reading memory, though the memory address still advances.
						Log($"Starting FORMAT on drive position {streampos}");
						if(isReadOnly)
						{
							Log("Disk is WRITE PROTECTED");
							regs.writeProtectError = true;
							// Write protection sets a flag and reports it through HandleError.
							HandleError(1);
							break;
						}
						
						while(regs.wordCounter > 0)
						{
							retval = 0;

							// A failed write means the position ran past the stream, and it is
							// flagged as a compare error.
							if(!StreamWriteWord(regs.selectedUnit, (ushort)retval))
							{
								// Then it is beyond stream size
								regs.compareError = true;
								HandleError(1);
								return;
							}

							if(regs.memoryAddress == 0xffff)
							{
								regs.memoryAddressHiBits += 1;
							}
							regs.memoryAddress++;
							regs.wordCounter -= 1;
						}

						//Event completed
						QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
						break;
					}
					
					Log($"Starting WRITE data on drive position {streampos}");
					
					if(isReadOnly)
					{
						Log("Disk is WRITE PROTECTED");
						regs.writeProtectError = true;
						HandleError(1);
						break;
					}
	
					// A normal write fetches each word from memory by DMA at the same 32-bit
					// address, with the same carry into the high bits.
					while(regs.wordCounter > 0)
					{
						uint address = (uint) regs.memoryAddressHiBits << 16;
						address |= regs.memoryAddress;
						retval = DMARead(address);

						if(!StreamWriteWord(regs.selectedUnit, (ushort)retval))
						{
							// Then it is beyond stream size
							regs.compareError = true;
							HandleError(1);
							return;
						}

						if(regs.memoryAddress == 0xffff)
						{
							regs.memoryAddressHiBits += 1;
						}
						regs.memoryAddress++;
						regs.wordCounter -= 1;
					}

					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);

					break;
				
				// Parity Bit Read, ignore
				case DeviceOperation.ReadParity:
					// Words are read and discarded. Only the low memory address advances, with no
					// carry into the high bits.
					Log($"Starting 'ReadParity' on drive position {streampos}");
					
					while(regs.wordCounter > 0)
					{
						retval = StreamReadWord(regs.selectedUnit);
						if(retval == -1)
						{
							//Since we read beyond what is "allocated" for this disk,
							//return error
							HandleError(1);
							return;
						}

						regs.memoryAddress += 1;
						regs.wordCounter -= 1;
					}

					//Event completed
					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				case DeviceOperation.Compare:
					Log($"Starting 'CompareTransfer' on drive position {streampos}");

					// Each stream word is compared with the memory word at the current address. A
					// short stream or the first mismatch stops with an error and leaves the
					// counters at that word.
					while(regs.wordCounter > 0)
					{
						retval = StreamReadWord(regs.selectedUnit);
						var core = DMARead((((uint)regs.memoryAddressHiBits)<<16) | regs.memoryAddress);
						if(retval == -1)
						{
							HandleError(1);
							return;
						}

						if(retval != core)
						{
							HandleError(1);
							return;
						}

						regs.memoryAddress   += 1;
						regs.wordCounter -= 1;
					}

					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// Seek Head
				case DeviceOperation.Seek:
					// The head moves by wordCounter cylinders and is clamped to 0..maxCylinders.
					// From cylinder 10, a TO_ZERO seek of 15 ends at 0.
					Log($"Starting 'Seek' on drive position {streampos}. Direction {regs.seekDirection} Count {regs.wordCounter}");
					if(regs.seekDirection == SeekDirection.TO_ZERO)
					{
						regs.cylinder -= regs.wordCounter;
						if(regs.cylinder < 0)
						{
							regs.cylinder = 0;
						}
					}
					else
					{
						regs.cylinder += regs.wordCounter;
						if(regs.cylinder > regs.maxCylinders)
						{
							regs.cylinder = regs.maxCylinders;
						}
					}

					regs.onCylinder = true;
					regs.seekError = false;
					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// Format command. Just nop it
				case DeviceOperation.WriteFormat:
					// Only the seek above is performed, then completion is queued as for other
					// operations.
					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// If this function is executed, the drive isn't a CDC_9415
				case DeviceOperation.LoadAdditionalControlBits:
					HandleError(1);
					break;

				// Return to 0 seek
				case DeviceOperation.ReturnToZeroSeek:
					// The position resets to 0/0/0 without touching the stream. The next operation
					// recomputes its position from these fields.
					regs.sector = 0;
					regs.head = 0;
					regs.cylinder = 0;
					regs.seekError = false;
					regs.onCylinder = true;
					QueueIODelay(IODELAY_HDD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;
			}
		}

		/// <summary>
		/// Runs when the queued HDD delay expires. It marks the controller ready and idle, and
		/// returns true only when interrupts are enabled.
		/// </summary>
		internal bool ReadEnd(int drive)
		{
			regs.readyForTransfer = true;
			regs.active = false;
			regs.ClearFlipFlops();

			//Event completed
			if (regs.interruptEnabled == true)
			{
				//To be safe, assign interrupts only under this logic
				return true;
			}
			return false;
		}

		/// <summary>
		/// The error code is only logged. The controller is left not ready and inactive, and an
		/// interrupt is raised only if error interrupts are enabled.
		/// </summary>
		private void HandleError(int error)
		{
			Log($"DISK ERROR {error}");
			regs.readyForTransfer = false;
			regs.active = false;
			regs.ClearFlipFlops();

			if(regs.errorInterruptEnabled)
			{
				SetInterruptStatus(true);
			}
		}
	}
}
