using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RetroCore.Tests
{
    /// <summary>
    /// Starts the built RetroCore program in a folder of its own, types the given lines at its
    /// prompt and returns all it printed.
    /// </summary>
    public sealed class RetroCoreRunner : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("retrocore").FullName;

        public string WriteFile(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public string WriteFile(string name, byte[] bytes)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public string Run(string input, params string[] args)
        {
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RetroCore"))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string a in args)
                psi.ArgumentList.Add(a);
            using Process p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(input);
            p.StandardInput.Close();
            if (!p.WaitForExit(30000))
            {
                p.Kill(true);
                Assert.Fail("RetroCore did not stop");
            }
            return output.Result + error.Result;
        }

        /// <summary>
        /// Types the lines at the program started on SDL's offscreen window driver, waits until its
        /// output holds `until` (with null: the whole time) or the program ends, then stops it.
        /// Returns what it printed and whether it was still running.
        /// </summary>
        public (string Output, bool Running) RunWindow(string input, string until, int milliseconds)
        {
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RetroCore"))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            psi.Environment["SDL_VIDEODRIVER"] = "offscreen";
            psi.Environment["SDL_AUDIODRIVER"] = "dummy";
            using Process p = Process.Start(psi);
            var output = new System.Text.StringBuilder();
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.StandardInput.Write(input);
            p.StandardInput.Flush();

            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds && !p.HasExited)
            {
                lock (output)
                    if (until != null && output.ToString().Contains(until))
                        break;
                Thread.Sleep(100);
            }
            bool running = !p.HasExited;
            p.Kill(true);
            p.WaitForExit();
            lock (output)
                return (output.ToString(), running);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
