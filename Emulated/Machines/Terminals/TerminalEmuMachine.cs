using Emulated.HW.Common.Display.Terminals;
using Emulated.HW.Common.Memory;
using Emulated.HW.Common.Telnet;
using Emulated.HW.MOS.CPU.MOS6502;
using EmulatedMachines.Machine;
using SDL2;

namespace Emulated.Machines.Terminals;

/// <summary>
/// A video terminal on a TCP line: the terminal kind the config names (ANSI, VT100, VT220,
/// TDV1200, TDV2200; VT100 when empty) talks to the host and port of the settings "host" and
/// "port" (port 0, the default, connects nowhere). Characters from the host go to the terminal,
/// keys typed in the EMU window go through the terminal to the host, and the screen is the
/// terminal's display buffer. The terminal has no program of its own: the 6502 on a blank 64 KB
/// RAM is there because the debugger reads machine.cpu.
/// </summary>
public class TerminalEmuMachine : MachineBase
{
    public TerminalBase terminal;
    private TelnetClient client;

    public TerminalEmuMachine(MachineEnvironment env, string configID = "") : base(env, configID)
    {
        if (!Enum.TryParse(configID, true, out TerminalType kind))
            kind = TerminalType.VT100;
        terminal = kind switch
        {
            TerminalType.ANSI => new TerminalAnsi(),
            TerminalType.VT220 => new TerminalVT220(),
            TerminalType.TDV1200 => new TerminalTDV1200(),
            TerminalType.TDV2200 => new TerminalTDV2200(),
            _ => new TerminalVT100(),
        };
        terminal.OnSerialDataOutput += c => client.SendData(c);

        cpu = new Cpu6502(new GenericMachineMemory(0x10000));

        WindowTitle = kind + " Terminal";
        // The kinds that write to the host console keep no grid; their window stays blank.
        ScreenWidth = terminal.ScreenWidth > 0 ? terminal.ScreenWidth : 640;
        ScreenHeight = terminal.ScreenHeight > 0 ? terminal.ScreenHeight : 400;

        base.SetConfig("host", "localhost");
        base.SetConfig("port", "0");
        Connect();
    }

    /// <summary>
    /// A new host or port drops the line and dials the new one on the next Run.
    /// </summary>
    public override void SetConfig(string name, string value)
    {
        base.SetConfig(name, value);
        if (name.Equals("host", StringComparison.OrdinalIgnoreCase) || name.Equals("port", StringComparison.OrdinalIgnoreCase))
            Connect();
    }

    private void Connect()
    {
        if (client?.clientSocket != null)
            client.HangupConnection();
        int.TryParse(GetConfig("port"), out int port);
        client = new TelnetClient(GetConfig("host"), port);
        client.CharReceived += terminal.CharacterReceived;
    }

    /// <summary>
    /// One pass over the line (connecting when needed); every pass is a frame. In the window a
    /// pass waits a little, so the loop does not spin.
    /// </summary>
    public override uint Run(uint address, int count = 0, bool returnOnVSync = false, bool reserved = false, int reservedValue = -1, bool isStepping = false)
    {
        client.Tick();
        FlagVSYNC = true;
        if (returnOnVSync)
            Thread.Sleep(10);
        return address;
    }

    public override uint[] GetDisplayBuffer()
    {
        return terminal.GetDisplayBuffer() ?? base.GetDisplayBuffer();
    }

    public override void AddKeyboardChar(char key)
    {
        terminal.TerminalKeyPressed(key, true);
    }

    public override void SDLKeyDown(SDL.SDL_Keysym key)
    {
        terminal.TerminalKeyPressed(key, true);
    }
}
