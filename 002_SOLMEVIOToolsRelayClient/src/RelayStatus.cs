namespace SOLMEVIO.Tools.RelayClient;

/// <summary>Why the last send or pull did not go through.</summary>
public enum RelayErrorKind
{
    /// <summary>No error.</summary>
    None,

    /// <summary>The outbox file cannot be opened or written (disk full, damaged file, no access).</summary>
    OutboxUnavailable,

    /// <summary>The relay answered with a server error or an answer it could not settle anything with.</summary>
    ServerUnavailable,

    /// <summary>There is no licence token.</summary>
    NoLicence,

    /// <summary>The relay refused the licence (401/403).</summary>
    LicenceRefused,

    /// <summary>The relay refused a message for good; it went to the dead-letter log.</summary>
    ClientError,

    /// <summary>The inbox handler failed.</summary>
    HandlerFailed,

    /// <summary>No address of the relay answered.</summary>
    Network,

    /// <summary>The relay asked for a pause (429).</summary>
    RateLimited,
}

/// <summary>A snapshot of the client, readable without any network.</summary>
/// <param name="OutboxCount">Messages waiting in the outbox.</param>
/// <param name="OutboxBytes">Their body bytes.</param>
/// <param name="OldestAge">The age of the oldest waiting message, or null when none waits.</param>
/// <param name="LastSuccessUtc">When the relay last took a batch.</param>
/// <param name="LastErrorKind">Why the last send failed; <see cref="RelayErrorKind.None"/> after a success.</param>
/// <param name="LastErrorUtc">When the last send failed.</param>
/// <param name="NextAttemptUtc">When the sender tries again after a failure.</param>
/// <param name="DeadLetterCount">Entries in the dead-letter log.</param>
/// <param name="DroppedCount">Messages dropped to make room or for their age.</param>
/// <param name="RejectedCount">Messages refused at enqueue since start.</param>
/// <param name="EnqueuedTotal">Messages stored by this instance since start.</param>
/// <param name="SentTotal">Messages the relay accepted since start.</param>
/// <param name="InboxEnabled">An inbox handler is set, so the inbox is pulled.</param>
/// <param name="HandledTotal">Inbox messages handled since start.</param>
/// <param name="InboxLastSuccessUtc">When a pull last went through.</param>
/// <param name="InboxLastErrorKind">Why the last pull failed.</param>
/// <param name="CurrentBaseUrl">The relay address in use.</param>
/// <param name="IsOwner">This instance owns the outbox file and sends.</param>
/// <param name="DiskGuardActive">The outbox drive is low on free space, so the outbox does not grow.</param>
public sealed record RelayStatus(
    long OutboxCount,
    long OutboxBytes,
    TimeSpan? OldestAge,
    DateTimeOffset? LastSuccessUtc,
    RelayErrorKind LastErrorKind,
    DateTimeOffset? LastErrorUtc,
    DateTimeOffset? NextAttemptUtc,
    long DeadLetterCount,
    long DroppedCount,
    long RejectedCount,
    long EnqueuedTotal,
    long SentTotal,
    bool InboxEnabled,
    long HandledTotal,
    DateTimeOffset? InboxLastSuccessUtc,
    RelayErrorKind InboxLastErrorKind,
    string CurrentBaseUrl,
    bool IsOwner,
    bool DiskGuardActive);

/// <summary>A message the relay refused for good, kept in the local dead-letter log.</summary>
public sealed record RelayDeadLetter(Guid MessageId, string Type, string Reason, long Size, DateTimeOffset CreatedUtc, DateTimeOffset DeadUtc);
