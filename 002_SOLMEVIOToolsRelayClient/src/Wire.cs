using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>
/// Das Austauschformat mit dem Relay.
/// </summary>
internal static class Wire
{
    public const string TokenHeader = "X-SOLMEVIO-Token";

    // ---------------------------------------------------------------- ingest (Anlieferungen)

    /// <summary>
    /// Eine Outbox-Batterie als ingest-Text. Ist der Outbox-Text genau ein JSON-Wert, wird er als <c>body</c>
    /// eingebettet. Alles andere (Binärdaten, beliebiger Klartext, auch leerer) geht als <c>bodyBase64</c>.
    /// </summary>
    public static byte[] BuildIngest(IReadOnlyList<OutboxRow> rows)
    {
        // Capacity guess: 64 bytes plus 160 per item plus its body, capped at 32 MiB. Two rows of
        // 100 bytes give 64 + 2 × 260 = 584. The stream grows past this if needed.
        using var ms = new MemoryStream(Math.Min(64 + rows.Sum(r => r.Body.Length + 160), 32 * 1024 * 1024));
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteStartArray("items");
            foreach (OutboxRow r in rows)
            {
                w.WriteStartObject();
                // The "D" format is 36 lowercase hex characters with hyphens.
                w.WriteString("messageId", r.MessageId.ToString("D"));  // kleingeschrieben mit Bindestrichen, wie der relay es erwartet
                w.WriteString("type", r.Type);
                // UTC with millisecond precision and a literal Z; SentMs 0 gives
                // 1970-01-01T00:00:00.000Z.
                w.WriteString("sentUtc", DateTimeOffset.FromUnixTimeMilliseconds(r.SentMs).UtcDateTime
                                           .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
                if (IsSingleJsonValue(r.Body))
                {
                    w.WritePropertyName("body");
                    // Input validation is skipped because IsSingleJsonValue has already read the
                    // whole text.
                    w.WriteRawValue(r.Body, skipInputValidation: true);
                }
                else
                {
                    w.WriteBase64String("bodyBase64", r.Body);
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Der Outbox-Text ist genau ein JSON-Wert — dieselbe Weggabelung wie in <see cref="BuildIngest"/>. Leere Texte,
    /// Texte, die kein gültiges UTF-8 sind, und alles, was kein JSON ist oder zu tief verschachtelt ist, liefern <c>false</c>; ein <see cref="JsonException"/>
    /// bedeutet hier: kein JSON, und <b>niemals einen Fehler</b>.
    /// </summary>
    public static bool IsSingleJsonValue(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return false;               // ein leerer Text ist kein JSON-Wert
        // The reader checks no UTF-8 inside strings, so a text in another encoding would make the
        // whole ingest document invalid UTF-8; it goes as bytes.
        if (!System.Text.Unicode.Utf8.IsValid(bytes)) return false;
        try
        {
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 64 });
            // The span is read as a final block, so truncated text or a second value after the
            // first throws, and only exactly one complete value returns true.
            while (reader.Read()) { }                      // zu tiefe Verschachtelung wirft, und der Text geht als Bytes
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Packt <paramref name="data"/> mit gzip (schnellste Stufe).</summary>
    public static byte[] Gzip(byte[] data)
    {
        // Initial capacity assumes roughly a third of the input size; the stream grows if the data
        // compresses worse.
        using var ms = new MemoryStream(data.Length / 3 + 64);
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(data);
        return ms.ToArray();
    }

    /// <summary>Wertet eine ingest-Antwort aus. <c>accepted</c>: die Kennungen, die das Relay angenommen hat. <c>rejected</c>:
    /// die abgelehnten Kennungen mit ihrem Grund (ohne Grund: „rejected“).
    /// Gibt <c>null</c> an, wenn die Antwort kein JSON-Objekt ist.</summary>
    public static (HashSet<Guid> Accepted, List<(Guid Id, string Reason)> Rejected)? ParseIngestAnswer(byte[] body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var accepted = new HashSet<Guid>();
            var rejected = new List<(Guid, string)>();
            // A missing or non-array "accepted" leaves the set empty rather than returning null.
            if (doc.RootElement.TryGetProperty("accepted", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (JsonElement e in arr.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String && Guid.TryParseExact(e.GetString(), "D", out Guid id))
                        accepted.Add(id);
            if (doc.RootElement.TryGetProperty("rejected", out JsonElement rej) && rej.ValueKind == JsonValueKind.Array)
                foreach (JsonElement e in rej.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.Object)
                    {
                        string? id = e.TryGetProperty("messageId", out JsonElement m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                        string reason = e.TryGetProperty("reason", out JsonElement r) && r.ValueKind == JsonValueKind.String ? r.GetString()! : null!;
                        // Entries without a parseable messageId are dropped, because TryParseExact
                        // returns false for null.
                        if (Guid.TryParseExact(id, "D", out Guid rejId))
                            rejected.Add((rejId, string.IsNullOrWhiteSpace(reason) ? "rejected" : reason));
                    }
            return (accepted, rejected);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    // ---------------------------------------------------------------- pull und ack (Postfach)

    /// <summary>pull-Körper: höchstens <paramref name="max"/> Mitteilungen, bis zu <paramref name="waitSeconds"/> Sekunden warten, wenn
    /// das Postfach gerade nichts hergibt.</summary>
    public static byte[] BuildPull(int max, int waitSeconds)
        => Encoding.UTF8.GetBytes($"{{\"max\":{max},\"waitSeconds\":{waitSeconds}}}");

    /// <summary>ack-Körper: die Kennungen, die angenommen wurden.</summary>
    public static byte[] BuildAck(IEnumerable<Guid> ids)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WriteStartArray("messageIds");
            // Same "D" format as in ingest, so the ids match what the relay sent.
            foreach (Guid id in ids) w.WriteStringValue(id.ToString("D"));
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return ms.ToArray();
    }

    /// <summary>Wertet eine pull-Antwort aus. <c>null</c>, wenn die Antwort kein JSON-Objekt ist.</summary>
    public static List<RelayInboxMessage>? ParsePull(byte[] body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var records = new List<RelayInboxMessage>();
            // An object without a "messages" array yields an empty list; null is kept for a reply
            // that is not an object.
            if (!doc.RootElement.TryGetProperty("messages", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                return records;
            foreach (JsonElement e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                if (!(e.TryGetProperty("messageId", out JsonElement mid) && mid.ValueKind == JsonValueKind.String
                      && Guid.TryParseExact(mid.GetString(), "D", out Guid id))) continue;
                // Missing fields default to seq 0, an empty type, deliveryCount 1 and content type
                // "application/json".
                long seq = e.TryGetProperty("seq", out JsonElement sq) && sq.ValueKind == JsonValueKind.Number && sq.TryGetInt64(out long s) ? s : 0;
                string type = e.TryGetProperty("type", out JsonElement ty) && ty.ValueKind == JsonValueKind.String ? ty.GetString()! : "";
                DateTimeOffset created = e.TryGetProperty("createdUtc", out JsonElement cr) && cr.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(cr.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset c)
                    ? c : DateTimeOffset.UtcNow;
                int delivery = e.TryGetProperty("deliveryCount", out JsonElement d) && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out int di) ? di : 1;
                string contentType = e.TryGetProperty("contentType", out JsonElement cti) && cti.ValueKind == JsonValueKind.String ? cti.GetString()! : "application/json";
                byte[] content;
                // A non-null "body" wins over "bodyBase64" and is re-encoded from its raw JSON
                // text; an entry with neither, or with invalid base64, is skipped, not an error.
                if (e.TryGetProperty("body", out JsonElement jsonBody) && jsonBody.ValueKind != JsonValueKind.Null)
                    content = Encoding.UTF8.GetBytes(jsonBody.GetRawText());
                else if (e.TryGetProperty("bodyBase64", out JsonElement b64) && b64.ValueKind == JsonValueKind.String)
                { try { content = Convert.FromBase64String(b64.GetString()!); } catch (FormatException) { continue; } }
                else continue;
                records.Add(new RelayInboxMessage(id, seq, type, created, delivery, contentType, content));
            }
            return records;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    // ---------------------------------------------------------------- Fehler und Wartezeit

    /// <summary>Liest die maschinenlesbare Zeichenfolge aus einem Fehlertext des Relays (<c>{"error":"…"}</c>).</summary>
    public static string? ReadErrorCode(byte[] body)
    {
        // Empty bodies or bodies over 64 KiB are not parsed and give null, so a 404 or 5xx with
        // such a body counts as no answer in the transport.
        if (body.Length == 0 || body.Length > 65536) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out JsonElement e)
                && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Die Wartezeit aus einem Retry-After-Kopf — als Zeitspanne oder als Zeitpunkt; ohne Angabe <c>null</c>.
    /// Eine negative Spanne wird null, nach oben ist sie auf eine Stunde begrenzt.
    /// </summary>
    public static TimeSpan? ParseRetryAfter(RetryConditionHeaderValue? header, DateTimeOffset now)
    {
        if (header == null) return null;
        // Delta takes precedence; a date is measured from now, so a date 90 s ahead gives 90 s.
        TimeSpan? wait = header.Delta ?? (header.Date is { } d ? d - now : null);
        if (wait == null) return null;
        if (wait.Value < TimeSpan.Zero) wait = TimeSpan.Zero;
        // The wait is capped at one hour, so a header of 7200 s gives 1 h.
        return wait.Value > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : wait;
    }
}
