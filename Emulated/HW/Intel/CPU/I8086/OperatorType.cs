/*
 * Operand kinds for instruction tables: memory, immediate, register and r/m forms in 8 and 16
 * bits, then single registers and segments.
 */
namespace Emulated.HW.Intel.CPU.I8086
{
    public enum OperatorType
    {
        NONE,
        M8,
        M16,
        I8,
        I16,
        R8,
        R16,
        RM8,
        RM16,
        SEG,
        AL,
        BL,
        CL,
        DL,
        AH,
        BH,
        CH,
        DH,
        AX,
        BX,
        CX,
        DX,
        SP,
        BP,
        SI,
        DI,
        ES,
        CS,
        FAR,
        /// <summary>
        /// N1 sits between FAR and SS, so the segment registers do not form one contiguous range.
        /// </summary>
        N1,
        SS,
        DS,
    }
}
