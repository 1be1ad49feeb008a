/*
 * Builds an Apple II from a 6502 on AppleIIMemory with a 280x192 screen at double scale, and polls
 * the host console for typed keys.
 */
using Emulated.HW.MOS.CPU.MOS6502;

namespace EmulatedMachines.Machine
{
    /// <summary>
    /// Apple II: a 6502 on AppleIIMemory; the machine's keys feed the $C000 keyboard soft switch.
    /// </summary>
    public class AppleIIMachine : MachineBase
    {
        private AppleIIMemory mem;

        public AppleIIMachine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new AppleIIMemory();
            WindowTitle = "Apple II";
            this.cpu = new Cpu6502(mem);
            EnableConsoleKeyboard();

            ScreenWidth = 280;
            ScreenHeight = 192;
            xFactor = 2;
            yFactor = 2;
        }

        public override void AddKeyboardChar(char c)
        {
            // Example: typing 'a' gives 'A' (0x41) | 0x80 = 0xC1, and a newline becomes 0x0D |
            // 0x80 = 0x8D. Each character overwrites the last one, so only the newest key is held
            // until the strobe clears it.
            mem.Keyboard = (byte)(char.ToUpper(c == '\n' ? '\r' : c) | 0x80);
        }

        public override void Reset()
        {
            mem.Reset();
            ((Cpu6502)cpu).instructions.Reset();
        }
    }
}
