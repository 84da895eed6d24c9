using Serilog;
using TelteFen.NotificationCentral.Client;

namespace SvcSentinel.Notifications;

/// <summary>
/// Do the destinations that could ever be notified exist, remembered briefly.
/// </summary>
/// <remarks>
/// <para>
/// An answer is remembered for <see cref="MaxAge"/>, so that not every event costs a
/// round trip to NotificationCentral.
/// </para>
/// <para>
/// <b>Wrong about "none"</b> is the expensive direction, so an answer that could not be
/// obtained is not remembered as "none": the last known answer stays (or "any" when
/// there is none yet) and the question is asked again on the next event.
/// </para>
/// <para>
/// The probe is a parameter so a test can drive the sequence of answers without a
/// network.
/// </para>
/// </remarks>
internal sealed class DestinationPresence
{
    /// <summary>
    /// How long an answer is remembered before asking again.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);

    private readonly Func<CancellationToken, Task<bool>> _probe;
    private readonly TimeProvider _time;

    // Wall clock time of the last answer; MinValue until one has been had.
    private DateTimeOffset _checkedUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Null until the first answer; a failure before then is treated as "any", never as "none".
    /// </summary>
    private bool? _any;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DestinationPresence(Func<CancellationToken, Task<bool>> probe, TimeProvider? time = null)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The presence check over a NotificationCentral client, listing the destinations
    /// for this computer.
    /// </summary>
    public static DestinationPresence For(NotificationCentralClient client, Func<string> computer)
        => new(async ct =>
        {
            IReadOnlyList<DestinationInfo> destinations = await client.ListDestinationsAsync(null, computer(), ct);

            // Destinations are listed for this computer and then filtered again here, so a
            // disabled or foreign-scoped one does not count as "any".
            return AnyFor(destinations, computer());
        });

    /// <summary>
    /// A destination that can still be told about for this computer: enabled and either
    /// global (an empty scope) or scoped to this computer, compared without regard to
    /// case.
    /// </summary>
    public static bool AnyFor(IEnumerable<DestinationInfo> destinations, string computer)
        => destinations.Any(d => d.Enabled && (string.IsNullOrEmpty(d.Scope) || string.Equals(d.Scope, computer, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Whether there is at least one destination.
    /// </summary>
    public async Task<bool> AnyAsync(CancellationToken ct)
    {
        // A fresh answer needs no lock. The lock is taken only when the question must
        // actually be asked, and held across the await so two events at once do not both ask.
        if (_any is { } answer && _time.GetUtcNow() - _checkedUtc < MaxAge)
        {
            return answer;
        }

        // Cancellation while waiting throws before the try, so Release is never called for a gate
        // that was not entered.
        await _gate.WaitAsync(ct);

        try
        {
            // Another caller may have got here first and done the asking while this one
            // waited.
            if (_any is { } stillStanding && _time.GetUtcNow() - _checkedUtc < MaxAge)
            {
                return stillStanding;
            }

            try
            {
                // Set dates the answer only after the probe returns, so a slow probe still counts
                // its ten minutes from the moment it answered.
                Set(await _probe(ct));
            }
            catch (NotificationCentralException ex) when (ex.Error == "not_configured" || ex.StatusCode == 401)
            {
                // Not configured, or the token is refused: there is nowhere to deliver to.
                Set(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning("NotificationCentral: could not check for destinations ({ExceptionType}); using the last known answer", ex.GetType().Name);

                // Without any earlier answer the result is "any", so a failed first check still
                // lets the alert through; nothing is remembered, so the next event asks again.
                return _any ?? true;
            }

            // Every path that reaches here has just called Set, so _any is no longer null.
            return (bool)_any!;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Makes the answer <paramref name="any"/> and dates it now.</summary>
    public void Set(bool any)
    {
        // Set also serves callers that know the answer already; it overrides a fresh answer and
        // starts a new ten minutes.
        _any = any;
        _checkedUtc = _time.GetUtcNow();
    }

    /// <summary>Forgets the age of the last answer so the next call asks again.</summary>
    public void Invalidate() => _checkedUtc = DateTimeOffset.MinValue;
}
