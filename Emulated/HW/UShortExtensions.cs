/*
 * Extension methods that test, toggle, set or clear one bit of a 16-bit value, throwing
 * ArgumentOutOfRangeException for bit numbers outside 0 to 15.
 */
using System;

namespace Emulated.HW
{
	public static class UShortExtensions
	{
		public static bool BIT(this ushort value, int bitNo)
		{
			if (bitNo < 0 || bitNo >= 16)
				throw new ArgumentOutOfRangeException(nameof(bitNo), "Bit number must be between 0 and 15.");
			return (value & (1 << bitNo)) != 0;
		}

		public static ushort FlipBIT(this ushort value, int bitNo)
		{
			if (bitNo < 0 || bitNo >= 16)
				throw new ArgumentOutOfRangeException(nameof(bitNo), "Bit number must be between 0 and 15.");
			return (ushort)(value ^ (1 << bitNo));
		}

		public static ushort SetBIT(this ushort value, int bitNo)
		{
			if (bitNo < 0 || bitNo >= 16)
				throw new ArgumentOutOfRangeException(nameof(bitNo), "Bit number must be between 0 and 15.");
			return (ushort)(value | (1 << bitNo));
		}

		public static ushort ClearBIT(this ushort value, int bitNo)
		{
			if (bitNo < 0 || bitNo >= 16)
				throw new ArgumentOutOfRangeException(nameof(bitNo), "Bit number must be between 0 and 15.");
			// The ~ works on an int, so the mask has its high bits set; the ushort cast drops
			// them. For example, 0x00FF with bit 3 gives 0x00F7.
			return (ushort)(value & ~(1 << bitNo));
		}
	}

}
