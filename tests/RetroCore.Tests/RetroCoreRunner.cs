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

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
