using System.Reflection;
using Serilog;
using Serilog.Configuration;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Sinks.AutoTicket;

namespace SvcSentinel.Shared;

/// <summary>
/// AutoTicket wiring. An install whose key is set (environment variable or
/// assembly metadata) sends errors (Error and above) to its AutoTicket project.
/// Without a key, no sink is added.
/// </summary>
public static class AutoTicketLogging
{
    /// <summary>Engine environment name displayed by AutoTicket.</summary>
    public const string EnvironmentName = "customer";

    /// <summary>
    /// Set false (via the NoErrorReport logger) for an individual event that
    /// should not be reported, for example an error the user triggered.
    /// </summary>
    public const string ErrorReportProperty = "ErrorReport";

    /// <summary>Adds the error-report sink, when this install has a key.</summary>
    /// <remarks>
    /// Must never throw. The key comes from the environment variable, else from
    /// the embedded assembly metadata.
    /// </remarks>
    public static LoggerConfiguration AddAutoTicket(this LoggerConfiguration configuration,
        string appName, string appVersion)
    {
        // The whole call is wrapped so that a logging setup failure can never stop startup.
        try
        {
            return AddAutoTicket(configuration, appName, appVersion, EmbeddedKey(),
                Environment.GetEnvironmentVariable(KeyEnvironmentVariable), extraOptions: null,
                out _);
        }
        catch (Exception ex)
        {
            Report(ex);
            return configuration;
        }
    }

    internal static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration,
        string appName, string appVersion, string? embeddedKey, string? environmentKey,
        Action<AutoTicketSinkOptions>? extraOptions, out bool added)
    {
        added = false;
        try
        {
            var key = ResolveKey(embeddedKey, environmentKey);
            // A missing or malformed key means no sink is added, and added stays false.
            if (key is null) return configuration; // no key, nothing added

            // Licence events and events marked not-for-reporting are filtered out before the sink
            // sees them. Only Error and above reach it.
            configuration.WriteTo.Conditional(
                logEvent => !IsLicenceEvent(logEvent),
                sink => sink.AutoTicket(key, options =>
                {
                    options.AppName = appName;
                    options.AppVersion = appVersion;
                    options.Environment = EnvironmentName;
                    options.IncludeProperties = false;
                    // Applied last, so the caller's options can override the defaults set above.
                    extraOptions?.Invoke(options);
                },
                LogEventLevel.Error));
            added = true;
        }
        catch (Exception ex)
        {
            added = false;
            Report(ex);
            return configuration;
        }
        return configuration;
    }

    /// <summary>Log what the caller wants logged but not AutoTicket (e.g. a handled error caused by user input).</summary>
    public static ILogger NoErrorReport => Log.ForContext(ErrorReportProperty, false);

    /// <summary>
    /// Licence-trouble output is feedback to the owner, not a product fault
    /// to report. Signals: the dedicated property, the licensing
    /// sources' context names, the licence/trial message wording.
    /// </summary>
    internal static bool IsLicenceEvent(LogEvent logEvent)
    {
        // Only an explicit boolean false opts out; a true value or any other value is still
        // reported.
        if (logEvent.Properties.TryGetValue(ErrorReportProperty, out var reportProperty)
            && reportProperty is ScalarValue { Value: false })
        {
            return true;
        }

        if (logEvent.Properties.TryGetValue("SourceContext", out var context)
            && context is ScalarValue { Value: string name }
            && name.Contains("Licens", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var text = logEvent.MessageTemplate.Text;
        foreach (var prefix in LicenceMessageStarts)
        {
            // Ordinal and case-sensitive, so these prefixes must match the message template text
            // exactly.
            if (text.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static readonly string[] LicenceMessageStarts =
        ["SvcSentinel is not licensed",
         "SvcSentinel license",
         "SvcSentinel could not start its trial",
         "Licensing:"];

    /// <summary>
    /// The environment variable wins only if it is valid; an invalid one falls back to the embedded
    /// key.
    /// </summary>
    internal static string? ResolveKey(string? embeddedKey, string? environmentKey)
        => Normalize(environmentKey) ?? Normalize(embeddedKey);

    internal static string? Normalize(string? key)
    {
        var value = key?.Trim();
        // A key must be longer than 3 characters and start with "at_", so the bare prefix alone is
        // rejected.
        if (value is null || value.Length <= 3 || !value.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        return value;
    }

    internal static string? EmbeddedKey()
        => typeof(AutoTicketLogging).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, KeyMetadataName, StringComparison.Ordinal))?.Value;

    /// <summary>Environment variable that overrides the embedded key.</summary>
    public const string KeyEnvironmentVariable = "SVCSENTINEL_AUTOTICKET_KEY";

    /// <summary>AssemblyMetadata key that holds the embedded key.</summary>
    public const string KeyMetadataName = "AutoTicketIngestKey";

    internal const string KeyPrefix = "at_";

    private static void Report(Exception ex)
    {
        // SelfLog is used because Serilog itself may not be working at this point.
        try { SelfLog.WriteLine("SvcSentinel: AutoTicket error reports are off ({0})", ex.GetType().Name); }
        catch { /* never throw out of the receiver */ }
    }
}
