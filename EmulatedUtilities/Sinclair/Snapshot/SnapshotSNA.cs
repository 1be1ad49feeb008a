using Emulated.HW.Zilog.CPU.Z80;
using System;
using System.Linq;

namespace EmulatedUtilities.Sinclair.Snapshot
{
    public class SnapshotSNA : SnapshotBase
    {
        object borderColor;

        /// <summary>
        /// Register block starts with I, then the alternate set L', H', E', D', C', B', F', A' as
        /// single bytes at offsets 0 to 8, then HL DE BC IY IX, IFF2, R, AF, SP, IM and border.
        /// </summary>
        public override bool LoadToMemory(CpuZ80 cpu, byte[] bytes, out string snapInformation)
        {
            cpu.Reset(false);
            snapInformation = "";

            var regs = cpu.regs;
            regs.I = bytes[ 0];
            regs.L1 = bytes[1];
            regs.H1 = bytes[2];
            regs.E1 = bytes[3];
            regs.D1 = bytes[4];
            regs.C1 = bytes[5];
            regs.B1 = bytes[6];
            regs.F1 = (Registers.Flags)bytes[7];
            regs.A1 = bytes[8];
            regs.L = bytes[9]; regs.H = bytes[10];
            regs.E = bytes[11]; regs.D = bytes[12];
            regs.C = bytes[13]; regs.B = bytes[14];
            regs.IY = (ushort)(bytes[15] | (bytes[16] << 8));
            regs.IX = (ushort)(bytes[17] | (bytes[18] << 8));
            regs.IFF1 = regs.IFF2 = (bytes[19] & 0x04) != 0;
            regs.R = bytes[20];
            regs.F = (Registers.Flags)bytes[21];
            regs.A = bytes[22];
            regs.SP = (ushort)(bytes[23] | (bytes[24] << 8));
            regs.InterruptMode = (InterruptMode)(bytes[25] & 3);
            // The 48 KB of RAM from 0x4000 follow the 27-byte header.
            for (int i = 27; i < bytes.Length && i < 27 + 0xC000; i++)
                cpu.Memory.WriteMemory((uint)(0x4000 + i - 27), bytes[i]);
            // PC is not stored in the header; it is popped from the stack.
            regs.PC = cpu.Memory.ReadMemoryW(regs.SP);
            regs.SP += 2;
            return (true);
        }

        public override bool SaveSnapshot(CpuZ80 cpu, FileStream stream)
        {
            var regs = cpu.regs;
            // 49179 is a 27-byte header plus 49152 bytes of RAM from 0x4000 to 0xFFFF.
            byte[] buffer = new byte[49179];

            // PC is pushed onto the emulated stack, so SP is written two lower than its live
            // value.
            ushort SP_New = (ushort)(regs.SP-2); /* We've got to push the PC, so update the SP */

            /* Do most of the easy bits */
            buffer[0] =  regs.I;

            buffer[ 1] = regs.L1; buffer[ 2] = regs.H1;
            buffer[ 3] = regs.E1; buffer[ 4] = regs.D1;
            buffer[ 5] = regs.C1; buffer[ 6] = regs.B1;
            buffer[7] = (byte)regs.F1;
            buffer[8] = regs.A1;

            // These overwrite offsets 7 and 8 set just above with the alternate AF pair, low byte
            // first.
            buffer[ 7] =  (byte)(regs.AF1 & 0xff);
            buffer[ 8] =  (byte)(regs.AF1 >> 8);
            buffer[9] =  (byte)(regs.HL & 0xff);
            buffer[10] = (byte)(regs.HL >> 8);
            buffer[11] = (byte)(regs.DE & 0xff);
            buffer[12] = (byte)(regs.DE >> 8);
            buffer[13] = (byte)(regs.BC & 0xff);
            buffer[14] = (byte)(regs.BC >> 8);
            buffer[15] = (byte)(regs.IY & 0xff);
            buffer[16] = (byte)(regs.IY >> 8);
            buffer[17] = (byte)(regs.IX & 0xff);
            buffer[18] = (byte)(regs.IX >> 8);

            // Only bit 2 records IFF2.
            buffer[19] = (byte)(regs.IFF2 ? 0x04 : 0x00);
            buffer[20] = regs.R;
            buffer[21] = (byte)(regs.AF & 0xff);
            buffer[22] = (byte)(regs.AF >> 8);

            buffer[23] = (byte)(SP_New & 0xff);
            buffer[24] = (byte)(SP_New >> 8);

            buffer[25] = (byte)((byte)(regs.InterruptMode) & 3);

            cpu.Memory.ReadMemory(SP_New);

            // PC goes low byte first at SP-2, high byte at SP-1.
            cpu.Memory.WriteMemory(SP_New++, (byte)(regs.PC & 0xff));
            cpu.Memory.ReadMemory(SP_New);
            cpu.Memory.WriteMemory(SP_New++, (byte)(regs.PC >> 8));

            SP_New -= 2; /* Put back the value of SP to its value before we did the update */

            int offset = 27;
            /* Now do memory. We read from 16384 (0x4000) to the end of memory, because we don't want to emulate the ROM
                           contents */
            for (uint addr = 16384; addr < 65536; addr++)
            {
                buffer[offset++] = cpu.Memory.ReadMemory(addr);
            }

            cpu.Memory.ReadMemoryW(regs.SP);

            return (false);
        }
    }
}
