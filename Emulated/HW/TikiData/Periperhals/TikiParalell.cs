/*
 * Accepts data and control bytes for parallel ports A and B and discards them, and every data or
 * status read returns 0x00.
 */
namespace Emulated.HW.TikiData.Periperhals;

public class TikiParalell
{
    public void newParAData(byte value)
    {
    }
    public void newParBData(byte value)
    {
    }
    public void parAControl(byte value)
    {
    }
    public void parBControl(byte value)
    {
    }
    public byte parAData()
    {
        return 0x00;
    }
    public byte parBData()
    {
        return 0x00;
    }
    public byte parAStatus()
    {
        return 0x00;
    }
    public byte parBStatus()
    {
        return 0x00;
    }

}
