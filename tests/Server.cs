using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Everlit.Tests
{
    /// <summary>
    /// A server of a test's own: the example as a process in a temporary folder, fed commands on
    /// standard input. Keeper keeps its state in static fields, so no two tests share one.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        private int read, syncs;

        public Server(string settings = null)
        {
            Folder = Directory.CreateTempSubdirectory("everlit-").FullName;
            if (settings != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, settings);
            }
            var start = new ProcessStartInfo("dotnet")
                { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Folder { get; }
        public string SettingsFile => Path.Combine(Folder, "BepInEx", "config", "com.selbedor.everlit.cfg");

        /// <summary>
        /// Sends the commands (one a line) and returns what the server printed for them. A line it
        /// can't read marks where their output ends.
        /// </summary>
        public string Run(string commands)
        {
            string mark = "Can't read: sync " + ++syncs;
            process.StandardInput.WriteLine(commands + "\nsync " + syncs);
            var deadline = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < deadline)
            {
                lock (output)
                {
                    string all = output.ToString();
                    int at = all.IndexOf(mark, read, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        string part = all.Substring(read, at - read);
                        read = at + mark.Length;
                        return part;
                    }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("the server didn't answer: " + commands);
        }

        /// <summary>
        /// Sets one entry in the settings file, then runs the server until it has read the file
        /// again, and returns what it printed meanwhile.
        /// </summary>
        public string Edit(string key, string value)
        {
            string text = File.ReadAllText(SettingsFile);
            File.WriteAllText(SettingsFile, Regex.Replace(text, $"(?m)^{key} = .*$", $"{key} = {value}"));
            return UntilReloaded();
        }

        /// <summary>
        /// The watcher reports a change on a thread of its own, so game time runs on until the
        /// server has tried to reload.
        /// </summary>
        public string UntilReloaded()
        {
            string printed = "";
            for (int tries = 0; tries < 50 && !printed.Contains("reloaded"); tries++)
            {
                Thread.Sleep(100);
                printed += Run("wait 1.1");
            }
            return printed;
        }

        /// <summary>
        /// The last line `show` printed for an object.
        /// </summary>
        public static string Line(string printed, string id) =>
            Regex.Match(printed, $"(?m)^{id} .*$", RegexOptions.RightToLeft).Value;

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
