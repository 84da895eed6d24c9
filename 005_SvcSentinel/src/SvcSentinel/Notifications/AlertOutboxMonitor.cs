using SOLMEVIO.Tools.RelayClient;

namespace SvcSentinel.Notifications;

/// <summary>
///     Watches the alert outbox for the Notifications page's status line: counts alerts that could
///     not be stored for sending and describes the outbox state.
/// </summary>
/// <param name="status">Reads the current outbox status; when omitted no status is known.</param>
internal sealed class AlertOutboxMonitor(Func<RelayStatus?>? status = null)
    {
    private readonly Func<RelayStatus?> _status = status ?? (() => null);
    private long _notStored;
    private long _lastNotStoredTicks;

    /// <summary>How many alerts could not be stored for sending.</summary>
    public long NotStored => Interlocked.Read(ref _notStored);

    /// <summary>When an alert last could not be stored, or null if never.</summary>
    public DateTime? LastNotStoredUtc
        {
        get
            {
            var ticks = Interlocked.Read(ref _lastNotStoredTicks);
            // Zero ticks means never recorded.
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
            }
        }

    /// <summary>Records one alert that could not be stored for sending.</summary>
    public void RecordNotStored()
        {
        // Interlocked keeps the count and time consistent when alerts fail on several threads at
        // once; the two updates are not atomic together.
        Interlocked.Increment(ref _notStored);
        Interlocked.Exchange(ref _lastNotStoredTicks, DateTime.UtcNow.Ticks);
        }

    /// <summary>The status sentence for the current outbox; a failing status read counts as no status.</summary>
    public (string Text, bool Problem) Describe()
        {
        RelayStatus? record = null;

        try
            {
            record = _status();
            }
        catch
            {
            }

        return Describe(record, NotStored);
        }

    /// <summary>
    ///     The status sentence for a given outbox report. Pure so the wording can be tested without a
    ///     real outbox. Alerts that are merely waiting to be delivered are still kept and will go out
    ///     (<see cref="RelayStatus.OutboxCount"/> greater than zero gives a softer sentence); those
    ///     that could not be kept at all, or an outbox that is refusing new items, are a <c>Problem</c>.
    /// </summary>
    internal static (string Text, bool Problem) Describe(RelayStatus? record, long notStored)
        {
        // Lost alerts are checked first because they were never sent; waiting alerts are still
        // kept.
        if (notStored > 0)
            return (notStored + " alert(s) could not be saved for sending (the disk is nearly full or the notification outbox file cannot be used) and were NOT sent. " +
                    @"Free some disk space or check that the service can write to C:\ProgramData\SvcSentinel\Notifications, then see the SvcSentinel log.", true);

        // A disk guard or disk-full error is a problem even when nothing is waiting yet.
        if (record is not null && (record.LastErrorKind == RelayErrorKind.OutboxUnavailable || record.DiskGuardActive))
            return ("The notification outbox cannot take new alerts reliably (the disk is nearly full or the outbox file cannot be used). " +
                    @"Free some disk space or check that the service can write to C:\ProgramData\SvcSentinel\Notifications, then see the SvcSentinel log.", true);

        if (record is not null && record.OutboxCount > 0)
            {
            var cause = record.LastErrorKind switch
                {
                RelayErrorKind.Network => "SOLMEVIO cannot be reached from this computer",
                RelayErrorKind.ServerUnavailable => "SOLMEVIO is busy",
                RelayErrorKind.RateLimited => "SOLMEVIO asked for a short pause",
                RelayErrorKind.NoLicence => "there is no license yet",
                RelayErrorKind.LicenceRefused => "the license was not accepted",
                RelayErrorKind.ClientError => "SOLMEVIO did not accept them",
                _ => "they are being sent"
                };

            return (record.OutboxCount + " alert(s) are waiting to be sent (" + cause + "). They are kept on this computer and go out as soon as it works.", false);
            }

        // An empty outbox with no errors gives empty text and no problem.
        return ("", false);
        }
    }
