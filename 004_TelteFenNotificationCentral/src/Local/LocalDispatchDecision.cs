namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// What to do with a destination after a real delivery attempt: the updated counters, the
/// back-off or last-attempt stamps, and whether sent items should now be removed.
/// </summary>
/// <remarks>
/// Carried separately from the row it describes so the caller can write the row and the
/// decision in one transaction, together with the delivery record and any deletions.
/// </remarks>
public sealed record LocalDispatchDecision(int ConsecutiveFailures, int ConsecutiveGone, DateTime? NextAttemptUtc, DateTime? LastSentUtc, DateTime? LastSuccessUtc, DateTime? LastFailureUtc, string? LastError, bool DeleteSentItems, bool DeleteAllPending, bool Disable, string? DisabledReason, LocalDeliveryRecord Delivery)
{
    /// <summary>Writes the decision onto the destination row, with its update stamp.</summary>
    public void ApplyTo(LocalDestinationRecord d, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(d);

        // Every counter and stamp is copied as given, nulls included, so a Sent decision clears
        // NextAttemptUtc and LastError on the row.
        d.ConsecutiveFailures = ConsecutiveFailures;
        d.ConsecutiveGone = ConsecutiveGone;
        d.NextAttemptUtc = NextAttemptUtc;
        d.LastSentUtc = LastSentUtc;
        d.LastSuccessUtc = LastSuccessUtc;
        d.LastFailureUtc = LastFailureUtc;
        d.LastError = LastError;
        d.UpdatedUtc = nowUtc;

        // Enabled is only ever cleared here, never set; switching a destination back on is left to
        // whatever re-tests or re-adds it.
        if (Disable)
        {
            d.Enabled = false;
            d.DisabledReason = DisabledReason;
        }
    }
}
