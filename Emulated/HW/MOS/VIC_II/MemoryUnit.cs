/*
 * Forms video-chip memory addresses and reads through the delegate given to SetMemoryFetcher; with
 * none set, each read yields 0. UpdateMemoryPointers derives the base offsets from the memory
 * pointer register and has to run before the access methods. c_access fills the video-matrix line
 * on bad lines. g_i_access reads graphics data and advances vc and the next matrix index. p_access
 * reads sprite pointers, and s_access and s_i_access feed sprite data into the sprite shift
 * registers. When display or sprite DMA is off, g_i_access and s_i_access read the idle address
 * instead.
 */
namespace Emulated.HW.MOS.VIC_II
{
	using static MOS6569;

	public class MemoryUnit
	{
		public ushort c_addr_or;
		public ushort g_addr_and;
		public ushort g_addr_or;
		public ushort i_addr;
		public ushort p_addr_or;
		public byte[] user_data;
		FetchMemory memoryFetcher;

		public ushort fetch_cb(ushort read_adress, byte[] data_buffer)
		{
			if (memoryFetcher != null)
				return memoryFetcher(read_adress);
			else
				return 0;
		}

		internal void SetMemoryFetcher(FetchMemory fetcher)
		{
			this.memoryFetcher = fetcher;
		}

		internal void Reset()
		{
			c_addr_or = 0;
			g_addr_and = 0;
			g_addr_or = 0;
			i_addr = 0;
			p_addr_or = 0;
		}

		internal byte i_access()
		{
			return (byte)fetch_cb(i_addr, user_data);
		}

		internal byte s_i_access(uint s_index, SpriteUnit su)
		{
			if (su.dma_enabled[s_index])
			{
				// The address is the pointer times 64 plus the 0..63 counter; pointer 13 with mc 2
				// gives 834.
				var addr = (ushort)((su.p_data[s_index] << 6) | su.mc[s_index]);
				byte data = (byte)fetch_cb(addr, user_data);
				// Older bytes move up 8 bits, so after three reads they fill bits 31..8, oldest
				// highest.
				su.shift[s_index] = (su.shift[s_index] << 8) | ((uint)data << 8);
				su.mc[s_index] = (byte)((su.mc[s_index] + 1) & 63);

				return 0;
			}
			else
			{
				return i_access();
			}
		}

		internal void s_access(uint s_index, SpriteUnit su)
		{
			if (su.dma_enabled[s_index])
			{
				var addr = (ushort)((su.p_data[s_index] << 6) | su.mc[s_index]);
				byte data = (byte)fetch_cb(addr, user_data);
				su.shift[s_index] = (su.shift[s_index] << 8) | ((uint)data << 8);
				su.mc[s_index] = (byte)((su.mc[s_index] + 1) & 63);
			}
		}

		internal void c_access(RasterUnit rs, VideoMatrix vm)
		{
			if (rs.badline)
			{
				ushort addr = (ushort)(rs.vc | c_addr_or);
				vm.line[vm.vmli] = (ushort)(fetch_cb(addr, user_data) & 4095);
			}
		}

		internal void p_access(uint p_index, SpriteUnit su)
		{
			ushort addr = (ushort)(p_addr_or + p_index);
			su.p_data[p_index] = (byte)fetch_cb(addr, user_data);
		}

		internal byte g_i_access(byte ctrl_1, RasterUnit rs, VideoMatrix vm)
		{
			if (rs.display_state)
			{
				ushort addr;
				if ((ctrl_1 & 32) != 0)
				{
					addr = (ushort)((rs.vc << 3) | rs.rc);
					// In bitmap mode only bit 13 of the base is used, placing the bitmap at 0 or
					// 8192, indexed by vc*8 + rc.
					addr = (ushort)((addr | (g_addr_or & 8192)) & g_addr_and);
				}
				else
				{
					addr = (ushort)(((vm.line[vm.vmli] & 0xFF) << 3) | rs.rc);
					addr = (ushort)((addr | g_addr_or) & g_addr_and);
				}

				rs.vc = (ushort)((rs.vc + 1) & 1023);
				vm.next_vmli = (byte)((vm.vmli + 1) & 63);
				return (byte)fetch_cb(addr, user_data);
			}
			else
			{
				return i_access();
			}
		}

		internal void UpdateMemoryPointers(byte mem_ptrs, byte ctrl_1)
		{
			// For example, mem_ptrs 0x14 gives a matrix base of 0x0400, a character base of 0x1000
			// and sprite pointers at 0x07F8.
			c_addr_or = (ushort)((mem_ptrs & 0xF0) << 6);
			g_addr_or = (ushort)((mem_ptrs & 0x0E) << 10);
			g_addr_and = 0xFFFF;
			i_addr = (0x3FFF);
			p_addr_or = (ushort)(((mem_ptrs & 0xF0) << 6) | 0x3F8);

			// With ctrl_1 bit 0x40 set, address bits 9 and 10 are cleared for graphics and idle
			// reads, turning the idle address into 0x39FF.
			if ((ctrl_1 & 0x40) != 0)
			{
				var mask = 0x0600;
				g_addr_and &= (ushort)~mask;
				i_addr &= (ushort)~mask;
			}
		}
	}
}
