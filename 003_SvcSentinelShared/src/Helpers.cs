using Microsoft.Extensions.Configuration;
using NCrontab;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Net.Http;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// Static entry points for the watchdog: loading settings, the service pass, the application
    /// pass, and persisting scheduled-restart times.
    /// </summary>
    internal static class Helpers
    {
        #region Settings Assignment
        /// <summary>
        /// Applies a configuration section onto the static Settings. Keys that are absent or blank
        /// leave the current values in place; the service and application lists are always
        /// replaced.
        /// </summary>
        public static async Task AssignSettings(IConfigurationSection s)
        {
            await Task.Delay(500);

            var logLevel = s["LogLevel"];
            if (!string.IsNullOrWhiteSpace(logLevel))
            {
                // Blank LogLevel leaves the current level untouched, but a non-blank unknown name
                // falls back to Error rather than keeping the old level.
                if (Enum.TryParse(logLevel, ignoreCase: true, out Serilog.Events.LogEventLevel lvl))
                {
                    Settings.LogLevel = logLevel;
                    Settings.LogLevelSwitch.MinimumLevel = lvl;
                }
                else
                {
                    Settings.LogLevel = "Error";
                    Settings.LogLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Error;
                }
            }

            // License settings
            var licenseKey = s["LicenseKey"];
            // A blank key is ignored, so it never clears a previously loaded licence.
            if (!string.IsNullOrWhiteSpace(licenseKey)) Settings.LicenseKey = licenseKey;

            var licenseEmail = s["LicenseEmail"];
            if (!string.IsNullOrWhiteSpace(licenseEmail)) Settings.LicenseEmail = licenseEmail;

            // Master notification switch
            Settings.NotificationsEnabled =
                !bool.TryParse(s.GetSection("Notifications")["Enabled"], out var notificationsEnabled) || notificationsEnabled;

            // Infrastructure
            var infra = s.GetSection("Infrastructure").Get<Infrastructure>();
            // Get returns null when the section is absent, so a missing section keeps the current
            // Infrastructure instead of nulling it.
            if (infra != null)
                Settings.Infrastructure = infra;

            // SMTP
            var smtpCfg = s.GetSection("SmtpSettings").Get<SmtpSettings>();
            if (smtpCfg != null)
                Settings.SmtpConfig = smtpCfg;

            // Monitored services
            var svcs = s.GetSection("MonitoredServices").Get<List<MonitoredService>>() ?? new();

            // An in-memory LastAutoRestart newer than the file's is carried over, so a restart whose
            // save failed does not fire again for the same slot.
            foreach (var existing in Settings.MonitoredServices)
            {
                var svc = svcs.FirstOrDefault(n => n.Name == existing.Name);
                if (svc != null && existing.LastAutoRestart > (svc.LastAutoRestart ?? DateTime.MinValue))
                    svc.LastAutoRestart = existing.LastAutoRestart;
            }

            // Replacing the list means an empty or missing section stops monitoring every service.
            Settings.MonitoredServices = svcs;

            // Monitored applications
            var apps = s.GetSection("MonitoredApplications").Get<List<MonitoredApplication>>() ?? new();

            foreach (var existing in Settings.MonitoredApplications)
            {
                var app = apps.FirstOrDefault(n => n.Name == existing.Name);
            }

            Settings.MonitoredApplications = apps;
        }
        #endregion

        #region Service Environment
        /// <summary>
        /// The hosting environment's name: Production unless ASPNETCORE_ENVIRONMENT or
        /// DOTNET_ENVIRONMENT names another.
        /// </summary>
        public static string GetServiceEnvironment()
        {
            var name = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (string.IsNullOrWhiteSpace(name))
                name = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            return string.IsNullOrWhiteSpace(name) ? "Production" : name!;
        }
        #endregion

#if NET
        #region Sync Services Managed
        /// <summary>
        /// Sync the managed services: applies the "SvcSentinel_Settings" section of the file the
        /// tray editor saves (Settings.ConfigFilePath) now, and again on every save.
        /// </summary>
        public static Task SyncServicesManaged()
        {
            var folder = Directory.CreateDirectory(Path.GetDirectoryName(Settings.ConfigFilePath)!).FullName;
            var configuration = new ConfigurationBuilder().SetBasePath(folder)
                .AddJsonFile(Path.GetFileName(Settings.ConfigFilePath), optional: true, reloadOnChange: true).Build();
            Microsoft.Extensions.Primitives.ChangeToken.OnChange(() => configuration.GetReloadToken(),
                () => Task.Run(() => AssignSettings(configuration.GetSection("SvcSentinel_Settings"))));
            return AssignSettings(configuration.GetSection("SvcSentinel_Settings"));
        }
        #endregion

        #region Check Services
        /// <summary>
        /// Service check pass.
        /// Services with neither MonitoringActive nor AutoRestart, and paused services,
        /// are skipped. With MonitoringActive=true, a service that is neither RUNNING nor
        /// START_PENDING is started and awaited for up to 30 seconds. Otherwise, RUNNING
        /// services with AutoRestart=true get the scheduled restart check (stop, then start).
        /// Service checks run in parallel (bounded) so one slow service does not
        /// delay checks of the others. Applications are checked afterwards.
        /// </summary>
        public static async Task CheckServices() 
        {
            // Gate for the whole pass. When monitoring is not allowed, the application check is
            // skipped as well.
            if (!Settings.MonitoringAllowed()) return;

            // Twice the core count, kept between 2 and 10. For example, 4 cores give 8 and 16
            // cores give 10, so a slow service cannot hold up the rest.
            var maxParallel = Math.Clamp(Environment.ProcessorCount * 2, 2, 10);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxParallel };

            await Parallel.ForEachAsync(Settings.MonitoredServices, parallelOptions, async (service, ct) =>
            {
                // A service that has neither flag set is ignored entirely, including its status
                // read.
                if (!service.MonitoringActive && !service.AutoRestart) return;
                if (PauseManager.IsServicePaused(service.Name)) return;

                try
                {
                    // Refresh makes Status read the live state instead of a cached value.
                    using var sc = new ServiceController(service.Name);
                    sc.Refresh();

                    var status = sc.Status;

                    // Clear the single-shot restart-failure latch once the target is reached.
                    if (status == ServiceControllerStatus.Running)
                        Alerts.RestartFailures.RunningAsync(service);

                    // StartPending is excluded so a service that is already starting is not
                    // started a second time. Keep-alive takes priority over a scheduled restart.
                    if (service.MonitoringActive &&
                        status != ServiceControllerStatus.Running &&
                        status != ServiceControllerStatus.StartPending)
                    {
                        try
                        {
                            sc.Start();
                            // WaitForStatus blocks, so it runs on the pool. A timeout after 30
                            // seconds throws and is reported as a failure.
                            await Task.Run(() =>
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)),
                                ct);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            Alerts.RestartFailures.FailedAsync(service, "keep-alive start", ex);
                            // Rethrown so the restart is not counted as successful; the outer
                            // catch logs it.
                            throw;
                        }

                        // Reached only after Running was confirmed.
                        Alerts.RestartFailures.RunningAsync(service);

                        if (service.NotifyOnRestart)
                            Alerts.Publish(AlertEvents.ServiceRestarted(service));
                    }
                    else if (service.AutoRestart &&
                             status == ServiceControllerStatus.Running &&
                             ShouldScheduledRestart(service))
                    {
                        try
                        {
                            // Stop and start run in sequence, each with a 30 s wait. A failure in
                            // either half leaves LastAutoRestart unchanged, so the restart is
                            // retried on the next pass.
                            sc.Stop();
                            await Task.Run(() =>
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)),
                                ct);
                            sc.Start();
                            await Task.Run(() =>
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)),
                                ct);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            Alerts.RestartFailures.FailedAsync(service, "scheduled restart", ex);
                            throw;
                        }

                        // Set before saving so that, even if persistence fails, this session does
                        // not fire the same slot again.
                        service.LastAutoRestart = DateTime.Now;
                        await SaveLastRestartAsync(service);

                        if (service.NotifyOnRestart)
                            Alerts.Publish(AlertEvents.ServiceScheduledRestart(service, service.LastAutoRestart.Value.ToUniversalTime()));
                    }
                }
                catch (OperationCanceledException) { /* stopping — nothing to do */ }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while checking service status for {ServiceName}", service.Name);
                }
            });

            // Applications are checked only after all service checks have finished.
            await CheckApplications();
        }
        #endregion

        #region Check Applications
        /// <summary>
        /// Monitored application check pass.
        /// If the app is not running, request its relaunch from the configured
        /// interface HOST/PORT through its /api/launch endpoint instead of
        /// launching it directly.
        /// Matching uses the executable's file name without extension.
        /// Checks run in parallel (bounded).
        /// </summary>
        private static async Task CheckApplications()
        {
            // With no applications there is no interface URL to build.
            if (Settings.MonitoredApplications.Count == 0)
                return;

            var host = Settings.Infrastructure.SvsSentinelInterface_IP;
            var port = Settings.Infrastructure.SvsSentinelInterface_Port;
            // The relaunch is requested from the interface process, not started from here.
            var url  = $"http://{host}:{port}/api/launch";

            var maxParallel = Math.Clamp(Environment.ProcessorCount * 2, 2, 10);
            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = maxParallel };

            await Parallel.ForEachAsync(Settings.MonitoredApplications, parallelOptions, async (app, ct) =>
            {
                // Unlike services, applications have no AutoRestart path; MonitoringActive alone
                // decides.
                if (!app.MonitoringActive || string.IsNullOrWhiteSpace(app.Path))
                    return;

                if (PauseManager.IsApplicationPaused(app.Name))
                    return;

                // Matching is by process name, so any process with the same executable name,
                // including one started from another folder, counts as running.
                var runningProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.Path));

                if (runningProcesses.Length != 0)
                    return; // process with this name is running — assume OK

                try
                {
                    var body = new StringContent(
                        JsonConvert.SerializeObject(new { Path = app.Path }),
                        Encoding.UTF8,
                        "application/json");

                    // An error status throws, so only an accepted launch counts as relaunched and
                    // triggers the notification.
                    using var response = await _launchClient.PostAsync(url, body, ct);
                    response.EnsureSuccessStatusCode();

                    if (app.NotifyOnStop)
                        Alerts.Publish(AlertEvents.AppRelaunched(app));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to request launch of {AppName} ({Path})", app.Name, app.Path);
                }
            });
        }
        #endregion

        #region Private Methods
        private static readonly SemaphoreSlim _configLock = new(1, 1);
        /// <summary>
        /// One shared client for every request, with a 5 s timeout per launch request.
        /// </summary>
        private static readonly HttpClient _launchClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// True when the restart slot due today has been reached and has not yet fired. Parse
        /// errors return false, so a malformed schedule never restarts the service.
        /// </summary>
        internal static bool ShouldScheduledRestart(MonitoredService svc)
        {
            if (string.IsNullOrWhiteSpace(svc.RestartTime))
                return false;

            var now = DateTime.Now;

            // Fast path: plain "HH:mm[:ss]" → once-per-day at that time.
            if (TimeSpan.TryParse(svc.RestartTime, out TimeSpan dailyTime))
            {
                // For example, a RestartTime of 03:30 gives today 03:30. Any check at or after
                // that time fires once, even hours late.
                var dailyTarget = now.Date + dailyTime;
                if (now < dailyTarget)
                    return false; // too early

                if (svc.LastAutoRestart.HasValue &&
                    svc.LastAutoRestart.Value >= dailyTarget)
                    return false; // already fired for this target

                return true;
            }

            // Cron expression (5 or 6 fields); normalize "?" → "*" and drop a
            // trailing 7th (year) field to keep NCrontab happy.
            try
            {
                // For example, "0 0 3 ? * * 2030" becomes "0 0 3 * * *", six fields with seconds.
                // A 5-field expression is parsed without seconds.
                var cron = svc.RestartTime.Trim().Replace("?", "*");
                var parts = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 7)
                    cron = string.Join(" ", parts.Take(6));

                bool includingSeconds = cron.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 6;
                var schedule = NCrontab.CrontabSchedule.Parse(cron,
                    new CrontabSchedule.ParseOptions { IncludingSeconds = includingSeconds });

                // The first occurrence of today is the one that may have come due.
                var dueAt = schedule.GetNextOccurrence(now.Date.AddSeconds(-1));
                // Only the first slot of the day is considered, so an expression with several
                // slots a day restarts at most once per day.
                if (dueAt.Date != now.Date)
                    return false; // no occurrence today
                if (now < dueAt)
                    return false; // too early

                if (svc.LastAutoRestart.HasValue &&
                    svc.LastAutoRestart.Value >= dueAt)
                    return false; // already fired for this slot

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Save LastAutoRestart for a single service back to the settings file.
        /// </summary>
        private static async Task SaveLastRestartAsync(MonitoredService svc)
        {
            // Serialises the read-modify-write of the config file across the parallel service
            // checks so that concurrent saves do not overwrite each other.
            await _configLock.WaitAsync();
            try
            {
                var json = JObject.Parse(await File.ReadAllTextAsync(Settings.ConfigFilePath));

                // A layout without the expected array leaves the file untouched.
                if (json["SvcSentinel_Settings"]?["MonitoredServices"] is not JArray arr)
                    return;

                foreach (var item in arr)
                {
                    if (item is JObject obj && obj["Name"]?.ToString() == svc.Name)
                    {
                        // Round-trip ("o") format, so the local time and its offset read back
                        // exactly. Only the first entry with a matching name is updated.
                        obj["LastAutoRestart"] = svc.LastAutoRestart?.ToString("o");
                        break;
                    }
                }

                await File.WriteAllTextAsync(Settings.ConfigFilePath, json.ToString(Formatting.Indented));
            }
            catch
            {
                // Swallow — LastAutoRestart is best-effort persistence; the in-memory
                // value still prevents a double-fire within this session.
            }
            finally
            {
                _configLock.Release();
            }
        }
        #endregion
#endif
    }
}
