using System.Collections.Concurrent;
using System.ComponentModel;
using System.ServiceProcess;
using Serilog;

namespace SvcSentinel_UI.Jobs
{
    /// <summary>
    /// Detect whether the monitored Windows service process is running and, if not,
    /// ask the Service Control Manager to start it.
    /// </summary>
    internal static class ServiceWatchdog
    {
        /// <summary>
        /// The name passed to the Service Control Manager. It must match the installed service
        /// name, not its display name.
        /// </summary>
        internal const string ServiceName = "SvcSentinel";

        // Per-service throttle that prevents the watchdog from hammering the
        // Service Control Manager when the target service refuses to come up
        // (faulted, missing dependencies, etc.).
        private static readonly ConcurrentDictionary<string, DateTime> _lastStartAttemptUtc = new();

        // Minimum time between two start attempts for the same service.
        private static readonly TimeSpan DefaultRestartThrottle = TimeSpan.FromMinutes(1);

        // How long we wait for the SCM to report Running after issuing Start().
        // If the service has not reached Running within this period we move on.
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        public static void CheckAndEnsureRunning()
        {
            try
            {
                using var serviceController = new ServiceController(ServiceName);

                // Loads the current status from the Service Control Manager, so the checks below
                // use the state as of this call.
                serviceController.Refresh();

                // Already running or starting: nothing to do.
                if (serviceController.Status == ServiceControllerStatus.Running ||
                    serviceController.Status == ServiceControllerStatus.StartPending)
                {
                    return;
                }

                // The first check for a service stores DateTime.MinValue, so the gap to now is far
                // beyond the throttle and the first start is never skipped.
                var lastAttemptUtc = _lastStartAttemptUtc.GetOrAdd(ServiceName, DateTime.MinValue);
                var now = DateTime.UtcNow;

                // Skip if a recent attempt is still within the throttle window.
                if (now - lastAttemptUtc < DefaultRestartThrottle)
                {
                    Log.Warning("Skipping start for service {Service} because last attempt was at {LastAttempt} UTC.",
                        ServiceName, lastAttemptUtc);
                    return;
                }

                // Record the attempt time BEFORE Start() so a start that throws
                // still leaves the throttle armed.
                _lastStartAttemptUtc[ServiceName] = now;
                Log.Information("Attempting to start service {Service}", ServiceName);

                // Reached from every status other than Running and StartPending, including Paused
                // and StopPending, as long as the throttle window has passed.
                serviceController.Start();

                try
                {
                    // Blocks the calling thread for up to StartTimeout, which is 30 seconds. The
                    // caller should not run this on the UI thread.
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
                    Log.Information("Service {Service} reached Running", ServiceName);
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    Log.Warning(ex, "Timed out waiting for service {Service} to reach Running within {Timeout}",
                        ServiceName, StartTimeout);
                }
            }
            catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: 1060 })
            {
                // ServiceController reports a missing service (Win32 error 1060,
                // ERROR_SERVICE_DOES_NOT_EXIST) as an InvalidOperationException,
                // so it is logged as informational rather than as an error.
                Log.Information(
                    "Service {Service} is not installed on this machine.",
                    ServiceName);
            }
            catch (InvalidOperationException ex)
            {
                // Every other refusal (disabled, paused, stopping, access denied) keeps its cause.
                Log.Error(ex, "Service {Service} could not be started", ServiceName);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error(ex, "Insufficient privileges to control service {Service}", ServiceName);
            }
            catch (Win32Exception ex)
            {
                Log.Error(ex, "Win32 error while controlling service {Service}", ServiceName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error while ensuring service {Service} is running", ServiceName);
            }
        }
    }
}
