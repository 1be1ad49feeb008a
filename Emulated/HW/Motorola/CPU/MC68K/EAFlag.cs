/*
 * Bit flags describing how an instruction encodes its operands, where some bits carry two names,
 * so testing one name also matches its alias.
 */
using System;

namespace Emulated.HW.Motorola.CPU.MC68K
{
    [Flags]
    public enum EAFlag : uint
    {
        None = 0,

        R_IMM = 1,

        HasSourceEA = 1 << 1,

        DestEA_D = 1 << 2,

        DestEA_A = 1 << 3,

        DestEA_XR = 1 << 4,

        DestEA_X = 1 << 5,

        /// <summary>
        /// ModeBit4 and OpSizeBits6_7 share bit 6, so a value holding either also holds the other.
        /// </summary>
        ModeBit4 = 1 << 6,

        OpSizeBits6_7 = 1 << 6,

        OpSizeBits7_8 = 1 << 7,

        OpSizeBit_8 = 1 << 8,

        OpSizeBits12_13 = 1 << 9,

        OpSizeByte = 1 << 10,

        OpSizeLong = 1 << 11,

        Rotation = 1 << 12,

        Condition = 1 << 13,

        Displacement = 1 << 14,

        /// <summary>
        /// DirectionBit10 shares bit 14 with Displacement.
        /// </summary>
        DirectionBit10 = 1 << 14,

        /// <summary>
        /// No member uses bits 15 to 19, and the read flags start at bit 20.
        /// </summary>
        ReadExtensionWord = 1 << 20,

        ReadExtensionWordBit8 = 1 << 21,

        ReadDisplacementWord = 1 << 22,

        ReadDisplacementWordIf0 = 1 << 23,
    }
}
