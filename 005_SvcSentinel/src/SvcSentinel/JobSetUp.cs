using Hangfire;
using Serilog;
using SvcSentinel.Shared;

namespace SvcSentinel;

internal static class JobSetUp
{
    /// <summary>
    /// Registers a job that re-registers the other jobs every 20 minutes. It is then triggered once
    /// so they exist right after startup instead of at the next 20-minute mark.
    /// </summary>
    public static void SetBaseSchedule()
    {
        // Set base every 20 mins.
        RecurringJob.AddOrUpdate("SetBaseSchedule", () => ResetSchedule(), "*/20 * * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });

        // Set intial timer
        RecurringJob.TriggerJob("SetBaseSchedule");
    }

    /// <summary>
    /// Registers the recurring service check and license check jobs.
    /// </summary>
    /// <returns></returns>
    public static Task ResetSchedule()
    {
        // Test for services running every 30 secs.
        RecurringJob.AddOrUpdate("CheckServices", () => Helpers.CheckServices(), "*/30 * * * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });

        // License verification every 12 hours — revokes access if the license/trial lapses.
        RecurringJob.AddOrUpdate<LicenseCheckJob>("LicenseCheck", x => x.RunAsync(), "0 */12 * * *",
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
        return Task.CompletedTask;
    }
}

internal sealed class LicenseCheckJob
{
    public async Task RunAsync()
    {
        // While unlicensed, this logs and dispatches the alert on every run, i.e. every 12 hours.
        var ok = await Licensing.EnsureLicensedAsync();
        if (!ok)
        {
            var evt = AlertEvents.LicenseInvalid(Licensing.StatusText());
            AutoTicketLogging.NoErrorReport.Fatal(evt.Text);
            await Shared.Alerts.Dispatcher.DispatchAsync(evt);
            return;
        }
        Log.Information("License checked — {Status}.", Licensing.StatusText());
    }
}
