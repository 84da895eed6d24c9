/*
 * Runs the real service host through WebApplicationFactory<Program> over a temp data folder. A
 * temp folder named by SVCSENTINEL_SCM_DIR holds a status file per service, written by SetService.
 * The tests cover the licence API, the licence gate, the Hangfire jobs that restart services and
 * raise alerts, the log files, the dashboard and Swagger, and reloading of settings. One
 * ServiceHost fixture is shared by every test in ServiceTests. It records alerts through a
 * Recorder added to the static dispatcher, and tests that open the monitoring gate put back the
 * gate the host installed.
 */
using System.Net;
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Text.Json;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Mvc.Testing;
using SvcSentinel;
using SvcSentinel.Shared;
using Xunit;

// The service keeps its settings, Hangfire storage and alert dispatcher in statics: one host, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SvcSentinel.Tests;

/// <summary>The real service host (Program.Main) over a temp data folder and a temp Service Control Manager folder.</summary>
public sealed class ServiceHost : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "svcsentinel-service-" + Guid.NewGuid().ToString("N"));
    public WebApplicationFactory<Program> Factory { get; } = new();
    public HttpClient Client { get; }
    public Func<bool> JoinedGate { get; }
    public Recorder Alerted { get; } = new();

    public ServiceHost()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "scm"));
        // Environment variables and Settings paths must be set before CreateClient, which builds
        // and starts the host, so that Program reads them at start.
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", Path.Combine(Dir, "scm"));
        Environment.SetEnvironmentVariable("SVCSENTINEL_RELAY_URL", "http://127.0.0.1:9/relay/");
        Settings.ProgramDataPath = Dir;
        Settings.PausedPath = Path.Combine(Dir, "Paused");
        Settings.ConfigFilePath = Path.Combine(Dir, "Configs", "SvcSentinel.json");
        // Keeper is monitored from the start; the restart test relies on this.
        SaveSettings("Keeper");
        Alerts.Dispatcher.AddChannel(Alerted);
        Client = Factory.CreateClient();
        // Read after the host has started, so this is the gate the host installed; the gate test
        // relies on it refusing.
        JoinedGate = Settings.MonitoringAllowed;
    }

    /// <summary>Saves SvcSentinel.json as the tray editor does, monitoring the named services.</summary>
    public void SaveSettings(params string[] services)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.ConfigFilePath)!);
        // The root key SvcSentinel_Settings holds MonitoredServices, and each service is active
        // with restart alerts on.
        File.WriteAllText(Settings.ConfigFilePath, JsonSerializer.Serialize(new
        {
            SvcSentinel_Settings = new { MonitoredServices = services.Select(s => new { Name = s, MonitoringActive = true, NotifyOnRestart = true }) }
        }));
    }

    /// <summary>
    /// One file per service, "&lt;name&gt;.service", containing "Status=" and the enum name.
    /// </summary>
    public void SetService(string name, ServiceControllerStatus status) =>
        File.WriteAllText(Path.Combine(Dir, "scm", name + ".service"), "Status=" + status);

    public static ServiceControllerStatus StatusOf(string name)
    {
        using var sc = new ServiceController(name);
        return sc.Status;
    }

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", null);
        // DirectoryNotFoundException derives from IOException, so a folder that is already gone is
        // ignored too.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public sealed class Recorder : IAlertChannel
{
    private readonly List<AlertEvent> _sent = new();
    public Task SendAsync(AlertEvent alert, CancellationToken cancellationToken)
    {
        // SendAsync and Has can run on different threads, so both take the list's lock.
        lock (_sent) _sent.Add(alert);
        return Task.CompletedTask;
    }
    public bool Has(string eventType) { lock (_sent) return _sent.Any(a => a.EventType == eventType); }
}

public sealed class ServiceTests(ServiceHost host) : IClassFixture<ServiceHost>
{
    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds. It then asserts once more, so a
        // timeout fails the test.
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private static Task<HttpResponseMessage> Post(HttpClient client, string path, object body) => client.PostAsJsonAsync(path, body);

    private static async Task<string?> Error(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();
    }

    [Fact]
    public async Task The_licence_api_answers_with_the_refusing_licence_server()
    {
        var snapshot = await host.Client.GetFromJsonAsync<JsonElement>("/api/license");
        Assert.False(snapshot.GetProperty("allowed").GetBoolean());
        Assert.Equal("None", snapshot.GetProperty("status").GetString());
        Assert.Equal("NotLicensed", snapshot.GetProperty("screenState").GetString());

        Assert.Contains("could not start", await Error(await Post(host.Client, "/api/license/trial", new { email = "owner@example.com" })));
        Assert.Contains("could not activate", await Error(await Post(host.Client, "/api/license/activate", new { licenseKey = "KEY-1", email = "owner@example.com" })));
        // A whitespace key is rejected with a validation message instead of a refusal from the
        // licence server.
        Assert.Equal("LicenseKey is required.", await Error(await Post(host.Client, "/api/license/activate", new { licenseKey = " " })));
        Assert.StartsWith("An email address is required", await Error(await Post(host.Client, "/api/license/trial", new { })));
    }

    [Fact]
    public async Task With_the_licence_gate_closed_no_service_is_touched()
    {
        host.SetService("Keeper", ServiceControllerStatus.Stopped);
        // The host's own gate refuses (the licence snapshot above reports allowed false), so
        // CheckServices must leave Keeper stopped.
        Settings.MonitoringAllowed = host.JoinedGate;

        await Helpers.CheckServices();

        Assert.False(Settings.MonitoringAllowed());
        Assert.Equal(ServiceControllerStatus.Stopped, ServiceHost.StatusOf("Keeper"));
    }

    [Fact]
    public async Task The_check_services_job_starts_a_stopped_service_and_alerts()
    {
        Assert.Contains(Settings.MonitoredServices, s => s.Name == "Keeper");   // SvcSentinel.json applied at start
        host.SetService("Keeper", ServiceControllerStatus.Stopped);
        // Opens the gate for this test only; the finally block restores the refusing gate for the
        // other tests.
        Settings.MonitoringAllowed = () => true;
        try
        {
            using var connection = JobStorage.Current.GetConnection();
            // The host registers its recurring jobs after start, so the test waits for
            // CheckServices to exist before triggering it.
            await Until(() => connection.GetRecurringJobs().Any(j => j.Id == "CheckServices"));
            RecurringJob.TriggerJob("CheckServices");

            await Until(() => ServiceHost.StatusOf("Keeper") == ServiceControllerStatus.Running);
            await Until(() => host.Alerted.Has(AlertEventTypes.ServiceRestarted));
        }
        finally
        {
            Settings.MonitoringAllowed = host.JoinedGate;
        }
    }

    [Fact]
    public async Task The_licence_check_job_raises_the_licence_alert()
    {
        using var connection = JobStorage.Current.GetConnection();
        await Until(() => connection.GetRecurringJobs().Any(j => j.Id == "LicenseCheck"));
        RecurringJob.TriggerJob("LicenseCheck");

        await Until(() => host.Alerted.Has(AlertEventTypes.LicenseInvalid));
    }

    [Fact]
    public void The_service_writes_its_std_and_raw_logs_in_the_data_folder()
    {
        // Program.Main puts both daily logs in {ProgramDataPath}/Log; the licence gate's refusal at start is in each.
        foreach (var name in new[] { "StdLogs", "RawLogs" })
        {
            // FileShare.ReadWrite is needed because the host still holds the log open for writing.
            var file = Assert.Single(Directory.GetFiles(Path.Combine(host.Dir, Settings.DataFolderBase), name + "-*.log"));
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Contains("could not start its trial", reader.ReadToEnd());
        }
    }

    [Fact]
    public async Task The_dashboard_answers_local_requests_and_swagger_lists_the_licence_api()
    {
        // TestServer requests carry no remote address, so the local-only check refuses them;
        // setting the address to loopback gets 200.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("/hangfire")).StatusCode);   // no remote address: not local
        var dashboard = await host.Factory.Server.SendAsync(c => { c.Request.Path = "/hangfire"; c.Connection.RemoteIpAddress = IPAddress.Loopback; });
        Assert.Equal(200, dashboard.Response.StatusCode);

        var paths = (await host.Client.GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json")).GetProperty("paths");
        foreach (var route in new[] { "/api/license", "/api/license/activate", "/api/license/import", "/api/license/trial" })
            Assert.True(paths.TryGetProperty(route, out _), route);
    }

    [Fact]
    public async Task Settings_saved_while_the_service_runs_take_effect()
    {
        // Rewrites the config while the host runs; the new service must appear without a restart,
        // so the test polls for it.
        host.SaveSettings("Keeper", "Added");

        await Until(() => Settings.MonitoredServices.Any(s => s.Name == "Added"));
    }
}
