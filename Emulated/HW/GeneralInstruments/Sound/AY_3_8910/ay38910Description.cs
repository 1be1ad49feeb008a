namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910;

/// <summary>
/// Setup values for State.init: the chip variant, the rate Tick is called at, the sample rate
/// wanted and the output volume.
/// </summary>
public class ay38910Description
{
    public ay38910ChipType type;
    public int tick_hz;
    public int sound_hz;
    public float magnitude;
}
