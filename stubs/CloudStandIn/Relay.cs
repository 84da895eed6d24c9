// Stand-in for the SOLMEVIO relay: the three calls 002's RelayTransport posts (JSON, gzip when the
// Content-Encoding says so, the licence token in X-SOLMEVIO-Token), answered in the shapes Wire reads.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

internal sealed class Relay(Centre centre, IHostApplicationLifetime life, ILogger<Relay> log)
{
    public const string TokenHeader = "X-SOLMEVIO-Token";

    /// <summary>The one message type carried here: NotificationCentral's event (004's NotificationCentralRelayPublisher.WireType).</summary>
    public const string NotificationEventType = "NotificationCentral.Messages.NotificationEventMessage";

    /// <summary>Message ids already taken in, per token: a repeat is accepted again but handled once.</summary>
    private readonly ConcurrentDictionary<string, byte> _seen = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/ingest", (HttpContext http, Relay relay) => relay.IngestAsync(http));
        app.MapPost("/v1/inbox/pull", (HttpContext http, Relay relay) => relay.PullAsync(http));
        app.MapPost("/v1/inbox/ack", (HttpContext http, Relay relay) => relay.AckAsync(http));
    }

    private async Task<IResult> IngestAsync(HttpContext http)
    {
        if (Token(http) is not { } token) return Centre.Error(401, "no_token", "The licence token is missing.");
        using JsonDocument? doc = await ReadAsync(http);
        if (doc is null || !doc.RootElement.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            return Centre.Error(400, "invalid_body", "Expected {\"items\":[...]}.");

        string tenant = Centre.TenantOf(null, token);
        var accepted = new List<string>();
        var rejected = new List<object>();
        foreach (JsonElement item in items.EnumerateArray())
        {
            string? id = Text(item, "messageId");
            if (!Guid.TryParseExact(id, "D", out Guid messageId)) continue;   // without an id there is nothing to answer
            if (Text(item, "type") != NotificationEventType)
            {
                rejected.Add(new { messageId = id, reason = "unknown_type" });
                continue;
            }

            string key = tenant + "/" + messageId.ToString("D");
            if (_seen.ContainsKey(key))
            {
                accepted.Add(id!);
                continue;
            }

            byte[]? body = item.TryGetProperty("body", out JsonElement b) && b.ValueKind != JsonValueKind.Null ? Encoding.UTF8.GetBytes(b.GetRawText())
                : Text(item, "bodyBase64") is { } b64 ? TryBase64(b64) : null;
            Event? e = body is null ? null : Centre.ReadEvent(body);
            if (e is null || centre.Accept(tenant, e) is null)
            {
                rejected.Add(new { messageId = id, reason = "invalid_body" });
                continue;
            }

            _seen[key] = 0;
            accepted.Add(id!);
        }

        log.LogInformation("Relay: ingest of {Count} item(s): {Accepted} accepted, {Rejected} rejected.", items.GetArrayLength(), accepted.Count, rejected.Count);
        return Results.Json(new { accepted, rejected });
    }

    /// <summary>
    /// Nothing in this project sends messages to a client's inbox, so a pull waits as long as it asks
    /// (at most 30 s) and comes back with no messages.
    /// </summary>
    private async Task<IResult> PullAsync(HttpContext http)
    {
        if (Token(http) is null) return Centre.Error(401, "no_token", "The licence token is missing.");
        using JsonDocument? doc = await ReadAsync(http);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object) return Centre.Error(400, "invalid_body", "Expected {\"max\":n,\"waitSeconds\":n}.");
        int wait = doc.RootElement.TryGetProperty("waitSeconds", out JsonElement w) && w.TryGetInt32(out int s) ? Math.Clamp(s, 0, 30) : 0;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, life.ApplicationStopping);
        try { await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token); }
        catch (OperationCanceledException) { }
        return Results.Json(new { messages = Array.Empty<object>() });
    }

    private async Task<IResult> AckAsync(HttpContext http)
    {
        if (Token(http) is null) return Centre.Error(401, "no_token", "The licence token is missing.");
        using JsonDocument? doc = await ReadAsync(http);
        if (doc is null || !doc.RootElement.TryGetProperty("messageIds", out JsonElement ids) || ids.ValueKind != JsonValueKind.Array)
            return Centre.Error(400, "invalid_body", "Expected {\"messageIds\":[...]}.");
        return Results.Json(new { acked = ids.GetArrayLength() });
    }

    private static string? Token(HttpContext http)
        => http.Request.Headers[TokenHeader].ToString() is { Length: > 0 } t && !string.IsNullOrWhiteSpace(t) ? t.Trim() : null;

    /// <summary>The request body as JSON, unpacked first when it came gzip-packed; null when it is not JSON.</summary>
    private static async Task<JsonDocument?> ReadAsync(HttpContext http)
    {
        Stream body = http.Request.Body;
        if (http.Request.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
            body = new GZipStream(body, CompressionMode.Decompress);
        try { return await JsonDocument.ParseAsync(body, cancellationToken: http.RequestAborted); }
        catch (Exception e) when (e is JsonException or InvalidDataException) { return null; }
    }

    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static byte[]? TryBase64(string s)
    {
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}
