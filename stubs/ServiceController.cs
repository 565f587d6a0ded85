// Stand-in for the Windows service control manager, built in place of the framework's
// ServiceController where the OS is not Windows (Mono's throws NotImplementedException there).
// The service table is services.txt in the working directory, a line a service:
// "display name|executable arguments", the executable as an absolute path. Debian's
// start-stop-daemon does the work, with one pid file a service in the working directory.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        // The executable, then its arguments where there are any.
        private string[] command;

        public string DisplayName { get; private set; }

        // Running when the process in the pid file is alive and runs the service's executable.
        public ServiceControllerStatus Status
        {
            get { return StartStopDaemon("--status") == 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public static ServiceController[] GetServices()
        {
            return File.ReadAllLines("services.txt")
                .Select(line => line.Split('|'))
                .Select(fields => new ServiceController { DisplayName = fields[0], command = fields[1].Split(new[] { ' ' }, 2) })
                .ToArray();
        }

        public void Start()
        {
            StartStopDaemon("--start --background --make-pidfile --chdir \"" + Directory.GetCurrentDirectory() + "\" -- " + command.ElementAtOrDefault(1));
        }

        public void Stop()
        {
            StartStopDaemon("--stop");
        }

        private int StartStopDaemon(string arguments)
        {
            string options = "--pidfile \"" + Path.GetFullPath(DisplayName + ".pid") + "\" --exec " + command[0] + " ";
            Process proc = Process.Start(new ProcessStartInfo("start-stop-daemon", options + arguments) { UseShellExecute = false });
            proc.WaitForExit();
            return proc.ExitCode;
        }
    }
}
