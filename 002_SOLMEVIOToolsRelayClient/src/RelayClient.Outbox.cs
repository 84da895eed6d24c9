namespace SOLMEVIO.Tools.RelayClient;

using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

/// <summary>
/// Counts are longs; ErrorKind reports why a flush stopped, alongside how many entries were sent
/// and remain queued.
/// </summary>
public sealed record RelayFlushResult(long Remaining, long Sent, RelayErrorKind ErrorKind);

/// <summary>
/// Seq orders entries; Size and CreatedMs support size and age limits.
/// </summary>
internal readonly record struct OutboxMeta(long Seq, long Size, long CreatedMs);

internal sealed record OutboxRow(long Seq, Guid MessageId, string Type, long SentMs, long CreatedMs, byte[] Body);

internal readonly record struct DeadEntry(OutboxRow Row, string Reason);

/// <summary>What <see cref="OutboxStore.TryAdd"/> did with a message.</summary>
internal enum AddResult
{
    Stored,
    Duplicate,
    Full,
    Failed,
}

public sealed partial class RelayClient
{
    private static readonly TimeSpan StoreRetry = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HousekeepingInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Stores one message in the outbox and wakes the sender. Never sends and never throws for
    /// non-null arguments. A message id already in the outbox counts as stored, so a repeat is
    /// idempotent.
    /// </summary>
    public bool TryEnqueue(string type, byte[] body, Guid messageId)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(body);
        if (_disposed)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(type) || messageId == Guid.Empty)
        {
            CountRejected("A relay message without a type or message id was refused.");
            return false;
        }

        if (body.Length > _o.MaxItemBytes)
        {
            CountRejected($"A {type} message of {body.Length} bytes is larger than MaxItemBytes ({_o.MaxItemBytes}) and was refused.");
            return false;
        }

        OutboxStore? store = EnsureStore();
        if (store is null)
        {
            CountRejected("The relay outbox cannot be opened; a message was refused.");
            return false;
        }

        switch (store.TryAdd(messageId, type, body, _time.GetUtcNow(), 0, out int dropped))
        {
            case AddResult.Stored:
                if (dropped > 0)
                {
                    LogLimited("dropped", () => _log.LogWarning(
                        "The relay outbox is full; {Count} older messages were dropped to make room.", dropped));
                }

                _wake.Writer.TryWrite(true);
                return true;

            case AddResult.Duplicate:
                return true;

            case AddResult.Full:
                CountRejected("The relay outbox is full; a new message was refused.");
                return false;

            default:
                // A store that fails to write is reopened in the background.
                ScheduleReopen();
                CountRejected("The relay outbox could not store a message.");
                return false;
        }
    }

    /// <summary>Stores a typed message under the wire type <see cref="RelayClientOptions.TypeNamer"/> gives it, serialized by <see cref="RelayClientOptions.Serializer"/>.</summary>
    public bool TryEnqueue<T>(T message, Guid? messageId = null)
        where T : notnull
        => TryEnqueue(_namer.GetTypeName(message.GetType()), _serializer(message), messageId ?? Guid.NewGuid());

    /// <summary>
    /// Sends what is queued now, without waiting for <see cref="RelayClientOptions.MaxBatchAge"/>,
    /// until the outbox is empty or a send fails. Never runs at the same time as the sender loop.
    /// </summary>
    public async Task<RelayFlushResult> FlushAsync(CancellationToken ct = default)
    {
        long sentBefore = Interlocked.Read(ref _sentTotal);
        bool failed = false;
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Step step;
            do
            {
                ct.ThrowIfCancellationRequested();
                step = await StepAsync(true, ct).ConfigureAwait(false);
            }
            while (step.Continue);

            failed = step.Failed;
        }
        finally
        {
            _sendGate.Release();
        }

        RelayErrorKind kind;
        lock (_stateLock)
        {
            kind = failed ? _lastError : RelayErrorKind.None;
        }

        return new RelayFlushResult(_store?.Count ?? 0, Interlocked.Read(ref _sentTotal) - sentBefore, kind);
    }

    private async Task SenderLoopAsync(CancellationToken ct)
    {
        long nextHousekeeping = 0;
        while (!ct.IsCancellationRequested)
        {
            Step step;
            await _sendGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                step = await StepAsync(false, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendGate.Release();
            }

            if (step.Continue)
            {
                continue;
            }

            // Housekeeping runs between steps, once at start and then hourly; it takes the store's
            // write lock only per chunk.
            if (_time.GetTimestamp() >= nextHousekeeping && _store is { IsOwner: true } store)
            {
                store.Housekeeping(ct);
                nextHousekeeping = _time.GetTimestamp() + (long)(_time.TimestampFrequency * HousekeepingInterval.TotalSeconds);
            }

            if (!await WaitAsync(step.Wait, step.HonourEnqueue, _poke, ct).ConfigureAwait(false))
            {
                return;
            }
        }
    }

    /// <summary>One send step; a failing store is reopened in the background and counts as outbox trouble.</summary>
    private async Task<Step> StepAsync(bool force, CancellationToken ct)
    {
        try
        {
            return await SendStepAsync(force, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            LogLimited("store-step", () => _log.LogWarning(
                "The relay outbox could not be read ({ExceptionType}); it is reopened.", ex.GetType().Name));
            ScheduleReopen();
            return Failed(RelayErrorKind.OutboxUnavailable);
        }
    }

    private async Task InboxLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                wait = await PullStepAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
            {
                ScheduleReopen();
                wait = InboxFail(RelayErrorKind.OutboxUnavailable);
            }

            if (wait > TimeSpan.Zero && !await WaitAsync(wait, false, _pokeInbox, ct).ConfigureAwait(false))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Writes the completions queued by <see cref="TryComplete"/>. If the write fails they stay
    /// queued and the next step tries again before it sends anything.
    /// </summary>
    private bool RetryPending(OutboxStore store)
    {
        if (_pendingDone.Count == 0 && _pendingDead.Count == 0)
        {
            return true;
        }

        try
        {
            store.Complete(_pendingDone, _pendingDead);
            _pendingDone.Clear();
            _pendingDead.Clear();
            return true;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            LogLimited("complete", () => _log.LogWarning(
                "The relay outbox could not record {Count} settled messages ({ExceptionType}); trying again before the next batch.",
                _pendingDone.Count + _pendingDead.Count, ex.GetType().Name));
            ScheduleReopen();
            return false;
        }
    }

    /// <summary>The licence token, trimmed; null when there is none, the provider fails, or it cannot go in a header.</summary>
    private async Task<string?> GetTokenAsync(CancellationToken ct)
    {
        if (_o.TokenProvider is null)
        {
            return null;
        }

        string? token;
        try
        {
            token = (await _o.TokenProvider(ct).ConfigureAwait(false))?.Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogLimited("token", () => _log.LogWarning(
                "The licence token could not be read ({ExceptionType}); treated as no licence.", ex.GetType().Name));
            return null;
        }

        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        if (token.Any(c => c < 0x20 || c > 0x7E))
        {
            LogUnsendableToken();
            return null;
        }

        return token;
    }

    /// <summary>Opens the outbox; on failure logs, throttles the next try by 30 s and gives null.</summary>
    private OutboxStore? TryOpenStore()
    {
        try
        {
            return OutboxStore.Open(_o, _time, _log);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Volatile.Write(ref _nextStoreTry, _time.GetTimestamp() + (long)(_time.TimestampFrequency * StoreRetry.TotalSeconds));
            LogLimited("open", () => _log.LogError(
                "The relay outbox cannot be opened ({ExceptionType}: {Message}); messages are not stored until it can. Trying again in {Seconds} s.",
                ex.GetType().Name, ex.Message, (int)StoreRetry.TotalSeconds));
            return null;
        }
    }

    /// <summary>Closes the store and opens it again (scheduled by <see cref="ScheduleReopen"/>); the next reopen waits 30 s.</summary>
    private void ReopenStore()
    {
        try
        {
            lock (_storeLock)
            {
                if (_disposed)
                {
                    return;
                }

                OutboxStore? old = _store;
                _store = null;
                // The old store lets go of the file and its lock before the new one takes them.
                old?.Dispose();
                _store = TryOpenStore();
                Volatile.Write(ref _nextStoreTry, _time.GetTimestamp() + (long)(_time.TimestampFrequency * StoreRetry.TotalSeconds));
            }
        }
        finally
        {
            Volatile.Write(ref _reopening, 0);
        }
    }
}
