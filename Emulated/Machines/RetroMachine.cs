/*
 * Lists the machine kinds as an enum, numbered from zero in declaration order.
 */
namespace Emulated.Machines {
    public enum RetroMachine {
        Commodore64,
        Commodore128,
        CommodoreLCD,
        Vic20,
        AppleI,
        AppleII,
        BBC,
        Generic8080,
        VT100,
        TDV2200,
        GenericZ80,
        Tiki100,
        Spectrum48,
        Generic8086,
        Dragon32,
        Dragon64,
        GenericRiscV,
        PDP11,
        ND100,
        NEC_8064,
        /// <summary>
        /// UNKNOWN is declared last, so its value is 20; adding a member above it shifts its
        /// number.
        /// </summary>
        UNKNOWN,
    }
}
