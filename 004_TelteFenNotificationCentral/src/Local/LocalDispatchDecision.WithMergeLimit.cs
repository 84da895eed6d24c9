namespace TelteFen.NotificationCentral.Local;

/// <summary>What to do after a delivery attempt, worked out by
/// <see cref="LocalDispatchRules.Decide"/>. Pure data, so the whole failure-handling set is
/// testable without a network or a clock.</summary>
public sealed class LocalDispatchDecision
{
    public bool DeleteSentItems { get; init; }
    public bool DeleteAllPending { get; init; }
    public bool Disable { get; init; }
    public string DisabledReason { get; init; } = "";

    /// <summary>0 = none (or a successful send), 1..4 on consecutive hard failures.</summary>
    public int ConsecutiveFailures { get; set; }
    public bool ClearLastError { get; init; }
    public DateTime NextAttemptUtc { get; init; }

    /// <summary>0 = keep, 1 = merge. Clamped to ">= 1" when something was posted.</summary>
    public int LastMergeLimit { get; set; }
    public string LastError { get; set; } = "";

    /// <summary>The delivery row to record. Its <c>Id</c> is filled by the runner, which owns
    /// the id counter.</summary>
    public LocalDeliveryRecord? Delivery { get; init; }

    /// <summary>Mutate a destination in place to what the decision says. No failure count on the
    /// floor, no retry time in the past, no ceiling above the maximum the wire allows.</summary>
    /// <param name="lastAttempt">The dispatcher passes the send's completion time so a slow send
    /// does not eat into the backoff window.</param>
    public void ApplyTo(LocalDestinationRecord d, DateTime lastAttempt)
    {
        // DeleteAllPending takes precedence over DeleteSentItems. Either one clears both the count
        // and its start time, so no half-open batch is left behind.
        if (DeleteAllPending)
        {
            d.PendingCount = 0;
            d.FirstPendingAtUtc = null;
        }
        else if (DeleteSentItems && d.PendingCount > 0)
        {
            // Everything out this round was deleted; nothing of it was re-queued.
            d.PendingCount = 0;
            d.FirstPendingAtUtc = null;
        }

        if (Disable) { d.Enabled = false; d.DisabledReason = DisabledReason; }

        // The stored failure count is never negative, even if a decision carries a negative value.
        d.ConsecutiveFailures = Math.Max(0, ConsecutiveFailures);
        if (ClearLastError) d.LastError = "";
        d.NextAttemptUtc = NextAttemptUtc;
        d.LastAttemptUtc = lastAttempt;
        // StartedAtUtc is written only on the first attempt and kept after that. LastAttemptAtUtc
        // moves on every attempt, and both use the round-trip "O" format.
        if (string.IsNullOrEmpty(d.StartedAtUtc)) d.StartedAtUtc = lastAttempt.ToString("O");
        d.LastAttemptAtUtc = lastAttempt.ToString("O");

        // Zero leaves the stored limit as it is. A positive value is clamped into
        // 1..MaxMergeLimit, so a value above the maximum is stored as the maximum.
        if (LastMergeLimit > 0) d.MergeLimit = Math.Clamp(LastMergeLimit, 1, NotificationItem.MaxMergeLimit);
        // Errors are stored capped at 5000 characters. An empty LastError leaves the stored error
        // unchanged unless ClearLastError was set.
        if (!string.IsNullOrEmpty(LastError)) d.LastError = NotificationText.Truncate(LastError, 5000);
    }
}
