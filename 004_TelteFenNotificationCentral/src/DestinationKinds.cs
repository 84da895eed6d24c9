namespace TelteFen.NotificationCentral;

/// <summary>Parsing helpers for the centralized destination parity model.</summary>
public static class DestinationKinds
{
    /// <summary>Parses a stored or user-supplied destination kind.</summary>
    public static bool TryParse(string? value, out DestinationKind kind)
    {
        kind = DestinationKind.Slack;
        // A value made only of digits, such as "3", is refused before Enum.TryParse, which would
        // otherwise accept it as an ordinal. The out value is Slack on every failure, so callers
        // must check the return value.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().All(char.IsDigit)) return false; // Never treat enum ordinals as stable input.
        // IsDefined rejects combined or undefined numeric values such as "1, 2" that Enum.TryParse
        // can still produce.
        return Enum.TryParse(value.Trim(), true, out kind) && Enum.IsDefined(kind);
    }

    /// <summary>Whether a kind is intentionally local-only.</summary>
    public static bool IsLocalOnly(DestinationKind kind) => kind == DestinationKind.Smtp;

    /// <summary>Whether a kind should be centralized and shared by desktop clients.</summary>
    public static bool IsCentral(DestinationKind kind) => !IsLocalOnly(kind);

    /// <summary>Whether a central destination is currently deliverable by the local service.</summary>
    public static bool IsSupportedLocally(DestinationKind kind) =>
        kind is not DestinationKind.Email;
}
