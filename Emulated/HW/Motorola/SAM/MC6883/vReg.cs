/*
 * Thirty-two members in clear and set pairs, where each control bit has a Clear value at an even
 * index and a Set value at the next odd index.
 */
namespace Emulated.HW.Motorola.SAM.MC6883
{
    public enum vReg
    {
        /// <summary>
        /// The value divided by 2 gives the bit's pair number and value &amp; 1 gives set or clear;
        /// for example, SAM_Display_offset_F0_Set is 7, which is pair 3, set.
        /// </summary>
        VDG_Bit_V0_Clear,
        VDG_Bit_V0_Set,
        VDG_Bit_V1_Clear,
        VDG_Bit_V1_Set,
        VDG_Bit_V2_Clear,
        VDG_Bit_V2_Set,
        SAM_Display_offset_F0_Clear,
        SAM_Display_offset_F0_Set,
        SAM_Display_offset_F1_Clear,
        SAM_Display_offset_F1_Set,
        SAM_Display_offset_F2_Clear,
        SAM_Display_offset_F2_Set,
        SAM_Display_offset_F3_Clear,
        SAM_Display_offset_F3_Set,
        SAM_Display_offset_F4_Clear,
        SAM_Display_offset_F4_Set,
        SAM_Display_offset_F5_Clear,
        SAM_Display_offset_F5_Set,
        SAM_Display_offset_F6_Clear,
        SAM_Display_offset_F6_Set,
        /// <summary>
        /// The page bit is pair 10, with values 20 and 21.
        /// </summary>
        SAM_Page_1bit_Clear,
        SAM_Page_1bit_Set,
        MPU_Rate_Bit_R0_Clear,
        MPU_Rate_Bit_R0_Set,
        MPU_Rate_Bit_R1_Clear,
        MPU_Rate_Bit_R1_Set,
        SAM_Memory_Size_select_M0_Clear,
        SAM_Memory_Size_select_M0_Set,
        SAM_Memory_Size_select_M1_Clear,
        SAM_Memory_Size_select_M1_Set,
        SAM_Map_Type_Clear,
        SAM_Map_Type_Set,
    }
}
