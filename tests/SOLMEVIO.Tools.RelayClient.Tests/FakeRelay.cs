/*
 * Stands in for the relay's HTTP API through an HttpMessageHandler. Each request body is read,
 * gunzipped when its Content-Encoding says gzip, and parsed as JSON. It is then recorded with its
 * full URL and token header before any reply is built. A test can set Answer to override chosen
 * calls, and Default applies the built-in ingest, pull and ack rules whenever Answer gives null.
 * Inbox and the call list are read under locks, because the client's background loops may call
 * while a test reads them.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace SOLMEVIO.Tools.RelayClient.Tests;

/// <summary>Answers as the relay does: v1/ingest takes every item, v1/inbox/pull hands out the inbox, v1/inbox/ack removes from it.</summary>
internal sealed class FakeRelay : HttpMessageHandler
{
    /// <summary>
    /// Every request seen, in arrival order; it is read only through Calls, which copies it under
    /// the lock.
    /// </summary>
    private readonly List<(string Path, string? Token, JsonElement Body)> _calls = [];

    /// <summary>Answers a call instead of the relay's own rules when it gives non-null.</summary>
    public Func<string, JsonElement, HttpResponseMessage?>? Answer { get; set; }

    /// <summary>The inbox: messages stay until acked.</summary>
    public List<(Guid Id, long Seq, string Type, string Body)> Inbox { get; } = [];

    public int InboxCount
    {
        get { lock (Inbox) return Inbox.Count; }
    }

    public List<(string Path, string? Token, JsonElement Body)> Calls
    {
        // Returns a copy so a caller can enumerate it while more calls arrive.
        get { lock (_calls) return [.. _calls]; }
    }

    /// <summary>
    /// The message ids of each ingest call in order, so a test can see how the client grouped or
    /// split batches.
    /// </summary>
    public List<List<string>> Batches => [.. Calls.Where(c => c.Path.EndsWith("v1/ingest")).Select(c => Ids(c.Body))];

    /// <summary>
    /// Throws if "items" or a "messageId" is missing, so only ingest bodies may be passed.
    /// </summary>
    public static List<string> Ids(JsonElement ingest)
        => [.. ingest.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("messageId").GetString()!)];

    public static HttpResponseMessage Json(int status, object body)
        => new((HttpStatusCode)status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content would throw here.
        byte[] raw = await request.Content!.ReadAsByteArrayAsync(ct);
        // Undoes compression so the recorded Body holds the JSON the client built.
        if (request.Content.Headers.ContentEncoding.Contains("gzip"))
        {
            using var unzipped = new MemoryStream();
            using (var gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
            {
                gz.CopyTo(unzipped);
            }

            raw = unzipped.ToArray();
        }

        // Clone gives an element that no longer depends on the parsed document, which is not kept.
        JsonElement body = JsonDocument.Parse(raw).RootElement.Clone();
        // The full URI is kept so tests can match the base address with StartsWith and the
        // endpoint with EndsWith.
        string path = request.RequestUri!.AbsoluteUri;
        // Null when the header is absent; only its first value is kept.
        string? token = request.Headers.TryGetValues("X-SOLMEVIO-Token", out var values) ? values.First() : null;
        lock (_calls)
        {
            _calls.Add((path, token, body));
        }

        // The override wins only with a non-null reply; an exception thrown by Answer reaches the
        // client as a failed send.
        return Answer?.Invoke(path, body) ?? Default(path, body);
    }

    private HttpResponseMessage Default(string path, JsonElement body)
    {
        lock (Inbox)
        {
            if (path.EndsWith("v1/ingest"))
            {
                // Accepts every id it receives and rejects none.
                return Json(200, new { accepted = Ids(body) });
            }

            if (path.EndsWith("v1/inbox/pull"))
            {
                // Hands out the whole inbox on each pull, in list order, without removing
                // anything; each body is parsed so it goes out as JSON rather than a string.
                return Json(200, new { messages = Inbox.Select(m => new { messageId = m.Id, seq = m.Seq, type = m.Type, body = JsonDocument.Parse(m.Body).RootElement }) });
            }

            // Any path that is neither ingest nor pull is treated as an ack, whose body must hold
            // "messageIds" as GUID strings; ids not in the inbox are ignored.
            var acked = body.GetProperty("messageIds").EnumerateArray().Select(e => Guid.Parse(e.GetString()!)).ToHashSet();
            Inbox.RemoveAll(m => acked.Contains(m.Id));
            return Json(200, new { });
        }
    }
}
