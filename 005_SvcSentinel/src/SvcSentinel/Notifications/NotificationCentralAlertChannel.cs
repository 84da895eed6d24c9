using Serilog;
using TelteFen.NotificationCentral;
using TelteFen.NotificationCentral.Client;
using SvcSentinel.Shared;

namespace SvcSentinel.Notifications;

/// <summary>
/// Hands one service alert to the shared NotificationCentral service through the
/// shared <see cref="INotificationPublisher">hand-over</see>.
/// </summary>
/// <remarks>
/// <para>
/// Nothing is handed over when the integration is off, when there is no license token,
/// or when there is no destination to deliver to.
/// </para>
/// <para>
/// Title, text, facts, the dedup key and the scope are cut to the lengths the API
/// accepts.
/// </para>
/// </remarks>
internal sealed class NotificationCentralAlertChannel : IAlertChannel
{
    /// <summary>API limits for the event (title, text, fact count, dedup key, scope).</summary>
    internal const int MaxTitle = 200;
    internal const int MaxText = 2000;
    internal const int MaxFacts = 10;
    internal const int MaxDedupKey = 255;
    internal const int MaxScope = 255;

    private readonly INotificationPublisher _publisher;
    private readonly AlertOutboxMonitor? _monitor;
    private readonly Func<bool> _enabled;
    private readonly Func<string> _token;
    private readonly Func<CancellationToken, Task<bool>> _hasDestinations;

    /// <summary>
    /// <paramref name="hasDestinations"/> answers whether NotificationCentral has anywhere
    /// to deliver to at all; when it says there is nothing the event is not handed over.
    /// Without it every alert is handed over.
    /// </summary>
    public NotificationCentralAlertChannel(INotificationPublisher publisher, Func<bool> enabled, Func<string> licenseToken, Func<CancellationToken, Task<bool>>? hasDestinations = null, AlertOutboxMonitor? monitor = null)
    {
        _monitor = monitor;
        _publisher = publisher ?? throw new ArgumentNullException(nameof(publisher));
        _enabled = enabled ?? throw new ArgumentNullException(nameof(enabled));
        _token = licenseToken ?? throw new ArgumentNullException(nameof(licenseToken));
        // Without a check every alert counts as deliverable.
        _hasDestinations = hasDestinations ?? (_ => Task.FromResult(true));
    }

    /// <inheritdoc />
    public async Task SendAsync(AlertEvent alert, CancellationToken cancellationToken)
    {
        // The token is read on every alert, so a token set or removed at run time takes effect on
        // the next alert.
        if (alert == null || !_enabled() || string.IsNullOrWhiteSpace(_token()))
        {
            return;
        }

        // No destination at all: nothing would ever be delivered, so nothing is recorded.
        if (!await _hasDestinations(cancellationToken))
        {
            return;
        }

        // A refusal from the outbox is only counted and logged; the alert is not retried here.
        if (!_publisher.TryPublish(ToEvent(alert)))
        {
            _monitor?.RecordNotStored();
            Log.Warning("NotificationCentral: alert {EventType} for {DedupKey} could NOT be stored in the notification outbox and was not sent", alert.EventType, alert.DedupKey);
        }
    }

    internal static EventRequest ToEvent(AlertEvent alert)
    {
        ArgumentNullException.ThrowIfNull(alert, nameof(alert));

        return new EventRequest(
            Tenant: string.Empty,
            EventType: alert.EventType,
            Title: Cut(string.IsNullOrWhiteSpace(alert.Title) ? alert.EventType : alert.Title, MaxTitle)!,
            Severity: alert.Severity.ToString(),
            Scope: Cut(alert.Scope, MaxScope),
            Text: Cut(alert.Text, MaxText),
            Url: null,
            Facts: alert.Facts?
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name))
                .Take(MaxFacts)
                .Select(f => new FactLine(f.Name, f.Value ?? string.Empty))
                .ToList() is { Count: > 0 } facts ? facts : null,
            EventId: alert.EventId.ToString("N"),
            OccurredUtc: AsUtc(alert.OccurredUtc),
            DedupKey: Cut(alert.DedupKey, MaxDedupKey),
            Resolved: alert.Resolved);
    }

    /// <summary>The API requires a UTC timestamp ("occurredUtc") with an offset; a local time is converted, any other is taken as UTC.</summary>
    internal static DateTimeOffset AsUtc(DateTime at) => at.Kind switch
    {
        DateTimeKind.Local => new DateTimeOffset(at.ToUniversalTime(), TimeSpan.Zero),
        _                  => new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc), TimeSpan.Zero)
    };

    /// <summary>Truncates to an API limit, marking the cut; values within the limit pass through unchanged.</summary>
    private static string? Cut(string? value, int max)
    {
        // An empty value becomes null, so the field is left out of the request rather than sent as
        // "".
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // The result is exactly max characters, the last being the ellipsis: a 250-character title
        // with MaxTitle 200 becomes 199 characters plus "…".
        return value.Length <= max ? value : string.Concat(value.AsSpan(0, max - 1), "…");
    }
}
