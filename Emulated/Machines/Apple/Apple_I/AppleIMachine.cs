using Emulated.HW.Motorola.PIA.MC6821;
using Emulated.HW.MOS.CPU.MOS6502;
using Emulated.Lib;
using EmulatedMachines.Machine;

namespace Emulated.Machines.Apple.Apple_I
{
    /// <summary>
    /// Apple I: a 6502 on AppleIMemory. Keys go to the PIA's keyboard port (A, strobe on CA1) and
    /// characters written to its display port (B) are printed.
    /// </summary>
    public class AppleIMachine : MachineBase
    {
        private AppleIMemory mem;
        private byte key;

        public AppleIMachine(MachineEnvironment env, string configID = "") : base(env, configID)
        {
            mem = new AppleIMemory(0x10000);
            WindowTitle = "Apple I";
            this.cpu = new Cpu6502(mem);
            mem.pia.OnPortRead += Pia_OnPortRead;
            mem.pia.OnPortWrite += Pia_OnPortWrite;
            EnableConsoleKeyboard();

            ScreenWidth = 200;
            ScreenHeight = 200;
            xFactor = 2;
            yFactor = 2;
        }

        private void Pia_OnPortRead(PortType pt, ref byte value)
        {
            if (pt == PortType.PORT_A)
                value = key;
            else
                value = 0;      // the display is never busy
        }

        private void Pia_OnPortWrite(PortType pt, byte value)
        {
            // With DDRSelected the write sets port B's direction bits, so it is not a character
            // and is dropped.
            if (pt != PortType.PORT_B || mem.pia.portB.DDRSelected)
                return;
            // Bit 7 is stripped, e.g. 0xC1 prints 'A'.
            char c = (char)(value & 0x7F);
            if (c == '\r')
                Logger.Dbg();
            else
                Logger.DbgC(c);
        }

        public override void AddKeyboardChar(char c)
        {
            // Newline becomes carriage return, the letter is uppercased and bit 7 set: 'a' gives
            // 0x41 | 0x80 = 0xC1. The key is stored before the CA1 edge, so a read after the
            // strobe sees it.
            key = (byte)(char.ToUpper(c == '\n' ? '\r' : c) | 0x80);
            mem.pia.SetControlLine(ControlPin.CA1, SignalEdge.LOW_HIGH);
        }

        public override void Reset()
        {
            mem.Reset();
            ((Cpu6502)cpu).instructions.Reset();
        }
    }
}
