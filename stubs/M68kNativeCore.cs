// Stand-in for the native 68000 core that the MC68KM wrapper drove through its bus callbacks
// (execute, reset, interrupt, registers). It is our own small adapter: each call is handed on to
// the managed core of the Copper68k package, and every bus access goes back through MemMapper.
using Copper68k;

namespace Emulated.HW.Motorola.CPU.MC68KM
{
    internal sealed class M68kNativeCore : IM68kBus
    {
        private readonly MemMapper mapper;
        private readonly IM68kCore core;

        /// <summary>
        /// cpuType takes the wrapper's M68K_CPU_TYPE_* codes.
        /// </summary>
        public M68kNativeCore(MemMapper mapper, uint cpuType)
        {
            this.mapper = mapper;
            M68kCpuModel model = cpuType switch
            {
                2 => M68kCpuModel.M68010,
                3 => M68kCpuModel.M68EC020,
                4 => M68kCpuModel.M68020,
                5 or 6 => M68kCpuModel.M68030,
                7 or 8 or 9 => M68kCpuModel.M68040,
                _ => M68kCpuModel.M68000,
            };
            core = M68kCoreFactory.Default.Create(model, this);
        }

        public M68kCpuState State => core.State;

        /// <summary>
        /// Runs one instruction and returns the clock cycles it took.
        /// </summary>
        public int Execute()
        {
            return (int)core.ExecuteInstruction();
        }

        /// <summary>
        /// Loads the supervisor stack pointer and the program counter from the two longs of the
        /// reset vector pair that ends at pcVector (the 68000 reads them at 0 and 4).
        /// </summary>
        public void Reset(uint pcVector)
        {
            uint ssp = mapper.do_read_32(pcVector - 4);
            uint pc = mapper.do_read_32(pcVector);
            core.Reset(pc, ssp);
        }

        /// <summary>
        /// Level 1-7 raises an autovectored interrupt; level 0 raises none.
        /// </summary>
        public void SetIrq(int level)
        {
            if (level > 0)
                core.RequestInterrupt(level, (uint)(24 + level) * 4);
        }

        public byte ReadByte(uint address, ref long cycle, M68kBusAccessKind accessKind) => mapper.do_read_8(address);

        public ushort ReadWord(uint address, ref long cycle, M68kBusAccessKind accessKind)
            => accessKind == M68kBusAccessKind.CpuInstructionFetch ? mapper.do_read_imm_16(address) : mapper.do_read_16(address);

        public uint ReadLong(uint address, ref long cycle, M68kBusAccessKind accessKind)
            => accessKind == M68kBusAccessKind.CpuInstructionFetch ? mapper.do_read_imm_32(address) : mapper.do_read_32(address);

        public void WriteByte(uint address, byte value, ref long cycle, M68kBusAccessKind accessKind) => mapper.do_write_8(address, value);

        public void WriteWord(uint address, ushort value, ref long cycle, M68kBusAccessKind accessKind) => mapper.do_write_16(address, value);

        public void WriteLong(uint address, uint value, ref long cycle, M68kBusAccessKind accessKind) => mapper.do_write_32(address, value);

        public bool HasHostGateway(uint address) => false;

        public bool TryInvokeHostGateway(uint instructionProgramCounter, uint token, M68kCpuState state) => false;

        public void ResetExternalDevices(long cycle)
        {
        }
    }
}
