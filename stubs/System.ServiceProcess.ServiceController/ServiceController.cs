// Stand-in for the Windows Service Control Manager: every service is one small file
// "<name>.service" in the folder named by SVCSENTINEL_SCM_DIR (default: SvcSentinelScm under the
// temp folder), holding the lines "DisplayName=...", "Status=Running|Stopped|..." and
// optionally "Disabled=true". Start, Stop and the status reads act on that file; failures carry
// the Win32 error code in their inner exception, as the real ones do.
namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

/// <summary>What WaitForStatus throws when the status is not reached in time.</summary>
public class TimeoutException(string message) : SystemException(message);

public class ServiceController : IDisposable
{
    public static string Folder => Environment.GetEnvironmentVariable("SVCSENTINEL_SCM_DIR")
        ?? Path.Combine(Path.GetTempPath(), "SvcSentinelScm");

    private Dictionary<string, string>? _values;

    public ServiceController(string name) => ServiceName = name;

    public string ServiceName { get; }

    public string DisplayName => Read().TryGetValue("DisplayName", out var d) && d.Length > 0 ? d : ServiceName;

    public ServiceControllerStatus Status =>
        Enum.TryParse<ServiceControllerStatus>(Read().TryGetValue("Status", out var s) ? s : null, true, out var status)
            ? status : ServiceControllerStatus.Stopped;

    public static ServiceController[] GetServices() =>
        Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.service").OrderBy(f => f).Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray()
            : [];

    public void Refresh() => _values = null;

    public void Start()
    {
        if (Read().TryGetValue("Disabled", out var disabled) && bool.TryParse(disabled, out var d) && d)
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.",
                new System.ComponentModel.Win32Exception(1058, "The service cannot be started because it is disabled."));
        if (Status == ServiceControllerStatus.Running)
            throw new InvalidOperationException($"An instance of the service {ServiceName} is already running.");
        // Status is Running at once here; the real Start only asks the Service Control Manager, so
        // the service is usually still StartPending when it returns.
        Write(ServiceControllerStatus.Running);
    }

    public void Stop()
    {
        if (Status == ServiceControllerStatus.Stopped)
            throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.");
        // Unlike the real Stop, this does not stop dependent services first.
        Write(ServiceControllerStatus.Stopped);
    }

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            Refresh();
            if (Status == desiredStatus) return;
            if (DateTime.UtcNow >= until) throw new TimeoutException($"Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
        }
    }

    public void Dispose() { }

    private string FilePath => Path.Combine(Folder, ServiceName + ".service");

    private Dictionary<string, string> Read()
    {
        if (_values is not null) return _values;
        if (!File.Exists(FilePath))
            throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.",
                new System.ComponentModel.Win32Exception(1060, "The specified service does not exist as an installed service."));
        return _values = File.ReadAllLines(FilePath)
            .Select(l => l.Split(['='], 2))
            .Where(p => p.Length == 2)
            .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
    }

    private void Write(ServiceControllerStatus status)
    {
        var values = new Dictionary<string, string>(Read(), StringComparer.OrdinalIgnoreCase) { ["Status"] = status.ToString() };
        File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value));
        Refresh();
    }
}
