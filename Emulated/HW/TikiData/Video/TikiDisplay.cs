using Emulated.HW.Memory;
using Emulated.Lib;
using System;

namespace Emulated.HW.TikiData.Video;

public class TikiDisplay : IOMemoryBase
{
    RAM videoRAM;

    private int currentScanline;
    private int currentBeamposition;
    private byte currentPixelValue;

    // Registers
    byte scrollRegister;
    byte modeRegister;
    byte paletteRegister;

    private const int total_lines_per_frame = 312;
    private const int visible_lines_end = 256;

    private byte renderWait;

    /// <summary>
    /// paintScanline fills this as 256 rows of 1024 pixels (512 × 512 equals 256 × 1024), so the
    /// last pixel written is 255 × 1024 + 1023 = 262143.
    /// </summary>
    public uint[] screen = new uint[512 * 512];
    /// <summary>
    /// Indexed by a 4-bit pixel value; scanline_start rewrites one entry at the start of each line.
    /// </summary>
    uint[] colorTable = new uint[16];

    byte[] intensityMapper3bit = new byte[] { 0, 37, 80, 112, 144, 192, 222, 255 };
    byte[] intensityMapper2bit = new byte[] { 0, 85, 170, 255 };

    public TikiDisplay(uint start_address, uint length, string name) : base(start_address, length, name) 
    {
        videoRAM = new RAM(start_address, length, name);
    }


    private void InitRandomDataInDisplay()
    {

        // Create a random number generator
        Random rnd = new Random();

        // Loop through each position in the 2D array
        for (int i = 0; i < 512 * 512; i++)
        {
            // Generate random values for each array position
            byte r = (byte)rnd.Next(255);
            byte g = (byte)rnd.Next(255);
            byte b = (byte)rnd.Next(255);
            screen[i] = RGB(r,g,b);
        }
    }

    /// <summary>
    /// Packs red into the low byte and alpha into the top byte, so RGB(255, 0, 0) is 0xFF0000FF.
    /// </summary>
    private uint RGB(byte red, byte green, byte blue)
    {
        byte alpha = 0xFF;
        return (uint)(red | (green<<8) | (blue<<16) | (alpha <<24));
    }

    private void scanline_start()
    {
        // Only when bit 7 of the mode register is set. The palette byte is inverted, then bits 7-5
        // give red, bits 4-2 green and bits 1-0 blue; a palette byte of 0x00 inverts to 0xFF and
        // gives white.
        if ((modeRegister & 0x80) != 0)
        {
            int colIndex = (modeRegister & 15);       // Get palette entry for color 0 in 2 bit mode
            byte colorByte = (byte)~paletteRegister;
            byte red = intensityMapper3bit[(colorByte >> 5) & 7];
            byte green = intensityMapper3bit[(colorByte >> 2) & 7];
            byte blue = intensityMapper2bit[colorByte & 3];
            colorTable[colIndex] = RGB(red, green, blue);
        }
    }

    private void paintScanline(int scanline, int beamStart)
    {
        if (scanline >= visible_lines_end) // Ignore vsync lines for now because logic using ulaLatch doesn't work for these bytes
            return;
        try
        {
            int index = beamStart >> 4;
            ushort bufferread = (ushort)(scanline + scrollRegister << 7 | index << 1);         // Bitmap buffer is 2 bytes per 16 pixels, 8 (0x80) bytes per row and repeat for 128 rows
            byte ulaLatchLow = videoRAM.Read((ushort)(bufferread & 0x7FFF));             // this is really io(buffer & 0x4000,buffer & 0x3FFF) but since we only currently have 32k we can ignore the 0x4000
            ushort ulaLatch = (ushort)((videoRAM.Read((ushort)(bufferread + 1 & 0x7FFF)) << 8) | ulaLatchLow);
            int mode = (modeRegister >> 4) & 3;
            for (int j = 0; j < 16; j++)
            {
                // Mode (bits 4-5) sets how often a new 4-bit value is taken from the latch: every
                // pixel in mode 1, every second pixel in mode 2, every fourth in mode 3, and never
                // in mode 0, which repeats the last value.
                if (mode == 1 || (((j & 1) == 0) && mode == 2) || (((j & 3) == 0) && mode == 3))
                    currentPixelValue = (byte)(ulaLatch & 15);
                screen[(index << 4) + j + (scanline * 1024)] = colorTable[currentPixelValue & 15];
                // The latch shifts right one bit per pixel; the bit fed in at the top is set when
                // bit 1 of the group index is set.
                ulaLatch = (ushort)((ulaLatch >> 1) | ((index & 2) << 14));
            }
        }
        catch (Exception e)
        {
            Logger.Log("Exception in paintScanline " + e.ToString(), Logger.LogLevel.debug);
        }
    }

    private bool RenderGraphics()
    {
        try
        {
            // Painting runs on one Clock in four; the other calls return false and so clear Vsync.
            renderWait++;
            if (renderWait < 4)
                return false;
            renderWait = 0;
            for (int i = 0; i < 5; i++)             // We'll get 1-2 "beam"s out of this little loop anyways, not that we've got anything to sync to atm!
            {
                paintScanline(currentScanline, currentBeamposition);
                currentBeamposition += 16;
                if (currentBeamposition >= 64 * 16)
                    break;
            }
            if (currentBeamposition >= 64 * 16)
            {
                currentBeamposition = 0;
                currentScanline += 1;
                scanline_start();
            }
            if (currentScanline > total_lines_per_frame)
            {
                currentScanline = 0;
                return true;
            }
        }
        catch (Exception e)
        {
            Logger.Log("Unexpected exception in RenderGraphics:" + e.ToString(), Logger.LogLevel.debug);
        }
        return false;
    }

    public void SetVideoMode(byte mode)
    {
        modeRegister = mode;
    }

    public void WritePaletteRegister(byte color)
    {
        paletteRegister = color;
    }

    public void WriteScrollRegister(byte scrollValue)
    {
        scrollRegister = scrollValue;
    }

    public override void Clock(InterruptInfo ii)
    {
        ii.Vsync = RenderGraphics();
    }

    public override void Reset()
    {
        videoRAM.Reset();
        InitRandomDataInDisplay();
    }
    public override byte Read(uint address)
    {
        ushort new_address = (ushort)((address + (scrollRegister<<7)) & 0x7FFF);
        return videoRAM.Read(new_address);
    }
    public override void Write(uint address, byte value)
    {
        ushort new_address = (ushort)((address + (scrollRegister << 7)) & 0x7FFF);
        videoRAM.Write(new_address, value);
    }
}
