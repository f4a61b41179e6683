// Stand-in for the Windows service control manager, which Mono lacks (its ServiceController throws
// NotImplementedException and its ServiceBase has no RequestAdditionalTime). This assembly takes the
// place of System.ServiceProcess when MONO_PATH names its folder. ServiceBase.Run hosts a service in
// its own process: SIGTERM (or Ctrl-C) stops it, SIGUSR1 pauses it, SIGUSR2 continues it, and its
// state, process id and program lie in <state dir>/<service>.state, which ServiceController reads.
// The state dir is $CDC_SERVICE_STATE_DIR, else /tmp/cdc-services.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    internal static class ServiceState
    {
        public static string FileOf(string serviceName)
        {
            string dir = Environment.GetEnvironmentVariable("CDC_SERVICE_STATE_DIR") ?? "/tmp/cdc-services";
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, serviceName + ".state");
        }

        public static void Write(string serviceName, ServiceControllerStatus status)
        {
            string file = FileOf(serviceName);
            File.WriteAllText(file + ".tmp", status + "\n" + Syscall.getpid() + "\n" + Assembly.GetEntryAssembly().Location + "\n");
            Syscall.rename(file + ".tmp", file);
        }
    }

    public class ServiceController : Component
    {
        private readonly string _name, _machine;
        private ServiceControllerStatus? _status;
        private int _pid;
        private string _program;

        public ServiceController(string name) : this(name, ".") { }

        public ServiceController(string name, string machineName)
        {
            _name = name;
            _machine = machineName;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (_status == null) Refresh();
                return _status.Value;
            }
        }

        public void Refresh()
        {
            if (_machine != "." && !_machine.Equals("localhost", StringComparison.OrdinalIgnoreCase) &&
                !_machine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) && _machine != "127.0.0.1")
            {
                throw new InvalidOperationException("Cannot open Service Control Manager on computer '" + _machine + "'.");
            }
            string file = ServiceState.FileOf(_name);
            if (!File.Exists(file)) throw new InvalidOperationException("Service " + _name + " was not found on computer '" + _machine + "'.");
            string[] lines = File.ReadAllLines(file);
            _status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), lines[0]);
            _pid = int.Parse(lines[1]);
            _program = lines[2];
            // A process that has gone without writing Stopped has stopped all the same.
            if (_status != ServiceControllerStatus.Stopped && Syscall.kill(_pid, 0) != 0) _status = ServiceControllerStatus.Stopped;
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped) throw new InvalidOperationException("Cannot start service " + _name + ": it is not stopped.");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + _program + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(_program) };
            Process.Start(start);
            _status = ServiceControllerStatus.StartPending;
        }

        public void Stop() { Signal(Signum.SIGTERM, ServiceControllerStatus.StopPending); }

        public void Pause() { Signal(Signum.SIGUSR1, ServiceControllerStatus.PausePending); }

        public void Continue() { Signal(Signum.SIGUSR2, ServiceControllerStatus.ContinuePending); }

        /// <summary>
        /// Pause and Continue send their signal even when the service has CanPauseAndContinue off,
        /// and Stop ignores CanStop, whereas on Windows such a control is refused with an
        /// InvalidOperationException. Here, Run drops a pause or continue it cannot honour, and it
        /// always stops.
        /// </summary>
        private void Signal(Signum signal, ServiceControllerStatus pending)
        {
            if (Status == ServiceControllerStatus.Stopped) throw new InvalidOperationException("Service " + _name + " is not started.");
            Syscall.kill(_pid, signal);
            _status = pending;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus) { WaitForStatus(desiredStatus, TimeSpan.MaxValue); }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                Refresh();
                if (_status == desiredStatus) return;
                if (watch.Elapsed > timeout) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }

    public class ServiceBase : Component
    {
        private EventLog _eventLog;

        public string ServiceName { get; set; }
        public bool CanStop { get; set; }
        public bool CanPauseAndContinue { get; set; }

        public virtual EventLog EventLog
        {
            get { return _eventLog ?? (_eventLog = new EventLog("Application") { Source = ServiceName }); }
        }

        protected virtual void OnStart(string[] args) { }
        protected virtual void OnStop() { }
        protected virtual void OnPause() { }
        protected virtual void OnContinue() { }

        /// <summary>Nothing here waits on the service, so there is no time to ask for.</summary>
        public void RequestAdditionalTime(int milliseconds) { }

        public static void Run(ServiceBase service)
        {
            UnixSignal[] signals = { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGUSR1), new UnixSignal(Signum.SIGUSR2) };
            ServiceState.Write(service.ServiceName, ServiceControllerStatus.StartPending);
            try
            {
                // OnStart here receives the whole process command line, with the program path
                // first, whereas on Windows it receives the start parameters the service was
                // started with.
                service.OnStart(Environment.GetCommandLineArgs());
            }
            catch
            {
                ServiceState.Write(service.ServiceName, ServiceControllerStatus.Stopped);
                throw;
            }
            ServiceState.Write(service.ServiceName, ServiceControllerStatus.Running);
            while (true)
            {
                int which = UnixSignal.WaitAny(signals);
                if (which <= 1)
                {
                    ServiceState.Write(service.ServiceName, ServiceControllerStatus.StopPending);
                    service.OnStop();
                    ServiceState.Write(service.ServiceName, ServiceControllerStatus.Stopped);
                    return;
                }
                bool pause = which == 2;
                if (!service.CanPauseAndContinue) continue;
                ServiceState.Write(service.ServiceName, pause ? ServiceControllerStatus.PausePending : ServiceControllerStatus.ContinuePending);
                if (pause) service.OnPause(); else service.OnContinue();
                ServiceState.Write(service.ServiceName, pause ? ServiceControllerStatus.Paused : ServiceControllerStatus.Running);
            }
        }
    }
}
