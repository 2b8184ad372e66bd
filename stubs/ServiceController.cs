// Stand-in for the Windows service manager's client side (System.ServiceProcess.ServiceController).
// A service is what stubs/bin/sc.exe recorded in $WINHOST/services/<name>.conf; it runs while the
// process in <name>.pid lives. Start and stop go through sc.exe, which runs it under mono-service.
using System.Diagnostics;
using System.IO;
using System.Threading;
using RDPGuard.Stubs;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        readonly string name;

        public ServiceController(string name) { this.name = name; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(WinHost.File("services/" + name + ".conf")))
                    throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                var pidFile = WinHost.File("services/" + name + ".pid");
                int pid;
                bool alive = File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) && Directory.Exists("/proc/" + pid);
                // Only Running or Stopped comes back here, read afresh on each get; the real class
                // also reports pending and paused states and keeps a cached status until Refresh
                // is called.
                return alive ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start() { Sc("start"); }

        public void Stop() { Sc("stop"); }

        void Sc(string verb)
        {
            using (var p = Process.Start(new ProcessStartInfo("sc.exe", verb + " " + name) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("Cannot " + verb + " service " + name + " on computer '.'.");
            }
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (Status != desired)
            {
                if (DateTime.UtcNow > end) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(200);
            }
        }

        public void Dispose() { }
    }
}
