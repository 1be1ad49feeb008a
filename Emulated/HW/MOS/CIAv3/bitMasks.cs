using System;

namespace Emulated.HW.MOS.CIAv3
{
    /// <summary>
    /// Bit positions for a delay-line word: each event gets successive stages that advance one per
    /// cycle.
    /// </summary>
    public class bitMasks
    {
        //bit masks for individual pin lines
        public const UInt32 CountA0 = 1 << 0;    //!< count timer A low byte
        public const UInt32 CountA1 = 1 << 1;    //!< count timer A high byte
        public const UInt32 CountA2 = 1 << 2;    //!< count timer A zero detected
        public const UInt32 CountA3 = 1 << 3;    //!< load timer A
        public const UInt32 CountB0 = 1 << 4;    //!< count timer B low byte
        public const UInt32 CountB1 = 1 << 5;    //!< count timer B high byte
        public const UInt32 CountB2 = 1 << 6;    //!< count timer B zero detected
        public const UInt32 CountB3 = 1 << 7;    //!< load timer B
        public const UInt32 LoadA0 = 1 << 8;    //!< start load timer A low byte
        public const UInt32 LoadA1 = 1 << 9;    //!< start load timer A high byte
        public const UInt32 LoadB0 = 1 << 10;   //!< start load timer B low byte
        public const UInt32 LoadB1 = 1 << 11;   //!< start load timer B high byte
        public const UInt32 PB6Low0 = 1 << 12;   //!< start PB6 low
        public const UInt32 PB6Low1 = 1 << 13;   //!< 1-cycle wide low on PB6
        public const UInt32 PB7Low0 = 1 << 14;   //!< start PB7 low
        public const UInt32 PB7Low1 = 1 << 15;   //!< 1-cycle wide low on PB7
        public const UInt32 Interrupt0 = 1 << 16;   //!< one cycle wide interrupt request
        public const UInt32 Interrupt1 = 1 << 17;   //!< sustained irq request
        public const UInt32 OneShotA0 = 1 << 18; //!< oneshot mode TimerA
        public const UInt32 OneShotB0 = 1 << 19; //!< oneshot mode TimerB

        //!< clears the first stage of each pipeline
        public const UInt32 DelayMask =
            ~(CountA0 | CountB0 | LoadA0 | LoadB0 |
            PB6Low0 | PB7Low0 | Interrupt0 |
            OneShotA0 | OneShotB0 | (1u << 20));

    };

}
