using Emulated.HW.Common.CPU;
using Emulated.HW.Memory;
using Emulated.Lib;
using System.Drawing;

namespace Emulated.HW.TI.Video.TMS9927;

/// <summary>
/// Character-based CRT controller: the load control registers set the geometry, and RedrawScreen
/// renders text from character RAM through the font ROM with a blinking cursor on the last scan
/// line of each row.
/// </summary>
public class TI9927 : IOMemoryBase
{
    int m_hpixels_per_column;     //number of pixels per column (another option is to output 2x every column so effective pixels_per_column is 16)
    ushort m_overscan_left;
    ushort m_overscan_right;
    ushort m_overscan_top;
    ushort m_overscan_bottom;
    byte m_start_datarow;
    bool m_reset;
    bool m_vsyn;
    bool m_hsyn;
    bool m_valid_config;
    ushort m_total_hpix, m_total_vpix;                 //total screen size, hpix is total number of horizontal pixels
    ushort m_visible_hpix, m_visible_vpix;            //visible screen size
    object m_custom_visarea;             //custom area -- use null to indicate full visible area
    ushort m_vsyn_start, m_vsyn_end;           //first visible line where vertical sync is AFFIRMED
    ushort m_hsyn_start, m_hsyn_end;           //first visible pixel where horizontal sync is AFFIRMED

    private enum Registers
    {
        LOAD_CONTROL_REGISTER_0 = 0x00,
        LOAD_CONTROL_REGISTER_1 = 0x01,
        LOAD_CONTROL_REGISTER_2 = 0x02,
        LOAD_CONTROL_REGISTER_3 = 0x03,
        LOAD_CONTROL_REGISTER_4 = 0x04,
        LOAD_CONTROL_REGISTER_5 = 0x05,
        LOAD_CONTROL_REGISTER_6 = 0x06,
        PROCESSOR_INITIATED_SELF_LOAD = 0x07,
        READ_CURSOR_LINE_ADDRESS = 0x08,
        READ_CURSOR_CHARACTER_ADDRESS = 0x09,
        RESET = 0x0A,
        UP_SCROLL = 0x0B,
        LOAD_CURSOR_CHARACTER_ADDRESS = 0x0C,
        LOAD_CURSOR_LINE_ADDRESS = 0x0D,
        START_TIMING_CHAIN = 0x0E,
        NON_PROCESSOR_SELF_LOAD = 0x0F,
    };

    /// <summary>
    /// Indexed by bits 0..2 of LCR2, so any value in 0..7 selects one of the eight row widths.
    /// </summary>
    readonly byte[] active_chars_per_row = { 20, 32, 40, 64, 72, 80, 96, 132 };
    readonly byte[] sync_n_blank_delat_value = { 0, 2, 1, 2 };
    readonly byte[] skew_bits_value = { 0, 1, 0, 2 };

    //LCR0
    ushort HCOUNT                   => (ushort)(m_reg[0] + 1);

    //LCR1
    bool INTERLACED                 => ((m_reg[1] >> 7) & 0x1) != 0;
    byte HSYNC_WIDTH                => (byte)(((m_reg[1] >> 3) & 0xF) + 1);
    byte HSYNC_DELAY                => (byte)(((m_reg[1] >> 0) & 0x7) + 1);

    //LCR2
    uint SCANS_PER_DATA_ROW         => (uint)(((m_reg[2] >> 3) & 0xF) + 1);
    byte CHARS_PER_DATA_ROW         => active_chars_per_row[((m_reg[2] >> 0) & 0x7)];

    //LCR3
    byte SKEW_BITS                  => skew_bits_value[(m_reg[3] >> 6) & 0x3];
    byte DATA_ROWS_PER_FRAME        => (byte)(((m_reg[3] >> 0) & 0x3F) + 1);

    //LCR4
    int SCAN_LINES_PER_FRAME        => (m_reg[4] * 2) + 256 + (INTERLACED ? 257 : 0);

    //LCR5
    byte VERTICAL_DATA_START        => m_reg[5];

    //LCR6
    byte LAST_DISP_DATA_ROW         => (byte)((m_reg[6] >> 0) & 0x3F);

    //LCR7
    byte CURSOR_CHAR_ADDRESS        => m_reg[7];

    //LCR8
    byte CURSOR_ROW_ADDRESS         => (byte)((m_reg[8] >> 0) & 0x3F);



    byte[] m_reg;
    public uint[] screen;

    public int backgroundColor = Color.Black.ToArgb();
    public int foregroundColor = Color.DarkSeaGreen.ToArgb();

    ROM _characterROM;
    MemoryBase _characterRam;
    MemoryBase _attributeRam;



    public TI9927(uint start_address, uint length, string name) : base(start_address, length, name)
    {
        m_hpixels_per_column = 8;
        // Nine entries are used (LCR0..6 plus the cursor character and cursor row); index 7 and 8
        // are written directly by the cursor-load commands.
        m_reg = new byte[15];
    }
    public uint Width { get; set;}
    public uint Height { get; set;}

    int hsync_tick = 0;
    int vsync_tick = 0;
    int cursor_counter = 0;
    bool show_cursor = false;

    readonly int VSYNC_PR_BLINK = 50;       //60fps / valor = cursor frequenci  = 50/60 aprox 1Hz

    public override void Clock(InterruptInfo ii)
    {
        // Each clock advances four pixel positions; once past Width one line is complete, and once
        // past Height lines a frame is complete.
        hsync_tick+=4;
        if (hsync_tick> Width)
        {
            ii.Hsync = true;
            hsync_tick = 0;
            vsync_tick++;
            
        }
        if (vsync_tick > Height)
        {
            ii.Vsync = true;
            hsync_tick = 0;
            vsync_tick = 0;
            cursor_counter++;
            // The cursor state flips once every 51 frames (the counter must exceed 50), so a full
            // on/off cycle takes 102 frames.
            if (cursor_counter> VSYNC_PR_BLINK)
            {
                cursor_counter = 0;
                show_cursor = !show_cursor;
             }
        }
        

    }

    /// <summary>
    /// Out-of-range coordinates and a missing buffer are ignored, so the renderer may step past the
    /// visible width without checks.
    /// </summary>
    private void SetPixel(uint x, uint y, bool foreground)
    {
        if (x >= Width) return;         //skip out-of-bounds pixels
        if (y >= Height) return;
        if (screen == null) return;
        uint index = (y * Width);
        index += x;
        if (foreground)
            screen[index] = (uint)foregroundColor;
        else
            screen[index] = (uint)backgroundColor;

    }
    private void RedrawScreen()
    {
        if (!m_valid_config) return;
        if (screen == null) return;

        uint py;
        uint px;
        byte charData = 0;

        // Rows run from 0 up to and with LAST_DISP_DATA_ROW.
        for (uint charRow = 0; charRow <= LAST_DISP_DATA_ROW; charRow++)
        {                                       // iterate over the visible display height
            for (uint scanLine = 0; scanLine < SCANS_PER_DATA_ROW; scanLine++)
            {
             px = 0;
             py = charRow * SCANS_PER_DATA_ROW + scanLine;
               for (uint charCol = 0; charCol < CHARS_PER_DATA_ROW; charCol++)
               {
                    // The last scan line of every character row is given to the cursor: it is
                    // solid only at the cursor position while the blink is on, otherwise
                    // background.
                    if(scanLine == (SCANS_PER_DATA_ROW-1))
                    {
                        bool ff = false;
                        if (charRow == CURSOR_ROW_ADDRESS)
                        {
                            if (charCol == CURSOR_CHAR_ADDRESS)
                                ff = show_cursor;  //show cursor in next char clock. Do not show next chara as the register says

                        }
                        for (int i = 7; i >= 0; i--)
                        {
                            SetPixel(px++, py, ff);
                        }
                    }
                    else
                    {

                        // Character RAM is laid out 256 bytes per row, whatever the row width;
                        // column 5 of row 2 is at offset 517. Up-scrolls move the first row shown.
                        uint charAddress = (charCol + ((charRow + m_start_datarow) % DATA_ROWS_PER_FRAME) * 256u);
                        charData = _characterRam.ReadZ(charAddress);
                        // The font ROM holds 16 bytes per glyph, indexed by the low four bits of
                        // the scan line; character 0x41 scan line 3 is at 0x413.
                        uint fontaddress = ((scanLine & 0xF) | ((uint)charData << 4));
                        byte pixelData = _characterROM.Read(fontaddress);


                        // for each bit in the charData byte, set a pixel
                        for (int i = 7; i >= 0; i--)
                        {
                            bool fg = ((pixelData >> i) & 1) != 0;
                            SetPixel(px++, py, fg);
                        }
                    }
               }
            }
        }
    }

    
    public uint[] GetScreen()
    {
        RedrawScreen();
        return screen;
    }

    public override byte Read(uint address)
    {
        // Registers are decoded by offset from the start address; unmapped offsets read as 0xFF.
        Registers reg = (Registers)(address - this.StartAddress);
        byte Value = 0xFF;
        switch (reg)
        {
            case Registers.READ_CURSOR_LINE_ADDRESS:
                Value = m_reg[8];
                break;
            case Registers.READ_CURSOR_CHARACTER_ADDRESS:
                Value = m_reg[7];
                break;
        }
        Logger.Log($"{MemoryName}: Read {Value:X2} <= {address:X4} {reg}", Logger.LogLevel.debug);

        return Value;
    }
    public override void Reset()
    {
    }

    public override void Write(uint address, byte value)
    {
        Registers reg = (Registers)(address - this.StartAddress);
        Logger.Log($"{MemoryName}: Write {value:X2} => {address:X4} {reg}", Logger.LogLevel.debug);

        switch (reg)
        {
            case Registers.LOAD_CONTROL_REGISTER_0:
            case Registers.LOAD_CONTROL_REGISTER_1:
            case Registers.LOAD_CONTROL_REGISTER_2:
            case Registers.LOAD_CONTROL_REGISTER_3:
            case Registers.LOAD_CONTROL_REGISTER_4:
            case Registers.LOAD_CONTROL_REGISTER_5:
                m_reg[(int)reg] = value;
                recompute_parameters(false);
                break;
            case Registers.LOAD_CONTROL_REGISTER_6:
                // LCR6 only triggers a recompute when its value changes, unlike LCR0..5.
                if (m_reg[(int)reg] != value)
                {
                    m_reg[(int)reg] = value;
                    recompute_parameters(false);
                }
                break;
            case Registers.PROCESSOR_INITIATED_SELF_LOAD:
                SelfLoad(true);
                break;
            case Registers.RESET:
                ResetVDC();
                break;
            case Registers.UP_SCROLL:
                ScreenUpdate();
                // Each up-scroll moves the first displayed row down by one, wrapping at the number
                // of data rows per frame.
                m_start_datarow = (byte)((m_start_datarow + 1) % DATA_ROWS_PER_FRAME);
                break;
            case Registers.LOAD_CURSOR_CHARACTER_ADDRESS:
                m_reg[7] = value;
                break;
            case Registers.LOAD_CURSOR_LINE_ADDRESS:
                m_reg[8] = value;
                break;
            case Registers.START_TIMING_CHAIN:
                StartTiming();
                break;
            case Registers.NON_PROCESSOR_SELF_LOAD:
                SelfLoad(false);
                break;

        }

    }

    private void StartTiming()
    {
        // Timing only restarts after a reset, and the recompute is deferred until then because
        // recompute_parameters does nothing while m_reset is set.
        if (m_reset)
        {
            ScreenUpdate();
            m_reset = false;
            recompute_parameters(false);
        }
    }

    private void ResetVDC()
    {
        if (m_reset == false)
        {
            ScreenUpdate();
            m_reset = true;
        }
    }

    private void ScreenUpdate()
    {
    }

    private void SelfLoad(bool resetFlag)
    {
        m_reset = resetFlag;
    }

    private void recompute_parameters(bool flag)
    {
        // No geometry is derived while the controller is held in reset.
        if (m_reset) return;

        //total size is completely defined by horizontal and vertical total values (and pixels per column)
        m_total_hpix = (ushort)(this.HCOUNT * m_hpixels_per_column);
        m_total_vpix = (ushort)this.SCAN_LINES_PER_FRAME;

        //visible region defined by number of chars per row and number of data rows
        m_visible_hpix = (ushort)(this.CHARS_PER_DATA_ROW * m_hpixels_per_column);
        uint scansPerDataRow = this.SCANS_PER_DATA_ROW;
        m_visible_vpix = (ushort)(this.DATA_ROWS_PER_FRAME * scansPerDataRow);

        //startdatarow = last visible data row
        m_start_datarow = (byte)((this.LAST_DISP_DATA_ROW + 1) % DATA_ROWS_PER_FRAME);

        //horizontal sync defined by hsync start/stop
        m_hsyn_start = (ushort)((m_visible_hpix + m_overscan_left + (this.HSYNC_DELAY * m_hpixels_per_column)) % m_total_hpix);
        m_hsyn_end = (ushort)((m_hsyn_start + (this.HSYNC_WIDTH * m_hpixels_per_column)) % m_total_hpix);

        //vertical sync occurs at the exact number of scanlines past the visible region
        m_vsyn_start = (ushort)((this.m_total_vpix + m_overscan_top - this.VERTICAL_DATA_START) % m_total_vpix);
        //Line count is always 4 (for TI9927): The VSYNC signal lasts four scanlines, starting VDS lines after the last visible row.
        m_vsyn_end = (ushort)((this.m_vsyn_start + 3) % m_total_vpix);
        m_valid_config = true;

        // Any zero or oversized dimension marks the configuration invalid, which makes
        // RedrawScreen draw nothing; the screen buffer is then left as it was.
        if (m_visible_hpix > m_total_hpix || m_visible_vpix > m_total_vpix || (m_visible_hpix - 1) <= 0 || (m_visible_vpix - 1) <= 0 || (m_total_hpix * m_total_vpix) == 0)
        {
            m_valid_config = false;
            Logger.Log($"{_memoryName}: invalid visible size {m_visible_hpix} {m_visible_vpix}) versus total size {m_total_hpix} {m_total_vpix}", Logger.LogLevel.fatal);
        }

        if (!m_valid_config) 
            return;

        Logger.Log($"TMS9927: Total = {m_total_hpix}x{m_total_vpix}, Visible = {m_visible_hpix} x {m_visible_vpix}, HSync = {m_hsyn_start}-{m_hsyn_end}, VSync = {m_vsyn_start}-{m_vsyn_end}, Skew={this.SKEW_BITS}, Upscroll={m_start_datarow}", Logger.LogLevel.debug);

        m_hsyn = false;
        m_vsyn = false;
        Width = (uint)m_visible_hpix;
        Height = (uint)m_visible_vpix;

        // The buffer is reallocated on every valid recompute, so callers should fetch it again
        // through GetScreen rather than keep an old reference.
        screen = new uint[m_visible_hpix * m_visible_vpix];

    }
    
    public void AttachMemory(ROM u63, MemoryBase characterRam, MemoryBase attributeRam)
    {
        _characterROM = u63;
        _characterRam = characterRam;
        _attributeRam = attributeRam;
    }
}
