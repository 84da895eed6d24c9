namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// The rules that decide, for one destination, what should be attempted next and how the
/// attempt changes its state.
/// </summary>
/// <remarks>
/// Kept out of the coordinator so the dispatch loop only does I/O.
/// </remarks>
public static class LocalDispatchRules
{
    /// <summary>
    /// The retry ladder, by consecutive-failure count: 1 min, 2, 5, 15, 30, then 60 for
    /// everything after.
    /// </summary>
    public static IReadOnlyList<TimeSpan> Backoff { get; } =
        [ TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(60) ];

    /// <summary>
    /// The wait before the next attempt, given how many failures have happened so far.
    /// </summary>
    public static TimeSpan Delay(int failures, TimeSpan? retryAfter)
    {
        // Failures are clamped to 1..6 before indexing, so zero or negative counts use the first
        // step and counts past six stay on 60 minutes.
        var ladder = Backoff[Math.Clamp(failures, 1, Backoff.Count) - 1];
        // A server retry-after only lengthens the wait: 3 failures with 20 minutes gives 20, with
        // 2 minutes gives 5.
        return retryAfter is { } after && after > ladder ? after : ladder;
    }

    /// <summary>
    /// Whether an event type matches a destination's patterns — an exact name, or a trailing
    /// <c>*</c> for a prefix. <c>*</c> matches all.
    /// </summary>
    public static bool EventTypeMatches(IReadOnlyList<string> patterns, string eventType)
    {
        // A trailing star is cut off and the rest used as an ordinal prefix, so "order.*" matches
        // "order.paid" but not "order"; matching is case-sensitive.
        return patterns.Any(p => p == "*" ||
            string.Equals(p, eventType, StringComparison.Ordinal) ||
            (p.EndsWith('*') && eventType.StartsWith(p[..^1], StringComparison.Ordinal)));
    }

    /// <summary>Whether a notification is for this destination, by its own filters.</summary>
    public static bool Matches(LocalDestinationRecord d, NotificationItem e)
        => d.Enabled
           && (d.Scope is null || string.Equals(d.Scope, e.Scope, StringComparison.OrdinalIgnoreCase))
           && EventTypeMatches(d.EventTypes, e.EventType)
           && e.Level >= d.MinSeverity;

    /// <summary>
    /// The pending rows eligible now, oldest first. During quiet hours only urgent ones are.
    /// </summary>
    public static IReadOnlyList<LocalPendingRecord> Eligible(IEnumerable<LocalPendingRecord> pending, QuietHoursSetting? quiet, DateTimeOffset now)
    {
        // With no quiet-hours setting nothing is held back.
        var inQuiet = quiet is not null && quiet.IsActive(now);
        return pending
            .OrderBy(p => p.Id)
            .Where(p => !inQuiet || p.Item.Level >= NotificationLevel.Urgent)
            .ToList();
    }

    /// <summary>
    /// True when a destination should be attempted now: enabled, has something eligible, not
    /// in a failure back-off, and its batch window has passed since the last send.
    /// </summary>
    public static bool IsDue(LocalDestinationRecord d, bool hasEligibleItems, DateTime nowUtc, TimeSpan batchWindow)
    {
        if (!d.Enabled || !hasEligibleItems)
        {
            return false;
        }

        if (d.NextAttemptUtc is { } next && next > nowUtc)
        {
            return false;
        }

        // With no earlier send the destination is due at once; otherwise it must be at least one
        // batch window after the last send, boundary included.
        return d.LastSentUtc is not { } last || last <= nowUtc - batchWindow;
    }

    /// <summary>Works out what a delivery result means for the counters and the back-off.</summary>
    public static LocalDispatchDecision Decide(LocalDestinationRecord d, SendResult r, int itemCount, DateTime nowUtc, LocalNotificationOptions o)
    {
        ArgumentNullException.ThrowIfNull(d);
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(o);

        // Copied once: the decision is computed from a snapshot, and the caller commits it,
        // so a failure before that leaves the row untouched.
        var failures = d.ConsecutiveFailures;
        var gone = d.ConsecutiveGone;
        DateTime? next = d.NextAttemptUtc;
        DateTime? lastSent = d.LastSentUtc;
        DateTime? lastSuccess = d.LastSuccessUtc;
        DateTime? lastFailure = d.LastFailureUtc;
        var lastError = d.LastError;

        var deleteSent = false;
        var deleteAll = false;
        string? disabled = null;

        switch (r.Outcome)
        {
            case SendOutcome.Sent:
                deleteSent = true;
                failures = 0;
                gone = 0;
                next = null;
                lastSent = nowUtc;
                lastSuccess = nowUtc;
                lastError = null;
                break;

            // A transient failure breaks any run of Gone results, so only unbroken Gone results
            // count toward GoneLimit.
            case SendOutcome.Transient:
                failures++;
                gone = 0;
                next = nowUtc + Delay(failures, r.RetryAfter);
                lastFailure = nowUtc;
                lastError = r.Error;
                break;

            case SendOutcome.Gone:
                failures++;
                gone++;
                next = nowUtc + Delay(failures, r.RetryAfter);
                lastFailure = nowUtc;
                lastError = r.Error;
                // A limit of zero or less is treated as 1, so the first Gone disables the
                // destination and drops every pending item.
                if (gone >= Math.Max(1, o.GoneLimit))
                {
                    deleteAll = true;
                    disabled = $"Connection permanently gone ({gone}× {Describe(r)}) — re-add the destination to reconnect.";
                }
                break;

            case SendOutcome.Rejected:
                // The message was refused, not the endpoint — retrying the same batch
                // produces the same refusal, so drop it and move on rather than backing off.
                deleteSent = true;
                failures++;
                gone = 0;
                // Clearing the back-off lets the next batch go at once, though the failure still
                // counts toward FailureLimit.
                next = null;
                lastSent = nowUtc;
                lastFailure = nowUtc;
                lastError = r.Error;
                break;
        }

        // A destination that keeps failing with nothing changing is a dead end — unless it
        // has already been stopped for being gone, which is the more precise reason.
        if (disabled is null && failures >= Math.Max(1, o.FailureLimit))
        {
            disabled = $"{failures} consecutive failures ({Describe(r)}) — re-test the destination to switch it back on.";
        }

        var record = new LocalDeliveryRecord
        {
            DestinationId = d.Id,
            AttemptUtc = nowUtc,
            Outcome = r.Outcome.ToString(),
            HttpStatus = r.HttpStatus,
            ItemCount = itemCount,
            IsTest = false,
            Error = NotificationText.OneLine(r.Error, 400) is { Length: > 0 } e ? e : null,
            ElapsedMs = (int)Math.Clamp(r.Elapsed.TotalMilliseconds, 0, int.MaxValue)
        };

        return new LocalDispatchDecision(failures, gone, next, lastSent, lastSuccess, lastFailure, lastError,
            deleteSent, deleteAll, disabled is not null, NotificationText.OneLine(disabled, 400) is { Length: > 0 } dr ? dr : null, record);
    }

    /// <summary>
    /// The HTTP status is preferred, then the error text cut to 120 characters, then the outcome
    /// name.
    /// </summary>
    private static string Describe(SendResult r) => r.HttpStatus is { } s ? $"HTTP {s}" : NotificationText.OneLine(r.Error, 120) is { Length: > 0 } e ? e : r.Outcome.ToString();
}
