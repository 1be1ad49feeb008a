/*
 * One recorded execution step: program counter, opcode, name, and the formatted line that
 * PrintCpuTrace prints.
 */
namespace Emulated.HW.Common.CPU
{
    public class ExecutionTrace
    {
        public uint PC { get; set; } // Program Counter
        public string OpCodeName { get; set; }
        public ushort OpCode { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}
