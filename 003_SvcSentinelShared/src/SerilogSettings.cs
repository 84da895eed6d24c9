using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Serilog;
using Serilog.Core;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// The one place where the service's Serilog is configured: every file log added here joins
    /// Log.Logger, which also carries the AutoTicket error reports of an install that has a key.
    /// </summary>
    public static class SerilogSettings
    {
        private static readonly List<Logger> _fileLoggers = new();

        /// <summary>
        /// Adds the daily file log {folder}/{name}-yyyyMMdd.log, keeping maxCount files; reuse lets
        /// other processes write to the same file. With followLevelSwitch the log follows
        /// Settings.LogLevelSwitch, otherwise it takes every event.
        /// </summary>
        public static void AddFileLogger(string folder, string name, int maxCount, bool reuse, bool followLevelSwitch = true)
        {
            Directory.CreateDirectory(folder);
            var file = new LoggerConfiguration();
            if (followLevelSwitch) file.MinimumLevel.ControlledBy(Settings.LogLevelSwitch);
            else file.MinimumLevel.Verbose();

            lock (_fileLoggers)
            {
                _fileLoggers.Add(file.WriteTo.File(Path.Combine(folder, name + "-.log"), rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: maxCount, shared: reuse).CreateLogger());

                var entry = Assembly.GetEntryAssembly()?.GetName();
                var root = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration().MinimumLevel.Verbose(),
                    entry?.Name ?? "SvcSentinel", entry?.Version?.ToString() ?? string.Empty);
                foreach (var logger in _fileLoggers)
                    root.WriteTo.Logger(logger);
                Log.Logger = root.CreateLogger();
            }
        }
    }
}
