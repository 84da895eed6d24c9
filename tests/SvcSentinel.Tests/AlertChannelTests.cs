using Xunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SOLMEVIO.Tools.RelayClient;
using SvcSentinel.Notifications;
using SvcSentinel.Shared;
using TelteFen.NotificationCentral.Client;

namespace SvcSentinel.Tests;

public class AlertChannelTests
{
    /// <summary>
    /// Records every request and answers with the fixed accept value. A test can therefore see
    /// whether the channel published, and how the channel reacts when publishing is refused.
    /// </summary>
    private sealed class Publisher(bool accept) : INotificationPublisher
    {
        public List<EventRequest> Got { get; } = [];
        public bool TryPublish(EventRequest request) { Got.Add(request); return accept; }
    }

    /// <summary>
    /// Time only moves when a test adds to Now, so the test controls the age of
    /// DestinationPresence's cached answer.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static AlertEvent Alert(string title) => new() { EventType = AlertEventTypes.ServiceRestarted, Severity = AlertSeverity.Warning, Title = title, Scope = "box" };

    /// <summary>
    /// Only the enabled flag and the scope vary. The "*" event list and the other positional
    /// arguments are fixed.
    /// </summary>
    private static DestinationInfo Destination(bool enabled, string scope)
        => new(Guid.NewGuid(), "t", scope, "n", "Webhook", "", ["*"], "Info", enabled, null, 0, null, null, null, DateTimeOffset.UtcNow, "");

    [Fact]
    public async Task Channel_hands_over_only_when_sending_is_on_with_a_token_and_a_destination()
    {
        var p = new Publisher(true);
        // Each of these three channels lacks one condition: sending is off, the token is
        // whitespace, or the destination check answers false. None of them may publish.
        await new NotificationCentralAlertChannel(p, () => false, () => "tok").SendAsync(Alert("a"), default);
        await new NotificationCentralAlertChannel(p, () => true, () => " ").SendAsync(Alert("a"), default);
        await new NotificationCentralAlertChannel(p, () => true, () => "tok", _ => Task.FromResult(false)).SendAsync(Alert("a"), default);
        Assert.Empty(p.Got);

        await new NotificationCentralAlertChannel(p, () => true, () => "tok", _ => Task.FromResult(true)).SendAsync(Alert("a"), default);
        Assert.Equal("a", Assert.Single(p.Got).Title);

        // A refusal from the outbox is counted, and the status line calls it a problem.
        var monitor = new AlertOutboxMonitor();
        // A publisher that returns false is how an outbox refusing to store the alert looks to the
        // channel. The monitor counts it in NotStored and reports it as a problem.
        await new NotificationCentralAlertChannel(new Publisher(false), () => true, () => "tok", null, monitor).SendAsync(Alert("a"), default);
        Assert.Equal(1, monitor.NotStored);
        Assert.True(monitor.Describe().Problem);
    }

    [Fact]
    public void ToEvent_cuts_to_the_api_limits()
    {
        // Worked limits: a 250-character title becomes 199 characters plus an ellipsis, and 2500
        // characters of text are cut to 2000. Of the 12 facts, the blank-named first one is
        // dropped before the cap of ten, which leaves n1 to n10. Applying the cap first would have
        // left only n1 to n9.
        var alert = new AlertEvent
        {
            EventType = AlertEventTypes.ServiceRestarted, Severity = AlertSeverity.Error, Title = new string('a', 250), Text = new string('b', 2500),
            DedupKey = "k", Resolved = true, OccurredUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Unspecified),
            Facts = Enumerable.Range(0, 12).Select(i => new AlertFact(i == 0 ? " " : "n" + i, "v")).ToArray()
        };

        EventRequest e = NotificationCentralAlertChannel.ToEvent(alert);

        Assert.Equal(new string('a', 199) + "…", e.Title);
        Assert.Equal(2000, e.Text!.Length);
        Assert.Null(e.Scope);
        Assert.Equal(Enumerable.Range(1, 10).Select(i => "n" + i), e.Facts!.Select(f => f.Name));
        // The EventId is the alert's Guid in "N" format (32 hex digits, no dashes), the severity
        // is the enum name, and the tenant is an empty string.
        Assert.Equal((alert.EventId.ToString("N"), "Error", "k", true, ""), (e.EventId, e.Severity, e.DedupKey, e.Resolved, e.Tenant));
        // An OccurredUtc of unspecified kind is taken as UTC, with offset zero.
        Assert.Equal(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero), e.OccurredUtc);
        // A blank title falls back to the event type, and an empty fact list becomes null rather
        // than an empty list.
        Assert.Equal(AlertEventTypes.ServiceRestarted, NotificationCentralAlertChannel.ToEvent(alert with { Title = " " }).Title);
        Assert.Null(NotificationCentralAlertChannel.ToEvent(alert with { Facts = [] }).Facts);
    }

    [Fact]
    public async Task Presence_remembers_answers_but_never_takes_a_failure_for_none()
    {
        var clock = new Clock();
        int asked = 0;
        Func<bool> answer = () => throw new HttpRequestException();
        // The lookup counts each call and then runs whatever the current answer delegate does, so
        // a test can switch between a throw, true and false from one call to the next.
        var presence = new DestinationPresence(_ => { asked++; return Task.FromResult(answer()); }, clock);

        // A failure with nothing cached yet is treated as "a destination exists", so an alert is
        // not dropped only because the centre could not be reached.
        Assert.True(await presence.AnyAsync(default));      // no answer yet: "any"
        answer = () => false;
        Assert.False(await presence.AnyAsync(default));     // the failure was not remembered
        Assert.False(await presence.AnyAsync(default));     // this answer is
        Assert.Equal(2, asked);

        clock.Now += DestinationPresence.MaxAge;
        answer = () => true;
        Assert.True(await presence.AnyAsync(default));      // asked again once old
        clock.Now += DestinationPresence.MaxAge;
        answer = () => throw new HttpRequestException();
        Assert.True(await presence.AnyAsync(default));      // a failure keeps the last answer
        answer = () => throw new NotificationCentralException(401, "unauthorized", null);
        Assert.False(await presence.AnyAsync(default));     // a refused token: nowhere to deliver
        // Tracing the count: the first failure and the fresh false make 2, the call after MaxAge
        // makes 3, the failed refresh makes 4, and the 401 makes 5. The 401 call happens at the
        // same clock time as the failed refresh, yet it still asked. So a failure keeps the old
        // answer but does not renew its age, while a refused token is cached as "none".
        Assert.Equal(5, asked);

        // Drops the cached false, so the next call asks again at once without the clock moving.
        presence.Invalidate();
        answer = () => true;
        Assert.True(await presence.AnyAsync(default));

        // A destination counts only when it is enabled and its scope is empty or equals the
        // computer name, ignoring case ("box" matches "BOX"). A disabled destination or another
        // computer's scope does not count.
        Assert.False(DestinationPresence.AnyFor([Destination(false, ""), Destination(true, "other")], "BOX"));
        Assert.True(DestinationPresence.AnyFor([Destination(true, "box")], "BOX"));
        Assert.True(DestinationPresence.AnyFor([Destination(true, "")], "BOX"));
    }

    [Fact]
    public void Describe_says_what_the_outbox_is_doing()
    {
        // Builds a status from the outbox count, the last error kind and the guard flag in the
        // final position; every other field is zero, null or fixed.
        static RelayStatus S(long count, RelayErrorKind kind, bool guard = false)
            => new(count, 0, null, null, kind, null, null, 0, 0, 0, 0, 0, false, 0, null, RelayErrorKind.None, "", true, guard);

        // Having no status and having an empty outbox both give empty text and no problem, even
        // when the last error was a network one.
        Assert.Equal(("", false), AlertOutboxMonitor.Describe(null, 0));
        Assert.Equal(("", false), AlertOutboxMonitor.Describe(S(0, RelayErrorKind.Network), 0));
        // Alerts waiting because of a network failure are not a problem: the text says they are
        // kept and will be retried.
        Assert.Equal(("2 alert(s) are waiting to be sent (SOLMEVIO cannot be reached from this computer). They are kept on this computer and go out as soon as it works.", false),
            AlertOutboxMonitor.Describe(S(2, RelayErrorKind.Network), 0));
        Assert.Contains("(the license was not accepted)", AlertOutboxMonitor.Describe(S(1, RelayErrorKind.LicenceRefused), 0).Text);
        Assert.Contains("(there is no license yet)", AlertOutboxMonitor.Describe(S(1, RelayErrorKind.NoLicence), 0).Text);
        Assert.Contains("(they are being sent)", AlertOutboxMonitor.Describe(S(1, RelayErrorKind.None), 0).Text);
        // With the guard flag set, the text reports that the outbox refuses new alerts, even
        // though nothing is queued.
        Assert.StartsWith("The notification outbox cannot take new alerts", AlertOutboxMonitor.Describe(S(0, RelayErrorKind.None, guard: true), 0).Text);
        Assert.True(AlertOutboxMonitor.Describe(S(3, RelayErrorKind.OutboxUnavailable), 0).Problem);
        // The second argument is the number of alerts that were not stored. A non-zero count leads
        // the text and marks a problem, even where the queue alone would only be "waiting".
        Assert.Equal((true, true), (AlertOutboxMonitor.Describe(S(3, RelayErrorKind.Network), 4).Text.StartsWith("4 alert(s) could not be saved"),
            AlertOutboxMonitor.Describe(S(3, RelayErrorKind.Network), 4).Problem));
    }

    [Fact]
    public async Task An_alert_goes_through_the_relay_outbox_to_a_webhook_and_waits_while_the_relay_is_down()
    {
        using var hook = new Hook();
        StandIn standIn = await StandIn.StartAsync();
        string data = Directory.CreateTempSubdirectory("svcsentinel-relay-").FullName;
        const string token = "test-token";
        // As Program wires it, with short retries so the test does not wait minutes.
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddNotificationCentralClient(o => { o.BaseUrl = standIn.Url; o.LicenseToken = () => token; });
        builder.Services.AddNotificationCentralRelay(SvcSentinelRelay.OutboxPath(data), o =>
        {
            // Tune reads settings through the given lookup. Only the base URL variable gets an
            // answer; every other name gets null.
            SvcSentinelRelay.Tune(o, name => name == SvcSentinelRelay.BaseUrlVariable ? standIn.Url : null);
            (o.MinBackoff, o.MaxBackoff) = (TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(500));
        });
        using IHost host = builder.Build();
        await host.StartAsync();
        var client = host.Services.GetRequiredService<NotificationCentralClient>();
        var relay = host.Services.GetRequiredService<IRelayStatusSource>();
        var monitor = new AlertOutboxMonitor(relay.GetStatus);
        var presence = DestinationPresence.For(client, () => "box");
        var channel = new NotificationCentralAlertChannel(host.Services.GetRequiredService<INotificationPublisher>(), () => true, () => token, presence.AnyAsync, monitor);

        // No destination: nothing goes into the outbox.
        await channel.SendAsync(Alert("none"), default);
        // Presence finds no destination, so the channel never publishes and the relay's enqueue
        // total stays at zero.
        Assert.Equal(0, relay.GetStatus().EnqueuedTotal);

        CreatedDestination created = await client.CreateDestinationAsync(new CreateDestinationRequest("", "hook", "Webhook", hook.Url, ["*"], "Warning"));
        // The first send cached "no destination". Without Invalidate that answer would hold until
        // MaxAge, and the next alert would not be sent.
        presence.Invalidate();
        await channel.SendAsync(Alert("first"), default);
        Assert.Contains("\"title\":\"first\"", await hook.NextAsync());
        Assert.True(File.Exists(Path.Combine(data, "Notifications", "relay.db")));
        // The relay forwards in the background, so this polls the centre's delivery log until a
        // non-test delivery shows as Sent.
        await Wait.UntilAsync(async () => (await client.ListDeliveriesAsync(created.Destination.Id, null)).Any(d => d.Outcome == "Sent" && !d.IsTest));

        // The relay is down: the alert waits in the outbox, and goes out once the relay is back.
        await standIn.DisposeAsync();
        await channel.SendAsync(Alert("second"), default);
        await Wait.UntilAsync(() => monitor.Describe().Text.StartsWith("1 alert(s) are waiting to be sent (SOLMEVIO cannot be reached"));
        await using StandIn back = await StandIn.StartAsync(standIn.Port);
        // Two sends in total, "first" and "second", with the outbox empty again.
        await Wait.UntilAsync(() => relay.GetStatus() is { OutboxCount: 0, SentTotal: 2 });
        await host.StopAsync();
    }
}
