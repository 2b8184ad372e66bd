/*
 * Gives each test a private host folder and the helpers to drive the program inside it. Static
 * setup finds the repository root and puts the stub tools first on PATH; the instance constructor
 * points WINHOST and the working directory at a new folder, clears the firewall rules and writes a
 * config with auto-update off and a one-second poll, and Dispose deletes the folder. Because this
 * state lives in process-wide environment variables and the current directory, parallel test runs
 * are turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RDPGuard.Tests
{
    // each test gets its own stand-in Windows ($WINHOST) with RDPGuard's data folder in its Program Files
    public abstract class HostTest : IDisposable
    {
        protected static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        protected static readonly string Build = Path.Combine(Root, "src", "bin", "Debug", "net48");
        /// <summary>
        /// A GUID per instance keeps each test's files apart from any folder left by an earlier
        /// run.
        /// </summary>
        protected readonly string WinHost = Path.Combine(Path.GetTempPath(), "rdpguard-test-" + Guid.NewGuid().ToString("N"));

        static HostTest()
        {
            // The colon separator follows Unix PATH rules; putting stubs/bin first makes its tools
            // win over any of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Walks up from the test binaries until a folder holding stubs/rdpguard is found; if none
        /// is, the walk reaches a null directory and Path.Combine throws.
        /// </summary>
        static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "stubs", "rdpguard"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        protected HostTest()
        {
            Directory.CreateDirectory(Path.Combine(WinHost, "Program Files"));
            Environment.SetEnvironmentVariable("WINHOST", WinHost);
            Environment.CurrentDirectory = Path.Combine(WinHost, "Program Files");
            // These calls follow the WINHOST and working-directory setup so the rules and config
            // they touch belong to this test.
            Firewall.RemoveAll(); // forgets the rules another test synced
            Config.EnsureDefault();
            // PollSeconds = 1 keeps the running-guard tests within their waits; AutoUpdate off
            // keeps runs from fetching updates.
            SetConfig("AutoUpdate = false", "PollSeconds = 1");
        }

        public void Dispose()
        {
            // The process leaves the folder before deleting it, so it is not left in a removed
            // directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(WinHost, true);
        }

        // later lines win over the defaults above them
        protected static void SetConfig(params string[] lines)
        {
            Config.SaveText(File.ReadAllText(Paths.Config) + "\n" + string.Join("\n", lines));
        }

        // the program as stubs/rdpguard starts it, without a display
        protected string Run(string args, string exe = null, string input = "")
        {
            // The exe path is quoted because host paths contain spaces, such as Program Files.
            var psi = new ProcessStartInfo("mono", "\"" + (exe ?? Path.Combine(Build, "RDPGuard.exe")) + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Environment.CurrentDirectory,
            };
            // The preload and library path make the program load kernel32.dll from the build
            // folder.
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Build, "kernel32.dll");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Build;
            // UTF-8 locale and output decoding keep the Chinese messages intact for the asserts.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            psi.EnvironmentVariables.Remove("DISPLAY");
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                // Closing stdin gives the program end of input once the given lines are read.
                p.StandardInput.Close();
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // and the wait together.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        protected static void Logon(string kind, string ip, string user = "admin", int times = 1)
        {
            // Each attempt waits for its helper to exit, so records are written one after another
            // in order.
            for (int i = 0; i < times; i++)
                using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "bin", "rdp-logon"), kind + " " + ip + " " + user) { UseShellExecute = false }))
                    p.WaitForExit();
        }

        protected string Rules()
        {
            var file = Path.Combine(WinHost, "firewall.txt");
            // A missing rules file counts as no rules, so tests can compare against an empty
            // string.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        protected static string Log() { return File.ReadAllText(Paths.Log); }

        // one pass of the `run` job: the stop event is already set
        protected static void Pass() { new Guard().Run(new ManualResetEvent(true), false); }

        protected static bool WaitFor(Func<bool> done)
        {
            // Checks first, then sleeps 200 ms, giving up after 30 seconds so a failing test
            // returns false instead of hanging.
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 30; Thread.Sleep(200))
                if (done()) return true;
            return false;
        }
    }
}
