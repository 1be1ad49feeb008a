/*
 * Renders one video frame into a 256 by 192 pixel buffer, reading video memory through the
 * OnReadMemory event. The mode comes from a SAM mode number and a PIA mode byte that callers set
 * beforehand, and the memory base from an offset in 512-byte units. Text and semigraphics modes
 * draw 32 by 16 cells of 8 by 12 pixels from Font tables. Graphics modes unpack each byte into
 * 2-bit colour or 1-bit pixels, written in order. Unsupported modes only print a message.
 */
using System;
using Emulated.HW.Memory;
using Emulated.HW.Motorola.PIA.MC6821;
using Emulated.HW.Motorola.SAM.MC6883;

namespace Emulated.HW.Motorola.Video.MC6847VDG
{
   public class State
   {
      public delegate void ReadMemory(ushort address, ref byte value);
      /// <summary>
      /// The renderer holds no video memory of its own; every byte comes through this event.
      /// </summary>
      public event ReadMemory OnReadMemory;

      /// <summary>
      /// Text and semigraphics modes fill this buffer exactly: 32 columns of 8 pixels and 16 rows
      /// of 12 pixels.
      /// </summary>
      private const int SCREEN_WIDTH_PIX = 256;
      private const int SCREEN_HEIGHT_PIX = 192;
      private const int SCREEN_WIDTH_CHAR = 32;
      /// <summary>
      /// In a character byte, bit 7 marks a semigraphics cell and bit 6 marks inverse video.
      /// Semigraphics 4 uses the low four bits as a pattern index and semigraphics 6 uses the low
      /// five.
      /// </summary>
      const byte CHAR_SEMI_GRAPHICS = 0x80;
      const byte CHAR_INVERSE = 0x40;
      const byte SEMI_GRAPH4_MASK = 0xf;
      const byte SEMI_GRAPH6_MASK = 0x1f;

      /// <summary>
      /// Bit 0 of the PIA mode byte is the colour set. It adds 4 to 4-colour indexes, so set 0 uses
      /// entries 0 to 3 and set 1 entries 4 to 7. Two-colour and text modes use entry 0 or 4.
      /// </summary>
      const byte PIA_COLOR_SET = 1;
      const byte DEF_COLOR_CSS_0 = 0;
      const byte DEF_COLOR_CSS_1 = 4;

      const byte RES_HORZ_PIX = 0;
      const byte RES_VERT_PIX = 1;
      const byte RES_MEM = 2;

      /// <summary>
      /// Rows are indexed by the numeric VideoMode value, so their order must match the enum. The
      /// renderer reads only the RES_MEM column: the bytes read per frame in graphics modes.
      /// </summary>
      private int[,] resolution = {
            {256, 192, 512}, // 00 Alphnumeric Internal
            {256, 192, 512}, // 01
            {256, 192, 512}, // 10
            {256, 192, 512}, // 11
            {256, 192, 512}, // Semi graphics 8
            {256, 192, 512}, // Semi graphics 12
            {256, 192, 512}, // Semi graphics 24
            {64,   64, 1024}, // 000 Graphic 1 - 4 Color G1C
            {128,  64, 1024}, // 001 Graphic 1 - 2 Color G1R
            {128,  64, 2048}, // 010 Graphic 2 - 4 Color G2C
            {128,  96, 1536}, // 011 Graphic 2 - 2 Color G2R
            {128,  96, 3072}, // 100 Graphic 3 - 4 Color G3C
            {128, 192, 3072}, // 101 Graphic 3 - 2 Color G3R
            {128, 192, 6144}, // 110 Graphic 6 - 4 Color G6C
            {256, 192, 6144}, // 111 Graphic 6 - 2 Color G6R
            {256, 192, 6144}, // DMA
      }; // res h v mem

      const int FONT_HEIGHT = 12;
      const int FONT_WIDTH = 8; // Fixed

      // Screen character dimensions
      const int SCREEN_HEIGHT_CHAR = 16;

      /// <summary>
      /// One uint per pixel, row-major, at index x + y * 256. Each value is 24-bit RGB with
      /// ALPHA_CHANNEL ORed in.
      /// </summary>
      internal uint[] rgba8_buffer;

      /// <summary>
      /// Video memory base in 512-byte units. Reset sets it to 2, which gives base address 2
      /// &lt;&lt; 9 = 0x400.
      /// </summary>
      byte video_ram_offset;
      VideoMode current_mode;
      VideoMode prev_mode;
      /// <summary>
      /// Set from outside through vdg_set_mode_sam and vdg_set_mode_pia. They are read by
      /// vdg_get_mode and by the colour-set checks.
      /// </summary>
      int sam_video_mode;
      byte pia_video_mode;

      /// <summary>
      /// Sixteen RGB entries without alpha. Semigraphics 4 cells pick entries 0 to 7 using bits 4
      /// to 6 of the character.
      /// </summary>
      private uint[] colors_array = { 0x30D200, 0xC1E500, 0x4C3AB4, 0x9A3236, 0xBFC8AD, 0x41AF71, 0xC84EF0, 0xD47F00, 0x263016, 0x30D200, 0x263016, 0xBFC8AD, 0x7C00, 0x30D200, 0x6B2700, 0xFFB700 };
      private readonly uint ALPHA_CHANNEL = 0xFF000000;

      public State()
      {
         rgba8_buffer = new uint[SCREEN_WIDTH_PIX * SCREEN_HEIGHT_PIX]; // Initialize the buffer
         Reset();
      }

      internal void Reset()
      {
         // pia_video_mode is left as it was. Every pixel is filled with one fixed opaque colour.
         video_ram_offset = 0x2;
         sam_video_mode = 0;
         current_mode = VideoMode.ALPHA_INTERNAL;
         prev_mode = VideoMode.ALPHA_INTERNAL;

         for (int i = 0; i < rgba8_buffer.Length; i++)
         {
            rgba8_buffer[i] = 0x0008FF08 | ALPHA_CHANNEL; // Fill with a fixed color
         }
      }

      private byte mem_read(int addr)
      {
         // The address is cut to 16 bits. value starts at 0, so a read returns 0 when there is no
         // subscriber or the handler does not set it.
         byte value = 0;
         if (OnReadMemory != null)
         {
            OnReadMemory((ushort)addr, ref value);
         }

         return value;
      }

      internal void RenderDisplay()
      {
         vdg_render();
      }

      private void vdg_render()
      {
         int i, j, y_char, x_char, char_byte_offset, graph_mem_index, x;
         byte semi_byte;
         uint color;

         int screen_buffer_offset = 0;
         // The mode is recomputed from the SAM and PIA inputs on every render, so a mode change
         // takes effect on the next frame.
         current_mode = vdg_get_mode();
         if (current_mode != prev_mode)
         {
            prev_mode = current_mode;
         }

         // Example: offset 2 gives 2 << 9 = 1024, so cell (x, y) is read from address 1024 + x +
         // 32 * y.
         char_byte_offset = (video_ram_offset) << 9;
         switch (current_mode)
         {
            case VideoMode.ALPHA_INTERNAL:
            case VideoMode.SEMI_GRAPHICS_4:
               // Columns are the outer loop, but each cell is drawn at its own position, so the
               // loop order does not change the picture. The 32 by 16 cells read 512 bytes.
               for (x_char = 0; x_char < SCREEN_WIDTH_CHAR; x_char++)
               {
                  for (y_char = 0; y_char < SCREEN_HEIGHT_CHAR; y_char++)
                  {
                     int screen_character = mem_read(x_char + (y_char * SCREEN_WIDTH_CHAR) + char_byte_offset);
                     vdg_draw_char(screen_character, x_char, y_char);
                  }
               }

               break;
            case VideoMode.SEMI_GRAPHICS_6:
               for (x_char = 0; x_char < SCREEN_WIDTH_CHAR; x_char++)
               {
                  for (y_char = 0; y_char < SCREEN_HEIGHT_CHAR; y_char++)
                  {
                     int screen_character = mem_read(x_char + (y_char * SCREEN_WIDTH_CHAR) + char_byte_offset);
                     vdg_draw_semig6(screen_character, x_char, y_char);
                  }
               }

               break;
            case VideoMode.GRAPHICS_1C:
            case VideoMode.GRAPHICS_2C:
            case VideoMode.GRAPHICS_3C:
            case VideoMode.GRAPHICS_6C:
               for (i = 0; i < resolution[(byte)current_mode, RES_MEM]; i++)
               {
                  semi_byte = mem_read(char_byte_offset + i);
                  for (j = 0; j < 4; j++)
                  {
                     // Each byte holds four 2-bit pixels, highest pair first, plus 4 for colour
                     // set 1. Example: byte 0xE4 with set 0 gives indexes 3, 2, 1 and 0, written
                     // in order from buffer index 0.
                     color = (uint)((((semi_byte) >> (2 * (3 - j))) & 3) + (4 * (pia_video_mode & PIA_COLOR_SET)));
                     color = colors_array[color];
                     rgba8_buffer[screen_buffer_offset] = color | ALPHA_CHANNEL;
                     screen_buffer_offset++;
                     // Only GRAPHICS_6C writes each pixel twice: 6144 bytes times 4 pixels times 2
                     // fill all 49152 buffer entries.
                     if (current_mode == VideoMode.GRAPHICS_6C)
                     {
                        rgba8_buffer[screen_buffer_offset] = color | ALPHA_CHANNEL;
                        screen_buffer_offset++;
                     }
                  }
               }
               break;
            case VideoMode.GRAPHICS_1R:
            case VideoMode.GRAPHICS_2R:
            case VideoMode.GRAPHICS_3R:
            case VideoMode.GRAPHICS_6R:
               for (i = 0; i < resolution[(byte)current_mode, RES_MEM]; i++)
               {
                  semi_byte = mem_read(char_byte_offset + i);
                  for (j = 0; j < 8; j++)
                  {
                     // Eight pixels per byte, highest bit leftmost. A set bit takes entry 0 or 4
                     // depending on the colour set; a clear bit is opaque black.
                     if (((semi_byte >> (7 - j)) & 1) != 0)
                     {
                        if ((pia_video_mode & PIA_COLOR_SET) != 0)
                        {
                           color = colors_array[DEF_COLOR_CSS_1];
                        }
                        else
                        {
                           color = colors_array[DEF_COLOR_CSS_0];
                        }
                     }
                     else
                     {
                        color = 0;
                     }
                     rgba8_buffer[screen_buffer_offset] = color | ALPHA_CHANNEL;
                     screen_buffer_offset++;
                     // Only GRAPHICS_3R writes each pixel twice. 3072 bytes times 8 times 2 fill
                     // the 49152-entry buffer, as do 6144 bytes times 8 for GRAPHICS_6R.
                     if (current_mode == VideoMode.GRAPHICS_3R)
                     {
                        rgba8_buffer[screen_buffer_offset] = color | ALPHA_CHANNEL;
                        screen_buffer_offset++;
                     }
                  }
               }
               break;
            case VideoMode.ALPHA_EXTERNAL:
            case VideoMode.SEMI_GRAPHICS_8:
            case VideoMode.SEMI_GRAPHICS_12:
            case VideoMode.SEMI_GRAPHICS_24:
            case VideoMode.DMA:
               // In these modes the buffer keeps whatever the previous render left in it.
               Console.Write("vdg_render(): Mode not supported {0}\n", current_mode);
               break;
            default:
               Console.Write("vdg_render(): Illegal mode.");
               break;
         }
      }

      public void vdg_set_video_offset(byte offset)
      {
         video_ram_offset = offset;
      }

      public void vdg_set_mode_sam(int sam_mode)
      {
         sam_video_mode = sam_mode;
      }

      public void vdg_set_mode_pia(byte pia_mode)
      {
         pia_video_mode = pia_mode;
      }

      private VideoMode vdg_get_mode()
      {
         // SAM mode 7 overrides the PIA. Otherwise PIA bit 4 selects graphics and bits 1 to 3
         // choose among eight modes; for example, 0x1C & 0xE = 0xC gives GRAPHICS_6C. With bit 4
         // clear, bit 1 set with SAM 0 gives semigraphics 6. SAM 2, 4 or 6 with bit 1 clear give
         // semigraphics 8, 12 or 24. Any other combination stays ALPHA_INTERNAL.
         VideoMode mode = VideoMode.ALPHA_INTERNAL; // Default mode

         if (sam_video_mode == 7) // VDG is in DMA mode
         {
            mode = VideoMode.DMA;
         }
         else
         {
            if ((pia_video_mode & 0x10) != 0) // Are we in alphanumeric or graphics?
            {
               switch (pia_video_mode & 0xE) // Get graphics mode
               {
                  case 0: mode = VideoMode.GRAPHICS_1C; break;
                  case 2: mode = VideoMode.GRAPHICS_1R; break;
                  case 4: mode = VideoMode.GRAPHICS_2C; break;
                  case 6: mode = VideoMode.GRAPHICS_2R; break;
                  case 8: mode = VideoMode.GRAPHICS_3C; break;
                  case 0xA: mode = VideoMode.GRAPHICS_3R; break;
                  case 0xC: mode = VideoMode.GRAPHICS_6C; break;
                  case 0xE: mode = VideoMode.GRAPHICS_6R; break;
               }
            }
            else if ((pia_video_mode & 0x10) == 0) // Alphanumeric and Semi graphics mode
            {
               if (sam_video_mode == 0 && (pia_video_mode & 0x02) == 0)
                  mode = VideoMode.ALPHA_INTERNAL;
               else if (((sam_video_mode == 0) && ((pia_video_mode & 0x02) != 0)))
                  mode = VideoMode.SEMI_GRAPHICS_6;
               else if (((sam_video_mode == 0x02) && ((pia_video_mode & 0x2) == 0)))
                  mode = VideoMode.SEMI_GRAPHICS_8;
               else if (((sam_video_mode == 0x04) && ((pia_video_mode & 0x2) == 0)))
                  mode = VideoMode.SEMI_GRAPHICS_12;
               else if (((sam_video_mode == 0x06) && ((pia_video_mode & 0x2) == 0)))
                  mode = VideoMode.SEMI_GRAPHICS_24;

            }
         }
         return mode;
      }
      private void vdg_put_pixel_fb(uint color, int x, int y)
      {

         // Converte coordenadas 2D em índice linear para o RGBA8888 buffer
         int index = x + (y * SCREEN_WIDTH_PIX);
         // Preenche o buffer com a cor convertida
         rgba8_buffer[index] = color | ALPHA_CHANNEL;
      }

      void vdg_draw_char(int c, int col, int row)
      {
         int x, line, c1, c2;
         byte pixels, mask;
         // The cell's top-left pixel is at (col * 8, row * 12).
         int dest_x = col * FONT_WIDTH;
         int dest_y = row * FONT_HEIGHT;
         uint color, colorBG;

         if ((c & CHAR_SEMI_GRAPHICS) != 0)
         {
            // Semigraphics 4: bits 4 to 6 pick the foreground from entries 0 to 7, the low four
            // bits pick the pattern and the background is black. Example: 0xB5 gives colour 3 and
            // pattern 5.
            c1 = (c & 0x70) >> 4;
            color = colors_array[c1];
            colorBG = 0;
            int indice_img = (c & SEMI_GRAPH4_MASK); // 0-15
            for (line = 0; line < FONT_HEIGHT; line++)
            {
               pixels = Font.semi_graph_4[indice_img, line];
               // The mask starts at bit 7, so the leftmost pixel of each row comes from the
               // pattern byte's highest bit.
               mask = 0x80; // 10000000
               for (x = 0; x < FONT_WIDTH; x++)
               {
                  if ((pixels & mask) != 0)
                     vdg_put_pixel_fb(color, dest_x + x, dest_y);
                  else
                     vdg_put_pixel_fb(colorBG, dest_x + x, dest_y);
                  mask >>= 1; // LSB
               }
               dest_y++;
            }
         }
         else
         {
            colorBG = 0;
            if ((pia_video_mode & PIA_COLOR_SET) != 0)
            {
               color = colors_array[DEF_COLOR_CSS_1];
            }
            else
            {
               color = colors_array[DEF_COLOR_CSS_0];
            }
            // Inverse swaps the two colours, drawing a black glyph on the colour-set background.
            if ((c & CHAR_INVERSE) != 0)
            {
               var temp = color;
               color = colorBG;
               colorBG = temp;
            }
            // Remove o bit do semi grafico do 8 bit mais os dois bit inseridos no sexto bit
            c2 = c & 0xFF & ~(CHAR_SEMI_GRAPHICS | CHAR_INVERSE);
            // c2 is at most 63, the glyph row index into the font table. Example: character 0x41
            // is drawn inverse using glyph 0x01.
            for (line = 0; line < FONT_HEIGHT; line++)
            {
               pixels = Font.font_img5x7[c2, line];
               mask = 0x80; // 10000000
               for (x = 0; x < FONT_WIDTH; x++)
               {
                  if ((pixels & mask) != 0)
                     vdg_put_pixel_fb(color, dest_x + x, dest_y);
                  else
                     vdg_put_pixel_fb(colorBG, dest_x + x, dest_y);
                  mask >>= 1; // LSB
               }
               dest_y++; // Move to the next line within the character
            }
         }
      }

      /// <summary>
      /// Draws a graphic given the 6bit value from the pia. One screen_u8 is 2 column,
      /// one row contain 6 lines thats the height. To achieve the Low resolution
      /// font image 5x7(35 pixels) + 3 plink = 2x16+6.
      /// The hight is 7 lines, 6 PIA + 1 plink.So 7  lines =  (row* FONT_HEIGHT * 2)
      /// </summary>
      /// <param name="c">Level 2 pia video display  value.</param>
      /// <param name="col">Number of columns (x) 32 Char or 64 short pixel.</param>
      /// <param name="row">Number of rows (y) 16 Char.</param>

      void vdg_draw_semig6(int c, int col, int row)
      {
         int x, line, c1, c2;
         byte pixels, mask;
         int dest_x = col * FONT_WIDTH;
         int dest_y = row * FONT_HEIGHT;
         uint color, colorBG;

         // Bits 6 and 7 give colour 0 to 3, and colour set 1 adds 4. Bits 0 to 4 pick one of 32
         // patterns, and bit 5 is not used. Example: 0xC5 with set 1 gives colour index 7 and
         // pattern 5.
         c1 = ((c & 0xc0) >> 6);
         colorBG = 0;
         color = colors_array[c1 + (4 * (pia_video_mode & PIA_COLOR_SET))];

         int indice_img = (c & SEMI_GRAPH6_MASK); // 0-31
         for (line = 0; line < FONT_HEIGHT; line++)
         {
            pixels = Font.semi_graph_6[indice_img, line];
            mask = 0x80; // 10000000
            for (x = 0; x < FONT_WIDTH; x++)
            {
               if ((pixels & mask) != 0)
                  vdg_put_pixel_fb(color, dest_x + x, dest_y);
               else
                  vdg_put_pixel_fb(colorBG, dest_x + x, dest_y);
               mask >>= 1; // LSB
            }
            dest_y++;
         }
      }
   }
}
