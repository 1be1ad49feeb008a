/*
 * Turns graphics bytes into pixel colors. Every eighth Tick loads g_data into the shift register
 * and latches the current video-matrix entry into c_data. Each Tick exposes the register through
 * outp, so bit 7 is the current pixel. outp2 is refreshed only on odd counts (7, 5, 3, 1), so the
 * multicolor decoders see each bit pair held for two ticks. Rewind restarts the count at xscroll
 * with empty output. mode, built from control-register bits, selects which DecodeMode method
 * applies.
 */
namespace Emulated.HW.MOS.VIC_II
{
	public class GraphicsUnit
	{
		public bool enabled;
		public byte mode;
		public byte count;
		public byte shift;
		public byte outp;
		public byte outp2;
		public ushort c_data;
		public byte[] bg_index = new byte[4];
		public uint[] bg_rgba8 = new uint[4];

		internal void Reset()
		{
			enabled = false;
			mode = 0;
			count = 0;
			shift = 0;
			outp = 0;
			outp2 = 0;
			c_data = 0;
			for (int i = 0; i < 4; i++)
			{
				bg_index[i] = 0;
				bg_rgba8[i] = 0;
			}
		}

		internal void Tick(VicStateStructure vic, byte g_data)
		{
			if (count == 0)
			{
				count = 7;
				shift |= g_data;
				// When disabled, c_data reads as 0, so the foreground decoders use color entry 0.
				c_data = (ushort)((enabled) ? vic.vm.line[vic.vm.vmli] : 0);
			}
			else
			{
				count--;
			}
			outp = shift;
			if ((count & 1) != 0)
			{
				outp2 = shift;
			}
			shift <<= 1;
		}

		public void Rewind(byte xscroll)
		{
			count = xscroll;
			shift = 0;
			outp = 0;
			outp2 = 0;
			c_data = 0;
		}

		public uint DecodeMode0()
		{
			if ((outp & 128) != 0)
			{
				return MOS6569._m6569_colors[(c_data >> 8) & 15];
			}
			return bg_rgba8[0];
		}

		public uint DecodeMode1()
		{
			uint col = MOS6569._m6569_colors[(c_data >> 8) & 7];
			if ((c_data & 0x800) != 0)
			{
				// In multicolor cells the top two bits of outp2 pick bg_rgba8[0..2]. The value 3
				// picks the cell color, limited to the first eight entries.
				byte bg_sel = (byte)((outp2 >> 6) & 3);
				if (bg_sel == 3)
				{
					return col;
				}
				return bg_rgba8[bg_sel];
			}
			else if ((outp & 128) != 0)
			{
				return col;
			}
			return bg_rgba8[0];
		}

		public uint DecodeMode2()
		{
			if ((outp & 128) != 0)
			{
				return MOS6569._m6569_colors[(c_data >> 4) & 15];
			}
			return MOS6569._m6569_colors[c_data & 15] & 0xFFFFFF;
		}

		public uint DecodeMode3()
		{
			switch ((outp2 >> 6) & 3)
			{
				case 0:
					return bg_rgba8[0];
				case 1:
					return MOS6569._m6569_colors[(c_data >> 4) & 15] & 0xFFFFFF;
				case 2:
					return MOS6569._m6569_colors[c_data & 15];
				default:
					return MOS6569._m6569_colors[(c_data >> 8) & 15];
			}
		}

		public uint DecodeMode4()
		{
			if ((outp & 128) != 0)
			{
				return MOS6569._m6569_colors[(c_data >> 8) & 15];
			}
			return bg_rgba8[(c_data >> 6) & 3];
		}

		internal void m6569_io_update_gunit_mode(byte ctrl_1, byte ctrl_2)
		{
			// ctrl_1 bits 0x40 and 0x20 become mode bits 2 and 1, and ctrl_2 bit 0x10 becomes bit
			// 0. For example, ctrl_1 0x20 with ctrl_2 0x10 gives mode 3, with a range of 0..7.
			mode = (byte)(((ctrl_1 & (0x20 | 0x40)) | (ctrl_2 & 0x10)) >> 4);
		}
	}
}
