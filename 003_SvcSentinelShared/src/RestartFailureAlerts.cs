using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// De-duplicates restart-failure alerts PER SERVICE. Rules: the first failure dispatches one
    /// Error alert; further failures are swallowed; the first report of the service running
    /// afterwards dispatches a single recovery notice; another failure notifies afresh.
    /// </summary>
    public sealed class RestartFailureAlerts
    {
        private readonly AlertDispatcher _dispatcher;
        /// <summary>
        /// Used as a concurrent set; the byte value is ignored. Keys compare case-insensitively, so
        /// "spooler" and "Spooler" share one episode.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _open = new(StringComparer.OrdinalIgnoreCase);

        public RestartFailureAlerts(AlertDispatcher dispatcher)
            => _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        /// <summary>True while a failure episode is open for <paramref name="serviceName"/>.</summary>
        public bool IsOpen(string serviceName) => _open.ContainsKey(serviceName ?? string.Empty);

        /// <summary>A restart of <paramref name="svc"/> failed; notifies only for the FIRST failure of the episode.</summary>
        public Task FailedAsync(MonitoredService svc, string action, Exception error)
        {
            // TryAdd is atomic, so when two threads fail at once only one sends the alert. A null
            // name maps to the empty key, so all nameless services share one episode.
            if (!_open.TryAdd(svc.Name ?? string.Empty, 0))
                return Task.CompletedTask; // already notified for this episode — don't re-mail on every poll

            // The episode stays open even if delivery fails; later failures stay silent until
            // RunningAsync closes it.
            return _dispatcher.DispatchAsync(AlertEvents.ServiceRestartFailed(svc, action, error));
        }

        /// <summary>The service is running (again); closes the episode with one recovery notice when one was open.</summary>
        public Task RunningAsync(MonitoredService svc)
        {
            // Running with no open episode is the normal case and sends nothing; TryRemove ensures
            // only one caller sends the recovery notice.
            if (!_open.TryRemove(svc.Name ?? string.Empty, out _))
                return Task.CompletedTask;

            return _dispatcher.DispatchAsync(AlertEvents.ServiceRestartRecovered(svc));
        }
    }
}
