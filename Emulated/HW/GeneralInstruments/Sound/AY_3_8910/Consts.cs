/*
 * Constants for the sound chip emulation. The two port indices are the values GI_AY_3_8910 passes
 * to its port read and write events.
 */
namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910;

public class Consts
{
    public const int AY38910_NUM_REGISTERS = 16;
    public const int AY38910_FIXEDPOINT_SCALE = 16;
    public const int AY38910_NUM_CHANNELS = 3;
    public const int AY38910_DCADJ_BUFLEN = 512;
    public const int AY38910_PORT_A = 0;
    public const int AY38910_PORT_B = 1;
    /// <summary>
    /// These are single-bit flags in the low nibble, so they can be combined with bitwise OR.
    /// </summary>
    public static int AY38910_ENV_HOLD = 0x01;
    public static int AY38910_ENV_ALTERNATE = 0x02;
    public static int AY38910_ENV_ATTACK = 0x04;
    public static int AY38910_ENV_CONTINUE = 0x08;
}
