/*
 * Register indices 0 to 15 of the sound chip: period pairs for three tone channels, the noise
 * period, the enable mask, amplitudes, the envelope period and shape, and two I/O ports.
 */
namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910
{
    public enum Registers
    {
        /// <summary>
        /// Each channel's period is split across a fine register at the even index and a coarse
        /// register at the next odd one.
        /// </summary>
        AY38910_REG_PERIOD_A_FINE = 0,
        AY38910_REG_PERIOD_A_COARSE = 1,
        AY38910_REG_PERIOD_B_FINE = 2,
        AY38910_REG_PERIOD_B_COARSE = 3,
        AY38910_REG_PERIOD_C_FINE = 4,
        AY38910_REG_PERIOD_C_COARSE = 5,
        AY38910_REG_PERIOD_NOISE = 6,
        AY38910_REG_ENABLE = 7,
        AY38910_REG_AMP_A = 8,
        AY38910_REG_AMP_B = 9,
        AY38910_REG_AMP_C = 10,
        AY38910_REG_ENV_PERIOD_FINE = 11,
        AY38910_REG_ENV_PERIOD_COARSE = 12,
        AY38910_REG_ENV_SHAPE_CYCLE = 13,
        AY38910_REG_IO_PORT_A = 14,
        AY38910_REG_IO_PORT_B = 15
    };
}
