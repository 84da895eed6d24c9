namespace SvcSentinel.Shared;

/// <summary>
/// Well-known fact names attached to an alert event, shared by the service and the UI.
/// </summary>
public static class AlertFactNames
{
    /// <summary>The service display name.</summary>
    public const string Service = "Service";

    /// <summary>The watched service's name.</summary>
    public const string ServiceName = "Service name";

    /// <summary>The relaunched application's name.</summary>
    public const string Application = "Application";

    /// <summary>The relaunched application's path.</summary>
    public const string Path = "Path";

    /// <summary>The restart action that failed.</summary>
    public const string Action = "Action";

    /// <summary>The error of whatever failed.</summary>
    public const string Error = "Error";

    /// <summary>The trial/licensed status.</summary>
    public const string LicenseStatus = "License status";
}
