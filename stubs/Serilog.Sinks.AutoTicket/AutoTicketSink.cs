// Stand-in for Serilog.Sinks.AutoTicket: the error-report service can't be had here, so the sink
// writes every event it receives, with its options, to a local file
// (SVCSENTINEL_AUTOTICKET_FILE, default autoticket.log under the temp folder).
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public bool IncludeProperties { get; set; } = true;
}

public static class AutoTicketSinkExtensions
{
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration sinkConfiguration, string key,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Error)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return sinkConfiguration.Sink(new AutoTicketSink(options), restrictedToMinimumLevel);
    }
}

internal sealed class AutoTicketSink(AutoTicketSinkOptions options) : ILogEventSink
{
    private static readonly object Gate = new();

    public static string FilePath => System.Environment.GetEnvironmentVariable("SVCSENTINEL_AUTOTICKET_FILE")
        ?? Path.Combine(Path.GetTempPath(), "autoticket.log");

    public void Emit(LogEvent logEvent)
    {
        var line = $"{logEvent.Timestamp:o} [{logEvent.Level}] {options.AppName} {options.AppVersion} ({options.Environment}): {logEvent.RenderMessage()}";
        if (logEvent.Exception is not null) line += " | " + logEvent.Exception.GetType().FullName + ": " + logEvent.Exception.Message;
        if (options.IncludeProperties)
            line += " | " + string.Join(", ", logEvent.Properties.Select(p => p.Key + "=" + p.Value));
        lock (Gate) File.AppendAllText(FilePath, line + System.Environment.NewLine);
    }
}
