/*
 * Holds one RGBA color and converts it implicitly to a uint, with A in the top byte, then B and G,
 * and R in the lowest byte.
 */
namespace Emulated.HW.MOS.VIC_II
{
	public class ColorMap
    {
        byte R;
        byte G;
        byte B;
        byte A;

        public ColorMap(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public ColorMap(int r, int g, int b, int a = 255)
        {
            R= (byte)r;
            G = (byte)g;
            B= (byte)b;
            A = (byte)a;
        }

        static public implicit operator uint(ColorMap v) => (uint)((v.A<<24) |(v.B << 16)|(v.G<<8) |(v.R));
    }
}
