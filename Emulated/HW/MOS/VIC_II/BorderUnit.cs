/*
 * Tracks the two border flip-flops. main turns on when hpos equals right, and turns off when hpos
 * equals left unless vert is on. vert turns on at line bottom, and turns off at line top only if
 * ctrl_1 bit 16 is set. The CSEL and RSEL methods set those edges and must run first.
 */
namespace Emulated.HW.MOS.VIC_II
{
	public class BorderUnit
	{
		public ushort left, right, top, bottom;
		public bool main, vert;
		public byte bc_index;
		public uint bc_rgba8;

		internal void Reset()
		{
			main = vert = false;
		}

		internal void UpdateBorderCSEL(byte ctrl_2)
		{
			// With bit 8 set the edges are 16 and 56; with it clear they are 17 and 55.
			if ((ctrl_2 & 8) != 0)
			{
				left = 16;
				right = 56;
			}
			else
			{
				left = 17;
				right = 55;
			}
		}

		internal void UpdateBorderRSEL(byte ctrl_1)
		{
			if ((ctrl_1 & 8) != 0)
			{
				top = 51;
				bottom = 251;
			}
			else
			{
				top = 55;
				bottom = 247;
			}
		}

		internal void End(ushort v_count, byte ctrl_1)
		{
			if (v_count == bottom)
			{
				vert = true;
			}
			else if (v_count == top && (ctrl_1 & 16) != 0)
			{
				vert = false;
			}
		}

		internal void Right(uint hpos)
		{
			if (hpos == right)
			{
				main = true;
			}
		}

		internal void Left(uint hpos, ushort v_count, byte ctrl_1)
		{
			if (hpos == left)
			{
				if (v_count == bottom)
				{
					vert = true;
				}
				else if (v_count == top && (ctrl_1 & 16) != 0)
				{
					vert = false;
				}
				if (!vert)
				{
					main = false;
				}
			}
		}
	}
}
