/*
 * Runs prompt scripts for the ND-100 machine through RetroCoreRunner, mostly while the
 * ND110DebuggerServer is running, and checks the printed text. RunWithStandIn wraps each run in
 * the server's start and shutdown, so every test gets a fresh remote whose registers and memory
 * start at zero.
 */
using ND110Debugger;

namespace RetroCore.Tests
{
    /// <summary>
    /// The remote ND-110 debugger jobs from the prompt, against the stand-in (stubs/ND110Debugger)
    /// that each test starts on port 9000, where ND110Client calls. All tests using that port are here.
    /// </summary>
    public class ND110Tests
    {
        // At 0500: JMP *0 (jumps to itself), at 0501: SAA 1.
        const string Program = "ND100\nDeposit 0500 0124000\nDeposit 0501 0170401\n";

        static string RunWithStandIn(string input)
        {
            // The argument is in command-line configuration form and lowers default logging to
            // warnings, so the server's own log lines stay out of the console output.
            var server = ND110DebuggerServer.Build(new[] { "--Logging:LogLevel:Default=Warning" });
            server.StartAsync().Wait();
            try
            {
                using var rc = new RetroCoreRunner();
                return rc.Run(input);
            }
            finally
            {
                server.StopAsync().Wait();
                server.DisposeAsync().AsTask().Wait();
            }
        }

        [Fact]
        public void NDConnectFailsWithNothingListeningAndConnectsToTheStandIn()
        {
            using var rc = new RetroCoreRunner();
            // With no server running, the connect attempt has to fail.
            Assert.Contains("Failed to connect!!", rc.Run("ND100\nNDConnect\nQ\n"));

            string output = RunWithStandIn("ND100\nNDConnect\nQ\n");
            Assert.Contains("Connected!", output);
            Assert.DoesNotContain("Failed", output);
        }

        [Fact]
        public void SyncSendsTheLocalRegistersAndStepReportsWhereTheyDiffer()
        {
            // The step at 0500 keeps P at 0500 because the jump targets itself. SAA 1 at 0501 sets
            // A to 1 and moves P to 0502, so after SYNC only that step shows a difference.
            string output = RunWithStandIn(Program + "PC 0500\nS!\nSYNC\nS!\nPC 0501\nS!\nQ\n");

            // Before SYNC the remote registers are all 0; after it only the step at 0501 differs.
            Assert.Contains("Connected!\nP register differ: Local= 000500   Remote: 000000 \n#[000500] #[000500] #[000500] #[000501] P register differ: Local= 000502   Remote: 000500 \nA register differ: Local= 000001   Remote: 000000 \n#[000502] ", output);
            Assert.DoesNotContain("SYNC failed", output);
        }

        [Fact]
        public void WriteRemoteThenReadRemoteGivesTheValueBack()
        {
            string output = RunWithStandIn("ND100\nWR 0100 01234\nRR 0100\nRR 0101\nQ\n");

            Assert.Contains("Wrote '001234 ' to Remote Memory [000100 ] => True", output);
            Assert.Contains("Read Remote Memory [000100 ] => '001234 '", output);
            // An address that was never written reads back as zero.
            Assert.Contains("Read Remote Memory [000101 ] => '000000 '", output);
        }

        [Fact]
        public void SyncStepRepeatsUntilTheRegistersDiffer()
        {
            string output = RunWithStandIn(Program + "PC 0500\nSYNC\nS# 3\nPC 0501\nS# 3\nQ\n");

            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(output, "Stepping local address 000500   After, P=000500").Count);
            // A syncstep that fails on its first step reports 0 opcodes and stops without
            // repeating.
            Assert.Contains("Stepping local address 000501   After, P=000502 \nP register differ: Local= 000502   Remote: 000500 \nA register differ: Local= 000001   Remote: 000000 \nFailed to syncstep after 0 opcodes", output);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Failed to syncstep"));
        }
    }
}
