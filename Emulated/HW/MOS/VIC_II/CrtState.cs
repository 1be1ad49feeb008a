/*
 * Keeps the beam position and the visible window for an RGBA frame buffer. Horizontal bounds are
 * stored in 8-pixel units (vis_x / 8) and vertical bounds in lines, while the buffer is sized in
 * whole pixels.
 */
namespace Emulated.HW.MOS.VIC_II
{
	public class CrtState
	{
		public ushort x, y;
		public ushort vis_x0, vis_y0;
		public ushort vis_x1, vis_y1;
		public ushort vis_w, vis_h;
		public uint[] rgba8_buffer;

		internal void InitCrtState(MOS6569.VicSetupParameters desc)
		{
			vis_x0 = (ushort)(desc.vis_x / 8);
			vis_y0 = (desc.vis_y);
			vis_w = (ushort)(desc.vis_w / 8);
			vis_h = (desc.vis_h);
			vis_x1 = (ushort)(vis_x0 + vis_w);
			vis_y1 = (ushort)(vis_y0 + vis_h);
			rgba8_buffer = new uint[desc.vis_w * desc.vis_h];
		}

		internal void NextCrtline(ushort v_count)
		{
			x = 0;
			if (v_count == 303)
			{
				y = 0;
			}
			else
			{
				y++;
			}
		}

		internal void Reset()
		{
			y = x = 0;
		}
	}
}
