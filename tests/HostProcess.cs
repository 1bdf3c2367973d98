using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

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

        /// <summary>A shipped data file's text.</summary>
        internal static string PluginFile(string name) => File.ReadAllText(Path.Combine(PluginsDir, name));

        internal static float Float(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>The first group of the pattern's first match, as a number.</summary>
        internal static float Number(string output, string pattern) => Float(Regex.Match(output, pattern).Groups[1].Value);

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

        /// <summary>Types every input line, ends the input and returns everything the host printed.</summary>
        internal static string Run(string arguments, params string[] input)
        {
            using var host = new Live(arguments);
            host.Send(input);
            return host.Finish();
        }

        /// <summary>What each /screen printed, in order.</summary>
        internal static string[] Screens(string output) => output.Split("Screen:").Skip(1).ToArray();

        internal static int Count(string text, string part) =>
            text.Split('\n').Count(l => l.Contains(part));

        /// <summary>A running host whose output can be awaited line by line (multiplayer needs both sides live).</summary>
        internal sealed class Live : IDisposable
        {
            private readonly Process _p = new Process();
            private readonly StringBuilder _out = new StringBuilder();

            internal Live(string arguments, string captureFile = null)
            {
                _p.StartInfo = new ProcessStartInfo("dotnet", "\"" + HostDll + "\" " + arguments)
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                _p.StartInfo.Environment.Remove("SteamAppId");
                if (captureFile != null) _p.StartInfo.Environment["MUCKHEIM_TERRAIN_CAPTURE"] = captureFile;
                _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                _p.Start();
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            internal string Output { get { lock (_out) return _out.ToString(); } }

            internal void Send(params string[] lines) { foreach (string line in lines) _p.StandardInput.WriteLine(line); }

            internal string WaitFor(string text, int count = 1)
            {
                var clock = Stopwatch.StartNew();
                while (Count(Output, text) < count)
                {
                    if (clock.Elapsed.TotalSeconds > 150 || _p.HasExited) Assert.Fail($"No '{text}' (x{count}):\n{Output}");
                    Thread.Sleep(100);
                }
                return Output;
            }

            /// <summary>Ends the input, as a person closing the terminal, and waits for the host to end.</summary>
            internal string Finish()
            {
                _p.StandardInput.Close();
                Assert.True(_p.WaitForExit(300_000), "The host did not end.");
                _p.WaitForExit();
                return Output;
            }

            public void Dispose()
            {
                if (!_p.HasExited) _p.Kill(true);
                _p.Dispose();
            }
        }
    }
}
