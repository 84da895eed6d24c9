using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// The <see cref="INotificationPublisher"/> a service injects, and the switch that decides where
/// events go:
/// <list type="bullet">
/// <item><description>a configured token routes through the encrypted relay (dropped, with one
/// logged error, when no relay publisher is registered);</description></item>
/// <item><description>no token at all keeps the HTTP endpoint.</description></item>
/// </list>
/// </summary>
public sealed class NotificationCentralRoutingPublisher : INotificationPublisher
{
    private readonly NotificationCentralPublisher http;
    private readonly NotificationCentralRelayPublisher? relay;
    private readonly Func<NotificationCentralClientOptions> settings;
    private readonly ILogger log;
    private int tokenMismatchWarned;

    public NotificationCentralRoutingPublisher(NotificationCentralPublisher http,
        NotificationCentralRelayPublisher? relay,
        Func<NotificationCentralClientOptions> options,
        ILogger<NotificationCentralRoutingPublisher>? log = null)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        this.relay = relay;
        this.settings = options ?? throw new ArgumentNullException(nameof(options));
        this.log = log ?? NullLogger<NotificationCentralRoutingPublisher>.Instance;
    }

    public bool TryPublish(EventRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        NotificationCentralClientOptions o = settings();
        // Only a null token keeps the HTTP path. Any non-null token, even an empty one, takes the
        // relay path.
        if (o.LicenseToken is null)
            return http.TryPublish(request);
        // Enabled is checked here only for the relay branch; the HTTP publisher checks it itself.
        if (!o.Enabled)
            return false;
        if (relay is null)
        {
            // Exchange makes the error log once per instance, even when threads race. Later drops
            // return false silently.
            if (Interlocked.Exchange(ref tokenMismatchWarned, 1) == 0)
                log.LogError("LicenseToken is an solmevio_live. token but no relay publisher was registered; the event was dropped (call AddNotificationCentralRelayAsync, DEC-100).");
            return false;
        }
        return relay.TryPublish(request);
    }
}
