// Stand-in for System.ServiceProcess off Windows: the state of a service is one word in
// %SystemRoot%\services\<name>; no file means no such service.
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
  public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

  public class TimeoutException : SystemException {
    public TimeoutException(string message) : base(message) { }
  }

  public class ServiceController : IDisposable {
    private readonly string _name;
    public ServiceController(string name) { _name = name; }

    private string StateFile {
      get { return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "services", _name); }
    }

    public ServiceControllerStatus Status {
      get {
        if (!File.Exists(StateFile)) throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
        return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StateFile).Trim(), true);
      }
    }

    public void Start() { Set(ServiceControllerStatus.Running); }
    public void Stop() { Set(ServiceControllerStatus.Stopped); }

    private void Set(ServiceControllerStatus s) {
      ServiceControllerStatus now = Status;  // throws for a missing service
      File.WriteAllText(StateFile, s.ToString());
    }

    public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
      DateTime deadline = DateTime.UtcNow + timeout;
      while (Status != desired) {
        if (DateTime.UtcNow >= deadline) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        Thread.Sleep(250);
      }
    }

    public void Dispose() { }
  }
}
