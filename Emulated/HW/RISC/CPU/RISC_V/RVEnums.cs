/*
 * Enumerations for the RISC-V core: instruction set variants, encoding formats and the table of
 * major opcodes.
 */
namespace Emulated.HW.RISC.CPU.RISC_V
{
    public enum InstructionSet
    {
        RVWMO,
        RV32I,
        RV32M,
        RV64M,
        RV32E,
        RV64I,
        RV64E,
        RV128I,
    }
    
    public enum InstructionType
    {
        /// <summary>
        /// Unknown is 0, the default for an uninitialised field.
        /// </summary>
        Unknown,
        R_Type,
        I_Type,
        I_Special_Type,
        S_Type,
        B_Type,
        U_Type,
        J_Type
    }
    
    /// <summary>
    /// Each value is the 5-bit major opcode, bits 6 to 2 of a 32-bit instruction, written as two
    /// row bits and three column bits. For example, 0x33 shifted right by two and masked with 0x1F
    /// gives 0b01100, which is OP.
    /// </summary>
    public enum Rv32IOpcode
    {
        LOAD = 0b00000,
        LOAD_FP = 0b00_001,
        CUSTOM_0 = 0b00_010,
        MISC_MEM = 0b00_011,
        OP_IMM = 0b00_100,
        AUIPC = 0b00_101,
        OP_IMM_32 = 0b00_110,
        b48 = 0b00_111,
        STORE = 0b01_000,
        STORE_FP = 0b01_001,
        CUSTOM_1 = 0b01_010,
        AMO = 0b01_011,
        OP = 0b01_100,
        LUI = 0b01_101,
        OP_32 = 0b01_110,
        b64 = 0b01_111,
        MADD = 0b10_000,
        MSUB = 0b10_001,
        NMSUB = 0b10_010,
        NMADD = 0b10_011,
        OP_FP = 0b10_100,
        reserved_10_1 = 0b10_101,
        custom_2_rv128 = 0b10_110,
        b80 = 0b10_111,
        BRANCH = 0b11_000,
        JALR = 0b11_001,
        reserved_11_1 = 0b11_010,
        JAL = 0b11_011,
        SYSTEM = 0b11_100,
        reserved_11_2 = 0b11_101,
        custom_3_rv128 = 0b11_110,
        b80geq = 0b11_111,
    }
}
