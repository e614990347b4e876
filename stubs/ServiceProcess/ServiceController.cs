// Stand-in for System.ServiceProcess.ServiceController, whose Mono version throws
// NotImplementedException. It knows one service, the IncubatorFinder: Running while something
// answers on localhost:13013 (stubs/finder/finder.py), Stopped otherwise. Compiled into BioUpdate
// on non-Windows builds only.
using System.Net.Sockets;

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

    public class ServiceController
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        if (client.ConnectAsync("127.0.0.1", 13013).Wait(1000) && client.Connected)
                        {
                            return ServiceControllerStatus.Running;
                        }
                    }
                }
                catch (Exception)
                {
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            throw new InvalidOperationException("Cannot start service " + serviceName + " on this computer.");
        }

        public void Stop()
        {
            throw new InvalidOperationException("Cannot stop service " + serviceName + " on this computer.");
        }

        /// <summary>
        /// Checks Status once and throws straight away when it differs, ignoring timeout, unlike
        /// the library's WaitForStatus, which polls until the status is reached or the timeout runs
        /// out.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            if (Status != desiredStatus)
            {
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            }
        }
    }
}
