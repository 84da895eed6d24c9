/*
 * Registers the watchdog check as a Hangfire recurring job on local time and fires it once at
 * once.
 */
using System.Linq.Expressions;
using Hangfire;

namespace SvcSentinel_UI;

internal static class JobSetUp
{
	private const string Every30Seconds = "*/30 * * * * *";

	internal static void SetSchedule()
	{
		var watchdogCall = Expression.Lambda<Action>(
			Expression.Call(null, typeof(Jobs.ServiceWatchdog).GetMethod(nameof(Jobs.ServiceWatchdog.CheckAndEnsureRunning))!));
		RecurringJob.AddOrUpdate("SvcSentinel-Watchdog", watchdogCall, Every30Seconds,
			new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });

		// This makes the first check run immediately instead of waiting for the next 30-second
		// slot.
		RecurringJob.TriggerJob("SvcSentinel-Watchdog");
	}
}
