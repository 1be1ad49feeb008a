using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Emulated.HW.Common.Display.Terminals;
using Emulated.HW.Intel.PIT;
using Emulated.HW.Memory;
using Emulated.HW.TI.Video.TMS9927;
using Emulated.Machines;
using Emulated.Machines.Terminals;
using EmulatedMachines.Machine;
using SDL2;

namespace RetroCore.Tests
{
    /// <summary>
    /// The terminal emulator on a TCP line, the TDV-2200's hardware, and the rules they rest on:
    /// the escape sequences, the termcap, the 8253's counting and the TMS9927's geometry.
    /// </summary>
    public class TerminalsTests
    {
        [Fact]
        public void TerminalTalksToAPeerOnTheConfiguredHostAndPort()
        {
            // At the prompt: the config names the kind, the settings point at the peer.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var rc = new RetroCoreRunner())
            {
                string output = rc.Run($"TERMINAL TDV2200\nSET host 127.0.0.1\nSET port {port}\nRun\nQ\n");
                Assert.Contains("Initialized machine TDV2200 Terminal", output);
                Assert.Contains($"Connected successfullt to 127.0.0.1:{port}", output);
                listener.AcceptSocket().Dispose();
            }

            // As the EMU window builds it: text from the peer lands on the screen, keys reach the peer.
            var machine = (TerminalEmuMachine)MachineFactory.CreateMachine(RetroMachine.VT100, MachineEnvironment.GRAPHICS, "");
            machine.SetConfig("host", "127.0.0.1");
            machine.SetConfig("port", port.ToString());
            machine.Run(0);
            using Socket peer = listener.AcceptSocket();
            listener.Stop();
            peer.Send(Encoding.ASCII.GetBytes("\x1b[2J\x1b[3;5HAB\x1b[41mC"));
            TerminalBase t = machine.terminal;
            var watch = Stopwatch.StartNew();
            while (t.consoleBuffer[6, 2] != 'C' && watch.ElapsedMilliseconds < 5000)
                machine.Run(0, 0, true);
            Assert.Equal("ABC", Encoding.ASCII.GetString([t.consoleBuffer[4, 2], t.consoleBuffer[5, 2], t.consoleBuffer[6, 2]]));
            Assert.Equal((7, 2), (t.consoleX, t.consoleY));
            // Red, with red in the low byte, fills the cell of C in the window's buffer.
            Assert.Equal(0xFF0000FFu, machine.GetDisplayBuffer()[2 * 16 * 640 + 6 * 8]);

            machine.AddKeyboardChar('x');
            machine.SDLKeyDown(new SDL.SDL_Keysym { sym = SDL.SDL_Keycode.SDLK_RETURN });
            machine.Run(0);
            var buf = new byte[8];
            peer.ReceiveTimeout = 5000;
            int n = peer.Receive(buf);
            Assert.Equal("x\r", Encoding.ASCII.GetString(buf, 0, n));
        }

        // MVI A,n; OUT p for the TMS9927 (80 x 25 rows of 12 scan lines, cursor at column 5) and the
        // 8253 (counter 0 in mode 2 from 0x1000); then "HELLO TDV" into the character RAM; then
        // IN 10h twice into 4100/4101; JMP $ at 404F.
        static readonly byte[] TdvProgram = Convert.FromHexString(
            "3e63d3003e00d3013e5dd3023e18d3033e20d3043e10d3053e18d3063e05d30c3e00d30d3e00d30e" +
            "3e34d3133e00d3103e10d3102100801152401ab7ca4540772313c33a40db10320041db10320141c34f40" +
            "48454c4c4f2054445600");

        [Fact]
        public void TdvRunsALoadedProgramThatFillsTheCharacterRamAndProgramsTheTimer()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("tdv.bin", TdvProgram);
            string output = rc.Run("TDV\nLOAD tdv.bin 4000\nBP 404F\nRun 4000\nM 8000 10\nM 4100 2\nQ\n");

            Assert.Contains("Initialized machine Tandberg TDV-2200", output);
            Assert.Contains("[8000] 48 45 4C 4C 4F 20 54 44 56 00", output);
            // The counter has run down from 0x1000 while the program ran.
            Assert.Contains("[4100] 1D 0E", output);
        }

        [Fact]
        public void EmuMenuOpensTheVt100AndTdv2200Windows()
        {
            foreach (string pick in new[] { "9", "10" })
            {
                using var rc = new RetroCoreRunner();
                // The window's loop keeps running the machine; a failure would end it at once.
                var (text, running) = rc.RunWindow($"EMU\n{pick}\n", null, 3000);
                Assert.Contains(pick == "9" ? " 9  VT100" : " 10  TDV2200", text);
                Assert.True(running, text);
                Assert.DoesNotContain("Failed", text);
                Assert.DoesNotContain("xception", text);
            }
        }

        static TerminalVT100 Vt100(string received)
        {
            var t = new TerminalVT100();
            t.StringReceived(received);
            return t;
        }

        static string Row(TerminalBase t, int y, int from, int count)
        {
            var sb = new StringBuilder();
            for (int x = from; x < from + count; x++)
                sb.Append(t.consoleBuffer[x, y] == 0 ? '.' : (char)t.consoleBuffer[x, y]);
            return sb.ToString();
        }

        [Fact]
        public void CursorPositionAndEraseRules()
        {
            // CUP is row;column from 1, a missing or 0 parameter is 1.
            var t = Vt100("\x1b[5;10H");
            Assert.Equal((9, 4), (t.consoleX, t.consoleY));
            t.StringReceived("\x1b[;3H");
            Assert.Equal((2, 0), (t.consoleX, t.consoleY));

            // EL 0 erases from the cursor on, EL 1 up to and with it, VT52 ESC K like EL 0.
            t = Vt100("ABCDEF\x1b[1;3H\x1b[K");
            Assert.Equal("AB....", Row(t, 0, 0, 6));
            t = Vt100("ABCDEF\x1b[1;3H\x1b[1K");
            Assert.Equal("...DEF", Row(t, 0, 0, 6));
            t = Vt100("ABCDEF\x1b[1;5H\x1bK");
            Assert.Equal("ABCD..", Row(t, 0, 0, 6));

            // ED 0 clears from the cursor to the end of the screen, ED 2 the whole screen.
            t = Vt100("AA\r\nBB\r\nCC\x1b[2;1H\x1b[J");
            Assert.Equal(("AA", "..", ".."), (Row(t, 0, 0, 2), Row(t, 1, 0, 2), Row(t, 2, 0, 2)));
            t.StringReceived("\x1b[2J");
            Assert.Equal(("..", ".."), (Row(t, 0, 0, 2), Row(t, 1, 0, 2)));
        }

        [Fact]
        public void Vt100SavesTheCursorErasesInDisplayTabsByEightStopsAtTheEdgeAndKeepsTheColumnOnLf()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var machine = (TerminalEmuMachine)MachineFactory.CreateMachine(RetroMachine.VT100, MachineEnvironment.GRAPHICS, "");
            machine.SetConfig("host", "127.0.0.1");
            machine.SetConfig("port", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            machine.Run(0);
            using Socket peer = listener.AcceptSocket();
            listener.Stop();
            peer.Send(Encoding.ASCII.GetBytes("AAAA\r\nBBBB\r\nCCCC\r\nDDDD\x1b[2;3H\x1b[1J\x1b[3;3H\x1b[J" +
                "\x1b[6;1Hab\nc\x1b[8;1H\tT\x1b[9;1HX\x1b[200C\x1b[1KY" +
                "\x1b[22;1H\x1b[7;41m\u001b7\x1b[0m\x1b[1;70H\u001b8S"));
            TerminalBase t = machine.terminal;
            var watch = Stopwatch.StartNew();
            while (t.consoleBuffer[0, 21] != 'S' && watch.ElapsedMilliseconds < 5000)
                machine.Run(0, 0, true);

            // ED 1 up to and with the cursor, ED 0 from it on; LF keeps the column; TAB to column 9.
            Assert.Equal(("....", "...B", "CC..", "...."), (Row(t, 0, 0, 4), Row(t, 1, 0, 4), Row(t, 2, 0, 4), Row(t, 3, 0, 4)));
            Assert.Equal(("..c", "........T"), (Row(t, 6, 0, 3), Row(t, 7, 0, 9)));
            // CUF stops at column 80, where EL 1 clears the whole row.
            Assert.Equal(("..", 'Y'), (Row(t, 8, 0, 2), (char)t.consoleBuffer[79, 8]));
            // ESC 8 brings back row 22, column 1 with reverse and the red background.
            Assert.Equal(('S', 1 << 5, 0xFF0000FFu), ((char)t.consoleBuffer[0, 21], t.consoleAttributes[0, 21], t.consoleBackgroundColour[0, 21]));
        }

        [Fact]
        public void Tdv1200WritesTheHostsLineBreaksToTheConsole()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = Task.Run(() =>
            {
                using Socket s = listener.AcceptSocket();
                s.Send(Encoding.ASCII.GetBytes("ab\r\ncd\r\nef"));
                Thread.Sleep(3000);
            });
            using var rc = new RetroCoreRunner();
            var (text, _) = rc.RunWindow($"GRAPHICS\nTERMINAL TDV1200\nSET host 127.0.0.1\nSET port {port}\nEMU\n", "cd", 5000);
            listener.Stop();
            Assert.Contains("ab\ncd\nef", text);
        }

        [Fact]
        public void SgrSetsAttributesAndColoursAndResetClearsBoth()
        {
            var t = Vt100("\x1b[1;7;44mA\x1b[mB\x1b[5mC\x1b[0mD");
            // Bright (1) and Reverse (5) as bits of the attribute mask; blue with red in the low byte.
            Assert.Equal(1 << 1 | 1 << 5, t.consoleAttributes[0, 0]);
            Assert.Equal((uint)Color.FromArgb(255, 255, 0, 0).ToArgb(), t.consoleBackgroundColour[0, 0]);
            // ESC[m is ESC[0m: no attributes and the style's black background again.
            Assert.Equal(0, t.consoleAttributes[1, 0]);
            Assert.Equal((uint)Color.Black.ToArgb(), t.consoleBackgroundColour[1, 0]);
            Assert.Equal(1 << 4, t.consoleAttributes[2, 0]);
            Assert.Equal(0, t.consoleAttributes[3, 0]);
        }

        [Fact]
        public void LineFeedMovesDownAndScrollsAtTheBottomWhileCrOnlyReturns()
        {
            // VT100 has 24 rows: the LF on the last row moves everything up one.
            var t = Vt100("TOP\r\n" + new string('\n', 22) + "END\r\nX");
            Assert.Equal("...", Row(t, 0, 0, 3));
            Assert.Equal("END", Row(t, 22, 0, 3));
            Assert.Equal("X", Row(t, 23, 0, 1));

            // A bare CR stays on the row, a bare LF goes down; the same on the TDV-2200 and writing
            // past the last of its 80 columns wraps.
            var tdv = new TerminalTDV2200();
            tdv.StringReceived("AB\rC\nD" + new string('-', 79) + "E");
            Assert.Equal("CB", Row(tdv, 0, 0, 2));
            Assert.Equal("D", Row(tdv, 1, 0, 1));
            Assert.Equal("E", Row(tdv, 2, 0, 1));
        }

        [Fact]
        public void Tdv2200MovesTheCursorAndErasesTheLineByItsTermcap()
        {
            // le/nd/up/do of its termcap, with a count as in CSI, and ce erasing from the cursor on.
            var tdv = new TerminalTDV2200();
            tdv.StringReceived("ABCDEF\x1b[3D\x1b[KX\x1b[BY\x1b[AZ\x1b[2CW");
            Assert.Equal(("ABCX.Z..W", "....Y"), (Row(tdv, 0, 0, 9), Row(tdv, 1, 0, 5)));
            // al opens a blank row at the cursor's row and dl closes it again.
            tdv.StringReceived("\x1b[L");
            Assert.Equal(("....", "ABCX", "....Y"), (Row(tdv, 0, 0, 4), Row(tdv, 1, 0, 4), Row(tdv, 2, 0, 5)));
            tdv.StringReceived("\x1b[M");
            Assert.Equal(("ABCX", "....Y"), (Row(tdv, 0, 0, 4), Row(tdv, 1, 0, 5)));
        }

        [Fact]
        public void TermcapLookupsDecodeNumbersStringsFlagsAndKeys()
        {
            var tc = new Termcap();
            tc.LoadTermcapDefinition("d0|vt100|DEC VT100:\\\n\t:co#80:li#24:am:cl=\\E[H\\E[J:kb=^H:\\\n\t:ku=\\EOA:k1=\\EOP:nl=\\012:");
            Assert.Equal(("80", "24", "true", ""), (tc.GetCapability("co"), tc.GetCapability("li"), tc.GetCapability("am"), tc.GetCapability("xx")));
            Assert.Equal(("\x1b[H\x1b[J", "\b", "\n"), (tc.GetCapability("cl"), tc.GetCapability("kb"), tc.GetCapability("nl")));
            Assert.Equal("\x1bOA", tc.MapKeyToAnsi(new ConsoleKeyInfo('\0', ConsoleKey.UpArrow, false, false, false)));
            Assert.Equal("\x1bOP", tc.MapKeyToAnsi(new ConsoleKeyInfo('\0', ConsoleKey.F1, false, false, false)));
            Assert.Equal("q", tc.MapKeyToAnsi(new ConsoleKeyInfo('q', ConsoleKey.Q, false, false, false)));
            // A terminal sizes its grid from its entry: 80 x 24 cells of 8 x 16.
            Assert.Equal((640, 384), (new TerminalVT100().ScreenWidth, new TerminalVT100().ScreenHeight));
        }

        [Fact]
        public void TimerCountsDownOncePerClockAndMode2ReloadsAtTerminalCount()
        {
            var pit = new I8253(0x10, 4, "8253");
            var ii = new InterruptInfo();
            pit.Write(0x13, 0x34);      // counter 0, low then high byte, mode 2
            pit.Write(0x10, 0x03);
            pit.Write(0x10, 0x00);
            pit.Clock(ii);
            Assert.Equal((2, 0), (pit.Read(0x10), pit.Read(0x10)));
            pit.Clock(ii);
            pit.Clock(ii);              // terminal count: back to 3
            Assert.Equal(3, pit.Read(0x10));
            pit.Read(0x10);

            pit.Write(0x13, 0x10);      // counter 0, low byte only, mode 0: stopped until loaded
            pit.Clock(ii);
            pit.Write(0x10, 0x01);
            pit.Clock(ii);
            pit.Clock(ii);              // mode 0 runs on past 0
            Assert.Equal(0xFF, pit.Read(0x10));
        }

        [Fact]
        public void TimerLatchHoldsTheCountForALowAndAHighReadAndKeepsTheMode()
        {
            // Counter 0 in mode 2 from 0361h, latch, IN 10h twice into 4100/4101; then a new count
            // 0100h (the counter waits from the low byte to the high one), IN 10h twice into
            // 4102/4103; JMP $ at 402C.
            using var rc = new RetroCoreRunner();
            rc.WriteFile("latch.bin", Convert.FromHexString("3e34d3133e61d3103e03d3103e00d313db10320041db10320141" +
                "3e00d3103e01d310db10320241db10320341c32c40"));
            string output = rc.Run("TDV\nLOAD latch.bin 4000\nBP 402C\nRun 4000\nM 4100 4\nQ\n");
            Assert.Contains("[4100] 50 03 F6 00", output);
        }

        [Fact]
        public void Tms9927TakesRowWidthAndScanLinesFromSeparateFieldsOfLcr2AndScrollsUp()
        {
            var crtc = new TI9927(0, 16, "TMS9927");
            var font = new byte[0x1000];
            font[0x41 << 4] = 0xFF;                 // 'A': its top scan line set
            var charRam = new RAM(0x8000, 0x4000, "char RAM");
            charRam.Write(0x8000 + 256, 0x41);      // 'A' in column 0 of row 1
            crtc.AttachMemory(new ROM(0, 0x1000, font, "chars"), charRam, new RAM(0xC000, 0x4000, "attr RAM"));
            byte[] lcr = [0x63, 0x00, 0x5D, 0x18, 0x20, 0x10, 0x18];
            for (uint r = 0; r < lcr.Length; r++)
                crtc.Write(r, lcr[r]);
            // 80 columns (code 5) of 8 pixels, 25 rows of 12 scan lines (code 11).
            Assert.Equal(640 * 300, crtc.GetScreen().Length);
            Assert.Equal((640u, 300u), (crtc.Width, crtc.Height));
            Assert.Equal(((uint)crtc.backgroundColor, (uint)crtc.foregroundColor), (crtc.GetScreen()[0], crtc.GetScreen()[12 * 640]));

            // An up-scroll shows row 1 of the character RAM on the top row.
            crtc.Write(0x0B, 0);
            Assert.Equal((uint)crtc.foregroundColor, crtc.GetScreen()[0]);
        }
    }
}
