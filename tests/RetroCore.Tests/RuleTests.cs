/*
 * Checks three rules the console jobs rely on, calling the library directly: the logger's level
 * filter, the 6502 machine's run loop with execution breakpoints, and the file browser's search.
 * The logger test changes static logger settings, so it puts the level and the saved destination
 * back in a finally block.
 */
using Emulated.HW.Common.CPU;
using Emulated.Lib;
using Emulated.UI.Console.FileSelectorGui;
using EmulatedMachines.Machine;

namespace RetroCore.Tests
{
    /// <summary>
    /// The rules the console jobs rest on: the log levels, the run loop and the file browser.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void OredLogLevelsLetThroughTheirMostVerboseLevel()
        {
            var seen = new List<string>();
            Logger.LogMessage handler = m => seen.Add(m.LogMessage);
            Logger.LogDestination destination = Logger.GetDebuggerDestination();
            Logger.OnLogDebugger += handler;
            try
            {
                // With Warning alone, the Information message on the next line must be filtered
                // out and never reach the handler.
                Logger.EnableDebugLogger(Logger.LogLevel.Warning, Logger.LogDestination.Event);
                Logger.Dbg("info filtered", Logger.LogLevel.Information);
                Logger.EnableDebugLogger(Logger.LogLevel.CodeLog | Logger.LogLevel.Verbose | Logger.LogLevel.Warning, Logger.LogDestination.Event);
                Logger.Dbg("prompt shown", Logger.LogLevel.Debug);
            }
            finally
            {
                // The handler is removed before the logger is reset, so no other test's messages
                // land in this list.
                Logger.OnLogDebugger -= handler;
                Logger.EnableDebugLogger(Logger.LogLevel.Information, destination);
            }

            Assert.Equal(new[] { "prompt shown" }, seen);
        }

        [Fact]
        public void RunLeavesABreakpointItStartsOnAndStepsCountInstructions()
        {
            var machine = new Machine6502(MachineEnvironment.Console);
            // $0200: INX; INX; INX; JAM
            machine.cpu.Memory.WriteMemory(0x200, 0xE8);
            machine.cpu.Memory.WriteMemory(0x201, 0xE8);
            machine.cpu.Memory.WriteMemory(0x202, 0xE8);
            machine.cpu.Memory.WriteMemory(0x203, 0x02);
            machine.cpu.AddBreakpoint(0x200, BreakpointType.EXEC);
            machine.cpu.AddBreakpoint(0x202, BreakpointType.EXEC);

            // Starting on the breakpoint at 0x200 does not stop at once; the run goes on to the
            // breakpoint at 0x202.
            Assert.Equal(0x202u, machine.Run(0x200));
            // The run leaves 0x202, does one INX and stops past the JAM at 0x203, at 0x204.
            Assert.Equal(0x204u, machine.Run(0x202));
            // A count of 2 runs two INX from 0x200 and returns 0x202.
            Assert.Equal(0x202u, machine.Run(0x200, 2, false, false, -1, true));
        }

        [Fact]
        public void FileBrowserFiltersByNameAndGivesTheUrl()
        {
            var files = new FilesViewComponent();
            Assert.Equal("floppies/system.img", files.GetSelectedFileUrl());

            files.DoSearch("Util");
            Assert.Single(files.filtered_floppy_list);
            Assert.Equal("floppies/utilities.img", files.GetSelectedFileUrl());
        }
    }
}
