namespace TelteFen.NotificationCentral.Client;

/// <summary>A known destination, secret-free. <paramref name="TargetHint"/> says what it points at
/// ("18 recipients", "Chat space ***3AAE") without ever disclosing the underlying value.</summary>
public sealed record DestinationInfo(
    Guid Id,
    string Tenant,
    string Scope,
    string Name,
    string Kind,
    string TargetHint,
    IReadOnlyList<string> EventTypes,
    string MinSeverity,
    bool Enabled,
    string? DisabledReason,
    int ConsecutiveFailures,
    DateTimeOffset? LastSuccessUtc,
    DateTimeOffset? LastFailureUtc,
    string? LastError,
    DateTimeOffset CreatedUtc,
    string CreatedBy);
