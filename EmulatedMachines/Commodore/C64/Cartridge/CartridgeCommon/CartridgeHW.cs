/*
 * Names cartridge hardware kinds as an enum; the values run from 0 to 19 in declaration order.
 */
namespace EmulatedMachines.Commodore.C64.Cartridge.CartridgeCommon {
    public enum CartridgeHW {
        /// <summary>
        /// NormalCartridge is 0, so it is the value of default(CartridgeHW) and of any field that
        /// is never assigned.
        /// </summary>
        NormalCartridge,
        ActionReplay,
        KCSPowerCartridge,
        FinalCartridgeIII,
        SimonsBasic,
        OceanType1,
        ExpertCartridge,
        FunPlayPowerPlay,
        SuperGames,
        AtomicPower,
        EpyxFastload,
        WestermannLearning,
        RexUtility,
        FinalCartridgeI,
        MagicFormel,
        C64GameSystem,
        WarpSpeed,
        Dinamic,
        Zaxxon,
        /// <summary>
        /// MagicDesk is 19. Reordering or inserting members changes every stored number after that
        /// point.
        /// </summary>
        MagicDesk,
    }
}
