/*
 * Backs ND-100 main memory with one RAM block starting at 0 and forwards each memory clock to the
 * NDBUS master handed in by the machine. Reads and writes first pass CheckAddress, which sets
 * MemoryUnavailable and throws for an address outside the installed RAM.
 */
using Emulated.HW.Common.Memory;
using Emulated.HW.Memory;
using Emulated.HW.ND.CPU.NDBUS;

namespace Emulated.Machines.ND.ND100
{
    /// <summary>
    /// ND-100 main memory (byte addressed, the CPU doubles its word addresses) with the NDBUS
    /// beside it. An address past the installed memory throws: CpuND100 turns that into its
    /// memory-out-of-range interrupt.
    /// </summary>
    public class ND100Memory : MachineMemory
    {
        private RAM ram;

        public NDBusMaster NDBus { get; }

        public ND100Memory(uint memsize, NDBusMaster bus)
        {
            ram = new RAM(0, memsize, "RAM");
            NDBus = bus;
        }

        public override void Clock(InterruptInfo ii)
        {
            NDBus.Clock(ii);
        }

        public override MemoryBase LoadRom(MemoryType type, byte[] bytes)
        {
            // The image goes to address 0; the RAM block is returned on success, null if Load
            // fails.
            return ram.Load(0, bytes) ? ram : null;
        }

        public override void Reset()
        {
            ram.Reset();
        }

        public override byte ReadMemory(uint address)
        {
            // The check comes before the read, so an out-of-range address throws instead of
            // reaching ram.Read.
            CheckAddress(address);
            return ram.Read(address);
        }

        public override void WriteMemory(uint address, byte value)
        {
            CheckAddress(address);
            ram.Write(address, value);
        }

        private void CheckAddress(uint address)
        {
            // Set on every access, so a good address clears a flag left by a bad one.
            MemoryUnavailable = !ram.IsMappedAddress(address);
            if (MemoryUnavailable)
                throw new System.IndexOutOfRangeException($"No memory at byte address {address:X6}");
        }

        public override string GetMemoryName(uint address)
        {
            // No CheckAddress here, so naming an unmapped address gives "(NULL)" instead of an
            // exception.
            return ram.IsMappedAddress(address) ? ram.MemoryName : "(NULL)";
        }

        public override bool IsROM(uint address)
        {
            // All memory is RAM; nothing is write-protected.
            return false;
        }
    }
}
