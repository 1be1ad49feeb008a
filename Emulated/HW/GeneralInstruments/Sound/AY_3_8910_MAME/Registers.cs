/*
 * Register indices for the sound chip: 0 to 15 keep the basic layout, 16 to 26 add further
 * envelope, duty and noise-mask registers, and 31 is the test register.
 */
namespace Emulated.HW.GeneralInstruments.Sound.AY_3_8910_MAME
{
    public enum Registers
    {
        AY_AFINE = (0),
        AY_ACOARSE = (1),
        AY_BFINE = (2),
        AY_BCOARSE = (3),
        AY_CFINE = (4),
        AY_CCOARSE = (5),
        AY_NOISEPER = (6),
        AY_ENABLE = (7),
        AY_AVOL = (8),
        AY_BVOL = (9),
        AY_CVOL = (10),
        AY_EAFINE = (11),
        AY_EACOARSE = (12),
        AY_EASHAPE = (13),
        AY_PORTA = (14),
        AY_PORTB = (15),
        AY_EBFINE = (16),
        AY_EBCOARSE = (17),
        AY_ECFINE = (18),
        AY_ECCOARSE = (19),
        AY_EBSHAPE = (20),
        AY_ECSHAPE = (21),
        AY_ADUTY = (22),
        AY_BDUTY = (23),
        AY_CDUTY = (24),
        AY_NOISEAND = (25),
        AY_NOISEOR = (26),
        /// <summary>
        /// No member covers indices 27 to 30, so AY_TEST jumps straight to 31.
        /// </summary>
        AY_TEST = (31)
    };
}
