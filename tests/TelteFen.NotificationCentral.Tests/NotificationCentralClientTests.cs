/*
 * Drives the NotificationCentral client, its HTTP publisher and the routing publisher through
 * dependency injection over a fake HTTP handler. Each test queues the replies in order and then
 * inspects the requests that were recorded. CentralHandler serves one queued answer per request
 * and records the method, URI, licence token header and body. RecordingRelay captures what the
 * relay path is given. Wire makes the same registrations the service uses but swaps the primary
 * handler of the named HttpClient for the fake. The tests cover URL and token rules, not-found
 * mapping, how errors are sorted, retry and drop in the HTTP publisher, and the choice between
 * relay and HTTP.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SOLMEVIO.Tools.RelayClient;
using TelteFen.NotificationCentral.Client;
using Xunit;

namespace TelteFen.NotificationCentral.Tests;

/// <summary>Answers as NotificationCentral does, from a queue of (status, JSON body); records what it was sent.</summary>
internal sealed class CentralHandler : HttpMessageHandler
{
    /// <summary>
    /// Answers are used first in, first out; a request with no answer left makes Dequeue throw,
    /// which fails the test.
    /// </summary>
    private readonly Queue<(HttpStatusCode Status, string? Body)> _answers = new();
    public List<(HttpMethod Method, Uri Uri, string? Token, string? Body)> Requests { get; } = new();

    public CentralHandler Answer(HttpStatusCode status, object? body = null)
    {
        // Web defaults give camelCase property names. A null body produces a reply with no
        // content, as for 204 or a bare 503.
        _answers.Enqueue((status, body is null ? null : JsonSerializer.Serialize(body, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string? body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // The token is read under the client's own header name; Single fails the test if the
        // header is sent more than once.
        Requests.Add((request.Method, request.RequestUri!, request.Headers.TryGetValues(NotificationCentralClient.LicenseTokenHeader, out var t) ? t.Single() : null, body));
        var (status, json) = _answers.Dequeue();
        return new HttpResponseMessage(status) { Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

internal sealed class RecordingRelay : IRelayPublisher
{
    public List<(string Type, byte[] Body, Guid MessageId)> Items { get; } = new();
    /// <summary>
    /// Always accepts, so publishing through the relay never reports a refused enqueue.
    /// </summary>
    public bool TryEnqueue(string type, byte[] body, Guid messageId) { Items.Add((type, body, messageId)); return true; }
}

public class NotificationCentralClientTests
{
    /// <summary>
    /// A fixed id, so request paths and message ids can be compared with expected values.
    /// </summary>
    private static readonly Guid Id = Guid.Parse("6a1f0c8e-2b4d-4e7a-9c3f-1d2e3f4a5b6c");

    /// <summary>The wiring the service uses: AddNotificationCentralClient with a base URL and a token provider.</summary>
    private static ServiceProvider Wire(CentralHandler handler, string baseUrl = "http://127.0.0.1:5099", Func<string>? token = null,
        RecordingRelay? relay = null)
    {
        var services = new ServiceCollection();
        // The named client's primary handler is replaced, so every request the client makes
        // reaches the fake instead of the network.
        services.AddNotificationCentralClient(o => { o.BaseUrl = baseUrl; o.LicenseToken = token; });
        services.AddHttpClient(NotificationCentralClient.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => handler);
        // The relay is registered only when one is passed, so the other tests use the HTTP path
        // alone.
        if (relay is not null)
        {
            services.AddSingleton<IRelayPublisher>(relay);
            services.AddNotificationCentralRelay(Path.Combine(Path.GetTempPath(), "unused-outbox.db"));
        }
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// A destination with the fixed id and the given name; its other values are fillers that the
    /// tests do not check.
    /// </summary>
    private static DestinationInfo Destination(string name) => new(Id, "", "", name, "Webhook", "127.0.0.1 ***", ["*"], "Info", true,
        null, 0, null, null, null, DateTimeOffset.UtcNow, "test");

    [Fact]
    public async Task Calls_carry_the_licence_token_under_the_api_prefix_and_a_token_is_never_sent_over_plain_http()
    {
        var handler = new CentralHandler().Answer(HttpStatusCode.OK, new[] { Destination("Ops") });
        // The base URL has a path prefix with a trailing slash and the token has padding. The
        // request below shows v1 routes are appended under the prefix and the token is trimmed.
        using var sp = Wire(handler, "http://127.0.0.1:5099/nc/", () => " tok-1 ");

        var list = await sp.GetRequiredService<NotificationCentralClient>().ListDestinationsAsync(null, "HOST1");

        Assert.Equal("Ops", Assert.Single(list).Name);
        var sent = Assert.Single(handler.Requests);
        Assert.Equal("http://127.0.0.1:5099/nc/v1/destinations?scope=HOST1", sent.Uri.ToString());
        Assert.Equal("tok-1", sent.Token);

        // A host that is not loopback over plain http is refused before any request is sent; the
        // error is NotConfigured and not transient.
        using var remote = Wire(handler, "http://nc.example.invalid", () => "tok-1");
        var refused = await Assert.ThrowsAsync<NotificationCentralException>(
            () => remote.GetRequiredService<NotificationCentralClient>().ListDestinationsAsync(null));
        Assert.Equal(NotificationCentralException.NotConfigured, refused.Error);
        Assert.False(refused.IsTransient);

        // An empty token also counts as not configured. The single recorded request shows that
        // neither refused call reached the handler.
        using var none = Wire(handler, token: () => "");
        var unconfigured = await Assert.ThrowsAsync<NotificationCentralException>(
            () => none.GetRequiredService<NotificationCentralClient>().TestDestinationAsync(Id, null));
        Assert.Equal(NotificationCentralException.NotConfigured, unconfigured.Error);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task A_missing_destination_gives_false_or_null_and_a_found_one_its_answer()
    {
        // For delete, update and signing secret the replies come as not found, then success, so
        // each pair of calls shows both outcomes.
        var handler = new CentralHandler()
            .Answer(HttpStatusCode.NotFound, new { error = "not_found" })
            .Answer(HttpStatusCode.NoContent)
            .Answer(HttpStatusCode.NotFound, new { error = "not_found" })
            .Answer(HttpStatusCode.OK, Destination("Renamed"))
            .Answer(HttpStatusCode.NotFound, new { error = "not_found" })
            .Answer(HttpStatusCode.OK, new { signingSecret = "whsec_1" });
        using var sp = Wire(handler, token: () => "tok");
        var client = sp.GetRequiredService<NotificationCentralClient>();

        // 404 maps to false and 204 to true; update and signing secret map 404 to null instead of
        // throwing.
        Assert.False(await client.DeleteDestinationAsync(Id, null));
        Assert.True(await client.DeleteDestinationAsync(Id, null));
        Assert.Null(await client.UpdateDestinationAsync(Id, null, new UpdateDestinationRequest(Name: "Renamed")));
        Assert.Equal("Renamed", (await client.UpdateDestinationAsync(Id, null, new UpdateDestinationRequest(Name: "Renamed")))!.Name);
        Assert.Null(await client.GetSigningSecretAsync(Id, null));
        Assert.Equal("whsec_1", await client.GetSigningSecretAsync(Id, null));

        // Index 2 is the first update: a PATCH to the id in D format, with the name in camelCase
        // in the body.
        Assert.Equal(HttpMethod.Patch, handler.Requests[2].Method);
        Assert.Equal($"/v1/destinations/{Id:D}", handler.Requests[2].Uri.AbsolutePath);
        Assert.Contains("\"name\":\"Renamed\"", handler.Requests[2].Body);
        // Index 5 is the second signing-secret call, under its own sub-path.
        Assert.Equal($"/v1/destinations/{Id:D}/signing-secret", handler.Requests[5].Uri.AbsolutePath);
    }

    [Fact]
    public async Task A_non_success_reply_raises_its_error_and_detail_and_is_sorted_transient_or_not()
    {
        var handler = new CentralHandler()
            .Answer(HttpStatusCode.Conflict, new { error = "too_many_destinations", detail = "At most 20." })
            .Answer(HttpStatusCode.ServiceUnavailable)
            .Answer(HttpStatusCode.TooManyRequests, new { error = "rate_limited", detail = "Slow down." });
        using var sp = Wire(handler, token: () => "tok");
        var client = sp.GetRequiredService<NotificationCentralClient>();
        var create = new CreateDestinationRequest("", "Ops", "Webhook", "https://hooks.example/x");

        var conflict = await Assert.ThrowsAsync<NotificationCentralException>(() => client.CreateDestinationAsync(create));
        // A 409 brings its error code and detail into the exception and is sorted as not
        // transient.
        Assert.Equal((409, "too_many_destinations", "At most 20.", false), (conflict.StatusCode, conflict.Error, conflict.Detail, conflict.IsTransient));

        var down = await Assert.ThrowsAsync<NotificationCentralException>(() => client.ListDeliveriesAsync(Id, null, take: 1000));
        // A 503 with no body falls back to the error code HTTP_503 and counts as transient. The
        // requested take of 1000 was capped to 500 in the query.
        Assert.Equal((503, "HTTP_503", true), (down.StatusCode, down.Error, down.IsTransient));
        Assert.Equal("?take=500", handler.Requests[1].Uri.Query);

        var limited = await Assert.ThrowsAsync<NotificationCentralException>(() => client.TestDestinationAsync(Id, null));
        // A 429 is sorted as transient too.
        Assert.True(limited.IsTransient);
    }

    [Fact]
    public async Task The_http_publisher_retries_a_transient_failure_and_drops_a_permanent_one()
    {
        // The first delivery meets 502 and then 202; the second meets 400.
        var handler = new CentralHandler()
            .Answer(HttpStatusCode.BadGateway)
            .Answer(HttpStatusCode.Accepted, new EventAccepted(true, false, 1, "matched"))
            .Answer(HttpStatusCode.BadRequest, new { error = "invalid_request", detail = "Title is required." });
        using var sp = Wire(handler, token: () => "tok");
        var publisher = sp.GetRequiredService<NotificationCentralPublisher>();
        var ev = new EventRequest("", "ServiceRestarted", "Spooler restarted", EventId: "evt-7");

        // The 502 is retried within the same call, so the call succeeds after two requests, both
        // sent to /v1/events.
        Assert.True(await publisher.DeliverAsync(ev, DateTimeOffset.UtcNow, CancellationToken.None));
        Assert.Equal(2, handler.Requests.Count);
        Assert.All(handler.Requests, r => Assert.Equal("/v1/events", r.Uri.AbsolutePath));
        // The retried request still carries the caller's event id.
        Assert.Contains($"\"eventId\":\"{ev.EventId}\"", handler.Requests[1].Body);

        // A 400 is not retried: one more request, a false result, and the Dropped count becomes 1.
        Assert.False(await publisher.DeliverAsync(ev, DateTimeOffset.UtcNow, CancellationToken.None));
        Assert.Equal(3, handler.Requests.Count);
        Assert.Equal(1, publisher.Dropped);
    }

    [Fact]
    public void The_routing_publisher_sends_through_the_relay_when_a_token_provider_is_set_and_over_http_otherwise()
    {
        var relay = new RecordingRelay();
        using var withToken = Wire(new CentralHandler(), token: () => "tok", relay: relay);
        // The event mixes inputs the relay body normalises: a newline in the title, a blank scope,
        // a fact with a blank name, and a padded dedup key.
        var ev = new EventRequest("", "ServiceStopped", "Spooler\nstopped", "Error", Scope: "  ", EventId: "evt-42",
            Facts: [new FactLine("Service", "Spooler"), new FactLine(" ", "dropped")], DedupKey: " svc:Spooler ");

        Assert.True(withToken.GetRequiredService<INotificationPublisher>().TryPublish(ev));

        var item = Assert.Single(relay.Items);
        Assert.Equal(NotificationCentralRelayPublisher.WireType, item.Type);
        // The message id comes from the trimmed event id, so padded and bare ids agree. In Guid
        // byte order, the high nibble of byte 7 is the UUID version, and 5 marks a name-based id.
        // An event id that already parses as a Guid is used unchanged.
        Assert.Equal(NotificationCentralRelayPublisher.MessageId("evt-42"), item.MessageId);
        Assert.Equal(NotificationCentralRelayPublisher.MessageId(" evt-42 "), item.MessageId);
        Assert.Equal(5, item.MessageId.ToByteArray()[7] >> 4);
        Assert.Equal(Id, NotificationCentralRelayPublisher.MessageId(Id.ToString()));
        using var body = JsonDocument.Parse(item.Body);
        var root = body.RootElement;
        Assert.Equal("evt-42", root.GetProperty("eventId").GetString());
        // The newline becomes a space, the blank scope and the missing text are written as null,
        // the nameless fact is dropped and the dedup key is trimmed.
        Assert.Equal("Spooler stopped", root.GetProperty("title").GetString());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("scope").ValueKind);
        Assert.Equal(JsonValueKind.Null, root.GetProperty("text").ValueKind);
        Assert.Equal("Service", Assert.Single(root.GetProperty("facts").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal("svc:Spooler", root.GetProperty("dedupKey").GetString());
        // The body carries an occurredUtc stamp even though the event supplied none.
        Assert.True(root.TryGetProperty("occurredUtc", out _));

        // Without a token provider the routing publisher uses HTTP instead. The relay still holds
        // only the earlier item, and the HTTP publisher has one event pending.
        using var noToken = Wire(new CentralHandler(), token: null, relay: relay);
        Assert.True(noToken.GetRequiredService<INotificationPublisher>().TryPublish(ev));
        Assert.Single(relay.Items);
        Assert.Equal(1, noToken.GetRequiredService<NotificationCentralPublisher>().Pending);
    }
}
