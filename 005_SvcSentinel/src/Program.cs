/*
 * Runs SvcSentinel as a Windows service with a web API. It loads environment-specific settings
 * with hot reload, sets up file logging, registers the NotificationCentral client, the relay
 * outbox and the alert services, and starts an in-memory Hangfire server. Before the endpoints are
 * mapped, a license gate refreshes or activates the license, or starts a trial, and then syncs the
 * managed services. The license endpoints each answer with a fresh snapshot, and the recurring
 * jobs are registered once the host has started.
 */
using System;
using Flurl.Http;
using Flurl.Http.Configuration;
using Hangfire;
using Hangfire.Dashboard;
using Hangfire.Heartbeat;
using Hangfire.MemoryStorage;
using Microsoft.Extensions.Primitives;
using Serilog;
using TelteFen.NotificationCentral.Client;
using SOLMEVIO.Tools.RelayClient;
using Swashbuckle.AspNetCore.Swagger;
using SvcSentinel;
using SvcSentinel.Notifications;
using SvcSentinel.Shared;

public class Program
{
    private static async Task Main(string[] args)
    {
        // The settings file for the current environment must exist, because optional is false;
        // reloadOnChange is what fires the change callback below.
        var currentEnvironment = Helpers.GetServiceEnvironment();
        var configuration = new ConfigurationBuilder().SetBasePath(Settings.ExePath)
                                                .AddJsonFile($"appsettings.{currentEnvironment}.json", optional: false, reloadOnChange: true).Build();

        string _settingPath = Settings.ProgramDataPath;
        int _maxLogCount = Settings.LogCount;
        bool _reuseLogs = Settings.ReuseLogs;

        // In Development, settings and logs live under the working directory and use the debug log
        // count and reuse flag.
        if (currentEnvironment == "Development")
        {
            _settingPath = Environment.CurrentDirectory;
            _maxLogCount = Settings.LogCountDebug;
            _reuseLogs = Settings.ReuseLogsDebug;
        }

        var builder = WebApplication.CreateBuilder(args);

        builder.Host.UseWindowsService();
        builder.WebHost.UseConfiguration(configuration);

        string stdPath = Path.Combine(_settingPath, Settings.DataFolderBase);
        SerilogSettings.AddFileLogger(stdPath, "StdLogs", _maxLogCount, _reuseLogs);
        SerilogSettings.AddFileLogger(stdPath, "RawLogs", _maxLogCount, _reuseLogs, false);

        // 🔁 Watch appsettings.json for changes and hot‑reload settings
        ChangeToken.OnChange(() => configuration.GetReloadToken(), () =>
        {
            // ChangeToken.OnChange re-subscribes after each reload, and AssignSettings runs on the
            // thread pool so the callback returns at once.
            var updatedSection = configuration.GetSection("SvcSentinel_Settings");
            Task.Run(() => Helpers.AssignSettings(updatedSection));
        });

        var services = builder.Services;

        // Redirects may not drop from HTTPS to HTTP but do keep the Authorization header;
        // AllowAnyHttpStatus stops non-success responses from throwing, so callers must check the
        // status themselves.
        services.AddFlurlClient(settings =>
        {
            settings.Settings.Redirects.AllowSecureToInsecure   = false;
            settings.Settings.Redirects.ForwardAuthorizationHeader = true;
            settings.AllowAnyHttpStatus();
        });

        // Every NotificationCentral call carries the current license token.
        services.AddNotificationCentralClient(o =>
        {
            // SVCSENTINEL_NOTIFICATIONCENTRAL_URL points it elsewhere, as SVCSENTINEL_RELAY_URL does the relay.
            var centralUrl = Environment.GetEnvironmentVariable("SVCSENTINEL_NOTIFICATIONCENTRAL_URL")?.Trim();
            // The override applies only when it is non-empty and SvcSentinelRelay.IsAcceptable
            // accepts it; otherwise the built-in endpoint is used.
            o.BaseUrl = !string.IsNullOrEmpty(centralUrl) && SvcSentinelRelay.IsAcceptable(centralUrl) ? centralUrl : "https://api.vendor.example/notificationcentral";
            // The method is passed, not its value, so each call gets the token that Licensing
            // re-reads at most every five minutes.
            o.LicenseToken = Licensing.CurrentToken;
        });
        services.AddNotificationCentralRelay(SvcSentinelRelay.OutboxPath(Settings.ProgramDataPath),
            o => SvcSentinelRelay.Tune(o, Environment.GetEnvironmentVariable));
        services.AddSingleton<AlertOutboxMonitor>(sp => new AlertOutboxMonitor(() =>
            sp.GetService<IRelayStatusSource>()?.GetStatus()));

        services.AddSingleton(sp => DestinationPresence.For(
            sp.GetRequiredService<NotificationCentralClient>(),
            () => AlertHost.MachineFqdn));

        services.AddSingleton<NotificationsLocalService>(sp => new NotificationsLocalService(
            sp.GetRequiredService<NotificationCentralClient>(),
            Licensing.CurrentToken,
            () => Settings.NotificationsEnabled,
            null,
            sp.GetRequiredService<DestinationPresence>(),
            sp.GetRequiredService<AlertOutboxMonitor>()));

        services.AddAlertDispatcher();

        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen();

        // Memory storage keeps no jobs across restarts, so the recurring schedule is registered
        // again on every start.
        services.AddHangfire(x => x
                .UseMemoryStorage()
                .UseHeartbeatPage(TimeSpan.FromSeconds(10)));
        services.AddHangfireServer(options =>
        {
            options.WorkerCount = 10;
            options.SchedulePollingInterval = TimeSpan.FromSeconds(10);
        });

        var app = builder.Build();

        app.UseSwagger();
        app.UseRouting();

        // License gate: validate the stored license or start the free trial before
        // any monitoring begins, then sync the managed services. Monitoring stays
        // off until a license or trial is active.
        Settings.MonitoringAllowed = Licensing.MonitoringAllowed;
        // A failed gate is only logged and startup continues; monitoring stays blocked through
        // MonitoringAllowed, which retries licensing in the background at most every 15 minutes.
        try
        {
            if (await Licensing.EnsureLicensedAsync())
                Log.Information("License checked - {Status}. Starting SvcSentinel.", Licensing.StatusText());
            await Helpers.SyncServicesManaged();
        }
        catch (Exception ex) { Log.Error(ex, "License startup gate failed"); }

        app.UseSwaggerUI();

        app.MapGet("/api/license",
            () => Results.Ok(Licensing.Snapshot()));

        // A blank key gets a 400 before any licensing call; the key is trimmed, and a null email
        // becomes empty inside ActivateAsync.
        app.MapPost("/api/license/activate",
            async (LicenseActivateRequest req) =>
            {
                if (string.IsNullOrWhiteSpace(req.LicenseKey))
                    return Results.BadRequest(new { error = "LicenseKey is required." });
                var (ok, error) = await Licensing.ActivateAsync(req.LicenseKey.Trim(), req.Email);
                return ok ? Results.Ok(Licensing.Snapshot()) : Results.BadRequest(new { error });
            });

        app.MapPost("/api/license/import",
            async (LicenseImportRequest req) =>
            {
                // The text is written to a temporary file and imported; the file is deleted and
                // the license refreshed even on failure, and exceptions come back as the error.
                if (string.IsNullOrWhiteSpace(req.Content))
                    return Results.BadRequest(new { error = "The license file is empty." });
                var (ok, error) = await Licensing.ImportLicenseAsync(req.Content);
                return ok ? Results.Ok(Licensing.Snapshot()) : Results.BadRequest(new { error });
            });

        app.MapPost("/api/license/trial",
            async (LicenseTrialRequest req) =>
            {
                // req?.Email covers a missing body; a blank email is refused with a message before
                // any trial request.
                var (ok, error) = await Licensing.StartTrialAsync(req?.Email);
                return ok ? Results.Ok(Licensing.Snapshot()) : Results.BadRequest(new { error });
            });

        app.MapNotificationsApi();

        // Because IsReadOnlyFunc returns false, dashboard users can trigger and delete jobs, not
        // only view them.
        app.UseHangfireDashboard(options: new DashboardOptions
        {
            IsReadOnlyFunc = _ => false
        });

        // Waiting for ApplicationStarted means the Hangfire server is running when SetBaseSchedule
        // registers its 20-minute job and triggers it once.
        app.Lifetime.ApplicationStarted.Register(() => JobSetUp.SetBaseSchedule());

        app.Run();
    }
}
