/*
 * Tests the alert path through three parts. AlertDispatcher fans events out to its channels,
 * EmailAlertChannel turns each event type into a mail subject and body, and RestartFailureAlerts
 * raises one alert per failure episode plus one on recovery. RecordingChannel and ThrowingChannel
 * are fake IAlertChannel implementations that show what reaches the channels.
 */
using SvcSentinel;
using SvcSentinel.Shared;
using Xunit;

// Settings and the pause folder are process-wide statics: the tests of this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SvcSentinel.Shared.Tests;

internal sealed class RecordingChannel : IAlertChannel
{
    public List<AlertEvent> Sent { get; } = new();
    public Task SendAsync(AlertEvent alert, CancellationToken cancellationToken)
    {
        // The lock guards the list in case sends overlap.
        lock (Sent) Sent.Add(alert);
        return Task.CompletedTask;
    }
}

internal sealed class ThrowingChannel : IAlertChannel
{
    /// <summary>
    /// Throws synchronously rather than returning a faulted task, so the dispatcher has to survive
    /// a call that fails before it can be awaited.
    /// </summary>
    public Task SendAsync(AlertEvent alert, CancellationToken cancellationToken) => throw new InvalidOperationException("smtp down");
}

public class AlertDispatcherTests
{
    private static readonly MonitoredService Spooler = new() { Name = "Spooler", DisplayName = "Print Spooler" };

    [Fact]
    public async Task A_throwing_channel_does_not_stop_the_others()
    {
        var recording = new RecordingChannel();
        var dispatcher = new AlertDispatcher(new IAlertChannel[] { new ThrowingChannel(), recording });

        await dispatcher.DispatchAsync(AlertEvents.ServiceRestarted(Spooler));

        // The recording channel still received the alert although the channel before it threw.
        Assert.Equal(AlertEventTypes.ServiceRestarted, Assert.Single(recording.Sent).EventType);
    }

    [Fact]
    public async Task An_invalid_event_type_is_dropped()
    {
        var recording = new RecordingChannel();
        var dispatcher = new AlertDispatcher(new IAlertChannel[] { recording });

        // A copy whose event type contains a space is not a known type, and no channel receives
        // it.
        await dispatcher.DispatchAsync(AlertEvents.ServiceRestarted(Spooler) with { EventType = "Service Restarted" });

        Assert.Empty(recording.Sent);
    }
}

public class EmailAlertChannelTests
{
    /// <summary>
    /// A fixed UTC instant; the expected body uses its local-time form, so the test holds in any
    /// time zone.
    /// </summary>
    private static readonly DateTime At = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
    private static readonly MonitoredService Spooler = new() { Name = "Spooler", DisplayName = "Print Spooler" };
    private static string Local => At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Each row gives an event type, the expected subject, and the expected body with {0} for the
    /// local time. The licence row has no placeholder, so string.Format leaves it unchanged.
    /// </summary>
    public static TheoryData<string, string, string> Messages => new()
    {
        { AlertEventTypes.ServiceRestarted, "SvcSentinel: Service 'Print Spooler' restarted",
          "The Windows service 'Print Spooler' (Spooler) was found stopped and was automatically restarted at {0}." },
        { AlertEventTypes.ServiceScheduledRestart, "SvcSentinel: Service 'Print Spooler' scheduled restart",
          "The Windows service 'Print Spooler' (Spooler) was automatically restarted on schedule at {0}." },
        { AlertEventTypes.AppRelaunched, "SvcSentinel: Application 'Notepad' relaunched",
          "The application 'Notepad' was found stopped and was automatically relaunched at {0}.\nPath: C:\\Windows\\notepad.exe" },
        { AlertEventTypes.LicenseInvalid, "SvcSentinel — License Invalid",
          "SvcSentinel is not licensed — monitoring is suspended. Trial expired" },
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void Subject_and_body_for_each_event_type(string eventType, string subject, string body)
    {
        // Any type not matched above builds the licence-invalid event, which is the fourth row.
        var alert = eventType switch
        {
            AlertEventTypes.ServiceRestarted => AlertEvents.ServiceRestarted(Spooler, At),
            AlertEventTypes.ServiceScheduledRestart => AlertEvents.ServiceScheduledRestart(Spooler, At),
            AlertEventTypes.AppRelaunched => AlertEvents.AppRelaunched(new MonitoredApplication { Name = "Notepad", Path = "C:\\Windows\\notepad.exe" }, At),
            _ => AlertEvents.LicenseInvalid("Trial expired", At),
        };

        Assert.True(EmailAlertChannel.TryBuildMessage(alert, out var s, out var b));
        Assert.Equal(subject, s);
        Assert.Equal(string.Format(body, Local), b);
    }

    [Fact]
    public async Task A_resolved_alert_and_a_restart_failure_send_no_mail()
    {
        var sent = 0;
        // A delegate replaces real mail sending and counts each call.
        var channel = new EmailAlertChannel((_, _) => { sent++; return Task.FromResult(true); });

        await channel.SendAsync(AlertEvents.ServiceRestartRecovered(Spooler), CancellationToken.None);
        await channel.SendAsync(AlertEvents.ServiceRestartFailed(Spooler, "keep-alive start", new Exception("denied")), CancellationToken.None);

        // Neither a resolved event nor a restart-failure event produces a mail.
        Assert.Equal(0, sent);
    }
}

public class RestartFailureAlertsTests
{
    [Fact]
    public async Task One_alert_per_episode_and_one_on_recovery()
    {
        var recording = new RecordingChannel();
        var alerts = new RestartFailureAlerts(new AlertDispatcher(new IAlertChannel[] { recording }));
        var svc = new MonitoredService { Name = "Spooler" };

        await alerts.RunningAsync(svc);                                 // running, nothing open: silent
        await alerts.FailedAsync(svc, "keep-alive start", new Exception("disabled"));
        // The same name in another case counts as the same service, so this second failure in the
        // open episode sends nothing.
        await alerts.FailedAsync(new MonitoredService { Name = "SPOOLER" }, "keep-alive start", new Exception("disabled"));
        // The first running report closes the episode with a resolved alert; the second is silent.
        await alerts.RunningAsync(svc);
        await alerts.RunningAsync(svc);
        // A new failure opens a new episode, and its alert carries the action as a fact.
        await alerts.FailedAsync(svc, "scheduled restart", new Exception("again"));

        Assert.Collection(recording.Sent,
            a => Assert.False(a.Resolved),
            a => { Assert.True(a.Resolved); Assert.Equal(AlertEventTypes.ServiceRestartFailed, a.EventType); },
            a => Assert.Equal("scheduled restart", a.Fact("Action")));
    }
}
