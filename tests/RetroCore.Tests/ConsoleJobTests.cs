/*
 * Runs whole console sessions. Each test writes any files it needs into a fresh RetroCoreRunner
 * folder, passes the typed commands to Run as one string and then searches the printed text. The
 * tests cover the bare prompt, the startup script and its switches, and the Generic 6502 machine:
 * stepping, breakpoints, the assembler, symbols, number bases, reset and the EMU menu.
 */
namespace RetroCore.Tests
{
    /// <summary>
    /// The console jobs, run from the program's start as a user types them.
    /// </summary>
    public class ConsoleJobTests
    {
        // LDA #$41; STA $0200; LDX #$05; loop: DEX; BNE loop; JAM; JAM
        static readonly byte[] Program6502 = { 0xA9, 0x41, 0x8D, 0x00, 0x02, 0xA2, 0x05, 0xCA, 0xD0, 0xFD, 0x02, 0x02 };

        [Fact]
        public void StartGreetsListsCommandsAndQuits()
        {
            using var rc = new RetroCoreRunner();
            // The single "Dump register values" match shows that the H typed after QUIT never
            // runs. M after CLEAR has no machine, so it reports that one must be initialized.
            string output = rc.Run("H\nFOO\nCLS\n6502\nCLEAR\nM\nQUIT\nH\n");

            Assert.Contains("Welcome to RetroCore", output);
            Assert.Contains("#[-] ", output);
            Assert.Contains("Regs ", output);
            Assert.Contains("UNKNOWN COMMAND [FOO]", output);
            Assert.Contains("Machine needs to be initialized", output);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Dump register values"));
        }

        [Fact]
        public void DefaultStartupScriptFollowsLabelsGotoAndEof()
        {
            using var rc = new RetroCoreRunner();
            // Lines starting with # are skipped and lines starting with % are echoed. GOTO skip
            // jumps over "%skipped" to the "skip:" label, GUI is refused inside a script, and EOF
            // ends the script before "%never".
            rc.WriteFile("RetroCore.ini", "# comment\n%first\nGOTO skip\n%skipped\nskip:\n%after label\nGUI\nEOF\n%never\n");
            string output = rc.Run("Q\n");

            Assert.Contains("%first", output);
            Assert.DoesNotContain("%skipped", output);
            Assert.Contains("%after label", output);
            Assert.Contains("Cant start GUI from ini file", output);
            Assert.DoesNotContain("%never", output);
        }

        [Fact]
        public void ScriptSwitchesNameTheScript()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("RetroCore.ini", "%default\n");
            rc.WriteFile("other.scr", "%other\nQ\n");
            // -f names the script to run instead of RetroCore.ini. other.scr ends with its own Q,
            // so no input needs to be typed.
            string output = rc.Run("", "-i", "-f", "other.scr");

            Assert.Contains("Looking for ini file other.scr", output);
            Assert.Contains("%other", output);
            Assert.DoesNotContain("%default", output);
        }

        [Fact]
        public void Machine6502StepsRunsToBreakpointAndHalt()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Program6502);
            // LDA # takes 2 bytes and STA absolute takes 3, so S moves PC from 0x0300 to 0x0302
            // and S 2 moves it to 0x0307, where the blank line only prompts again. Once !BP 307
            // removes the breakpoint, Run stops on the first JAM with PC 0x030B, and CONT passes
            // the second JAM to reach 0x030C.
            string output = rc.Run("6502\nLOAD prog.bin 300\nPC 300\nPC XYZ\nS\nS 2\n\nRegs\nBP 307\nBPS\nRun 300\n!BP 307\nRun\nM 200 1\nCONT\nQ\n");

            Assert.Contains("Initialized machine Generic 6502 Emulator", output);
            Assert.Contains("#[0x0302] ", output);
            Assert.Contains("#[0x0307] #[0x0307] Register info", output);
            Assert.Contains("X     [0x04]", output);
            Assert.Contains("Address: 0x0307 Execution", output);
            Assert.Contains("Removed breakpoint EXEC at 0x0307", output);
            Assert.Contains("[0200] 41 ", output);
            Assert.Contains("#[0x030B] ", output);
            Assert.Contains("#[0x030C] ", output);
        }

        [Fact]
        public void Machine6502AssemblesDisassemblesAndDeposits()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.asm", "* = $0800\nLDA #$42\nSTA $0201\nJAM\n");
            rc.WriteFile("syms.txt", "START = 800\n");
            // BNE *+4 assembles to offset 0x02 because the branch counts from the end of its own
            // two bytes. JMP ($0080) keeps the three-byte indirect form even though the pointer is
            // in zero page.
            string output = rc.Run("6502\nA LDA #$10\nA JMP ($1234)\nA JMP ($0080)\nA BNE *+4\nASM! prog.asm\nASM prog.asm\nD 800 4\nRun 800\nM 201 1\nLOADSYM syms.txt\nADDSYM 810 FOO\nCLEARSYM\nDeposit 400 EA\nM 400 1\nOpcodes\nQ\n");

            Assert.Contains(">0xA9 0x10", output);
            Assert.Contains(">0x6C 0x34 0x12", output);
            Assert.Contains(">0x6C 0x80 0x00", output);
            Assert.Contains(">0xD0 0x02", output);
            Assert.Contains("Assembled file OK", output);
            Assert.Contains("$0800   A9 42     LDA #$42", output);
            Assert.Contains("[0201] 42", output);
            Assert.Contains("Added 1 symbols", output);
            Assert.Contains("Symbols at 0x0810 : FOO", output);
            Assert.Contains("[0400] EA", output);
            Assert.Contains("JAM", output);
        }

        [Fact]
        public void Machine6502AssemblesLabelsAtTheirAddresses()
        {
            using var rc = new RetroCoreRunner();
            // The BNE at 0x0348 branches by 0xFA (-6) from 0x034A back to loop at 0x0344. JMP done
            // skips the NOP and lands at 0x0351. Five additions of 3 store 0x0F, and BP 351 stops
            // the run before BRK.
            rc.WriteFile("sum.asm", "*=$0340\nLDX #$05\nLDA #$00\nloop:\nCLC\nADC #$03\nDEX\nBNE loop\nSTA $0200\nJMP done\nNOP\ndone:\nBRK\n");
            string output = rc.Run("6502\nASM sum.asm\nM 348 8\nBP 351\nRun 340\nM 200 1\nQ\n");

            Assert.Contains("[0348] D0 FA 8D 00 02 4C 51 03", output);
            Assert.Contains("[0200] 0F", output);
        }

        [Fact]
        public void Machine6502NumberBasesTraceSettingsAndReset()
        {
            using var rc = new RetroCoreRunner();
            rc.WriteFile("prog.bin", Program6502);
            rc.WriteFile("vector.bin", new byte[] { 0x00, 0x03 });
            // vector.bin stores 0x0300 little-endian at 0xFFFC, so ResetRun and Reset both begin
            // at 0x0300. A holds 0x41, which shows as 65 under DEC and 101 under OCT.
            string output = rc.Run("6502\nLOAD prog.bin 300\nLOAD vector.bin FFFC\nTrace ON 10\nResetRun\nTrace\nM $300 2\nDEC\nRegs\nOCT\nRegs\nHEX\nSET speed 2\nSET speed\nSET\nReset\nDebugLog\nNoLog\nQ\n");

            Assert.Contains("$0307   CA        DEX", output);
            Assert.Contains("[0300] A9 41 ", output);
            Assert.Contains("A     [65]", output);
            Assert.Contains("A     [000101 ]", output);
            Assert.Contains("speed = 2", output);
            Assert.Contains("Enabled CONSOLE logging", output);
            Assert.Contains("Disabled logging", output);
            Assert.Contains("#[0x0300] ", output);
        }

        [Fact]
        public void EndOfInputEndsTheProgramAsQDoes()
        {
            using var rc = new RetroCoreRunner();
            string output = rc.Run("6502\n");

            Assert.Contains("Initialized machine Generic 6502 Emulator", output);
        }

        [Fact]
        public void GuiIsRefusedWithoutAMachine()
        {
            using var rc = new RetroCoreRunner();
            string output = rc.Run("GUI\nQ\n");

            Assert.Contains("You need to initialize a machine first", output);
        }

        [Fact]
        public void EmuNeedsAGraphicsMachineAndOffersTheMachineMenu()
        {
            using var rc = new RetroCoreRunner();
            // EMU is refused on the 6502 machine because it has no graphics. After CLEAR, EMU
            // lists the machines; entry 21 shows as UNKNOWN and fails to start.
            string output = rc.Run("6502\nEMU\nCLEAR\nEMU\n21\nQ\n");

            Assert.Contains("Machine hasnt been initialized with graphics", output);
            Assert.Contains("Select machine..", output);
            Assert.Contains(" 21  UNKNOWN", output);
            Assert.Contains("Failed to initialize CPU and HW Engine", output);
        }
    }
}
