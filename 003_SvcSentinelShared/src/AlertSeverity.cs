namespace SvcSentinel.Shared;

/// <summary>
/// How serious an alert is.
/// </summary>
public enum AlertSeverity
{
    /// <summary>
    /// As the first member, Info is the default for unset values.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
}
