// Stand-in for Windows' service control manager: services.txt of the working folder holds a line a
// service, "NAME STATUS", then "CanPauseAndContinue" where the service takes Continue and "Fails" where
// it falls back to its status after Start or Continue.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController
    {
        private const string Database = "services.txt";
        private readonly string name;
        private readonly string machineName;

        public ServiceController(string name, string machineName)
        {
            this.name = name;
            this.machineName = machineName;
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Find()[1]); }
        }

        public bool CanPauseAndContinue
        {
            get { return Find().Contains("CanPauseAndContinue"); }
        }

        public void Start()
        {
            Run(ServiceControllerStatus.Stopped, "start");
        }

        public void Continue()
        {
            Run(ServiceControllerStatus.Paused, "continue");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (end < DateTime.Now)
                {
                    throw new TimeoutException(string.Format("Service {0} did not reach {1} in time.", name, desiredStatus));
                }
                Thread.Sleep(100);
            }
        }

        private string[] Find()
        {
            string[] fields = File.ReadAllLines(Database).Select(line => line.Split(' ')).FirstOrDefault(f => f[0] == name);
            if (fields == null)
            {
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '{1}'.", name, machineName));
            }
            return fields;
        }

        // Turns the service Running from the one status the command accepts, unless it fails, and writes the
        // file back.
        private void Run(ServiceControllerStatus from, string command)
        {
            string[] fields = Find();
            if (fields[1] != from.ToString())
            {
                throw new InvalidOperationException(string.Format("Cannot {0} service {1} on computer '{2}'.", command, name, machineName));
            }
            fields[1] = fields.Contains("Fails") ? from.ToString() : ServiceControllerStatus.Running.ToString();
            File.WriteAllLines(Database, File.ReadAllLines(Database).Select(line => line.Split(' ')[0] == name ? string.Join(" ", fields) : line));
        }
    }
}
