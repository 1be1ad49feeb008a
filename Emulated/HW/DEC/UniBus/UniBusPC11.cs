/*
 * Emulates a paper tape reader and punch. Writing the reader status register with bit 0 set, while
 * neither ERROR nor BUSY is set, starts a one-byte read from the attached file at currentPosition
 * through ExecuteDiskIO. DiskIOEnd later stores that byte in PRB, advances the position, sets DONE
 * or ERROR and interrupts if enabled. AttachFile resets the status and position, and sets ERROR
 * when attaching fails. Punch registers only toggle interrupts and store no data.
 */
using Emulated.HW.Memory;
using Emulated.Lib;

namespace Emulated.HW.DEC.UniBus
{
	/*
				PC11 paper tape reader
                ======================

                Address  Register
                ---------------------
                177550   PRS
                177552   PRB        read byte from reader
                177554   PPS
                177556   PPB
	 */
	public class UniBusPC11 : UniBusDeviceBase
	{
		internal enum Register
		{
			/// <summary>
			/// PT1 to PT3 can be read, but writing them reaches the default case in WriteW and
			/// traps.
			/// </summary>
			PRS = 0, PRB =  1, PPS =  2, PPB =  3, PT1 =  4, PT2 =  5, PT3 =  6
		}

		/// <summary>
		/// Base address of the paper tape reader registers.
		/// </summary>
		private const int DEVICE_ADDRESS_READ = 0x3FFF68;

		private const int DEVICE_ADDRESS_WRITE = 0x3FFF6C;

		/// <summary>
		/// Vector for reader function.
		/// </summary>
		private const ushort VECTOR_READ = 0x38;

		/// <summary>
		/// Vector for punch function.
		/// </summary>
		private const ushort VECTOR_WRITE = 0x3C;

		/// <summary>
		/// Interrupt priority (all operations).
		/// </summary>
		private const byte PTR_PRIORITY = 4;

		/// <summary>
		/// Paper tape reader control flags.
		/// </summary>
		private const byte PRS_RDR_ENB = 0;

		private const byte PRS_RDE_INTR_ENB = 6;
		private const byte PRS_DONE = 7;
		private const byte PRS_BUSY = 11;
		private const byte PRS_ERROR = 15;

		/// <summary>
		/// Byte offset in the attached file of the next byte to read; set to 0 on attach and on a
		/// read error.
		/// </summary>
		private uint currentPosition = 0;

		private const ushort PRS_BITMAP = 0xFFBF;

		private const ushort PPS_BITMAP = 0xFFBF;

		public UniBusPC11(uint start_address = DEVICE_ADDRESS_READ, uint length = 0xE, string name = "PC11 Paper Tape Reader/Writer") : base(start_address, length, name, 7)
		{
			this.InterruptVector = VECTOR_READ;
			this.InterruptPriority = PTR_PRIORITY;
			this.UseUniBusMapping = false;
		}

		public override void Clock(InterruptInfo? ii)
		{
		}

		public override uint ReadW(uint address)
		{
			var register = (Register)this.MapAddressToRegister(address);
			var value = (ushort)ReadRegisterW((uint)register);
			switch (register)
			{
				case Register.PRB:
					ClearBit(0, PRS_DONE);
					// The register value was captured before DONE is cleared, so the caller still
					// gets the byte.
					goto case Register.PRS;

				case Register.PPB:
					ClearBit(2, PRS_DONE);
					goto case Register.PRS;

				case Register.PRS:
				case Register.PPS:
				case Register.PT1:
				case Register.PT2:
				case Register.PT3:

					return value;

				default:
					this.GenerateTrap(4, 0x10, address);
					return 0;
			}
		}

		public override void Reset()
		{
			this.ClearRegisters();
		}

		public override bool WriteW(uint address, ushort value)
		{
			var register = (Register)this.MapAddressToRegister(address);
			bool interrupt = false;
			switch (register)
			{
				case Register.PRS:

					// Interrupts follow changes of the enable bit only; setting it raises one at
					// once only if DONE or ERROR is already set.
					var wasRDE_INTR_ENB = IsBitSet((uint)register, PRS_RDE_INTR_ENB);
					WriteRegisterW((uint)register, value, PRS_BITMAP);
					interrupt = IsBitSet((uint)register, PRS_RDE_INTR_ENB);
					if (wasRDE_INTR_ENB != interrupt)
					{
						if (interrupt)
						{
							if (IsBitSet((uint)register, PRS_DONE) || IsBitSet((uint)register, PRS_ERROR))
								this.GenerateInterrupt(6);
						}
						else
							ClearInterrupt();
					}

					if (((value & 0x0001) != 0) && (IsBitClear((uint)register, PRS_ERROR) && IsBitClear((uint)register, PRS_BUSY)))
					{
						SetBit(0, PRS_BUSY);
						ClearBit(0, PRS_DONE);
						// Reads one byte at currentPosition into drive 0; the result arrives later
						// through DiskIOEnd.
						this.ExecuteDiskIO(DiskIOFunc.ReadOneByte, 0, currentPosition,0,1 );
					}
					break;

				case Register.PRB:
					ClearBit(0, PRS_DONE);
					break;

				case Register.PPS:

					var wasIE = IsBitSet((uint)register, 6);

					WriteRegisterW((uint)register, value, PPS_BITMAP);
					// Unlike PRS, the new enable state comes from bit 6 of the written value, not
					// the stored register.
					interrupt = (value & 0x0040) != 0;
					if (wasIE != interrupt)
					{
						if (interrupt)
							GenerateInterrupt(VECTOR_WRITE, PTR_PRIORITY, 5);
						else
							ClearInterrupt(VECTOR_WRITE, PTR_PRIORITY);
					}
					break;

				case Register.PPB:
					// Writing the punch buffer only interrupts when PPS bit 6 is set; the value is
					// discarded.
					if (IsBitSet(2, 6))
						GenerateInterrupt(VECTOR_WRITE, PTR_PRIORITY, 5);
					break;

				default:
					this.GenerateTrap(4, 0x10, address);
					return false;
			}
			return true;
		}

		public override bool AttachFile(byte unit, string fileName, bool read_only = true, byte[] data = null)
		{
			ClearBit(0, PRS_BUSY); // reset status
			ClearBit(0, PRS_DONE); // reset status
			// Empties PRB so no byte from a previous tape remains.
			WriteRegisterW(1, 0, 0);
			currentPosition = 0;
			var res = base.AttachFile(unit, fileName, read_only, data);
			if (res)
				ClearBit(0, PRS_ERROR);
			else
				SetBit(0, PRS_ERROR);
			return res;
		}

		internal override void DiskIOEnd(IoErr err, byte drive, uint position, uint address, uint count)
		{
			ClearBit(0, PRS_BUSY);

			if (err == IoErr.NoError)
			{
				// A byte read at position 5 makes the next read start at 6.
				currentPosition = position + 1;
				// The read byte arrives in the low 8 bits of the address argument.
				WriteRegisterW(1, (byte)(address & 0xff));
				SetBit(0, PRS_DONE);
			}
			else
			{
				currentPosition = 0;
				SetBit(0, PRS_ERROR);
			}
			// Runs on success and on error, so the CPU is notified of either result.
			if (IsBitSet(0, PRS_RDE_INTR_ENB))
				GenerateInterrupt();// notify CPU the file reading has finished.
		}
	}
}
