/*
 * One disassembled instruction: its address, length, raw bytes, text and breakpoint marker,
 * formatted as a listing line by ToString.
 */
using Emulated.Lib;

namespace Emulated.HW.Common.CPU
{
    public class DissasmInfo
    {
        /// <summary>
        /// Defaults to 1, so a caller advancing by this length moves forward unless a decoder sets
        /// it to 0.
        /// </summary>
        public uint OpcodeLength { get; set; } = 1;
        public string AssemblyText { get; set; } = string.Empty;
        public string Symbols { get; set; } = string.Empty;
        public string HelperText { get; set; } = string.Empty;

        public DissasmInfo(uint address) {
            this.Address = address;
        }

        public uint Address { get; set; }
        public bool HasBreakpoint { get; set; }
        public byte[]? opcode { get; set; }
        public override string ToString()
        {
            string bp = HasBreakpoint ? " * " : "";
            string data = "";

            if (opcode != null)
                for (ushort i = 0; i < opcode.Length; i++)
                {
                    byte b = opcode[i];
                    data += $"{b:X2} ";
                }

            // Breakpoint marker " * " padded to four columns, then the address through Num2Str
            // padded to ten, then each byte as two hex digits plus a space. Bytes A9 01 give "A9
            // 01 ", and a null opcode leaves that column empty.
            string line = $"{(bp??"").PadRight(4)}{Numeric.Num2Str(this.Address, 8).PadRight(10)} {data} {AssemblyText}";
            return line;

        }
    }

    


}
