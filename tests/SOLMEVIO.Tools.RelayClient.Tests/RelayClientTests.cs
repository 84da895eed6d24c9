/*
 * These xUnit tests drive RelayClient against FakeRelay. Each test builds its clients through
 * NewClient, which puts the outbox in a fresh temp folder and routes HTTP through the shared fake
 * handler. The test then enqueues, flushes or starts the background loop, and checks what the
 * relay recorded and what GetStatus reports. The token provider reads _token at every call, so a
 * test can take the licence away and restore it between flushes. Dispose releases every client
 * before deleting the folder.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace SOLMEVIO.Tools.RelayClient.Tests;

public sealed class RelayClientTests : IDisposable
{
    /// <summary>
    /// Unique per test, since xUnit creates a new instance of the class for each test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "relayclient-tests-" + Guid.NewGuid().ToString("N"));
    private readonly FakeRelay _relay = new();
    private readonly List<RelayClient> _clients = [];
    private string? _token = "licence-token";

    public void Dispose()
    {
        // Clients are disposed first so their outbox files can be deleted.
        _clients.ForEach(c => c.Dispose());
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// Shared settings: zero batch age lets a batch leave at once, short backoff bounds keep
    /// retries within a test's wait, and no free-disk figure is supplied.
    /// </summary>
    private void Tune(RelayClientOptions o, string file)
    {
        o.BaseUrl = "http://127.0.0.1/relay";
        o.OutboxPath = Path.Combine(_dir, file);
        o.HttpHandlerFactory = () => _relay;
        // Reads the field at call time, so setting _token to null makes the next flush find no
        // licence.
        o.TokenProvider = _ => Task.FromResult(_token);
        o.MaxBatchAge = TimeSpan.Zero;
        o.MinBackoff = TimeSpan.FromMilliseconds(50);
        o.MaxBackoff = TimeSpan.FromMilliseconds(200);
        o.FreeDiskBytesProvider = () => null;
    }

    private RelayClient NewClient(Action<RelayClientOptions>? tune = null, IRelayInboxHandler? handler = null, string file = "outbox.db")
    {
        var o = new RelayClientOptions();
        Tune(o, file);
        // Runs after Tune, so a test can override any shared setting.
        tune?.Invoke(o);
        RelayClient client = RelayClient.Create(o, handler);
        _clients.Add(client);
        return client;
    }

    private static byte[] Body(string json) => Encoding.UTF8.GetBytes(json);

    /// <summary>
    /// Polls every 20 ms for at most 500 rounds (about 10 s) and then asserts, so a condition that
    /// stays false fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        Assert.True(condition());
    }

    [Fact]
    public async Task Enqueued_message_is_stored_sent_in_an_ingest_batch_and_counted()
    {
        RelayClient client = NewClient();
        var id = Guid.NewGuid();

        Assert.True(client.TryEnqueue("Test.Alert", Body("{\"text\":\"disk\"}"), id));
        // The message is stored and counted before anything is started.
        Assert.Equal(1, client.GetStatus().OutboxCount);
        // JSON text in a single-byte encoding is no UTF-8: it travels as bytes.
        byte[] legacy = Encoding.Latin1.GetBytes("{\"text\":\"Dienst gestört\"}");
        Assert.True(client.TryEnqueue("Test.Alert", legacy, Guid.NewGuid()));

        // With MaxBatchAge zero, the background sender puts both stored messages in one ingest
        // call.
        client.Start();
        await Until(() => client.GetStatus().SentTotal == 2);
        await client.StopAsync();

        var call = Assert.Single(_relay.Calls);
        Assert.Equal("http://127.0.0.1/relay/v1/ingest", call.Path);
        Assert.Equal("licence-token", call.Token);
        var items = call.Body.GetProperty("items").EnumerateArray().ToList();
        var item = items[0];
        Assert.Equal(id.ToString("D"), item.GetProperty("messageId").GetString());
        Assert.Equal("Test.Alert", item.GetProperty("type").GetString());
        // A body that is valid UTF-8 JSON is embedded as JSON under "body".
        Assert.Equal("disk", item.GetProperty("body").GetProperty("text").GetString());
        Assert.Equal(legacy, items[1].GetProperty("bodyBase64").GetBytesFromBase64());

        RelayStatus status = client.GetStatus();
        // The outbox is empty once the relay accepted both messages.
        Assert.Equal((0L, 2L, 2L, RelayErrorKind.None), (status.OutboxCount, status.EnqueuedTotal, status.SentTotal, status.LastErrorKind));
        Assert.NotNull(status.LastSuccessUtc);
        Assert.True(status.IsOwner);
    }

    [Fact]
    public async Task Transient_failures_keep_the_message_and_it_is_retried()
    {
        RelayClient client = NewClient();
        var id = Guid.NewGuid();
        Assert.True(client.TryEnqueue("Test.Alert", Body("{}"), id));

        // With no token the flush makes no request and reports NoLicence: one message still waits
        // and none was sent.
        _token = null;
        RelayFlushResult noLicence = await client.FlushAsync();
        Assert.Equal(new RelayFlushResult(1, 0, RelayErrorKind.NoLicence), noLicence);
        Assert.Empty(_relay.Calls);
        _token = "licence-token";

        // Each failure maps to its own error kind: 503 and a 200 that accepts nothing count as
        // server unavailable, a thrown HttpRequestException as network, and 401 as licence
        // refused. In every case the message stays queued.
        var failures = new (Func<HttpResponseMessage> Answer, RelayErrorKind Kind)[]
        {
            (() => FakeRelay.Json(503, new { error = "busy" }), RelayErrorKind.ServerUnavailable),
            (() => throw new HttpRequestException("refused"), RelayErrorKind.Network),
            (() => FakeRelay.Json(401, new { error = "licence_invalid" }), RelayErrorKind.LicenceRefused),
            (() => FakeRelay.Json(200, new { accepted = Array.Empty<string>() }), RelayErrorKind.ServerUnavailable),
        };
        foreach (var (answer, kind) in failures)
        {
            _relay.Answer = (_, _) => answer();
            Assert.Equal(new RelayFlushResult(1, 0, kind), await client.FlushAsync());
            Assert.Equal(kind, client.GetStatus().LastErrorKind);
        }

        // A Retry-After hint sets the next attempt.
        _relay.Answer = (_, _) =>
        {
            HttpResponseMessage r = FakeRelay.Json(429, new { error = "slow_down" });
            r.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(30));
            return r;
        };
        Assert.Equal(RelayErrorKind.RateLimited, (await client.FlushAsync()).ErrorKind);
        RelayStatus waiting = client.GetStatus();
        Assert.Equal(1, waiting.OutboxCount);
        // The threshold is 20 s rather than 30 to allow for time passing between the reply and
        // this check.
        Assert.True(waiting.NextAttemptUtc > DateTimeOffset.UtcNow.AddSeconds(20));
        Assert.NotNull(waiting.OldestAge);

        _relay.Answer = null;
        // This explicit flush sends although NextAttemptUtc lay about 30 s ahead, and success
        // clears both the error kind and the next-attempt time.
        Assert.Equal(new RelayFlushResult(0, 1, RelayErrorKind.None), await client.FlushAsync());
        // Every ingest call across all the attempts carried only this id, so retries resend the
        // same message id.
        Assert.All(_relay.Batches, b => Assert.Equal([id.ToString("D")], b));
        RelayStatus status = client.GetStatus();
        Assert.Equal((RelayErrorKind.None, (DateTimeOffset?)null, 1L), (status.LastErrorKind, status.NextAttemptUtc, status.SentTotal));
    }

    [Fact]
    public async Task Refused_messages_become_dead_letters_and_a_refused_batch_is_split()
    {
        RelayClient client = NewClient();
        Guid good1 = Guid.NewGuid(), bad = Guid.NewGuid(), rej = Guid.NewGuid(), good2 = Guid.NewGuid();
        foreach (Guid id in new[] { good1, bad, rej, good2 })
        {
            Assert.True(client.TryEnqueue("Test.Alert", Body("{}"), id));
        }

        // "bad" makes any batch that holds it a 400; "rej" is refused by name in a 200 answer.
        _relay.Answer = (path, body) =>
        {
            List<string> ids = FakeRelay.Ids(body);
            if (ids.Contains(bad.ToString("D")))
            {
                return FakeRelay.Json(400, new { error = "invalid_message" });
            }

            return FakeRelay.Json(200, new
            {
                accepted = ids.Where(i => i != rej.ToString("D")),
                rejected = ids.Where(i => i == rej.ToString("D")).Select(i => new { messageId = i, reason = "unknown_type" }),
            });
        };

        // Trace: the batch of four gets a 400, so the client splits it until "bad" travels alone
        // and gets its own 400. "rej" is refused by name, and only good1 and good2 are accepted,
        // leaving the outbox empty.
        Assert.Equal(new RelayFlushResult(0, 2, RelayErrorKind.None), await client.FlushAsync());
        Assert.Equal(4, _relay.Batches[0].Count);
        // The split ends with a batch holding "bad" alone, whose 400 error text becomes its
        // dead-letter reason.
        Assert.Contains(_relay.Batches, b => b.SequenceEqual([bad.ToString("D")]));

        IReadOnlyList<RelayDeadLetter> dead = client.GetDeadLetters();
        // Dead letters keep the order they were made in: "rej" is refused at once, while "bad" is
        // isolated only after splitting.
        Assert.Equal([(rej, "unknown_type"), (bad, "invalid_message")], dead.Select(d => (d.MessageId, d.Reason)));
        Assert.Equal("Test.Alert", dead[0].Type);
        RelayStatus status = client.GetStatus();
        // SentTotal counts only accepted messages, not dead letters.
        Assert.Equal((0L, 2L, 2L), (status.OutboxCount, status.DeadLetterCount, status.SentTotal));
    }

    [Fact]
    public async Task Outbox_survives_a_new_client_on_the_same_file_and_only_its_owner_sends()
    {
        // The first address gives no answer (502 from a gateway), so the fallback takes over.
        _relay.Answer = (path, _) => path.StartsWith("http://127.0.0.1/") ? FakeRelay.Json(502, new { }) : null;
        RelayClient owner = NewClient(o => o.FallbackBaseUrls = ["http://localhost/relay/"]);
        // Uses the same default outbox file, so this client is not the owner, yet what it enqueues
        // lands in the shared outbox.
        RelayClient second = NewClient();
        Guid[] ids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];

        Assert.True(owner.TryEnqueue("Test.Alert", Body("{}"), ids[0]));
        Assert.True(owner.TryEnqueue("Test.Alert", Body("{}"), ids[1]));
        Assert.True(second.TryEnqueue("Test.Alert", Body("{}"), ids[2]));
        Assert.False(second.GetStatus().IsOwner);
        Assert.Equal(3, owner.GetStatus().OutboxCount);
        // A non-owner's flush sends nothing.
        Assert.Equal(0, (await second.FlushAsync()).Sent);

        // Sending one through the owner moves it to the fallback address, which is remembered.
        Assert.Equal(new RelayFlushResult(0, 3, RelayErrorKind.None), await owner.FlushAsync());
        // After the primary's 502 the client switches to the fallback and reports it as
        // CurrentBaseUrl.
        Assert.Equal("http://localhost/relay/", owner.GetStatus().CurrentBaseUrl);
        Assert.True(owner.TryEnqueue("Test.Alert", Body("{}"), Guid.NewGuid()));
        // Both clients are released before a new client opens the same file.
        await owner.DisposeAsync();
        await second.DisposeAsync();

        RelayClient next = NewClient(o => o.FallbackBaseUrls = ["http://localhost/relay/"]);
        RelayStatus status = next.GetStatus();
        // The new client owns the file, finds the one unsent message, and starts from the
        // remembered fallback address.
        Assert.Equal((1L, true, "http://localhost/relay/"), (status.OutboxCount, status.IsOwner, status.CurrentBaseUrl));
        int calls = _relay.Calls.Count;
        Assert.Equal(1, (await next.FlushAsync()).Sent);
        // Exactly one call is made, so the primary, which would answer 502, is not tried first.
        Assert.Equal(calls + 1, _relay.Calls.Count);
    }

    [Fact]
    public void A_damaged_outbox_file_is_set_aside_and_a_new_one_used()
    {
        Directory.CreateDirectory(_dir);
        // A file of 8192 'x' bytes is not a usable outbox; the client renames it to a name
        // starting with outbox.db.corrupt- and starts a new file.
        File.WriteAllBytes(Path.Combine(_dir, "outbox.db"), Encoding.ASCII.GetBytes(new string('x', 8192)));

        RelayClient client = NewClient();

        Assert.True(client.TryEnqueue("Test.Alert", Body("{}"), Guid.NewGuid()));
        Assert.Equal(1, client.GetStatus().OutboxCount);
        Assert.Single(Directory.GetFiles(_dir, "outbox.db.corrupt-*"));
    }

    [Fact]
    public async Task Full_outbox_follows_FullPolicy_and_enqueue_refuses_what_it_cannot_keep()
    {
        // The body is 100 bytes: 98 letters between two quotes.
        byte[] body = Body("\"" + new string('a', 98) + "\"");
        Guid[] ids = [Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];

        // Under RejectNew, two 100-byte items fit within 250 bytes, and the third would pass the
        // cap, so it is refused and counted as rejected.
        RelayClient reject = NewClient(o => (o.MaxOutboxBytes, o.FullPolicy) = (250, OutboxFullPolicy.RejectNew), file: "reject.db");
        Assert.Equal([true, true, false], ids.Select(id => reject.TryEnqueue("Test.Alert", body, id)));
        Assert.Equal((2L, 1L, 0L), (reject.GetStatus().OutboxCount, reject.GetStatus().RejectedCount, reject.GetStatus().DroppedCount));

        RelayClient drop = NewClient(o => (o.MaxOutboxBytes, o.MaxItemBytes) = (250, 120), file: "drop.db");
        // Without RejectNew all three are taken, and ids[0] is dropped to make room (DroppedCount
        // 1).
        Assert.Equal([true, true, true], ids.Select(id => drop.TryEnqueue("Test.Alert", body, id)));
        // A repeated id is already stored; a body over MaxItemBytes is refused.
        Assert.True(drop.TryEnqueue("Test.Alert", body, ids[2]));
        // A 121-byte body exceeds MaxItemBytes of 120, so it is refused and counted as rejected.
        Assert.False(drop.TryEnqueue("Test.Alert", new byte[121], Guid.NewGuid()));
        RelayStatus status = drop.GetStatus();
        // The single rejection is the oversized body; the repeated id changed no counter.
        Assert.Equal((2L, 1L, 1L), (status.OutboxCount, status.DroppedCount, status.RejectedCount));

        Assert.Equal(2, (await drop.FlushAsync()).Sent);
        // The two remaining messages go in enqueue order, without the dropped ids[0].
        Assert.Equal([ids[1].ToString("D"), ids[2].ToString("D")], _relay.Batches.Single());
    }

    [Fact]
    public async Task Inbox_pulls_hands_messages_to_the_handler_and_acks_them()
    {
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // The inbox is listed with seq 2 first, yet the handler is expected to see seq 1 first.
        _relay.Inbox.Add((second, 2, "Test.Command", "{\"n\":2}"));
        _relay.Inbox.Add((first, 1, "Test.Command", "{\"n\":1}"));
        // The first two acks are lost, so the relay hands out "first" again.
        int acks = 0;
        // The first two acks answer 500, so both messages stay in the fake inbox and come back on
        // later pulls; from the third ack on, Default removes them.
        _relay.Answer = (path, _) => path.EndsWith("v1/inbox/ack") && Interlocked.Increment(ref acks) <= 2 ? FakeRelay.Json(500, new { error = "ack_lost" }) : null;
        var handler = new Handler(second);

        // A zero wait and a 20 ms idle delay keep the pull loop quick.
        RelayClient client = NewClient(o => (o.InboxWaitSeconds, o.PullIdleDelay) = (0, TimeSpan.FromMilliseconds(20)), handler);
        client.Start();
        await Until(() => client.GetStatus().HandledTotal == 2 && _relay.InboxCount == 0);
        await client.StopAsync();

        // In relay order; "second" asked to be delivered again once; "first" ran once although it came twice.
        Assert.Equal([(first, "{\"n\":1}"), (second, "{\"n\":2}"), (second, "{\"n\":2}")], handler.Seen.Take(3));
        // Three deliveries in all: the redelivered "first" is not handed to the handler a second
        // time.
        Assert.Equal(3, handler.Seen.Count);
        // Pull and ack calls carry the licence token too.
        Assert.All(_relay.Calls, c => Assert.Equal("licence-token", c.Token));
        RelayStatus status = client.GetStatus();
        Assert.True(status.InboxEnabled);
        Assert.Equal(RelayErrorKind.None, status.InboxLastErrorKind);
        Assert.NotNull(status.InboxLastSuccessUtc);
    }

    /// <summary>
    /// Records each delivery and asks for the given id to be delivered again the first time it sees
    /// it; every other delivery is Handled.
    /// </summary>
    private sealed class Handler(Guid retryOnce) : IRelayInboxHandler
    {
        public List<(Guid, string)> Seen { get; } = [];

        public Task<RelayHandleResult> HandleAsync(RelayInboxMessage message, CancellationToken ct)
        {
            lock (Seen)
            {
                Seen.Add((message.MessageId, Encoding.UTF8.GetString(message.Body)));
                // The count is taken after adding, so 1 means this is the first delivery of that
                // id.
                bool again = message.MessageId == retryOnce && Seen.Count(s => s.Item1 == retryOnce) == 1;
                return Task.FromResult(again ? RelayHandleResult.Retry : RelayHandleResult.Handled);
            }
        }
    }

    [Fact]
    public async Task AddRelayClient_registers_the_client_and_the_host_stop_flushes()
    {
        var services = new ServiceCollection();
        services.AddRelayClient(o =>
        {
            Tune(o, "hosted.db");
            // A one-hour batch age keeps the message from leaving while the host runs.
            o.MaxBatchAge = TimeSpan.FromHours(1);
        });
        await using ServiceProvider provider = services.BuildServiceProvider();
        IRelayPublisher publisher = provider.GetRequiredService<IRelayPublisher>();
        // One instance serves both interfaces.
        Assert.Same(publisher, provider.GetRequiredService<IRelayStatusSource>());
        IHostedService host = Assert.Single(provider.GetServices<IHostedService>());

        await host.StartAsync(CancellationToken.None);
        Assert.True(publisher.TryEnqueue("Test.Alert", Body("{}"), Guid.NewGuid()));
        await Task.Delay(200);
        // After 200 ms nothing has been sent, because the batch is not old enough.
        Assert.Empty(_relay.Calls);

        // Stopping the host flushes the outbox, sending the waiting message regardless of batch
        // age.
        await host.StopAsync(CancellationToken.None);
        Assert.Single(_relay.Batches);
        Assert.Equal(1, provider.GetRequiredService<IRelayStatusSource>().GetStatus().SentTotal);
    }

    [Fact]
    public void Create_refuses_invalid_options()
    {
        // A blank path, a relative base URL and a zero batch size are each refused by Create with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => NewClient(o => o.OutboxPath = " "));
        Assert.Throws<ArgumentException>(() => NewClient(o => o.BaseUrl = "relay"));
        Assert.Throws<ArgumentException>(() => NewClient(o => o.MaxBatchItems = 0));
    }
}
