/*
 * Adapts MachineMemory to 8-, 16- and 32-bit accessors that take native-sized addresses. Wider
 * values are built from single-byte reads and writes in big-endian order, with the high byte at
 * the lowest address. The immediate and disassembler reads use the same 16- and 32-bit paths as
 * plain reads.
 */
using System;
using Emulated.HW.Common.Memory;

namespace Emulated.HW.Motorola.CPU.MC68KM
{
    unsafe class MemMapper
    {
        private MachineMemory _mem;

        public MemMapper(MachineMemory mem)
        {
            _mem = mem;
            HookUp();
        }

        public byte do_read_8(nuint address)
        {
            // The cast keeps only the low 32 bits of the native-sized address.
            return _mem.ReadMemory((uint)address);
        }

        public ushort do_read_16(nuint arg)
        {
            byte b0 = _mem.ReadMemory((uint)arg);
            byte b1 = _mem.ReadMemory((uint)(arg + 1));
            // Example: 0x12 at arg and 0x34 at arg + 1 give 0x1234.
            return (ushort)((b0 << 8) | b1);
        }

        public uint do_read_32(nuint arg)
        {
            ushort w0 = do_read_16(arg);
            ushort w1 = do_read_16(arg + 2);
            // Example: words 0x1234 at arg and 0x5678 at arg + 2 give 0x12345678.
            return (uint)((w0 << 16) | w1);
        }

        public void do_write_8(nuint arg1, byte arg2)
        {
            _mem.WriteMemory((uint)arg1, arg2);
        }

        public void do_write_16(nuint arg1, ushort arg2)
        {
            byte v1 = (byte)((arg2 >> 8) & 0xFF);
            byte v2 = (byte)(arg2 & 0xFF);
            do_write_8(arg1, v1);
            do_write_8(arg1 + 1, v2);
        }

        public void do_write_32(nuint arg1, uint arg2)
        {
            ushort w1 = (ushort)((arg2 >> 16) & 0xFFFF);
            ushort w0 = (ushort)(arg2 & 0xFFFF);

            // The high word goes to the lower address, so a 32-bit write followed by a 32-bit read
            // at the same address returns the same value.
            do_write_16(arg1, w1);
            do_write_16(arg1 + 2, w0);
        }

        public uint do_read_imm_32(nuint arg)
        {
            return do_read_32(arg);
        }

        public ushort do_read_imm_16(nuint arg)
        {
            return do_read_16(arg);
        }

        public uint do_read_disassembler_32(nuint arg)
        {
            return do_read_32(arg);
        }

        public ushort do_read_disassembler_16(nuint arg)
        {
            return do_read_16(arg);
        }

        public void HookUp()
        {
        }

    }
}
