/*
 * Exercises three jobs of the tray app against per-test temporary files. The local HTTP API is
 * hosted on a free loopback port. The watchdog reads a status file per service from the folder
 * named by SVCSENTINEL_SCM_DIR. The tray menu creates and removes pause marker files. Each test
 * instance gets its own temp folder, and Dispose deletes it after clearing the SCM folder
 * variable. The watchdog keeps a static throttle dictionary across checks, so the watchdog test
 * clears it by reflection before its last phase.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Serilog;
using SvcSentinel;
using SvcSentinel_UI.Jobs;
using SvcSentinel_UI.Updates;
using static SvcSentinel_UI.Tests.CronTests;

// The tests share the program's static settings (paths, monitored lists), the theme and the
// Service Control Manager folder's environment variable, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SvcSentinel_UI.Tests;

/// <summary>The tray app's own jobs: the local API, the service watchdog and the tray menu.</summary>
public sealed class TrayAppTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, named with a random hex suffix so folders never
    /// collide; Dispose removes it with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "svcs-tray-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        // Cleared before the folder goes so that no later test resolves service status files
        // against a deleted folder.
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", null);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Api_answers_health_and_launches_the_given_program()
    {
        var marker = Path.Combine(_dir, "launched");
        var program = Path.Combine(_dir, "app.sh");
        // The script does nothing but create the marker, so the marker appearing proves the API
        // really ran the program.
        File.WriteAllText(program, "#!/bin/sh\ntouch '" + marker + "'\n");
        // The script needs the execute bit to be run directly, and WaitForExit makes sure the bit
        // is set before the API is asked to launch it.
        Process.Start("chmod", "+x " + program)!.WaitForExit();

        var port = LocalService.FreePort();
        // The host is started here and stopped in finally, so the port is released even when an
        // assertion fails.
        using var host = Program.BuildApi($"http://127.0.0.1:{port}");
        await host.StartAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            // Sends a JSON object with a single Path property, the body the launch endpoint is
            // posted.
            Task<HttpResponseMessage> Launch(string path) => http.PostAsync("/api/launch",
                new StringContent(JsonConvert.SerializeObject(new { Path = path }), Encoding.UTF8, "application/json"));

            // The health endpoint answers with the machine name as its whole body.
            Assert.Equal(Environment.MachineName, await http.GetStringAsync("/api/health"));

            Assert.Equal(HttpStatusCode.OK, (await Launch(program)).StatusCode);
            // The script may finish after the response arrives, so the test polls for the marker
            // for up to ten seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker), 10000));

            // A whitespace-only path is rejected with 400 and a JSON string message before
            // anything is started.
            var empty = await Launch(" ");
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal("\"Path is required.\"", await empty.Content.ReadAsStringAsync());

            // A path to a file that does not exist passes the blank check but cannot be started,
            // which gives 500.
            var missing = await Launch(Path.Combine(_dir, "missing"));
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        }
        finally
        {
            await host.StopAsync();
        }
    }

    [Fact]
    public void Watchdog_starts_a_stopped_service_once_per_throttle_window()
    {
        // Points service control at the temp folder, where a file named after the service holds
        // its status lines.
        Environment.SetEnvironmentVariable("SVCSENTINEL_SCM_DIR", _dir);
        var file = Path.Combine(_dir, ServiceWatchdog.ServiceName + ".service");
        // Writes the status, runs one watchdog pass and reads the status back, so Running after
        // writing Stopped means the watchdog started the service.
        ServiceControllerStatus Check(string status)
        {
            File.WriteAllText(file, "Status=" + status + "\n");
            ServiceWatchdog.CheckAndEnsureRunning();
            return new ServiceController(ServiceWatchdog.ServiceName).Status;
        }

        // A running service is left alone and arms no throttle, so the next stop is acted on at once.
        Assert.Equal(ServiceControllerStatus.Running, Check("Running"));
        // Stopped with no recent attempt: the watchdog starts the service and records the attempt
        // time, which arms the throttle for the next line.
        Assert.Equal(ServiceControllerStatus.Running, Check("Stopped"));
        // Within the minute after that start, a stopped service is not started again.
        Assert.Equal(ServiceControllerStatus.Stopped, Check("Stopped"));

        // A start that fails keeps its cause in the log; only a missing service counts as not installed.
        var log = Path.Combine(_dir, "watchdog.log");
        // Log events go to a file so the cause of the failed start can be read back once the
        // logger is flushed.
        Log.Logger = new LoggerConfiguration().WriteTo.File(log).CreateLogger();
        ((ConcurrentDictionary<string, DateTime>)typeof(ServiceWatchdog).GetField("_lastStartAttemptUtc", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        // With the throttle cleared, this stop is acted on within the same minute; the Disabled
        // line makes the start fail, so the status stays Stopped.
        Assert.Equal(ServiceControllerStatus.Stopped, Check("Stopped\nDisabled=true"));
        // Flushing before reading the file makes sure buffered events have been written.
        Log.CloseAndFlush();
        Assert.Contains("because it is disabled", File.ReadAllText(log));
        Assert.DoesNotContain("not installed", File.ReadAllText(log));
    }

    [Fact]
    public void Tray_menu_pauses_and_resumes_all_services_and_apps()
    {
        // The static settings hold one service and one app, so each menu action creates or deletes
        // exactly one pause file.
        Settings.PausedPath = Path.Combine(_dir, "Paused");
        Settings.MonitoredServices = new() { new MonitoredService { Name = "Spooler" } };
        Settings.MonitoredApplications = new() { new MonitoredApplication { Name = "Agent" } };
        // A pause is a NAME.pause file under Services or Apps below the paused folder; resuming
        // deletes it.
        var svc = Path.Combine(Settings.PausedPath, "Services", "Spooler.pause");
        var app = Path.Combine(Settings.PausedPath, "Apps", "Agent.pause");
        var cts = new CancellationTokenSource();
        using var tray = new TrayApplicationContext(cts, SvcSentinelUpdates.ForProduct());
        // The menu is reached through the private tray icon field, using the Field helper imported
        // from CronTests.
        var menu = Field<NotifyIcon>(tray, "_trayIcon").ContextMenuStrip!;
        void Click(string text) => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

        // Each pause and resume is checked against both files, showing that the services actions
        // leave the app marker alone and the other way round.
        Click("Pause Monitoring For All Services");
        Assert.True(File.Exists(svc));
        Assert.False(File.Exists(app));
        Click("Pause Monitoring For All Apps");
        Assert.True(File.Exists(app));
        Click("Resume Monitoring For All Services");
        Assert.False(File.Exists(svc));
        Assert.True(File.Exists(app));
        Click("Resume Monitoring For All Apps");
        Assert.False(File.Exists(app));

        // Exit cancels the token handed to the context, the signal its caller has to stop.
        Click("Exit");
        Assert.True(cts.IsCancellationRequested);
    }
}
