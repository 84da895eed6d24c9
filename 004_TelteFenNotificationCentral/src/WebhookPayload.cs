/*
 * Turns a list of notification items into one JSON delivery object with a fixed type and version,
 * an optional delivery id and source, a test flag, and one event per item. Each item is copied
 * into private records, with the title, text and fact fields clipped to NotificationLimits, the
 * URL passed through SafeLink and the time converted to UTC. The records are then serialized with
 * the options below.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral;

/// <summary>
/// This adapter's own raw `POST application/json` body (<c>notificationcentral.delivery</c>
/// v1): a structured batch of notifications for a <c>webhook-ingress</c>
/// (or any HTTPS endpoint).
/// <code>
/// {"type":"notificationcentral.delivery","version":1,"deliveryId":null,"test":false,
///  "source":null,"events":[{"eventId","app","tenant","scope","eventType","severity",
///  "title","text","url","facts":[{"name","value"}],"occurredUtc","dedupKey",
///  "resolved"}]}
/// </code>
/// </summary>
public static class WebhookPayload
{
    public const string Type = "notificationcentral.delivery";
    public const int Version = 1;

    /// <summary>
    /// Web defaults give the camelCase keys shown above, Never writes null deliveryId, source, text
    /// and url as explicit nulls, and relaxed escaping leaves non-ASCII and HTML-sensitive
    /// characters unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Build(IReadOnlyList<NotificationItem> items, string? deliveryId, bool isTest, string? sourceName)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A blank source becomes null, a null fact list counts as empty, and null or blank-named
        // facts are dropped before the fact limit, so the limit counts only kept facts. Severity
        // is the level's enum name.
        var payload = new Delivery(
            Type, Version, deliveryId, isTest,
            string.IsNullOrWhiteSpace(sourceName) ? null : sourceName,
            items.Select(c => new Event(
                c.EventId, c.App, c.Tenant, c.Scope, c.EventType, c.Level.ToString(),
                NotificationText.OneLine(c.Title, NotificationLimits.Title),
                string.IsNullOrWhiteSpace(c.Text) ? null : NotificationText.Truncate(c.Text, NotificationLimits.Text),
                NotificationText.SafeLink(c.Url),
                (c.Facts ?? Array.Empty<FactLine>()).Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Name))
                    .Take(NotificationLimits.Facts)
                    .Select(f => new Fact(NotificationText.OneLine(f.Name, NotificationLimits.FactName), NotificationText.Truncate(f.Value, NotificationLimits.FactValue)))
                    .ToList(),
                c.OccurredUtc.ToUniversalTime(), c.EffectiveDedupKey, c.Resolved)).ToList());
        return JsonSerializer.Serialize(payload, Json);
    }

    /// <summary>
    /// Each positional property becomes a camelCase JSON key, in declaration order.
    /// </summary>
    private sealed record Delivery(string Type, int Version, string? DeliveryId, bool Test, string? Source, List<Event> Events);
    private sealed record Event(string EventId, string App, string Tenant, string Scope, string EventType, string Severity,
        string Title, string? Text, string? Url, List<Fact> Facts, DateTimeOffset OccurredUtc, string DedupKey, bool Resolved);
    private sealed record Fact(string Name, string Value);
}
