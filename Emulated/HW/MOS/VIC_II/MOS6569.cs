/*
 * Emulates the PAL video chip, one CPU cycle per Clock call. Clock advances the raster counters,
 * decides badlines, runs per-line steps at fixed cycles (0, 14, 55, 58, 62) and renders eight
 * pixels through RenderCycle, which layers DecodePixel's graphics, MixSprites' sprites and the
 * border into DisplayMemory. Write keeps a raw copy of each register and pushes derived values
 * (raster compare line, graphics mode, memory pointers, colours) into the units inside vic; Read
 * rebuilds several registers with unused bits set. Interrupt sources gather in int_latch and drive
 * ii.IRQ through int_mask.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.MOS.VIC_II
{
    /// <summary>
    /// The PAL VIC-II: 63 cycles of 8 pixels per line, 312 lines per frame. Each Clock is one
    /// cycle: it renders 8 pixels into DisplayMemory, runs the badline/sprite DMA and raises the
    /// raster IRQ, Vsync at the end of a frame and Badline while the CPU must wait.
    /// </summary>
    public class MOS6569 : IOMemoryBase
    {
        public delegate ushort FetchMemory(ushort addr);

        public class VicSetupParameters
        {
            public int vis_x;
            public int vis_w;
            public ushort vis_y;
            public ushort vis_h;
        }

        public const int CYCLES_PER_LINE = 63;
        public const int LINES_PER_FRAME = 312;

        /// <summary>
        /// Indexed by a colour register's low nibble; Write caches the border and background
        /// lookups so rendering them needs none per pixel.
        /// </summary>
        public static uint[] _m6569_colors =
        {
            new ColorMap(0x00, 0x00, 0x00), new ColorMap(0xFF, 0xFF, 0xFF), new ColorMap(0x68, 0x37, 0x2B), new ColorMap(0x70, 0xA4, 0xB2),
            new ColorMap(0x6F, 0x3D, 0x86), new ColorMap(0x58, 0x8D, 0x43), new ColorMap(0x35, 0x28, 0x79), new ColorMap(0xB8, 0xC7, 0x6F),
            new ColorMap(0x6F, 0x4F, 0x25), new ColorMap(0x43, 0x39, 0x00), new ColorMap(0x9A, 0x67, 0x59), new ColorMap(0x44, 0x44, 0x44),
            new ColorMap(0x6C, 0x6C, 0x6C), new ColorMap(0x9A, 0xD2, 0x84), new ColorMap(0x6C, 0x5E, 0xB5), new ColorMap(0x95, 0x95, 0x95),
        };

        VicStateStructure vic = new VicStateStructure();
        /// <summary>
        /// Raw copy of each written register, indexed by address &amp; 0x3F; Read returns it for
        /// registers without special handling, and derived state is rebuilt from it.
        /// </summary>
        byte[] regs = new byte[(int)vReg.NUM_REGS];
        /// <summary>
        /// Bit 0 raster, bit 1 sprite-data collision, bit 2 sprite-sprite collision; int_mask
        /// enables them, and Clock raises IRQ whenever both share a bit.
        /// </summary>
        byte int_latch;
        byte int_mask;
        byte collision_mm;
        byte collision_md;

        // Visible part: cycles 10 to 59 (400 pixels) of lines 16 to 299.
        VicSetupParameters setup = new VicSetupParameters { vis_x = 10 * 8, vis_w = 50 * 8, vis_y = 16, vis_h = 284 };

        public MOS6569(uint start_address, uint length) : base(start_address, length, "VIC-II")
        {
            vic.crt.InitCrtState(setup);
            Reset();
        }

        public uint[] DisplayMemory => vic.crt.rgba8_buffer;

        public int DisplayWidth()
        {
            return setup.vis_w;
        }

        public int DisplayHeight()
        {
            return setup.vis_h;
        }

        public void SetMemoryFetcher(FetchMemory fetcher)
        {
            vic.mu.SetMemoryFetcher(fetcher);
        }

        byte R(vReg r) => regs[(int)r];

        public override void Reset()
        {
            System.Array.Clear(regs);
            int_latch = int_mask = collision_mm = collision_md = 0;
            vic.vm.Reset();
            vic.rs.Reset();
            vic.su.Reset();
            vic.gu.Reset();
            vic.bu.Reset();
            vic.mu.Reset();
            vic.crt.Reset();
            vic.mu.UpdateMemoryPointers(0, 0);
            vic.bu.UpdateBorderCSEL(0);
            vic.bu.UpdateBorderRSEL(0);
            vic.bu.bc_rgba8 = _m6569_colors[0];
        }

        public override byte Read(uint address)
        {
            int a = (int)(address & 0x3F);
            switch ((vReg)a)
            {
                case vReg.SCROLY_ctrl_1:
                    return (byte)((regs[a] & 0x7F) | ((vic.rs.v_count & 0x100) >> 1));
                case vReg.RASTER:
                    return (byte)vic.rs.v_count;
                case vReg.SCROLX_ctrl_2:
                    // Unused bits read as 1 here and in the registers below; bit 7 of the latch
                    // shows whether any enabled source is pending.
                    return (byte)(regs[a] | 0xC0);
                case vReg.VMCSB_mem_ptrs:
                    return (byte)(regs[a] | 0x01);
                case vReg.VICIRQ_int_latch:
                    return (byte)(int_latch | 0x70 | (((int_latch & int_mask) != 0) ? 0x80 : 0));
                case vReg.IRQMSK_int_mask:
                    return (byte)(int_mask | 0xF0);
                case vReg.SPSPCL_mcm:
                    {
                        // Collision registers clear when read.
                        byte v = collision_mm;
                        collision_mm = 0;
                        return v;
                    }
                case vReg.SPFGCL_mcd:
                    {
                        byte v = collision_md;
                        collision_md = 0;
                        return v;
                    }
            }
            // Colour registers keep only 4 bits, so the upper nibble reads 1; addresses past the
            // last colour register read 0xFF.
            if (a >= (int)vReg.EXTCOL_ec && a <= (int)vReg.SP7COL)
            {
                return (byte)(regs[a] | 0xF0);
            }
            if (a > (int)vReg.SP7COL)
            {
                return 0xFF;
            }
            return regs[a];
        }

        public override void Write(uint address, byte value)
        {
            int a = (int)(address & 0x3F);
            // Stored on every write, so a later write to a paired register can read this one back
            // through R.
            regs[a] = value;
            switch ((vReg)a)
            {
                case vReg.SCROLY_ctrl_1:
                    // Bit 7 of control 1 is bit 8 of the compare line: (value & 0x80) << 1 is
                    // 0x100.
                    vic.rs.irq_line = (ushort)((vic.rs.irq_line & 0xFF) | ((value & 0x80) << 1));
                    // Graphics mode and memory pointers each depend on two registers, so a write
                    // to either passes the other's stored value.
                    vic.gu.m6569_io_update_gunit_mode(value, R(vReg.SCROLX_ctrl_2));
                    vic.bu.UpdateBorderRSEL(value);
                    vic.mu.UpdateMemoryPointers(R(vReg.VMCSB_mem_ptrs), value);
                    break;
                case vReg.RASTER:
                    vic.rs.irq_line = (ushort)((vic.rs.irq_line & 0x100) | value);
                    break;
                case vReg.SCROLX_ctrl_2:
                    vic.gu.m6569_io_update_gunit_mode(R(vReg.SCROLY_ctrl_1), value);
                    vic.bu.UpdateBorderCSEL(value);
                    break;
                case vReg.VMCSB_mem_ptrs:
                    vic.mu.UpdateMemoryPointers(value, R(vReg.SCROLY_ctrl_1));
                    break;
                case vReg.VICIRQ_int_latch:
                    // Writing a 1 acknowledges that source.
                    int_latch &= (byte)~(value & 0x0F);
                    break;
                case vReg.IRQMSK_int_mask:
                    int_mask = (byte)(value & 0x0F);
                    break;
                case vReg.EXTCOL_ec:
                    vic.bu.bc_index = (byte)(value & 15);
                    vic.bu.bc_rgba8 = _m6569_colors[value & 15];
                    break;
                case vReg.BGCOL0:
                case vReg.BGCOL1:
                case vReg.BGCOL2:
                case vReg.BGCOL3:
                    int i = a - (int)vReg.BGCOL0;
                    vic.gu.bg_index[i] = (byte)(value & 15);
                    vic.gu.bg_rgba8[i] = _m6569_colors[value & 15];
                    break;
            }
        }

        public override void Clock(InterruptInfo ii)
        {
            RasterUnit rs = vic.rs;
            byte ctrl_1 = R(vReg.SCROLY_ctrl_1);
            ushort h = rs.h_count;

            if (h == 0)
            {
                ii.Hsync = true;
                if (rs.v_count == rs.irq_line)
                {
                    int_latch |= 0x01;
                }
                if (rs.v_count == 0)
                {
                    rs.vc_base = 0;
                    rs.badlines_enabled = false;
                }
            }
            rs.UpdateBadline(ctrl_1);
            // The VIC holds the bus from cycle 12 to 54 of a badline.
            ii.Badline = rs.badline && h >= 12 && h <= 54;

            // Reloads the video counter from vc_base, restarts the row counter on a badline, and
            // rewinds the graphics unit with the X scroll from the low 3 bits of control 2.
            if (h == 14)
            {
                rs.vc = rs.vc_base;
                vic.vm.vmli = 0;
                if (rs.badline)
                {
                    rs.rc = 0;
                }
                vic.gu.Rewind((byte)(R(vReg.SCROLX_ctrl_2) & 7));
            }
            if (h == 55)
            {
                StartSpriteDma();
            }

            RenderCycle(h, ctrl_1);

            // Runs after this cycle's pixels: at row 7 the next character row starts from vc, and
            // without a badline the display state ends; the row counter then advances modulo 8
            // only while displaying.
            if (h == 58)
            {
                if (rs.rc == 7)
                {
                    rs.vc_base = rs.vc;
                    if (!rs.badline)
                    {
                        rs.display_state = false;
                    }
                }
                if (rs.display_state)
                {
                    rs.rc = (byte)((rs.rc + 1) & 7);
                }
                FetchSprites();
            }
            if (h == CYCLES_PER_LINE - 1)
            {
                vic.bu.End(rs.v_count, ctrl_1);
            }

            rs.h_count++;
            if (rs.h_count == CYCLES_PER_LINE)
            {
                rs.h_count = 0;
                rs.v_count++;
                if (rs.v_count == LINES_PER_FRAME)
                {
                    rs.v_count = 0;
                    ii.Vsync = true;
                }
            }

            // Set again every cycle while an enabled source stays latched, until software
            // acknowledges it through VICIRQ or masks it.
            if ((int_latch & int_mask) != 0)
            {
                ii.IRQ = true;
            }
        }

        /// <summary>
        /// Sprite DMA starts on the line whose low 8 bits match the sprite's Y.
        /// </summary>
        void StartSpriteDma()
        {
            SpriteUnit su = vic.su;
            for (int i = 0; i < 8; i++)
            {
                // Y registers sit at SP0Y + 2i, interleaved with X. Only the low 8 bits of the
                // line are compared, so a Y of 0 to 55 also matches line Y + 256; a sprite already
                // fetching is not restarted.
                if (!su.dma_enabled[i] && (R(vReg.SPENA_me) & (1 << i)) != 0 && regs[(int)vReg.SP0Y + 2 * i] == (byte)vic.rs.v_count)
                {
                    su.dma_enabled[i] = true;
                    su.mc_base[i] = 0;
                    su.exp_flip[i] = true;
                }
            }
        }

        /// <summary>
        /// Pointer and three data fetches per sprite; the data shows on the next line.
        /// </summary>
        void FetchSprites()
        {
            SpriteUnit su = vic.su;
            for (uint i = 0; i < 8; i++)
            {
                // The pointer fetch runs for all eight sprites; clearing shift afterwards makes a
                // sprite without DMA draw nothing, since MixSprites skips a zero shift.
                vic.mu.p_access(i, su);
                su.shift[i] = 0;
                if (!su.dma_enabled[i])
                {
                    continue;
                }
                su.mc[i] = su.mc_base[i];
                // Three byte fetches give one 24-pixel sprite line.
                vic.mu.s_access(i, su);
                vic.mu.s_access(i, su);
                vic.mu.s_access(i, su);

                // A Y-expanded sprite shows each line twice.
                bool yexp = (R(vReg.XPAND_mye) & (1 << (int)i)) != 0;
                // With Y expansion exp_flip toggles each line and mc_base advances only when it
                // ends false, so every other line; without it, 21 lines of 3 bytes reach 63 and
                // DMA stops.
                if (yexp)
                {
                    su.exp_flip[i] = !su.exp_flip[i];
                }
                if (!yexp || !su.exp_flip[i])
                {
                    su.mc_base[i] += 3;
                }
                if (su.mc_base[i] >= 63)
                {
                    su.dma_enabled[i] = false;
                }
            }
        }

        void RenderCycle(ushort h, byte ctrl_1)
        {
            RasterUnit rs = vic.rs;
            GraphicsUnit gu = vic.gu;
            BorderUnit bu = vic.bu;
            CrtState crt = vic.crt;

            bu.Left(h, rs.v_count, ctrl_1);
            bu.Right(h);

            byte g_data = 0;
            // Graphics shift through cycles 16 to 56, one past the 40 fetch cycles 16..55, so on
            // cycle 56 Tick receives 0.
            bool graphics = h >= 16 && h <= 56;
            if (h >= 16 && h <= 55)
            {
                vic.vm.vmli = (byte)(h - 16);
                vic.mu.c_access(rs, vic.vm);
                gu.enabled = rs.display_state;
                g_data = vic.mu.g_i_access(ctrl_1, rs, vic.vm);
            }

            bool visible = h >= crt.vis_x0 && h < crt.vis_x1 && rs.v_count >= crt.vis_y0 && rs.v_count < crt.vis_y1;
            // crt.vis_x0 and vis_x1 are compared with the cycle counter, so each cycle is 8
            // pixels: the cycle after vis_x0 on the line after vis_y0 starts at crt.vis_w * 8 + 8.
            int line_start = (rs.v_count - crt.vis_y0) * crt.vis_w * 8 + (h - crt.vis_x0) * 8;

            for (int p = 0; p < 8; p++)
            {
                uint color = gu.bg_rgba8[0];
                bool foreground = false;
                if (graphics)
                {
                    gu.Tick(vic, g_data);
                    color = DecodePixel(out foreground);
                }

                // Sprite X counts from cycle 13: cycle 16, pixel 0 is sprite X 24.
                color = MixSprites((h - 13) * 8 + p, color, foreground);

                // The border covers graphics and sprites; alpha is forced to 0xFF on every stored
                // pixel.
                if (bu.main || bu.vert)
                {
                    color = bu.bc_rgba8;
                }
                if (visible)
                {
                    crt.rgba8_buffer[line_start + p] = color | 0xFF000000;
                }
            }
        }

        uint DecodePixel(out bool foreground)
        {
            GraphicsUnit gu = vic.gu;
            switch (gu.mode)
            {
                case 0:
                    // Foreground, used for sprite priority and collisions, is a set bit in hires
                    // modes and a bit pair of 10 or 11 in multicolour; mode 1 picks per character
                    // by bit 0x800 of the colour data.
                    foreground = (gu.outp & 128) != 0;
                    return gu.DecodeMode0();
                case 1:
                    foreground = ((gu.c_data & 0x800) != 0) ? ((gu.outp2 >> 6) & 3) >= 2 : (gu.outp & 128) != 0;
                    return gu.DecodeMode1();
                case 2:
                    foreground = (gu.outp & 128) != 0;
                    return gu.DecodeMode2();
                case 3:
                    foreground = ((gu.outp2 >> 6) & 3) >= 2;
                    return gu.DecodeMode3();
                case 4:
                    foreground = (gu.outp & 128) != 0;
                    return gu.DecodeMode4();
                default:
                    // The invalid modes show black.
                    foreground = false;
                    return _m6569_colors[0];
            }
        }

        /// <summary>
        /// Puts the sprites over (or, with their priority bit, under foreground) graphics at sprite
        /// X position x, and records sprite-sprite and sprite-data collisions.
        /// </summary>
        uint MixSprites(int x, uint color, bool foreground)
        {
            SpriteUnit su = vic.su;
            int hits = 0;
            int found = -1;
            int found_index = 0;
            for (int i = 0; i < 8; i++)
            {
                if (su.shift[i] == 0)
                {
                    continue;
                }
                int sx = regs[(int)vReg.SP0X + 2 * i] | (((R(vReg.MSIGX_mx8) >> i) & 1) << 8);
                int dx = x - sx;
                if (dx < 0)
                {
                    // A line spans 63 * 8 = 504 sprite X positions, so a negative distance wraps:
                    // x 10 against sprite X 500 gives 14.
                    dx += 504;
                }
                bool xexp = (R(vReg.XXPAND_mxe) & (1 << i)) != 0;
                if (xexp)
                {
                    // Halving the distance makes each sprite pixel two wide, so 24 pixels cover
                    // 48.
                    dx >>= 1;
                }
                if (dx >= 24)
                {
                    continue;
                }
                int index = su.PixelIndex(i, dx, (R(vReg.SPMC_mmc) & (1 << i)) != 0);
                if (index == 0)
                {
                    continue;
                }
                hits |= 1 << i;
                // The lowest-numbered sprite with a visible pixel wins; every sprite hit still
                // counts toward collisions.
                if (found < 0)
                {
                    found = i;
                    found_index = index;
                }
            }
            if (found < 0)
            {
                return color;
            }
            // hits & (hits - 1) is non-zero when two or more bits are set, e.g. 0b0101 & 0b0100.
            // The interrupt latches only when the register was empty, so only on the first
            // collision since it was last read.
            if ((hits & (hits - 1)) != 0)
            {
                if (collision_mm == 0)
                {
                    int_latch |= 0x04;
                }
                collision_mm |= (byte)hits;
            }
            if (foreground)
            {
                if (collision_md == 0)
                {
                    int_latch |= 0x02;
                }
                collision_md |= (byte)hits;
                // A set priority bit puts the winning sprite behind foreground graphics, though
                // the collision is still recorded.
                if ((R(vReg.SPBGPR_mdp) & (1 << found)) != 0)
                {
                    return color;
                }
            }
            // Pixel indexes 1 and 3 use the shared sprite multicolour registers; any other
            // non-zero index uses the sprite's own colour.
            switch (found_index)
            {
                case 1:
                    return _m6569_colors[R(vReg.SPMCO) & 15];
                case 3:
                    return _m6569_colors[R(vReg.SPMC1) & 15];
                default:
                    return _m6569_colors[regs[(int)vReg.SP0COL + found] & 15];
            }
        }
    }
}
