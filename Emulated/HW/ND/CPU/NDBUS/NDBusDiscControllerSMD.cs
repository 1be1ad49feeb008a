/*
 * Emulates a disc controller on the ND bus that moves whole transfers between an attached disk
 * image and memory by DMA. The CPU loads memory address, block address and word count through
 * paired registers, then writes a control word whose go bit makes ExecuteGO run the complete
 * transfer at once and queue ReadEnd after a delay. Bit 15 of the last control word (CWRBit) gives
 * each register offset a second meaning, and flip-flops in the shared ControllerRegs make
 * back-to-back accesses alternate between the low word and the high bits. Failures go through
 * HandleError, which stops the controller and interrupts only when error interrupts are enabled.
 */
using Emulated.HW.Common.IO;
using static Emulated.Lib.Logger;
using static Emulated.Lib.Logger.LogLevel;
using static Emulated.Lib.Numeric;
using static Emulated.HW.ND.CPU.NDBUS.ControllerRegs;
using System;
using System.Collections.Concurrent;

namespace Emulated.HW.ND.CPU.NDBUS
{
	public class NDBusDiscControllerSMD : NDBusDeviceBase
	{
		/// <summary>
		/// Offsets from NDBusAddressBase: Read handles only the even ones and Write only the odd
		/// ones.
		/// </summary>
		internal enum Register
		{
			ReadMemoryAddress = 0,
			LoadMemoryAddress = 1,
			ReadSeekCondition = 2,
			LoadBlockAddress = 3,
			ReadStatusRegister = 4,
			LoadControlWord = 5,
			ReadBlockAddress = 6,
			LoadWordCounterRegister = 7
		}

		
		/// <summary>
		/// All controller and per-unit state, shared by the register handlers, ExecuteGO, ReadEnd
		/// and HandleError.
		/// </summary>
		private ControllerRegs regs;

		public NDBusDiscControllerSMD(ControllerType type, byte thumbwheel, byte maxunits = 4): 
			base("SMD Controller", maxunits)
		{
			// Thumbwheel 0 to 3 chooses the base address and ident code; every setting uses 8
			// registers and level 11, and any other value throws.
			switch(thumbwheel)
			{
				case 0:
					NDBusAddressBase = ParseIntValue("01540");
					NDBusAddressLength = 8;
					InterruptLevel = 11;
					IdentCode = (ushort)ParseIntValue("017");
					break;

				case 1:
					NDBusAddressBase = ParseIntValue("01550");
					NDBusAddressLength = 8;
					InterruptLevel = 11;
					IdentCode = (ushort)ParseIntValue("020");
					break;

				case 2:
					NDBusAddressBase = ParseIntValue("0540");
					NDBusAddressLength = 8;
					InterruptLevel = 11;
					IdentCode = (ushort)ParseIntValue("2");
					break;

				case 3:
					NDBusAddressBase = ParseIntValue("0550");
					NDBusAddressLength = 8;
					InterruptLevel = 11;
					IdentCode = (ushort)ParseIntValue("6");
					break;

				default:
					throw new Exception($"Unexpected thumbweel code {thumbwheel} in {MemoryName}");
			}

			// Every controller type describes its units as this one disk type.
			var dt = SMDDisk.DiskType.Disk_75_MB;
			regs = new ControllerRegs(type, maxunits, dt);

			string ctype = "";
			switch(type)
			{
				case ControllerType.BIG_DISC_CONTR:
					ctype = "BigDisk";
					break;

				case ControllerType.ECC_DISC_CONTR:
					ctype = "ECC";
					break;

				case ControllerType.SMD_10MHZ_CONTR:
					ctype = "SMD 10Mhz";
					break;
			
				case ControllerType.SMD_15MHZ_CONTR:
					ctype = "SMD 15Mhz";
					break;

				default:
					ctype = "HDD";
					break;
			}

			// The thumbwheel is shown one higher, so setting 0 is named controller 1.
			SetMemoryName($"{ctype} Controller {Num2Str(thumbwheel+1, 4, true)}");
		}

		public override void Reset()
		{
			regs.Reset();
		}

		/// <summary>
		/// Identifying the controller drops interrupt enable, so further interrupts need a new
		/// control word with bit 0 set.
		/// </summary>
		internal override ushort IDENT(ushort level)
		{
			regs.interruptEnabled = false;

			return base.IDENT(level);
		}

		public override ushort Read(int address)
		{
			var register = (Register)address;
			ushort retval = 0;

			// With no unit selected, every register, status included, reads as 0.
			if(regs.selectedDisk == null)
			{
				return 0;
			}

			switch(register)
			{
				case Register.ReadMemoryAddress:
					// With a flip-flop present, successive reads alternate: e.g. the first gives
					// wordCounter and the next wordCounterHI. Without one, each read gives the low
					// word.
					if(regs.CWRBit)	// Read WCR
					{
						if(regs.wcrFlipFlop == false
							|| !regs.HAVE_WORDCOUNTRER_FLIPFLOP)
						{
							retval = regs.wordCounter;
							regs.wcrFlipFlop = true;
						}
						else
						{
							retval = regs.wordCounterHI;
							regs.wcrFlipFlop = false;
						}
					}
					else // Read MAR
					{
						if(regs.marFlipFlop == false
							|| !regs.HAVE_COREMEMORY_FLIPFLOP)
						{
							retval = regs.coreAddress;
							regs.marFlipFlop = true;
						}
						else
						{
							retval = regs.coreAddressHiBits;
							regs.marFlipFlop = false;
						}
					}
					break;

				case Register.ReadSeekCondition:
					if(regs.CWRBit)
					{
						retval = regs.eccCount;
						Log($"Reading ECC Count = 0x{retval:X4}");
					}
					else // SC_Register
					{
						// Low four bits carry per-unit seek-complete flags; the unit number goes
						// in bits 8-9.
						retval = (ushort)(regs.seekCompleteBits & 0x0f);
						// The unit number goes to bits 8-9; e.g. unit 2 with seekCompleteBits 0x5
						// reads 0x0205.
						retval |= (ushort)((regs.selectedUnit << 8) & 0x300);

						// Must be non-zero if an error occurs
						if(regs.seekError)
						{
							retval |= 0x800;
						}

						// Buffer empty
						if(regs.controllerType == ControllerType.SMD_15MHZ_CONTR
							|| regs.controllerType == ControllerType.SMD_10MHZ_CONTR)
						{
							// The 10 and 15 MHz SMD types always report the buffer as empty.
							retval |= 0x1000;
						}
					}
					break;

				case Register.ReadStatusRegister:
					if(regs.CWRBit)
					{
						// The pattern is rebuilt on each read; since this branch runs only with
						// CWRBit set, 0x8000 is always added, so an ECC controller reads 0xF800
						// and an SMD one 0xB800.
						regs.eccPatternRegister = 0;
						regs.eccPatternRegister |= 0x3800; // @11-13
						if(regs.controllerType == ControllerType.BIG_DISC_CONTR
							|| regs.controllerType == ControllerType.ECC_DISC_CONTR)
						{
							regs.eccPatternRegister |= 0x4000;	// @position 1
						}

						if(regs.CWRBit)
						{
							regs.eccPatternRegister |= 0x8000;	// @position 0
						}

						retval = regs.eccPatternRegister;
					}
					else
					{
						// The status word is taken before the flip-flops are cleared, so it
						// reflects the state from before this read.
						retval = regs.ReadStatusRegister();
						regs.ClearFlipFlops();
					}
					break;

				case Register.ReadBlockAddress:
					if(regs.CWRBit)	// Read Block Address II
					{
						retval = (ushort) regs.blockAddressII;
					}
					else // Read Block Address I
					{
						retval = (ushort) regs.blockAddressI;
					}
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
					if(regs.CWRBit)	// Write ECC MASK (A trytes in the spec, only bits used. B byte is faulty)
					{
						// Outside test mode with marginal recovery, a mask write here changes
						// nothing; inside it, each write steps coreAddress up and wordCounter down
						// by one, with no carry into the high parts.
						if(regs.testMode && regs.marginalRecovery)
						{
							// Increment Address
							regs.coreAddress++;
							regs.wordCounter--;
							break;
						}
					}
					else // Load Memory Address
					{
						if(regs.active)
						{	
							regs.illegalLoad = true;
							HandleError(DiskError.ILLEGAL_WHILE_DRIVE_IS_ACTIVE);
							break;
						}

						// Write order follows the flip-flop: when it is false the value fills the
						// high 8 bits and sets it, so the next write fills the low word and clears
						// it.
						if(regs.mawFlipFlop == true
							|| !regs.HAVE_MEMORYADDRESS_FLIPFLOP)
						{
							regs.coreAddress = value;
							regs.mawFlipFlop = false;
						}
						else
						{
							regs.mawFlipFlop = true;
							regs.coreAddressHiBits = (ushort)(value & 0x00ff);
						}
					}
					break;
				case Register.LoadBlockAddress:
					// Both block address loads are refused while a transfer is active.
					if(regs.active)
					{
						// Missing from Parity Spec??
						regs.illegalLoad = true;
						HandleError(DiskError.ILLEGAL_WHILE_DRIVE_IS_ACTIVE);
						break;
					}

					if(regs.CWRBit)
					{
						regs.blockAddressII = value;
					}
					else
					{
						regs.blockAddressI = value;
					}
					break;

				// Load SMD Control Word
				case Register.LoadControlWord:
					// While active the whole control word is ignored, including the clear bit.
					if(regs.active)
						break;

					regs.readyForTransfer = true;

					// Layout: bit 0 interrupt, bit 1 error interrupt, bit 2 go, bit 3 test, bit 4
					// clear, bits 7-9 unit, bit 10 marginal recovery, bits 11-14 operation, bit 15
					// CWRBit; e.g. 0x0805 enables interrupts and starts operation 1 on unit 0.
					regs.interruptEnabled = (value & 0x0001) != 0;
					if(!regs.interruptEnabled)
					{
						SetInterruptStatus(false);
					}
					regs.errorInterruptEnabled = (value & 0x0002) != 0;
					regs.active = (value & 0x0004) != 0;
					regs.testMode = (value & 0x0008) != 0;
					
					// Don't enable this if memory address is 22 bits
					if(!regs.HAVE_MEMORYADDRESS_FLIPFLOP)
					{
						// Only without the address flip-flop, bits 5-6 give two high address bits;
						// e.g. 0x0060 sets them to 3, reaching addresses up to 0x3FFFF.
						regs.coreAddressHiBits = (ushort)((value >> 5) & 0x0003);
					}

					regs.SetSelectedUnit((byte)((value >> 7) & 0x07));
					regs.marginalRecovery = (value & 0x0400) != 0;
					regs.deviceOperation = (DeviceOperation)((value >> 11) & 0x000F);

                    // Clear Found Flops
					if((value & 0x0010) != 0)
					{
						if(regs.selectedDisk != null)
						{
							regs.selectedDisk.diskUnitNotReady = false;
						}
                        
						regs.seekCompleteBits |= (1 << regs.selectedUnit);

						regs.active = false;
						regs.coreAddress = 0;
						regs.coreAddressHiBits = 0;
						regs.blockAddressI = 0;
						regs.blockAddressII = 0;
						regs.wordCounter = 0;
						regs.wordCounterHI = 0;
						regs.readyForTransfer = false;
						regs.ClearFlipFlops();
						regs.ClearErrors();
					}

					// Set after the clear step, so it steers the following register accesses, not
					// this write.
					regs.CWRBit = (value & 0x8000) != 0;

					if(regs.selectedDisk != null)
					{
						regs.selectedDisk.onCylinder = true;
					}
				
					if(regs.active)
					{
						if(regs.selectedDisk == null)
						{
							regs.hardwareError = true;
							HandleError(DiskError.DRIVE_NOT_SELECTED);
							break;
						}
						regs.selectedDisk.onCylinder = true;
						regs.selectedDisk.diskUnitNotReady = false;
						
						// The transfer runs synchronously here; active stays set until ReadEnd or
						// HandleError.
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
					if(regs.CWRBit)
					{
						// The ECC control pair works like the memory address pair; bit 0 of the
						// low word resets the ECC counter and bit 1 sets hardwareError.
						if(regs.wcEccwFlipFlop == true
							|| !regs.HAVE_ECC_FLIPFLOP)
						{
							regs.eccControl = value;
							if((regs.eccControl & 0x1) != 0)
							{
								regs.eccCount = 0;	// Reset ECC error counter
							}
							
							if((regs.eccControl & 0x2) != 0)
							{
								regs.hardwareError = true;
							}
							// ECC_IN part

							regs.wcEccwFlipFlop = false;
						}
						else
						{
							regs.eccControlHI = (ushort)(value & 0x00ff);
							regs.wcEccwFlipFlop = true;
						}
					}
					else
					{
						// The word counter pair follows the same flip-flop order as the memory
						// address.
						if(regs.wcwFlipFlop == true
							|| !regs.HAVE_WORDCOUNTRER_FLIPFLOP)
						{
							regs.wordCounter = value;
							regs.wcwFlipFlop = false;
						}
						else
						{
							regs.wordCounterHI = (ushort)(value & 0x00ff);
							regs.wcwFlipFlop = true;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Linear sector = (cylinder * heads + head) * sectors + sector; e.g. with 5 heads and 18
		/// sectors, C2 H1 S3 gives 11 * 18 + 3 = 201. Gives -1 with no unit selected.
		/// </summary>
		private long ConvertCHStoLBA(int cylinder, int head, int sector)
		{
			if(regs.selectedDisk == null)
				return -1;

			if(cylinder == 0 && head == 0 && sector == 0)
				return 0;
				
			return ((cylinder * regs.selectedDisk.headsPrCylinder) + head) * regs.selectedDisk.sectorsPrTrack + sector;
		}
        private void ExecuteGO()
		{
			int retval;

			if(regs.selectedDisk == null)
			{
				return;
			}

			var unit = GetIODevice(regs.selectedUnit);
			if(unit == null)
			{
				HandleError(DiskError.NO_DISK_ATTACHED);
				return;
			}

			regs.selectedDisk.diskIsWriteProtected = unit.read_only;

			var sector = regs.blockAddressI & 0x00ff;
			var head = (regs.blockAddressI >> 8) & 0x00ff;
			var cylinder = regs.blockAddressII;

			var pos = ConvertCHStoLBA(cylinder, head, sector);
			// The byte offset in the image is the linear sector times bytesPrSector.
			long streampos = pos * regs.selectedDisk.bytesPrSector;

			// Clear Seek complete flag for drive
			regs.seekCompleteBits &= ~(1 << regs.selectedUnit);

			// Validations
			long maxStreamSize = ConvertCHStoLBA(regs.selectedDisk.maxCylinders, 
												regs.selectedDisk.headsPrCylinder, 
												regs.selectedDisk.sectorsPrTrack) 
												* regs.selectedDisk.bytesPrSector;
			// The limit comes from the geometry counts themselves, one past the last sector; in
			// test mode an out-of-range address is not rejected and goes on to StreamSeek.
			if(streampos > maxStreamSize
				|| head >= regs.selectedDisk.headsPrCylinder
				|| sector >= regs.selectedDisk.sectorsPrTrack)
			{
				if(!regs.testMode)
				{
					regs.addressMismatch = true;
					HandleError(DiskError.ADDRESS_MISMATCH);
					return;
				}
			}

			// If this seek fails, bail out
			if(!StreamSeek(regs.selectedUnit, streampos, false))
			{
				regs.seekError = true;
				HandleError(DiskError.SEEK_ERROR);
				return;
			}

			// High and low halves join, e.g. wordCounterHI 1 and wordCounter 0 give 65536 words.
			var count = (uint)regs.wordCounterHI << 16 | regs.wordCounter;
			var address = (uint)regs.coreAddressHiBits << 16 | regs.coreAddress;

			// Check Disk Activity
			switch(regs.deviceOperation)
			{
				// Write to core memory
				case DeviceOperation.ReadTransfer:
					// Every word is moved before the delay is queued; an error returns early, so
					// ReadEnd is not queued and the interrupt depends on error interrupts.
					while(count > 0)
					{
						retval = StreamReadWord(regs.selectedUnit);
						if(retval == -1)
						{
							//Since we read beyond what is "allocated" for this disk,
							//return error
							HandleError(DiskError.READ_ERROR);
							return;
						}
						
						DMAWrite(address, (ushort)retval);
						address = IncrementCoreAddress();
						count = DecrementWordCounter();
					}

					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;
				
				// Write from core memory
				case DeviceOperation.WriteTransfer:
					// A write-protected disk stops the transfer, leaves the controller inactive and
					// raises an error interrupt when error interrupts are enabled.
					if(regs.selectedDisk.diskIsWriteProtected)
					{
						Log("Disk is WRITE PROTECTED");
						regs.selectedDisk.diskUnitNotReady = true;
						regs.readyForTransfer = false;
						regs.active = false;
						regs.ClearFlipFlops();
						if(regs.errorInterruptEnabled)
						{
							SetInterruptStatus(true);
						}
						return;
					}

					// Words come from memory and go to the image; a failed stream write ends the
					// transfer.
					while(count > 0)
					{
						retval = DMARead(address);

						if(!StreamWriteWord(regs.selectedUnit, (ushort)retval))
						{
							// Then it is beyond stream size
							regs.comparerError = true;
							HandleError(DiskError.COMPARER_ERROR);
							return;
						}

						address = IncrementCoreAddress();
						count = DecrementWordCounter();
					}

					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;
				
				// Parity Bit Read, ignore
				case DeviceOperation.ReadParityTransfer:
					// Words are read and discarded; only the address and counter move.
					while(count > 0)
					{	
						retval = StreamReadWord(regs.selectedUnit);
						if(retval == -1)
						{
							//Since we read beyond what is "allocated" for this disk,
							//return error
							HandleError(DiskError.READ_ERROR);
							return;
						}
						
						address   = IncrementCoreAddress();
						count = DecrementWordCounter();
					}

					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				case DeviceOperation.CompareTransfer:
					// Each image word is checked against the word in memory; the first mismatch
					// stops the transfer.
					while(count > 0)
					{
						var stream = StreamReadWord(regs.selectedUnit);
						var core = DMARead(address);
						if(stream == -1)
						{
							HandleError(DiskError.READ_ERROR);
							return;
						}

						if(stream != core)
						{
							HandleError(DiskError.COMPARER_ERROR);
							return;
						}

						address   = IncrementCoreAddress();
						count = DecrementWordCounter();
					}

					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// Seek Head
				case DeviceOperation.InitiateSeek:
					regs.seekError = false;
					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// Format command. Just nop it
				case DeviceOperation.WriteFormat:
					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// Seek complete search
				case DeviceOperation.SeekCompleteSearch:
					regs.selectedDisk.onCylinder = true;
					regs.seekError = false;
					// Assignment leaves only this unit's seek-complete bit set, unlike the
					// return-to-zero case, which adds to the others.
					regs.seekCompleteBits = (1 << regs.selectedUnit);

					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// Return to start
				case DeviceOperation.ReturnToZeroSeek:
					regs.seekError = false;
					regs.selectedDisk.onCylinder = true;
					regs.seekCompleteBits |= (1 << regs.selectedUnit);

					QueueIODelay(IODELAY_HDD_SMD, new IODelayedDelegate(ReadEnd), regs.selectedUnit, InterruptLevel);
					break;

				// ECC Operation
				case DeviceOperation.RunECCOperation:
					break;
			}
		}

		/// <summary>
		/// Returns the combined 32-bit count that the transfer loops test against zero.
		/// </summary>
		private uint DecrementWordCounter()
		{
			if(regs.wordCounter == 0xffff 
				&& regs.wordCounterHI > 0)
			{
				regs.wordCounterHI--;
			}
			regs.wordCounter--;
			
			return (uint)regs.wordCounterHI << 16 | regs.wordCounter;
		}

		/// <summary>
		/// Carries into the high bits when the low word wraps, e.g. 0x0000FFFF becomes 0x00010000.
		/// </summary>
		private uint IncrementCoreAddress()
		{			
			if(regs.coreAddress == 0xffff)
			{
				regs.coreAddressHiBits++;
			}
			regs.coreAddress++;			

			return (uint)regs.coreAddressHiBits << 16 | regs.coreAddress;
		}

		/// <summary>
		/// Runs after the queued delay: it makes the controller ready and idle again, leaves only
		/// the selected unit marked seek-complete and returns true only when interrupts are
		/// enabled.
		/// </summary>
		internal bool ReadEnd(int drive)
		{
			regs.readyForTransfer = true;
			regs.active = false;
			regs.ClearFlipFlops();

			//Adjust seek complete flags
			regs.seekCompleteBits = (1 << regs.selectedUnit);

			//Event completed
			if (regs.interruptEnabled == true)
			{
				//To be safe, assign interrupts only under this logic
				return true;
			}
			return false;
		}

		/// <summary>
		/// Stops the controller and marks the selected disk off cylinder and not ready; callers set
		/// their specific error flag first.
		/// </summary>
		private void HandleError(DiskError error)
		{
			Log($"DISK ERROR {error}");
			regs.readyForTransfer = false;
			regs.active = false;
			regs.ClearFlipFlops();

			if(regs.selectedDisk != null)
			{
				regs.selectedDisk.onCylinder = false;
				regs.selectedDisk.diskUnitNotReady = true;
			}

			if(regs.errorInterruptEnabled)
			{
				SetInterruptStatus(true);
			}
		}
	}
}
