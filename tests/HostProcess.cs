using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Muckheim.Tests
{
    /// <summary>Runs the built host (example/) as a child process with scripted input, as a person would.</summary>
    internal static class HostProcess
    {
        internal static readonly string HostDll = FindHost();

        private static string FindHost()
        {
            string dir = AppContext.BaseDirectory;
            string config = new DirectoryInfo(dir).Parent.Name;
            string repo = Path.GetFullPath(Path.Combine(dir, "..", "..", "..", ".."));
            return Path.Combine(repo, "example", "bin", config, "net10.0", "MuckheimHost.dll");
        }

        internal static string PluginsDir => Path.Combine(Path.GetDirectoryName(HostDll), "plugins");

        internal static string NewSaveRoot()
        {
            string path = Path.Combine(Path.GetTempPath(), "muckheim-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Copies the plugins folder so a test can remove or break a data file.</summary>
        internal static string CopyPlugins()
        {
            string path = NewSaveRoot();
            foreach (string file in Directory.GetFiles(PluginsDir))
            {
                File.Copy(file, Path.Combine(path, Path.GetFileName(file)));
            }
            return path;
        }

        internal static string Run(string arguments, params string[] input) => Start(arguments, input).Wait();

        internal static Running Start(string arguments, params string[] input)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + HostDll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.Environment.Remove("SteamAppId");
            var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            return new Running(process, output, error, input);
        }

        internal sealed class Running
        {
            private readonly Process _process;
            private readonly Task<string> _output;
            private readonly Task<string> _error;

            internal Running(Process process, Task<string> output, Task<string> error, string[] input)
            {
                _process = process;
                _output = output;
                _error = error;
                foreach (string line in input) Send(line);
            }

            internal void Send(string line) => _process.StandardInput.WriteLine(line);

            internal string Wait()
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(300_000))
                {
                    _process.Kill(true);
                    throw new TimeoutException("The host did not end.");
                }
                string text = _output.Result;
                string err = _error.Result;
                return err.Length == 0 ? text : text + "\n[stderr]\n" + err;
            }
        }

        internal static int Count(string text, string part) =>
            text.Split('\n').Count(l => l.Contains(part));
    }
}
