/*
 * Runs the repository's programs as child processes for tests under mono. A collection fixture
 * starts btvirt in server mode once and waits until its Unix socket accepts connections. Running
 * launches an executable in a given folder with piped standard input, and gathers standard output
 * and error lines into one shared list. Tests block on WaitFor until a matching line appears,
 * answer prompts through Input or Choose, and finish with WaitForExit or Dispose. Test
 * parallelization is off for the whole assembly, so these processes never run side by side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Mono.Unix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LameBT.Tests
{
    /// <summary>
    /// BlueZ's btvirt -s for the whole run: every connection to its socket is a new controller.
    /// </summary>
    public sealed class Btvirt : IDisposable
    {
        public const string Socket = "/tmp/bt-server-bredr";
        private readonly Process process;

        public Btvirt()
        {
            process = Process.Start(new ProcessStartInfo("btvirt", "-s") { UseShellExecute = false, RedirectStandardOutput = true });
            // Polls every 100 ms for about five seconds; if the socket never accepts, the
            // constructor returns anyway.
            for (int waited = 0; waited < 5000; waited += 100)
            {
                try
                {
                    // A successful connect is the readiness signal, and the using block closes the
                    // probe connection at once.
                    using (var probe = new System.Net.Sockets.Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
                        probe.Connect(new UnixEndPoint(Socket));
                    return;
                }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }

    [CollectionDefinition("btvirt")]
    public class BtvirtCollection : ICollectionFixture<Btvirt> { }

    /// <summary>
    /// A program of this repository run under mono with piped input, in a folder of its own.
    /// </summary>
    public sealed class Running : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Example: a base directory of ".../bin/Debug/net48/" loses its trailing slash, its parent
        /// is ".../bin/Debug", and the name taken is "Debug".
        /// </summary>
        public static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));

        private readonly Process process;
        /// <summary>
        /// Holds the output and also serves as the monitor: collect appends and pulses, and WaitFor
        /// waits on it.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public static string Exe(string project, string name)
        {
            // Example: Exe("stubs/BtPhone", "BtPhone") under Debug gives
            // Root/stubs/BtPhone/bin/Debug/net48/BtPhone.exe.
            return Path.Combine(Root, project, "bin", Configuration, "net48", name + ".exe");
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lamebt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public Running(string exe, string arguments, string folder, string adaptors = null)
        {
            // Quotes the path so spaces in it keep it one argument, while arguments pass through
            // as given.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (adaptors != null)
                start.EnvironmentVariables["LAMEBT_ADAPTORS"] = adaptors;
            process = new Process { StartInfo = start };
            DataReceivedEventHandler collect = (sender, e) =>
            {
                // A null line marks the end of a stream and is not recorded.
                if (e.Data == null) return;
                // Both streams feed this one list in arrival order, and PulseAll wakes every
                // blocked WaitFor to rescan.
                lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); }
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// The stand-in phone in a mode; returns when it is ready, with its address.
        /// </summary>
        public static Running Phone(string arguments, string folder, out string address)
        {
            var phone = new Running(Exe("stubs/BtPhone", "BtPhone"), arguments, folder);
            // Substring(6) drops the "ready " prefix, so "ready AA" yields "AA".
            address = phone.WaitFor(line => line.StartsWith("ready ")).Substring(6);
            return phone;
        }

        public string Output
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        public string WaitFor(Func<string, bool> match, int milliseconds = 30000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (lines)
            {
                // seen survives each wait, so every line is tested once, and lines printed before
                // the call can match too.
                for (int seen = 0; ; )
                {
                    for (; seen < lines.Count; seen++)
                        if (match(lines[seen])) return lines[seen];
                    TimeSpan left = end - DateTime.Now;
                    // Monitor.Wait releases the lock while waiting and returns false on timeout,
                    // which throws with the whole output.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left))
                        throw new Xunit.Sdk.XunitException("Not printed in time. Output:\n" + string.Join("\n", lines));
                }
            }
        }

        public string WaitFor(string text, int milliseconds = 30000)
        {
            return WaitFor(line => line.Contains(text), milliseconds);
        }

        /// <summary>
        /// Answers "Choose ..." with the index of the device the program listed at that address.
        /// </summary>
        public void Choose(string address, string prompt = "Choose")
        {
            WaitFor(prompt);
            string[] listed;
            lock (lines)
                listed = lines.SkipWhile(line => !line.StartsWith("Searching")).Skip(1)
                              .TakeWhile(line => !line.StartsWith("Choose")).Select(line => line.Trim()).ToArray();
            int index = Array.IndexOf(listed, address);
            Assert.True(index >= 0, "the phone was not discovered:\n" + Output);
            Input(index.ToString());
        }

        public void Input(string line)
        {
            process.StandardInput.WriteLine(line);
            // Flushing makes the child see the answer right away.
            process.StandardInput.Flush();
        }

        public void WaitForExit(int milliseconds = 30000)
        {
            // The timed wait bounds the test; the untimed wait then lets the asynchronous output
            // handlers finish, so Output is complete.
            Assert.True(process.WaitForExit(milliseconds), "still running. Output:\n" + Output);
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            // Waiting after Kill makes sure the process has ended before Dispose returns.
            process.WaitForExit();
        }

        private static string FindRoot()
        {
            string folder = AppContext.BaseDirectory;
            // Climbs from the test's base directory until a folder holds LameBT.sln.
            while (!File.Exists(Path.Combine(folder, "LameBT.sln")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }
}
