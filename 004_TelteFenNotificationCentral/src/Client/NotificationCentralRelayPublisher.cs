using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

using SOLMEVIO.Tools.RelayClient;

namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// The relay endpoint: enqueues NotificationCentral's own message type for the encrypted outbox to
/// carry to the NotificationCentral host.
/// </summary>
/// <remarks>
/// Enqueueing is local storage, nothing more, and it never throws for a non-null request.
/// <c>true</c> means the event is in this process's own outbox; whether it ever reaches the centre
/// is the encrypted transport's job from that point.
/// </remarks>
public sealed class NotificationCentralRelayPublisher : INotificationPublisher
{
    /// <summary>
    /// The wire type NotificationCentral declared for itself.
    /// </summary>
    public const string WireType = "NotificationCentral.Messages.NotificationEventMessage";
    /// <summary>
    /// The suggested type priority - a suggestion, never a constant this class enforces.
    /// </summary>
    public const int SuggestedTypePriority = 12;

    private readonly IRelayPublisher relay;
    private readonly Func<NotificationCentralClientOptions> settings;
    private readonly ILogger log;
    /// <summary>
    /// Counts both failed enqueues and exceptions while preparing or serializing.
    /// </summary>
    private long notStored;

    public NotificationCentralRelayPublisher(IRelayPublisher relay,
        Func<NotificationCentralClientOptions> options,
        ILogger<NotificationCentralRelayPublisher>? log = null)
    {
        this.relay = relay ?? throw new ArgumentNullException(nameof(relay));
        this.settings = options ?? throw new ArgumentNullException(nameof(options));
        this.log = log ?? NullLogger<NotificationCentralRelayPublisher>.Instance;
    }

    /// <summary>Events that could not be stored since startup. Cumulative.</summary>
    public long NotStored => Interlocked.Read(ref notStored);

    public bool TryPublish(EventRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A disabled relay publisher returns false without counting the event as not stored.
        if (!settings().Enabled)
            return false;

        try
        {
            EventRequest sent = NotificationCentralClient.Prepare(request);
            // The message id is derived from the event id, so publishing the same event twice
            // gives the same relay id.
            if (relay.TryEnqueue(WireType, Body(sent), MessageId(sent.EventId)))
                return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Serialization cannot really fail on this shape, but the contract is "never throws" and
            // a notification must not be able to fail the request that produced it.
            log.LogError("Notification-centre relay publisher could not store event {EventType}: {ErrorType}.",
                         request.EventType, ex.GetType().Name);
            Interlocked.Increment(ref notStored);
            return false;
        }

        // Throttled like the HTTP queue: a warning on the 1st, 101st, 201st and so on refusal.
        if (Interlocked.Increment(ref notStored) % 100 == 1)
            log.LogWarning("Notification-centre relay publisher could not store event {EventType} (full queue or store). NotStored={NotStored}.",
                          request.EventType, NotStored);
        return false;
    }

    /// <summary>
    /// The relay's <c>messageId</c>: a GUID, the parameter that makes a retry idempotent end to end.
    /// An event id that already is a non-empty GUID is used as is; any other id is mapped through a
    /// SHA-256 so distinct ids stay distinct and a repeat still dedupes.
    /// </summary>
    public static Guid MessageId(string eventId)
    {
        // Trimmed before parsing and hashing, so ids that differ only in surrounding whitespace
        // map to the same GUID.
        string id = eventId.Trim();
        // The empty GUID is excluded as an id, so it goes through the hash like any other non-GUID
        // string.
        if (Guid.TryParse(id, out var parsed) && parsed != Guid.Empty)
            return parsed;

        // The fixed prefix keeps these hashes apart from SHA-256 hashes of the same strings used
        // elsewhere.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("SOLMEVIO:NotificationCentral:event-id:" + id));
        Span<byte> raw = stackalloc byte[16];
        // Only the first 16 of the 32 digest bytes are used, since a GUID holds 16.
        digest.AsSpan(0, 16).CopyTo(raw);
        raw[7] = (byte)((raw[7] & 0x0F) | 0x50);        // version 5
        raw[8] = (byte)((raw[8] & 0x3F) | 0x80);        // RFC 4122 variant
        return new Guid(raw);
    }

    /// <summary>
    /// The relay payload as JSON, field names exactly NotificationCentral.Messages.NotificationEventMessage.
    /// Oversized text is truncated.
    /// </summary>
    public static byte[] Body(EventRequest e)
    {
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("eventId", e.EventId);
            // These fields are always written as empty strings.
            w.WriteString("productName", string.Empty);
            w.WriteString("productId", string.Empty);
            // Blank scope is written as JSON null, not an empty string. Non-blank scope is
            // collapsed to one line of at most 100 characters.
            WriteNullableText(w, "scope", string.IsNullOrWhiteSpace(e.Scope) ? null : NotificationText.OneLine(e.Scope, 100));
            w.WriteString("eventType", e.EventType);
            w.WriteString("severity", e.Severity);
            w.WriteString("title", NotificationText.OneLine(e.Title, NotificationLimits.Title));
            string text = NotificationText.Truncate(e.Text, NotificationLimits.Text);
            WriteNullableText(w, "text", text.Length == 0 ? null : text);
            // An over-long URL becomes null rather than truncated, because a cut-off link would
            // point somewhere else.
            WriteNullableText(w, "url", string.IsNullOrWhiteSpace(e.Url) || e.Url.Length > NotificationLimits.Url ? null : e.Url.Trim());
            if (e.Facts is { } facts)
            {
                w.WriteStartArray("facts");
                // Null entries and blank names are skipped before the limit, so up to 10 usable
                // facts are kept. Facts being null gives JSON null; an empty list gives an empty
                // array.
                foreach (var f in facts.Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Name)).Take(NotificationLimits.Facts))
                {
                    w.WriteStartObject();
                    w.WriteString("name", NotificationText.OneLine(f.Name, NotificationLimits.FactName));
                    w.WriteString("value", NotificationText.Truncate(f.Value, NotificationLimits.FactValue));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            else
                w.WriteNull("facts");
            // A missing time is filled in at serialization, not at publish time. "O" writes the
            // round-trip ISO 8601 form.
            w.WriteString("occurredUtc", (e.OccurredUtc ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
            WriteNullableText(w, "dedupKey", string.IsNullOrWhiteSpace(e.DedupKey) ? null : e.DedupKey.Trim());
            w.WriteBoolean("resolved", e.Resolved);
            w.WriteEndObject();
        }
        // Read only after the writer's using block ends, which flushes it, so the buffer holds the
        // complete JSON.
        return buffer.ToArray();
    }

    private static void WriteNullableText(Utf8JsonWriter w, string name, string? value)
    {
        if (value is null)
            w.WriteNull(name);
        else
            w.WriteString(name, value);
    }
}
