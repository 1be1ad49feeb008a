/*
 * Names the three Z80 interrupt modes; each value equals its mode number.
 */
namespace Emulated.HW.Zilog.CPU.Z80
{
    public enum InterruptMode
    {
        Mode0,
        Mode1,
        Mode2,
    }
}
