using System.Threading.Channels;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Hosting;

namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// The drop-don't-block side of notification delivery. <see cref="TryPublish"/> is the one call a
/// producer service makes when its own work needs reporting, and it returns immediately whatever is
/// happening downstream: if the centre is slow or the queue behind it is backing up, the event is
/// dropped and counted rather than parked on a request thread. A job that stalled because
/// notification delivery was busy would turn notification outage into production outage, which is
/// the failure this exists to prevent.
/// </summary>
public sealed class NotificationCentralPublisher : BackgroundService, INotificationPublisher
{
    /// <summary>
    /// Tuning constants, hard-coded.
    /// </summary>
    public const int Capacity = 10_000;
    /// <summary>
    /// The age limit counts from when the event was queued, not from its first send, so time spent
    /// waiting behind other events also uses up its retry budget.
    /// </summary>
    public static readonly TimeSpan MaxRetryAge = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Indexed by attempt number and capped at the last entry. The waits go 1s, 2s, 5s, 10s, then
    /// 30s for every later attempt.
    /// </summary>
    private static readonly TimeSpan[] backoff =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)
    ];

    /// <summary>
    /// SingleReader matches the single ExecuteAsync loop. DropWrite means a full queue never blocks
    /// the writer.
    /// </summary>
    private readonly Channel<(EventRequest Request, DateTimeOffset Queued)> queue =
        Channel.CreateBounded<(EventRequest, DateTimeOffset)>(new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
            SingleReader = true
        });
    private readonly NotificationCentralClient client;
    private readonly Func<NotificationCentralClientOptions> settings;
    private readonly ILogger log;
    private readonly TimeProvider time;
    /// <summary>
    /// Shared by TryPublish and the delivery loop on different threads, so it is only touched
    /// through Interlocked.
    /// </summary>
    private long dropped;

    public NotificationCentralPublisher(NotificationCentralClient client,
        Func<NotificationCentralClientOptions> options,
        ILogger<NotificationCentralPublisher>? log = null, TimeProvider? time = null)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.settings = options ?? throw new ArgumentNullException(nameof(options));
        this.log = log ?? NullLogger<NotificationCentralPublisher>.Instance;
        this.time = time ?? TimeProvider.System;
    }

    /// <summary>Number of events dropped since startup (disabled, capacity full, or delivery given up).
    /// Cumulative; a throttled warning is logged on the 1st and every 100th queue-full drop.</summary>
    public long Dropped => Interlocked.Read(ref dropped);

    /// <summary>Events waiting in the queue. Cheap observability for a health probe; 0 when drained.</summary>
    public int Pending => queue.Reader.Count;

    public bool TryPublish(EventRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Options are read on every call, so turning publishing off in config takes effect without
        // a restart. Events published while it is off still count as dropped.
        if (!settings().Enabled)
        {
            Interlocked.Increment(ref dropped);
            return false;
        }

        // The event is prepared on the caller's thread, and the prepared copy is what gets queued
        // and later delivered.
        EventRequest sent = NotificationCentralClient.Prepare(request);
        if (queue.Writer.TryWrite((sent, time.GetUtcNow())))
            return true;
        // Only the 1st, 101st, 201st and so on queue-full drops are logged, so a sustained
        // overflow cannot flood the log. Drops for a disabled publisher also advance this counter.
        if (Interlocked.Increment(ref dropped) % 100 == 1)
            log.LogWarning("Notification-centre publisher queue full; dropped event {EventType}. Dropped={Dropped}.",
                          request.EventType, Dropped);
        return false;
    }

    /// <summary>
    /// One loop, so the flow is strictly sequential: nothing later can overtake an event that is
    /// still retrying.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation ends the loop, and anything still queued is not delivered. The filtered
            // catch below ignores only shutdown cancellation, so any other exception still
            // escapes.
            await foreach (var (request, queued) in queue.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
                await DeliverAsync(request, queued, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One event, retried with capped backoff until <see cref="MaxRetryAge"/> elapses counted from
    /// when it was queued. Queued events survive a short centre outage, but an event nobody will
    /// ever send must not wedge the strictly sequential loop behind it forever; what still fails
    /// after the deadline is dropped and counted.
    /// </summary>
    public async Task<bool> DeliverAsync(EventRequest request, DateTimeOffset queued, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // Success returns at once. Only the transient NotificationCentralException branch
                // loops back for another attempt.
                await client.PublishAsync(request, ct).ConfigureAwait(false);
                return true;
            }
            catch (NotificationCentralException ex) when (!ex.IsTransient)
            {
                Interlocked.Increment(ref dropped);
                log.LogWarning("Notification-centre publisher dropped event {EventId} ({EventType}): {Error} ({Detail}).",
                              request.EventId, request.EventType, ex.Error, ex.Detail);
                return false;
            }
            catch (Exception ex) when (ex is not NotificationCentralException and not OperationCanceledException)
            {
                // A malformed response body or any other serialization failure would otherwise
                // escape the loop. Drop and count rather than escape; transient centre failures are
                // handled by the retrying catch below.
                Interlocked.Increment(ref dropped);
                log.LogError("Notification-centre publisher dropped event {EventId} ({EventType}) after an unexpected {ExceptionType} while serializing or reading the response.",
                              request.EventId, request.EventType, ex.GetType().Name);
                return false;
            }
            catch (NotificationCentralException ex)
            {
                // Example: on the third failure (attempt 2) the delay is 5s. From the fifth
                // failure onward it stays at 30s.
                var delay = backoff[Math.Min(attempt, backoff.Length - 1)];
                // The check includes the coming delay, so the loop never sleeps past the deadline.
                // An event queued 9m45s ago facing a 30s wait is dropped now rather than retried
                // at 10m15s.
                if (time.GetUtcNow() + delay - queued > MaxRetryAge)
                {
                    Interlocked.Increment(ref dropped);
                    log.LogError("Notification-centre publisher gave up on event {EventId} ({EventType}) after {MaxRetryAge} of retrying: {Error} ({Detail}). Dropped.",
                                request.EventId, request.EventType, MaxRetryAge.TotalMinutes, ex.Error, ex.Detail);
                    return false;
                }
                // Uses the injected TimeProvider so tests can advance time. A cancelled wait
                // throws OperationCanceledException, which none of the catches above handle.
                await Task.Delay(delay, time, ct).ConfigureAwait(false);
            }
        }
    }
}
