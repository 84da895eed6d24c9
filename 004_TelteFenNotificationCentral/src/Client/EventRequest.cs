namespace TelteFen.NotificationCentral.Client;

/// <summary>A consuming solution's claim that something happened.</summary>
public sealed record EventRequest(
    string Tenant,
    string EventType,
    string Title,
    string Severity = "Info",
    string? Scope = null,
    string? Text = null,
    string? Url = null,
    IReadOnlyList<FactLine>? Facts = null,
    string? EventId = null,
    DateTimeOffset? OccurredUtc = null,
    string? DedupKey = null,
    bool Resolved = false);

/// <summary>Result of accepting (or deduping) an event. Fire-and-forget by design: non-zero
/// <see cref="Matched"/> means going out toward that many channels, not that it arrived.</summary>
public sealed record EventAccepted(bool Accepted, bool Duplicate, int Matched, string Reason);
