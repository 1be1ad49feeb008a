/*
 * Emulates a serial interface at two addresses from StartAddress. Offset 0 reads status and writes
 * control, and offset 1 reads received data and writes transmitted data. Bytes passed to
 * ReceiveData are queued without a size limit and raise OnIRQ each time; data reads dequeue them
 * one at a time. Transmitted bytes go to OnTransmitData, or to the debug console when no handler
 * is attached. Every register access is logged, and Clock does nothing.
 */
using Emulated.HW.Memory;
using Emulated.Lib;
using System.Collections.Generic;

namespace Emulated.HW.Motorola.ACIA.MC6850
{
	public class MC6850 : IOMemoryBase
	{
		public delegate void TransmitData(byte value);

		public delegate void IRQ();

		public event TransmitData OnTransmitData;
		public event IRQ OnIRQ;

		enum WriteRegisters
		{
			ControlRegister = 0,
			TransmitDataRegister = 1
		}
		enum ReadRegisters
		{
			StatusRegister = 0,
			ReceiveDataRegister = 1,
		}
		byte ControlRegister;
		byte StatusRegister;
		Queue<byte> receiveQueue;

		public MC6850(uint start_address, uint length, string name) : base(start_address, length, name)
		{
			ControlRegister = 0;
			StatusRegister = 0;
			receiveQueue = new Queue<byte>();
		}

		public override void Clock(InterruptInfo ii)
		{

		}

		public override byte Read(uint address)
		{
			// Subtracting StartAddress gives the offset; offsets other than 0 and 1 match no case
			// and read 0.
			var reg = (ReadRegisters)(address - StartAddress);
			var result = (byte)(0);

			switch (reg)
			{
				case ReadRegisters.StatusRegister:
					result = ReadStatusRegister();
					break;
				case ReadRegisters.ReceiveDataRegister:
					result = ReadDataRegister();
					break;
			}

			Logger.Log($"{MemoryName}: Read {result:X2} <= {address:X4} {reg}");
			return result;
		}

		private byte ReadDataRegister()
		{
			byte result = 0;
			// An empty queue reads as 0 and leaves the status full bit clear.
			if (receiveQueue.Count > 0)
			{
				result = receiveQueue.Dequeue();
			}
			return result;
		}

		private byte ReadStatusRegister()
		{
			// Bit 0x02 is always reported, so a transmit never has to wait; only bit 0x01 depends
			// on the queue.
			byte result = 0x02;
			if (receiveQueue.Count > 0)
			{
				result |= 0x01; // set receive data register full bit
			}
			return result;
		}

		public override void Reset()
		{
			// Only pending received bytes are dropped; ControlRegister keeps its value.
			receiveQueue.Clear();
		}

		public override void Write(uint address, byte value)
		{
			// Writes to offsets other than 0 and 1 are logged but otherwise ignored.
			var reg = (WriteRegisters)(address - StartAddress);
			Logger.Log($"{MemoryName}: Write {value:X2} => {address:X4} {reg}");
			switch (reg)
			{
				case WriteRegisters.ControlRegister:
					SetControlRegister(value);
					break;

				case WriteRegisters.TransmitDataRegister:
					Transmit(value);
					break;
			}
		}

		void SetControlRegister(byte value)
		{
			ControlRegister = value;
		}

		void Transmit(byte value)
		{
			if (OnTransmitData != null)
			{
				OnTransmitData(value);
			}
			else
			{
				Logger.DbgC($"{(char)value}");
			}
		}

		public void ReceiveData(byte value)
		{
			receiveQueue.Enqueue(value);
			// The interrupt fires once per byte, even if earlier bytes are still unread.
			if (OnIRQ != null)
				OnIRQ();
		}
	}
}
