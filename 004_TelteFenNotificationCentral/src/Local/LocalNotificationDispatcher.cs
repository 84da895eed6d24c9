/*
 * Runs the background delivery loop. Each pass optionally housekeeps, then reads the store for
 * destinations that are due and their eligible pending items, and sends each destination's batch
 * concurrently. For each batch it computes a LocalDispatchDecision and writes it back in one store
 * update, together with a new delivery row. State is flushed after every pass and once more on
 * shutdown. While the loop runs, service.ProcessQueueAsync runs alongside it and is awaited only
 * after the loop ends.
 */
using SOLMEVIO_Tools_RelayClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TelteFen.NotificationCentral.Local;

/// <summary>The standalone runner. Each pass runs housekeeping (at most every ten minutes),
/// then sends every due destination's eligible items, different destinations in parallel.
/// Between passes it waits on the service's signal or
/// <see cref="LocalNotificationOptions.PollInterval"/>. Passes never overlap.</summary>
public sealed class LocalNotificationDispatcher : BackgroundService
{
    private readonly LocalNotificationService service;
    private readonly ILocalDestinationStore store;
    private readonly ILocalSender sender;
    private readonly ILogger logger;
    private readonly TimeProvider clock;
    /// <summary>
    /// A single permit keeps calls to RunOnceAsync from overlapping, whether they come from the
    /// loop or an outside caller, and it also guards lastHousekeepingUtc.
    /// </summary>
    private readonly SemaphoreSlim passGate = new(1, 1);
    /// <summary>
    /// Starting at MinValue makes the very first pass housekeep.
    /// </summary>
    private DateTime lastHousekeepingUtc = DateTime.MinValue;
    private static readonly TimeSpan HousekeepingInterval = TimeSpan.FromMinutes(10);

    /// <summary>Wire the service, the store and the sender.</summary>
    public LocalNotificationDispatcher(
        LocalNotificationService service, ILocalDestinationStore store, ILocalSender sender,
        ILogger<LocalNotificationDispatcher>? log = null, TimeProvider? time = null)
    {
        this.service = service ?? throw new ArgumentNullException(nameof(service));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.sender = sender ?? throw new ArgumentNullException(nameof(sender));
        logger = (ILogger?)log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        clock = time ?? TimeProvider.System;
    }

    /// <summary>The service's current options.</summary>
    private LocalNotificationOptions Options => service.Options;

    /// <summary>Run until cancelled: a pass, a flush, then a wait.</summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yields so the host's startup is not held up by the synchronous start of the loop.
        await Task.Yield();
        // Started here but awaited only after the loop exits.
        var fire = service.ProcessQueueAsync(stoppingToken);
        // Limits pass-failure logging to one entry per five minutes, and MinValue lets the first
        // failure log at once.
        var lastFailureLogged = DateTime.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                await store.FlushAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure ends this pass but not the loop. Only the exception's type
                // name is logged, and the next pass comes after the usual wait.
                var now = clock.GetUtcNow().UtcDateTime;
                if (now - lastFailureLogged > TimeSpan.FromMinutes(5))
                {
                    lastFailureLogged = now;
                    logger.LogError(
                       "Dispatcher pass failed: {exception}. Will retry every {interval} seconds.",
                       ex.GetType()
                       .Name, Options.PollInterval.TotalSeconds);
                }
            }

            // The wait ends early when signalled and otherwise after PollInterval. Cancellation
            // leaves the loop.
            try { await service.A().WaitAsync(Options.PollInterval, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        try { await fire.ConfigureAwait(false); } catch (OperationCanceledException) { }

        // Uses CancellationToken.None because stoppingToken is already cancelled at this point. A
        // failed final flush is only logged.
        try { await store.FlushAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { logger.LogWarning("Final local state flush failed: {exception}.", ex.GetType().Name); }
    }

    /// <summary>One pass: housekeeping when due, then send what is due; returns how many
    /// destinations were due this pass.</summary>
    public async Task<int> RunOnceAsync(CancellationToken ct = default)
    {
        await passGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The clock is read once per pass, so every destination is judged against the same
            // instant: now for quiet hours, utc for due times.
            var now = clock.GetUtcNow();
            var utc = now.UtcDateTime;

            // Housekeeping runs at most once every 10 minutes.
            if (utc - lastHousekeepingUtc >= HousekeepingInterval)
            {
                // The stamp is set before housekeeping runs, so a housekeeping exception still
                // delays the next attempt by ten minutes. With a run at 12:00, passes at 12:05
                // skip it and the pass at 12:10 runs it.
                lastHousekeepingUtc = utc;
                await service.HousekeepAsync(ct).ConfigureAwait(false);
            }

            // The due check is told whether any items are eligible right now. Each due destination
            // is cloned so the send works on a snapshot outside the store. At least one item is
            // taken even when MaxItemsPerPost is 0 or negative, because Math.Max(1, 0) is 1.
            List<(LocalDestinationRecord Dest, List<LocalPendingRecord> Items)> work = await store.ReadAsync(s =>
                s.Destinations
                   .Where(d => LocalDispatchRules.IsDue(d, LocalDispatchRules.Eligible(s.Pending.Where(p => p.DestinationId == d.Id), s.QuietHours, now).Count > 0, utc, Options.BatchWindow))
                   .Select(d => (d.Clone(), LocalDispatchRules.Eligible(s.Pending.Where(p => p.DestinationId == d.Id), s.QuietHours, now)
                       .Take(Math.Max(1, Options.MaxItemsPerPost))
                       .ToList())).ToList(), ct).ConfigureAwait(false);
            if (work.Count == 0) return 0;

            // Destinations are sent in parallel, and each call catches its own send errors.
            await Task.WhenAll(work.Select(w => SendToDestinationAsync(w.Dest, w.Items, ct)))
               .ConfigureAwait(false);

            return work.Count;
        }
        finally { passGate.Release(); }
    }

    /// <summary>One destination: send its due batch, then apply the outcome.</summary>
    private async Task SendToDestinationAsync(LocalDestinationRecord dest, List<LocalPendingRecord> items, CancellationToken ct)
    {
        // Taken before the send, this one time drives the decision and is also recorded as the
        // attempt time.
        var nowUtc = clock.GetUtcNow().UtcDateTime;
        SendResult result;
        // With an empty target the sender is never called, and the attempt is treated as a
        // rejection.
        if (dest.Target.Length == 0)
        {
            // A destination without a target has nowhere to post to.
            result = new SendResult(SendOutcome.Rejected, null, "Destination has no target URL to post to.", null, TimeSpan.Zero, null);
        }
        else
        {
            try
            {
                // Each send gets a fresh 32-hex-digit id.
                result = await sender.SendAsync(
                                 new SendRequest(
                                    dest.Kind,
                                    dest.Target,
                                    dest.SigningSecret,
                                    items.Select(i => i.Item).ToList(),
                                    Options.EffectiveDisplayName(),
                                    Guid.NewGuid()
                                       .ToString("N"),
                                    false)
                               , ct)
                           .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // On shutdown the attempt is dropped unrecorded, so the destination and its
                // pending items stay as they were.
                return;
            }
            catch (Exception ex)
            {
                // Any other exception counts as a transient failure, and only its type name is
                // kept.
                result = new SendResult(SendOutcome.Transient, null, $"Send failed: {ex.GetType().Name}.", null, TimeSpan.Zero, null);
            }
        }

        // The error text passes through LocalNotificationService.A, first with the target and
        // signing secret and then with 400, before it is stored or logged.
        result = result with
        {
            Error = LocalNotificationService.A(
                LocalNotificationService.A(
                    result.Error,
                    new[] { dest.Target, dest.SigningSecret }), 400)
        };

        var decision = LocalDispatchRules.Decide(dest, result, items.Count, nowUtc, Options);
        // Only items sent in this batch are deleted, so items queued during the send survive.
        var ids = items.Select(i => i.Id).ToHashSet();
        try
        {
            // CancellationToken.None lets the outcome persist even while shutting down.
            var applied = await store.UpdateAsync(s =>
                               {
                                   var d = s.Destinations.FirstOrDefault(x => x.Id == dest.Id);
                                   // If the destination was removed between the read and this
                                   // update, nothing is applied, recorded or logged.
                                   if (d is null) return false;              // removed meanwhile
                                   decision.ApplyTo(d, nowUtc);
                                   if (decision.DeleteAllPending) s.Pending.RemoveAll(p => p.DestinationId == dest.Id);
                                   else if (decision.DeleteSentItems) s.Pending.RemoveAll(p => p.DestinationId == dest.Id && ids.Contains(p.Id));
                                   var row = decision.Delivery;
                                   // Delivery ids come from the store's counter. If LastDeliveryId
                                   // is 41, this row gets 42.
                                   row!.Id = ++s.LastDeliveryId;
                                   s.Deliveries.Add(decision.Delivery); LocalNotificationService.A(s, dest.Id, Options.MaxDeliveriesPerDestination);
                                   return true;
                               }
                           , true, CancellationToken.None)
               .ConfigureAwait(false);
            // A false result from the update means the destination was gone, so nothing is logged.
            if (applied) LogOutcome(dest, result, items.Count, decision);
        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here. Anything else propagates through
            // Task.WhenAll and fails the whole pass.
            logger.LogError("Failed to persist dispatch result for destination {id}: {exception}.", dest.Id, ex.GetType().Name);
        }
    }

    private void LogOutcome(LocalDestinationRecord dest, SendResult result, int batch, LocalDispatchDecision decision)
    {
        switch (result.Outcome)
        {
            case SendOutcome.Sent:
                logger.LogInformation(
                   "Delivered {count} item(s) to {kind} destination {id} (target {target}) in {elapsed} ms.",
                   batch,
                   dest.Kind, dest.Id, dest.TargetHint, (int)result.Elapsed.TotalMilliseconds);
                break;
            case SendOutcome.Rejected:
                logger.LogError(
                   "Discarded one pending item for {kind} destination {id}: {reason}.", dest.Kind,
                   dest.Id, result.Error);
                break;
            // Covers every outcome other than Sent and Rejected, and reports the failure count and
            // retry time from the decision.
            default:
                logger.LogWarning(
                   "Delivery to {kind} destination {id} (target {target}) failed: {outcome} {error}. "
                 + "Failure {failure}; next attempt {retry:O}.", dest.Kind, dest.Id, dest.TargetHint,
                   result.Outcome, result.Error, decision.ConsecutiveFailures,
                   decision.NextAttemptUtc);
                break;
        }

        // Disabling is logged separately, on top of the outcome message.
        if (decision.Disable)
        {
            logger.LogWarning(
               "Disabled {kind} destination {id}: {reason}.", dest.Kind, dest.Id,
               decision.DisabledReason);
        }
    }
}
