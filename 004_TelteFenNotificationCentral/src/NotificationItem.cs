using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral;

/// <summary>
/// A single notification: identity, targeting keys, tone and content.
/// <see cref="EffectiveDedupKey"/> defaults to <c>App:Tenant:Scope:EventType</c>.
/// </summary>
public sealed record NotificationItem(
    string EventId,
    string App,
    string Tenant,
    string Scope,
    string EventType,
    NotificationLevel Level,
    string Title,
    string Text,
    string Url,
    IReadOnlyList<FactLine> Facts,
    DateTimeOffset OccurredUtc,
    string? DedupKey = null,
    bool Resolved = false)
{
    /// <summary>
    /// Merge key: an explicit DedupKey is trimmed, and a blank one falls back to
    /// App:Tenant:Scope:EventType. The result is cut to 255 characters, so two long keys sharing
    /// that prefix merge. It is recomputed on read and never serialized.
    /// </summary>
    [JsonIgnore]
    public string EffectiveDedupKey =>
        NotificationText.Truncate(
            string.IsNullOrWhiteSpace(DedupKey) ? $"{App}:{Tenant}:{Scope}:{EventType}" : DedupKey.Trim(),
            NotificationLimits.DedupKey);

    /// <summary>The tone actually shown: a resolution is always good news; otherwise the raised tone.</summary>
    [JsonIgnore]
    public NotificationLevel ShownLevel => Resolved ? NotificationLevel.Success : Level;
}
