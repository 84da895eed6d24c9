namespace TelteFen.NotificationCentral;

/// <summary>Canonical notification and dispatch levels.</summary>
public static class NotificationLevels
{
    /// <summary>Parses a user-entered level; unknown values default to <see cref="NotificationLevel.Info"/>.</summary>
    public static NotificationLevel Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "success" or "ok" => NotificationLevel.Success,
        "warning" or "warn" => NotificationLevel.Warning,
        "error" or "fail" or "failure" => NotificationLevel.Error,
        _ => NotificationLevel.Info
    };

    /// <summary>Parses a canonical level without defaulting invalid input.</summary>
    public static bool TryParseExact(string? value, out NotificationLevel level)
        => Enum.TryParse(value?.Trim(), true, out level) && Enum.IsDefined(level);
}
