/*
 * Stand-in for the Windows service control manager (System.ServiceProcess): the services listed in
 * services.conf beside this assembly, with their states held in process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        /// <summary>
        /// Shared by every controller in the process, so a state set through one instance is seen
        /// by any other instance with the same name. It is filled once, on first use of States.
        /// </summary>
        private static Dictionary<string, ServiceControllerStatus> s_states;

        private static Dictionary<string, ServiceControllerStatus> States
        {
            get
            {
                if (s_states == null)
                {
                    // The file is looked up beside this assembly, not in the working directory.
                    // Each line of the form name=State becomes one entry, and lines starting with
                    // # or lacking = are skipped. For example, svc=Stopped gives the key svc with
                    // Stopped. The text after the first = goes to Enum.Parse, so a member name or
                    // its number works. A repeated name makes ToDictionary throw.
                    string config = Path.Combine(Path.GetDirectoryName(typeof(ServiceController).Assembly.Location), "services.conf");
                    s_states = File.ReadAllLines(config).Where(l => l.Contains('=') && !l.StartsWith("#"))
                        .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), l.Substring(l.IndexOf('=') + 1)));
                }
                return s_states;
            }
        }

        public ServiceController(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            // A name that is not in services.conf throws KeyNotFoundException here.
            get { lock (States) { return States[ServiceName]; } }
        }

        public static ServiceController[] GetServices()
        {
            // Each call returns new instances. They share state only through the static
            // dictionary, keyed by name.
            return States.Keys.Select(name => new ServiceController(name)).ToArray();
        }

        public void Start()
        {
            SetState(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetState(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // Checks once and returns at once. Start and Stop set their state immediately, so
            // after either of them the matching status is already reached.
            if (Status != desiredStatus)
            {
                throw new InvalidOperationException(string.Format("Service {0} did not reach {1}.", ServiceName, desiredStatus));
            }
        }

        private void SetState(ServiceControllerStatus state)
        {
            lock (States)
            {
                // The indexer adds the name if it was not listed, so Status works on it
                // afterwards.
                States[ServiceName] = state;
            }
            // The console line is written after the lock is released.
            Console.WriteLine("[host] service {0}: {1}", ServiceName, state);
        }
    }
}
