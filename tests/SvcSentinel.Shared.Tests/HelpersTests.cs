/*
 * Tests Helpers.CheckServices and its settings helpers. Each test writes a service's state to a
 * file in a temp folder whose path it puts in SVCSENTINEL_SCM_DIR. It then runs the check and
 * compares the status ServiceController reports and the alerts a shared recorder received. The
 * constructor points the process-wide Settings statics at temp values, and Dispose restores them.
 */
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using SvcSentinel;
using SvcSentinel.Shared;
using Xunit;

namespace SvcSentinel.Shared.Tests;

public sealed class HelpersTests : IDisposable
{
    private sealed class Recorder : IAlertChannel
    {
        public List<AlertEvent> Sent { get; } = new();
        public Task SendAsync(AlertEvent alert, CancellationToken cancellationToken)
        {
            lock (Sent) Sent.Add(alert);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Static because it is added to the global Alerts.Dispatcher; the constructor clears its list
    /// for each test.
    /// </summary>
    private static readonly Recorder Alerted = new();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "svcsentinel-helpers-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values from before this
    /// test changed them.
    /// </summary>
    private readonly (string Paused, string Config, Func<bool> Allowed, Infrastructure Infra) _old =
        (Settings.PausedPath, Settings.ConfigFilePath, Settings.MonitoringAllowed, Settings.Infrastructure);

    public HelpersTests()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "scm"));
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", Path.Combine(_dir, "scm"));
        Settings.PausedPath = Path.Combine(_dir, "Paused");
        Settings.ConfigFilePath = Path.Combine(_dir, "SvcSentinel.json");
        Settings.MonitoringAllowed = () => true;
        Settings.MonitoredServices = new();
        Settings.MonitoredApplications = new();
        Alerts.Dispatcher.AddChannel(Alerted);
        // Clears alerts left by earlier tests, since the recorder is shared.
        lock (Alerted.Sent) Alerted.Sent.Clear();
    }

    public void Dispose()
    {
        (Settings.PausedPath, Settings.ConfigFilePath, Settings.MonitoringAllowed, Settings.Infrastructure) = _old;
        Settings.MonitoredServices = new();
        Settings.MonitoredApplications = new();
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", null);
        Directory.Delete(_dir, true);
    }

    private MonitoredService Service(string name, string state, bool monitoringActive = true)
    {
        // The file holds a DisplayName line followed by the given state lines.
        File.WriteAllText(Path.Combine(_dir, "scm", name + ".service"), $"DisplayName={name} service\n{state}");
        // NotifyOnRestart is set so a restart raises an alert.
        var svc = new MonitoredService { Name = name, DisplayName = name + " service", MonitoringActive = monitoringActive, NotifyOnRestart = true };
        Settings.MonitoredServices.Add(svc);
        return svc;
    }

    private static ServiceControllerStatus StatusOf(string name)
    {
        using var sc = new ServiceController(name);
        return sc.Status;
    }

    private static List<AlertEvent> Sent(string eventType)
    {
        lock (Alerted.Sent) return Alerted.Sent.Where(a => a.EventType == eventType).ToList();
    }

    [Fact]
    public async Task A_stopped_service_is_started_and_its_restart_alerted()
    {
        Service("Spooler", "Status=Stopped");

        await Helpers.CheckServices();

        Assert.Equal(ServiceControllerStatus.Running, StatusOf("Spooler"));
        Assert.Single(Sent(AlertEventTypes.ServiceRestarted));
    }

    [Fact]
    public async Task A_disabled_service_raises_one_failure_then_one_recovery()
    {
        // Starting a disabled service fails; two checks still raise only one unresolved failure
        // alert.
        Service("Locked", "Status=Stopped\nDisabled=true");

        await Helpers.CheckServices();
        await Helpers.CheckServices();
        Assert.Equal(ServiceControllerStatus.Stopped, StatusOf("Locked"));
        Assert.False(Assert.Single(Sent(AlertEventTypes.ServiceRestartFailed)).Resolved);

        // Once the file says Running, the next check sends the resolved alert and the check after
        // it sends nothing more.
        File.WriteAllText(Path.Combine(_dir, "scm", "Locked.service"), "Status=Running");
        await Helpers.CheckServices();
        await Helpers.CheckServices();
        var episode = Sent(AlertEventTypes.ServiceRestartFailed);
        Assert.Equal(2, episode.Count);
        Assert.True(episode[1].Resolved);
    }

    [Theory]
    [InlineData("00:00")]
    [InlineData("0 0 * * *")]
    public async Task A_due_scheduled_restart_runs_once_and_is_saved(string restartTime)
    {
        var svc = Service("Nightly", "Status=Running", monitoringActive: false);
        svc.AutoRestart = true;
        svc.RestartTime = restartTime;
        // A config file naming the service, into which the check saves the restart time.
        File.WriteAllText(Settings.ConfigFilePath, """{ "SvcSentinel_Settings": { "MonitoredServices": [ { "Name": "Nightly" } ] } }""");

        await Helpers.CheckServices();
        // The second check finds the restart already done today, so only one alert is sent; this
        // holds for both the HH:mm and the five-field cron form.
        await Helpers.CheckServices();

        Assert.Equal(ServiceControllerStatus.Running, StatusOf("Nightly"));
        Assert.Single(Sent(AlertEventTypes.ServiceScheduledRestart));
        var saved = new ConfigurationBuilder().AddJsonFile(Settings.ConfigFilePath).Build();
        // The LastAutoRestart value saved to the file matches the in-memory value.
        Assert.Equal(svc.LastAutoRestart, DateTime.Parse(saved["SvcSentinel_Settings:MonitoredServices:0:LastAutoRestart"]!));
    }

    [Fact]
    public async Task A_paused_service_is_left_alone()
    {
        Service("Held", "Status=Stopped");
        PauseManager.PauseService("Held");

        await Helpers.CheckServices();

        Assert.Equal(ServiceControllerStatus.Stopped, StatusOf("Held"));
        // The pause blocks both the restart and any alert.
        Assert.Empty(Alerted.Sent);
    }

    [Fact]
    public async Task A_stopped_application_is_posted_to_the_tray_launch_api()
    {
        // Finds a free port by opening and closing a listener on port 0, then HttpListener binds
        // to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var tray = new HttpListener();
        tray.Prefixes.Add($"http://127.0.0.1:{port}/");
        tray.Start();
        Settings.Infrastructure = new Infrastructure { SvsSentinelInterface_IP = "127.0.0.1", SvsSentinelInterface_Port = port };
        // The path does not exist, so the application counts as stopped.
        Settings.MonitoredApplications.Add(new MonitoredApplication { Name = "Gone", Path = "/nowhere/svcsentinel-gone-app", NotifyOnStop = true });

        // Not awaited yet, so the test can receive and answer the request the check sends to the
        // tray.
        var check = Helpers.CheckServices();
        var request = await tray.GetContextAsync();
        var body = await new StreamReader(request.Request.InputStream).ReadToEndAsync();
        request.Response.Close();
        await check;

        Assert.Equal("/api/launch", request.Request.Url!.AbsolutePath);
        // The posted body is JSON with only the path.
        Assert.Equal("""{"Path":"/nowhere/svcsentinel-gone-app"}""", body);
        Assert.Single(Sent(AlertEventTypes.AppRelaunched));
    }

    [Fact]
    public void Scheduled_restart_rules()
    {
        var now = DateTime.Now;
        bool Due(string restartTime, DateTime? last = null) =>
            Helpers.ShouldScheduledRestart(new MonitoredService { RestartTime = restartTime, LastAutoRestart = last });

        // Today's 23:59:59 has not been reached yet.
        Assert.False(Due("23:59:59"));                                   // too early
        Assert.True(Due("00:00", now.Date.AddMinutes(-1)));              // fired yesterday, due today
        Assert.False(Due("00:00", now));                                 // already fired
        Assert.True(Due("0 0 0 ? * * 2030"));                            // 7-field cron, year dropped
        // (DayOfWeek + 1) % 7 is tomorrow's weekday number, so the expression has no occurrence
        // today; for example, Saturday 6 gives 0, Sunday.
        Assert.False(Due($"0 0 * * {((int)now.DayOfWeek + 1) % 7}"));    // no occurrence today
        Assert.False(Due("every night"));                                // bad expression
    }

    [Fact]
    public async Task Assigned_settings_keep_blank_keys_replace_lists_and_default_unknown_levels()
    {
        Settings.LicenseKey = "KEY-1";
        Settings.MonitoredServices = new() { new MonitoredService { Name = "Old" } };
        Settings.LogLevel = "Information";
        Settings.LogLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Information;
        // The section has a blank licence key, an unknown level and one application, and no
        // services key at all.
        var section = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["S:LicenseKey"] = " ",
            ["S:LogLevel"] = "loud",
            ["S:MonitoredApplications:0:Name"] = "Notepad",
        }).Build().GetSection("S");

        await Helpers.AssignSettings(section);

        // A blank key does not overwrite the stored one.
        Assert.Equal("KEY-1", Settings.LicenseKey);
        // With no services in the section, the old list is replaced by an empty one.
        Assert.Empty(Settings.MonitoredServices);
        Assert.Equal("Notepad", Assert.Single(Settings.MonitoredApplications).Name);
        // The unknown level "loud" falls back to Error, and the level switch follows it.
        Assert.Equal("Error", Settings.LogLevel);
        Assert.Equal(Serilog.Events.LogEventLevel.Error, Settings.LogLevelSwitch.MinimumLevel);
        // Dispose does not restore LicenseKey, so it is reset here.
        Settings.LicenseKey = string.Empty;
    }
}
