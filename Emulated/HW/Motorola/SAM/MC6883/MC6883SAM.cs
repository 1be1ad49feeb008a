/*
 * Emulates the SAM's write-only register bank: each write to an address in its range flips one bit
 * of a single shared Registers object, then raises OnUpdateRegisters with that object. Reset
 * restores default register values, reads yield 0, and Clock does nothing, so all state changes
 * come from Write and Reset. Subscribers get register changes only through the event, never by
 * reading back.
 */
using Emulated.HW.Memory;

namespace Emulated.HW.Motorola.SAM.MC6883
{
   /// <summary>
   /// Plain register snapshot; the same instance is handed to every update, so handlers see later
   /// changes.
   /// </summary>
   public class Registers
   {
      /// <summary>
      /// Write changes only bits 0-2 of this value, through the V0, V1 and V2 addresses.
      /// </summary>
      public byte vdg_mode;
      /// <summary>
      /// Write changes bits 0-6 through F0 to F6; the reset value 0x2 means only F1 is set.
      /// </summary>
      public byte vdg_display_offset;
      public byte page;
      public byte mpu_rate;
      public byte memory_size;
      /// <summary>
      /// Unlike the other fields, Write assigns this whole value as 0 or 1 rather than masking a
      /// bit.
      /// </summary>
      public byte memory_map_type;
   }

   /// <summary>
   /// Each address in its range sets or clears a single register bit, and the written data byte is
   /// ignored.
   /// </summary>
   public class MC6883SAM : IOMemoryBase
   {
      public delegate void UpdateRegisters(Registers SamRegisters);
      public event UpdateRegisters OnUpdateRegisters;
      /// <summary>
      /// Created once and never replaced; Reset and Write change it in place, so any reference a
      /// listener keeps stays current.
      /// </summary>
      Registers sam_registers = new Registers();

      public MC6883SAM(uint start_address, uint length, string name = "MC6883 SAM") : base(start_address, length, name)
      {
         // Gives the registers their defaults before the first write; no event fires here because
         // Reset does not notify.
         Reset();
      }

      public override void Clock(InterruptInfo ii) { }

      /// <summary>
      /// Reads always return 0; the SAM registers can only be written.
      /// </summary>
      public override byte Read(uint address)
      {
         var offset = address - this.StartAddress;
         return 0;
      }

      public override void Reset()
      {
         // Reset raises no OnUpdateRegisters, so after a later Reset listeners hear of the
         // defaults only at the next write.
         sam_registers.vdg_mode = 0;
         sam_registers.vdg_display_offset = 0x2;

         sam_registers.page = 1;
         sam_registers.mpu_rate = 0;
         sam_registers.memory_size = 0x2;
         sam_registers.memory_map_type = 0;
      }

      /// <summary>
      /// Writes to page, rate and size addresses change nothing, yet listeners are still
      /// notified.
      /// </summary>
      public override void Write(uint address, byte value)
      {
         // Offsets that match no case in the switch leave every register unchanged.
         vReg reg = (vReg)(address - this.StartAddress);

         switch (reg)
         {
            // Each clear mask is the complement of the matching set bit (254 is ~1, 253 is ~2, 251
            // is ~4); e.g. vdg_mode 0x07 after V1_Clear becomes 0x05.
            case vReg.VDG_Bit_V0_Clear: sam_registers.vdg_mode &= 254; break;
            case vReg.VDG_Bit_V0_Set: sam_registers.vdg_mode |= 1; break;
            case vReg.VDG_Bit_V1_Clear: sam_registers.vdg_mode &= 253; break;
            case vReg.VDG_Bit_V1_Set: sam_registers.vdg_mode |= 2; break;
            case vReg.VDG_Bit_V2_Clear: sam_registers.vdg_mode &= 251; break;
            case vReg.VDG_Bit_V2_Set: sam_registers.vdg_mode |= 4; break;
            case vReg.SAM_Display_offset_F0_Clear: sam_registers.vdg_display_offset &= 254; break;
            case vReg.SAM_Display_offset_F0_Set: sam_registers.vdg_display_offset |= 1; break;
            case vReg.SAM_Display_offset_F1_Clear: sam_registers.vdg_display_offset &= 253; break;
            case vReg.SAM_Display_offset_F1_Set: sam_registers.vdg_display_offset |= 2; break;
            case vReg.SAM_Display_offset_F2_Clear: sam_registers.vdg_display_offset &= 251; break;
            case vReg.SAM_Display_offset_F2_Set: sam_registers.vdg_display_offset |= 4; break;
            // Same pattern for the higher offset bits: 247 is ~8, 239 is ~16, 223 is ~32, 191 is
            // ~64.
            case vReg.SAM_Display_offset_F3_Clear: sam_registers.vdg_display_offset &= 247; break;
            case vReg.SAM_Display_offset_F3_Set: sam_registers.vdg_display_offset |= 8; break;
            case vReg.SAM_Display_offset_F4_Clear: sam_registers.vdg_display_offset &= 239; break;
            case vReg.SAM_Display_offset_F4_Set: sam_registers.vdg_display_offset |= 16; break;
            case vReg.SAM_Display_offset_F5_Clear: sam_registers.vdg_display_offset &= 223; break;
            case vReg.SAM_Display_offset_F5_Set: sam_registers.vdg_display_offset |= 32; break;
            case vReg.SAM_Display_offset_F6_Clear: sam_registers.vdg_display_offset &= 191; break;
            case vReg.SAM_Display_offset_F6_Set: sam_registers.vdg_display_offset |= 64; break;
            case vReg.SAM_Page_1bit_Clear: break;
            case vReg.SAM_Page_1bit_Set: break;
            case vReg.MPU_Rate_Bit_R0_Clear: break;
            case vReg.MPU_Rate_Bit_R0_Set: break;
            case vReg.MPU_Rate_Bit_R1_Clear: break;
            case vReg.MPU_Rate_Bit_R1_Set: break;
            case vReg.SAM_Memory_Size_select_M0_Clear: break;
            case vReg.SAM_Memory_Size_select_M0_Set: break;
            case vReg.SAM_Memory_Size_select_M1_Clear: break;
            case vReg.SAM_Memory_Size_select_M1_Set: break;
            case vReg.SAM_Map_Type_Clear: sam_registers.memory_map_type = 0; break;
            case vReg.SAM_Map_Type_Set: sam_registers.memory_map_type = 1; break;
         }


         // Notifies after every write, including addresses outside the switch.
         if (OnUpdateRegisters != null)
         {
            OnUpdateRegisters(sam_registers);
         }
      }
   }
}
