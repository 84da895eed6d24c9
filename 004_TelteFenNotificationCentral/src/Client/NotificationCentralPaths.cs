namespace TelteFen.NotificationCentral.Client;

/// <summary>Where <see cref="NotificationCentralClient"/> sends its requests.</summary>
public static class NotificationCentralPaths
{
    /// <summary>Put in front of every request path, after the base URL.</summary>
    public const string ApiPrefix = "/v1";

    /// <summary>Where producers publish events.</summary>
    public const string ProducerEventsPath = "/events";

    /// <summary>The <c>Authorization</c> scheme that carries the application key.</summary>
    public const string AppKeyScheme = "AppKey";

    /// <summary>Used when the options give no base URL.</summary>
    public const string DefaultBaseUrl = NotificationCentralClientOptions.DefaultBaseUrl;
}
