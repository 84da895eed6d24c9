using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral;

/// <summary>
/// A card that groups notification content, optional facts and lines, and the number of further items.
/// </summary>
public sealed record NotificationCard(
    string? Title,
    string Text,
    NotificationLevel Level,
    string? Url,
    IReadOnlyList<FactLine>? Facts,
    IReadOnlyList<CardLine>? Lines,
    int MoreCount,
    string Source,
    DateTimeOffset? OccurredUtc,
    bool IsTest);
