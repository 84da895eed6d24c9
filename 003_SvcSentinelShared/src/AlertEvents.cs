/*
 * Builds the single canonical AlertEvent for each kind of event, so the dispatcher and every
 * channel start from the same record. Each factory stamps Scope with the machine's FQDN and a
 * DedupKey of that host plus the service or application name, and defaults the time to now.
 * Restart failure and recovery share one event type and key, and differ only by severity and the
 * Resolved flag. EmailAlertChannel reads Facts back by name ("Service", "Service name",
 * "Application", "Path", "License status"), so renaming a fact here changes what the e-mail shows.
 */
using System;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// Factory methods assembling the canonical <see cref="AlertEvent"/> for each event type,
    /// so every channel states the same concrete facts.
    /// </summary>
    public static class AlertEvents
    {
        /// <summary>Product name for non-service alerts.</summary>
        public const string ProductName = "SvcSentinel";

        /// <summary>A monitored service was seen stopped and has just been restarted.</summary>
        public static AlertEvent ServiceRestarted(MonitoredService svc, DateTime? occurredUtc = null)
        {
            // One timestamp feeds both the local-time wording in Text and OccurredUtc, so they
            // always describe the same moment; pass a UTC value, since ToLocalTime converts it for
            // display.
            var when = occurredUtc ?? DateTime.UtcNow;
            // Warning rather than Error: the restart succeeded, so this reports a recovered fault.
            return new AlertEvent
            {
                EventType = AlertEventTypes.ServiceRestarted,
                Severity = AlertSeverity.Warning,
                Title = $"Service '{Label(svc)}' restarted",
                Text = $"The Windows service '{svc.DisplayName}' ({svc.Name}) was found stopped and was automatically restarted at {when.ToLocalTime():yyyy-MM-dd HH:mm:ss}.",
                Scope = AlertHost.MachineFqdn,
                DedupKey = AlertHost.DedupKey(svc.Name),
                OccurredUtc = when,
                Facts = ServiceFacts(svc)
            };
        }

        /// <summary>A monitored service's configured daily restart just ran (routine maintenance, not a failure).</summary>
        public static AlertEvent ServiceScheduledRestart(MonitoredService svc, DateTime? occurredUtc = null)
        {
            // Same timestamp rule as ServiceRestarted; only the event type, Info severity and
            // wording differ.
            var when = occurredUtc ?? DateTime.UtcNow;
            return new AlertEvent
            {
                EventType = AlertEventTypes.ServiceScheduledRestart,
                Severity = AlertSeverity.Info,
                Title = $"Service '{Label(svc)}' scheduled restart",
                Text = $"The Windows service '{svc.DisplayName}' ({svc.Name}) was automatically restarted on schedule at {when.ToLocalTime():yyyy-MM-dd HH:mm:ss}.",
                Scope = AlertHost.MachineFqdn,
                DedupKey = AlertHost.DedupKey(svc.Name),
                OccurredUtc = when,
                Facts = ServiceFacts(svc)
            };
        }

        /// <summary>
        /// A service could not be restarted. Callers de-dupe via <see cref="RestartFailureAlerts"/>
        /// (notify on the FIRST failure, not on every poll) and close the episode with
        /// <see cref="ServiceRestartRecovered"/>.
        /// </summary>
        public static AlertEvent ServiceRestartFailed(MonitoredService svc, string action, Exception error, DateTime? occurredUtc = null)
        {
            // This is normally reached through RestartFailureAlerts, which calls it only for the
            // first failure of an episode.
            var when = occurredUtc ?? DateTime.UtcNow;
            // A null error still gives a readable message, and the same detail string goes into
            // both Text and the "Error" fact.
            var detail = error?.Message ?? "unknown error";
            // Facts are built inline because this alert also carries the action and error, and its
            // "Service" fact uses Label rather than DisplayName.
            return new AlertEvent
            {
                EventType = AlertEventTypes.ServiceRestartFailed,
                Severity = AlertSeverity.Error,
                Title = $"Service '{Label(svc)}' could not be restarted",
                Text = $"SvcSentinel could not restart the Windows service '{Label(svc)}' ({svc.Name}) ({action}) at {when.ToLocalTime():yyyy-MM-dd HH:mm:ss}: {detail}",
                Scope = AlertHost.MachineFqdn,
                DedupKey = AlertHost.DedupKey(svc.Name),
                OccurredUtc = when,
                Facts = new[] { new AlertFact("Service", Label(svc)), new AlertFact("Service name", svc.Name), new AlertFact("Action", action ?? string.Empty), new AlertFact("Error", detail) }
            };
        }

        /// <summary>The failure episode for this service is over — it is running again.</summary>
        public static AlertEvent ServiceRestartRecovered(MonitoredService svc, DateTime? occurredUtc = null)
        {
            // Paired with ServiceRestartFailed: the same event type and DedupKey let a recovery be
            // matched to the failure it closes.
            var when = occurredUtc ?? DateTime.UtcNow;
            // Resolved = true makes EmailAlertChannel.TryBuildMessage return false, so this notice
            // reaches channels other than e-mail only.
            return new AlertEvent
            {
                EventType = AlertEventTypes.ServiceRestartFailed,
                Severity = AlertSeverity.Success,
                Resolved = true,
                Title = $"Service '{Label(svc)}' is running again",
                Text = $"The Windows service '{Label(svc)}' ({svc.Name}) was seen running at {when.ToLocalTime():yyyy-MM-dd HH:mm:ss}.",
                Scope = AlertHost.MachineFqdn,
                DedupKey = AlertHost.DedupKey(svc.Name),
                OccurredUtc = when,
                Facts = ServiceFacts(svc)
            };
        }

        /// <summary>A monitored application was found stopped and has just been relaunched.</summary>
        public static AlertEvent AppRelaunched(MonitoredApplication app, DateTime? occurredUtc = null)
        {
            // The DedupKey uses app.Name, so it is keyed the same way as services, by host plus
            // name.
            var when = occurredUtc ?? DateTime.UtcNow;
            // The "\nPath:" line in Text mirrors the body EmailAlertChannel builds from the
            // "Application" and "Path" facts.
            return new AlertEvent
            {
                EventType = AlertEventTypes.AppRelaunched,
                Severity = AlertSeverity.Warning,
                Title = $"Application '{app.Name}' relaunched",
                Text = $"The application '{app.Name}' was found stopped and was automatically relaunched at {when.ToLocalTime():yyyy-MM-dd HH:mm:ss}.\nPath: {app.Path}",
                Scope = AlertHost.MachineFqdn,
                DedupKey = AlertHost.DedupKey(app.Name),
                OccurredUtc = when,
                Facts = new[] { new AlertFact("Application", app.Name), new AlertFact("Path", app.Path) }
            };
        }

        /// <summary>License is no longer valid; monitoring is suspended.</summary>
        public static AlertEvent LicenseInvalid(string statusText, DateTime? occurredUtc = null) => new()
        {
            EventType = AlertEventTypes.LicenseInvalid,
            Severity = AlertSeverity.Error,
            Title = "SvcSentinel license invalid",
            Text = LicenseInvalidMessage(statusText),
            Scope = AlertHost.MachineFqdn,
            DedupKey = AlertHost.DedupKey(ProductName),
            OccurredUtc = occurredUtc ?? DateTime.UtcNow,
            Facts = new[] { new AlertFact("License status", statusText ?? string.Empty) }
        };

        /// <summary>Phrasing for license alerts.</summary>
        public static string LicenseInvalidMessage(string statusText)
            => $"SvcSentinel is not licensed — monitoring is suspended. {statusText}";

        /// <summary>
        /// Uses DisplayName as stored; e.g. DisplayName "Print Spooler", Name "Spooler" gives
        /// Service = "Print Spooler" and Service name = "Spooler".
        /// </summary>
        private static AlertFact[] ServiceFacts(MonitoredService svc)
            => new[] { new AlertFact("Service", svc.DisplayName), new AlertFact("Service name", svc.Name) };

        /// <summary>
        /// Falls back to the service name when DisplayName is blank or whitespace; e.g. DisplayName
        /// "  ", Name "Spooler" gives "Spooler".
        /// </summary>
        private static string Label(MonitoredService svc)
            => string.IsNullOrWhiteSpace(svc.DisplayName) ? svc.Name : svc.DisplayName;
    }
}
