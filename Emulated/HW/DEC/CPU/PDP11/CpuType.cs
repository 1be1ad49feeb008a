/*
 * Numbers PDP-11 models from 1 to 0x14, with Unknown as the zero default an uninitialised field
 * takes.
 */
namespace Emulated.HW.DEC.CPU.PDP11
{
    public enum CpuType
    {
        Unknown = 0,
        PDP_1103 = 1,
        PDP_1104 = 2,
        PDP_1105 = 3,
        PDP_1120 = 4,
        PDP_1123 = 5,
        PDP_1123Plus = 6,
        PDP_1124 = 7,
        /// <summary>
        /// Values run on without a gap after PDP_1124 and are simply written in hex from here.
        /// </summary>
        PDP_1134 = 0x08,
        PDP_1140 = 0x09,
        PDP_1144 = 0x0A,
        PDP_1145 = 0x0B,
        PDP_1153 = 0x0C,
        PDP_1160 = 0x0D,
        PDP_1170 = 0x0E,
        PDP_1173 = 0x0F,
        PDP_1173B = 0x10,
        PDP_1183 = 0x11,
        PDP_1184 = 0x12,
        PDP_1193 = 0x13,
        PDP_1194 = 0x14,
    }
}
