/*
 * Moves outbound messages from a SQLite-backed outbox to a relay over HTTP in adaptive batches.
 * When an inbox handler is given, it also pulls inbound messages, hands them to the handler and
 * acknowledges them. Create validates a clone of the options, opens the store and gives the
 * transport any base URL remembered in store meta. SendStepAsync and PullStepAsync each run one
 * round and return how long to wait, and WaitAsync sleeps until that wait ends or a nudge arrives.
 * Error kind, next attempt and counters are shared under _stateLock so GetStatus can read them
 * without network. A store that reports it is not the owner keeps the instance passive.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>The SOLMEVIO Tools relay client: outbound publishing with a disk-backed outbox and polling for inbound messages.</summary>
public sealed partial class RelayClient : IRelayPublisher, IRelayStatusSource, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Wait used by Step.Idle when the outbox is empty; because Idle honours enqueue, a signal on
    /// _wake cuts it short.
    /// </summary>
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Store meta key holding the transport's current base URL, so a new instance starts from the
    /// last URL the transport reported.
    /// </summary>
    private const string BaseUrlMeta = "BaseUrl";

    private readonly RelayClientOptions _o;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly IRelayInboxHandler? _handler;
    private readonly IRelayTypeNamer _namer;
    /// <summary>
    /// Values from this source are clamped to 0..1 in Backoff, so a source outside that range
    /// cannot push waits beyond the computed band.
    /// </summary>
    private readonly Func<double> _jitter;
    private readonly Func<object, byte[]> _serializer;
    private readonly RelayTransport _transport;

    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Each of these channels holds at most one item and drops extra writes, so any number of
    /// signals before a read collapse into one. _wake is awaited only when a step honours enqueue;
    /// _poke and _pokeInbox are the two nudge channels written by WakeUp.
    /// </summary>
    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
    });
    private readonly Channel<bool> _poke = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
    });
    private readonly Channel<bool> _pokeInbox = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
    });

    /// <summary>
    /// _stateLock guards the status fields and the _runTask/_runCts pair; _storeLock serialises
    /// opening the store in EnsureStore.
    /// </summary>
    private readonly object _stateLock = new();
    private readonly object _storeLock = new();
    private readonly Dictionary<string, long> _lastLogged = new();

    /// <summary>
    /// Volatile so the unlocked fast path in EnsureStore sees a store published under _storeLock;
    /// _nextStoreTry is a TimeProvider timestamp before which no open is attempted.
    /// </summary>
    private volatile OutboxStore? _store;
    private long _nextStoreTry;
    /// <summary>
    /// 0 or 1, flipped with CompareExchange in ScheduleReopen so concurrent callers start at most
    /// one ReopenStore task.
    /// </summary>
    private int _reopening;
    private volatile bool _disposed;

    /// <summary>
    /// Outcome of one sender round: Continue asks for another round at once, Wait is the sleep
    /// otherwise, HonourEnqueue lets _wake end that sleep early, and Failed marks an error wait
    /// that ignores enqueue signals so new messages cannot bypass the backoff.
    /// </summary>
    private sealed record Step(
        bool Continue,
        TimeSpan? Wait,
        bool HonourEnqueue,
        bool Failed)
    {
        public static readonly Step Again = new(true, null, false, false);

        public static Step Idle() => new(false, IdlePoll, true, false);

        public static Step WaitFor(TimeSpan wait) => new(false, wait, true, false);

        public static Step Fail(TimeSpan wait) => new(false, wait, false, true);
    }

    /// <summary>
    /// Results gathered by TryComplete before RetryPending is called; SendStepAsync calls
    /// RetryPending before peeking a new batch and gives up the round with OutboxUnavailable when
    /// it returns false.
    /// </summary>
    private readonly List<OutboxRow> _pendingDone = [];
    private readonly List<DeadEntry> _pendingDead = [];

    /// <summary>
    /// Consecutive sender failures, fed to Backoff and reset to zero by a successful ingest.
    /// </summary>
    private int _failures;

    /// <summary>
    /// Adaptive batch size: a refused multi-row batch halves it, and every success doubles it up to
    /// MaxBatchItems. Example with a maximum of 100: a 400 on 100 rows sets 50, then one success
    /// brings it back to 100.
    /// </summary>
    private int _batchLimit;
    private int _clientErrorStreak;
    /// <summary>
    /// Once true, gzip stays off for this client's lifetime.
    /// </summary>
    private bool _gzipRefused;
    /// <summary>
    /// One-shot flag: the next ingest is sent uncompressed, and SendStepAsync clears it as soon as
    /// it reads it.
    /// </summary>
    private bool _plainRetry;
    /// <summary>
    /// Set when the uncompressed retry also failed, so further 400s on gzip bodies skip straight to
    /// splitting; a success clears it.
    /// </summary>
    private bool _skipPlainRetry;
    private DateTimeOffset? _lastSuccess;
    private RelayErrorKind _lastError = RelayErrorKind.None;
    private DateTimeOffset? _lastErrorUtc;
    private DateTimeOffset? _nextAttempt;
    private long _sentTotal;
    private long _rejectedTotal;

    private int _inboxFailures;
    private DateTimeOffset? _inboxLastSuccess;
    private RelayErrorKind _inboxLastError = RelayErrorKind.None;
    private long _handledTotal;

    // Lifecycle.
    private CancellationTokenSource? _runCts;
    private Task? _runTask;

    /// <summary>
    /// The store is opened here; if it cannot be opened or its meta read throws, the transport
    /// starts with no remembered base URL. RememberBaseUrl is handed over so the transport can
    /// persist later URL changes.
    /// </summary>
    private RelayClient(RelayClientOptions options, IRelayInboxHandler? inboxHandler, ILogger log)
    {
        _o = options;
        _handler = inboxHandler;
        _log = log;
        _time = options.TimeProvider ?? TimeProvider.System;
        _namer = options.TypeNamer ?? new MessageIdentityTypeNamer();
        _jitter = options.JitterSource ?? Random.Shared.NextDouble;
        // Serialising with the runtime type rather than object keeps the members of the concrete
        // message type in the JSON.
        _serializer = options.Serializer ?? (m => JsonSerializer.SerializeToUtf8Bytes(m, m.GetType()));
        _batchLimit = options.MaxBatchItems;
        _store = TryOpenStore();
        string? baseUrl = null;
        try
        {
            baseUrl = _store?.GetMeta(BaseUrlMeta);
        }
        catch (SqliteException)
        {
        }

        _transport = new RelayTransport(options, _time, log, baseUrl, RememberBaseUrl);
    }

    /// <summary>Validates a copy of the options and gives back the client.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> is null.</exception>
    /// <exception cref="ArgumentException">The options are invalid.</exception>
    public static RelayClient Create(
        RelayClientOptions options,
        IRelayInboxHandler? inboxHandler = null,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs on the clone, so the client works with exactly the values that passed.
        RelayClientOptions o = options.Clone();
        o.Validate();
        return new RelayClient(o, inboxHandler, logger ?? NullLogger.Instance);
    }

    /// <summary>
    /// The total is always incremented; the warning is rate-limited per distinct text, so an
    /// identical line appears at most once a minute.
    /// </summary>
    private void CountRejected(string? logLine)
    {
        Interlocked.Increment(ref _rejectedTotal);
        if (logLine is not null)
        {
            LogLimited("rejected:" + logLine, () => _log.LogWarning(
                "{Message} (rejected so far: {Count})", logLine, Interlocked.Read(ref _rejectedTotal)));
        }
    }

    /// <summary>The current state, readable without any network. Never null.</summary>
    public RelayStatus GetStatus()
    {
        // The store reference is read once so the whole snapshot uses one instance even if another
        // thread swaps _store.
        OutboxStore? store = _store;
        long count = 0;
        long bytes = 0;
        long dead = 0;
        long dropped = 0;
        long total = 0;
        bool guardActive = false;
        TimeSpan? oldestAge = null;

        if (store is not null)
        {
            // Counters are refreshed before reading so they reflect rows written since the last
            // refresh.
            store.Refresh();
            count = store.Count;
            bytes = store.Bytes;
            dead = store.DeadCount;
            dropped = store.Dropped;
            total = store.Enqueued;
            guardActive = store.DiskGuardActive;

            if (count > 0)
            {
                try
                {
                    List<OutboxMeta> head = store.Peek(1);
                    if (head.Count > 0)
                    {
                        // Oldest age comes from the head row's creation time; a failing peek
                        // leaves it null instead of failing the status call.
                        oldestAge = _time.GetUtcNow() - DateTimeOffset.FromUnixTimeMilliseconds(head[0].CreatedMs);
                    }
                }
                catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
                {
                }
            }
        }

        lock (_stateLock)
        {
            return new RelayStatus(
                count,
                bytes,
                oldestAge,
                _lastSuccess,
                store is null && _lastError == RelayErrorKind.None ? RelayErrorKind.OutboxUnavailable : _lastError,
                _lastErrorUtc,
                _nextAttempt,
                dead,
                dropped,
                Interlocked.Read(ref _rejectedTotal),
                total,
                Interlocked.Read(ref _sentTotal),
                _handler is not null,
                Interlocked.Read(ref _handledTotal),
                _inboxLastSuccess,
                _inboxLastError,
                _transport.Current,
                store is null || store.IsOwner,
                guardActive);
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<RelayDeadLetter> GetDeadLetters(int max = 100)
    {
        try
        {
            // Requests are clamped to 1..1000, so 0 returns at most one entry and 5000 at most
            // 1000; store errors yield an empty list.
            return _store?.GetDeadLetters(Math.Clamp(max, 1, 1000)) ?? [];
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            return [];
        }
    }

    /// <summary>Starts the background loops. Calling it again while they run is a no-op.</summary>
    public void Start()
    {
        lock (_stateLock)
        {
            // A disposed client never restarts, and a second Start while a run exists does
            // nothing.
            if (_disposed || _runTask is not null)
            {
                return;
            }

            _runCts = new CancellationTokenSource();
            CancellationToken token = _runCts.Token;
            // Task.Run keeps RunAsync's synchronous start, including opening the store, off the
            // caller's thread.
            _runTask = Task.Run(() => RunAsync(token));
        }
    }

    /// <summary>Stops the loops and waits for them to end (or until <paramref name="ct"/> is triggered), following the <see cref="RelayClientOptions.ShutdownFlushTimeout"/> rules.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        Task? run;
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            run = _runTask;
            cts = _runCts;
        }

        if (run is null || cts is null)
        {
            return;
        }

        // Cancelling the run token starts RunAsync's shutdown flush; ct only limits how long this
        // caller waits, not the run itself.
        await cts.CancelAsync().ConfigureAwait(false);
        try
        {
            await run.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // Once the loops have ended, a later Start runs them again.
        lock (_stateLock)
        {
            // The fields are cleared only if this same run has finished; if ct ended the wait
            // early they stay set, so Start remains a no-op and a later StopAsync can wait again.
            if (run.IsCompleted && _runTask == run)
            {
                _runTask = null;
                _runCts = null;
            }
        }
    }

    /// <summary>Runs the sender and the inbox pull until <paramref name="stoppingToken"/> is triggered, then flushes (bounded by <see cref="RelayClientOptions.ShutdownFlushTimeout"/>).</summary>
    public async Task RunAsync(CancellationToken stoppingToken)
    {
        OutboxStore? store = EnsureStore();
        // A store that exists but is not the owner means another instance does the work, so this
        // one only waits for shutdown.
        if (store is not null && !store.IsOwner)
        {
            // Passive instance: wait until the host stops.
            try
            {
                await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            return;
        }

        // The sender loop always runs; the inbox loop only when a handler was given.
        var tasks = new List<Task> { SenderLoopAsync(stoppingToken) };
        if (_handler is not null)
        {
            tasks.Add(InboxLoopAsync(stoppingToken));
        }

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // The flush runs only after a token stop, never after disposal, and only with a positive
        // timeout. The timeout source uses _time, so a test TimeProvider controls it; a failed
        // flush leaves messages in the outbox.
        if (stoppingToken.IsCancellationRequested && !_disposed && _o.ShutdownFlushTimeout > TimeSpan.Zero)
        {
            try
            {
                using var cts = new CancellationTokenSource(_o.ShutdownFlushTimeout, _time);
                await FlushAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log.LogWarning(
                    "The relay shutdown flush failed ({ExceptionType}); the messages stay in the outbox.",
                    ex.GetType().Name);
            }
        }
    }

    /// <summary>Nudges both loops: wake-ups coalesce (a bounded channel with drop-write), they never accumulate.</summary>
    public void WakeUp()
    {
        _poke.Writer.TryWrite(true);
        _pokeInbox.Writer.TryWrite(true);
        _wake.Writer.TryWrite(true);
    }

    /// <summary>
    /// One sender round: check the store, settle pending results, choose a batch, possibly wait for
    /// it to age, then post it and interpret the answer.
    /// </summary>
    private async Task<Step> SendStepAsync(bool force, CancellationToken ct)
    {
        lock (_stateLock)
        {
            _nextAttempt = null;
        }

        OutboxStore? store = EnsureStore();
        if (store is null)
        {
            SetSenderError(RelayErrorKind.OutboxUnavailable, StoreRetry);
            return Step.Fail(StoreRetry);
        }

        if (!store.IsOwner)
        {
            // Passive instance: never send; re-check in an hour.
            return Step.WaitFor(TimeSpan.FromHours(1));
        }

        if (!RetryPending(store))
        {
            return Failed(RelayErrorKind.OutboxUnavailable);
        }

        // Peeking one row past the limit makes a full batch visible, since the loop then reaches
        // the limit check with one row left over and marks the batch as ready.
        int limit = Math.Min(_batchLimit, _o.MaxBatchItems);
        List<OutboxMeta> metas = store.Peek(limit + 1);
        if (metas.Count == 0)
        {
            return Step.Idle();
        }

        var batch = new List<OutboxMeta>();
        long batchBytes = 0;
        // When the adaptive limit is below the configured maximum the client is recovering from
        // errors, so the batch goes out without waiting for age.
        bool honourEnqueue = limit < _o.MaxBatchItems;
        foreach (OutboxMeta meta in metas)
        {
            if (batch.Count == limit)
            {
                honourEnqueue = true;
                break;
            }

            // A row at or above SoloItemBytes is always sent alone: it ends a non-empty batch, or
            // forms a batch by itself when first.
            if (meta.Size >= _o.SoloItemBytes)
            {
                if (batch.Count > 0)
                {
                    honourEnqueue = true;
                    break;
                }

                batch.Add(meta);
                batchBytes += meta.Size;
                honourEnqueue = true;
                break;
            }

            // Byte cap example with MaxBatchBytes 1000 and sizes 400, 400, 300: the first two make
            // 800 and the third would reach 1100, so the batch stops at two. A single row larger
            // than the cap is still taken when the batch is empty.
            if (batch.Count > 0 && batchBytes + meta.Size > _o.MaxBatchBytes)
            {
                honourEnqueue = true;
                break;
            }

            batch.Add(meta);
            batchBytes += meta.Size;
            if (batchBytes >= _o.MaxBatchBytes)
            {
                honourEnqueue = true;
                break;
            }
        }

        if (batch.Count >= _o.MaxBatchItems)
        {
            honourEnqueue = true;
        }

        // A small batch waits until its oldest row is MaxBatchAge old; with an age of 2 s and a
        // MaxBatchAge of 5 s it returns WaitFor(3 s), and an enqueue signal can recheck sooner.
        // force skips this.
        if (!force && !honourEnqueue)
        {
            TimeSpan age = _time.GetUtcNow() - DateTimeOffset.FromUnixTimeMilliseconds(batch[0].CreatedMs);
            if (age < _o.MaxBatchAge)
            {
                return Step.WaitFor(_o.MaxBatchAge - age);
            }
        }

        string? token = await GetTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            SetSenderError(RelayErrorKind.NoLicence, _o.NoLicenceRetryInterval);
            return Step.Fail(_o.NoLicenceRetryInterval);
        }

        // Rows are loaded by the first and last sequence numbers of the batch; an empty result
        // means they are gone, so the round simply repeats.
        List<OutboxRow> rows = store.Load(batch[0].Seq, batch[^1].Seq);
        if (rows.Count == 0)
        {
            return Step.Again;
        }

        byte[] body = Wire.BuildIngest(rows);
        bool plainRetry = _plainRetry;
        _plainRetry = false;
        // Gzip needs the option on, no earlier refusal, no pending plain retry and a body of at
        // least GzipMinBytes.
        bool gzip = _o.UseGzip && !_gzipRefused && !plainRetry && body.Length >= _o.GzipMinBytes;
        byte[] payload = gzip ? Wire.Gzip(body) : body;

        RelayResponse response = await _transport
            .PostAsync("v1/ingest", payload, token, gzip, _o.RequestTimeout, ct)
            .ConfigureAwait(false);

        return OnIngestAnswer(store, rows, response, gzip, plainRetry);
    }

    private Step OnIngestAnswer(OutboxStore store, List<OutboxRow> rows, RelayResponse r, bool gzipUsed, bool plainRetry)
    {
        // No answer, status 0 and 407 all count as network failures with normal backoff.
        if (r.NoAnswer || r.Status == 0 || r.Status == 407)
        {
            return Failed(RelayErrorKind.Network);
        }

        if (r.IsSuccess)
        {
            (HashSet<Guid> accepted, List<(Guid Id, string Reason)> rejected)? parsed = Wire.ParseIngestAnswer(r.Body);
            if (parsed is null)
            {
                return Failed(RelayErrorKind.ServerUnavailable);
            }

            (HashSet<Guid> accepted, List<(Guid Id, string Reason)> rejected) = parsed.Value;
            // A duplicated rejected id keeps its first reason. An accepted id is never
            // dead-lettered, and rows in neither set go to neither list, so they stay queued for a
            // later round.
            var rejectedById = rejected.GroupBy(x => x.Id)
                .ToDictionary(g => g.Key, g => g.First().Reason);
            List<OutboxRow> done = [.. rows.Where(x => accepted.Contains(x.MessageId))];
            List<DeadEntry> dead = rows
                .Where(x => !accepted.Contains(x.MessageId) && rejectedById.ContainsKey(x.MessageId))
                .Select(x => new DeadEntry(x, rejectedById[x.MessageId]))
                .ToList();

            // A success that accounts for none of the sent rows is treated as a server fault,
            // which prevents an immediate resend loop.
            if (done.Count == 0 && dead.Count == 0)
            {
                return Failed(RelayErrorKind.ServerUnavailable);
            }

            Interlocked.Add(ref _sentTotal, done.Count);
            if (dead.Count > 0)
            {
                _log.LogWarning(
                    "SOLMEVIO refused {Count} messages for good (first reason {Reason}); they were moved to the local dead-letter log.",
                    dead.Count, dead[0].Reason);
            }

            // If the uncompressed retry was accepted, gzip is switched off for good.
            if (plainRetry && done.Count > 0)
            {
                _gzipRefused = true;
                _log.LogInformation("The relay refused a gzip request body but accepted it uncompressed; sending uncompressed from now on.");
            }

            if (!TryComplete(store, done, dead))
            {
                return Failed(RelayErrorKind.OutboxUnavailable);
            }

            lock (_stateLock)
            {
                // The recovery line is logged only after relay errors, not after outbox trouble or
                // a clean state.
                if (_lastError is not (RelayErrorKind.None or RelayErrorKind.OutboxUnavailable))
                {
                    _log.LogInformation("The relay is reachable again.");
                }

                _failures = 0;
                _clientErrorStreak = 0;
                _skipPlainRetry = false;
                _batchLimit = Math.Min(_o.MaxBatchItems, Math.Max(1, _batchLimit) * 2);
                _lastSuccess = _time.GetUtcNow();
                _lastError = RelayErrorKind.None;
                _lastErrorUtc = null;
                _nextAttempt = null;
            }

            return Step.Again;
        }

        switch (r.Status)
        {
            // A licence refusal waits a fixed interval and does not advance _failures, so it does
            // not inflate the later backoff.
            case 401:
            case 403:
                SetSenderError(RelayErrorKind.LicenceRefused, _o.LicenceRetryInterval);
                LogLimited("licence", () => _log.LogWarning(
                    "SOLMEVIO refused the licence ({Status}); messages are held and nothing is dropped. Trying again in {Minutes} minutes.",
                    r.Status, (int)_o.LicenceRetryInterval.TotalMinutes));
                return Step.Fail(_o.LicenceRetryInterval);

            case 429:
                return Failed(RelayErrorKind.RateLimited, r.RetryAfter);

            // 415 without unsupported_content_encoding is a framing problem; treat it like a malformed batch.
            case 400:
            case 413:
            case 415:
                return OnClientError(store, rows, r, gzipUsed, plainRetry);

            default:
                return Failed(RelayErrorKind.ServerUnavailable, r.RetryAfter);
        }
    }

    /// <summary>
    /// Remedies are tried in order: stop gzip on an explicit encoding refusal, then one
    /// uncompressed retry for a 400 on gzip, then split a multi-row batch, and finally dead-letter
    /// a lone row.
    /// </summary>
    private Step OnClientError(OutboxStore store, List<OutboxRow> rows, RelayResponse r, bool gzipUsed, bool plainRetry)
    {
        if (r.Status == 415 && r.ErrorCode == "unsupported_content_encoding" && gzipUsed)
        {
            _gzipRefused = true;
            _log.LogInformation("The relay does not accept gzip request bodies; sending them uncompressed.");
            return Step.Again;
        }

        if (plainRetry)
        {
            _skipPlainRetry = true;
        }

        if (r.Status == 400 && gzipUsed && !_skipPlainRetry)
        {
            _plainRetry = true;
            _log.LogInformation("The relay refused a gzip request body (400); trying the same batch uncompressed once.");
            return Step.Again;
        }

        // Splitting example: 7 refused rows give a limit of 3, and one refused row goes on to the
        // single-row path below.
        if (rows.Count > 1)
        {
            _batchLimit = Math.Max(1, rows.Count / 2);
            _log.LogWarning(
                "The relay refused a batch of {Count} messages ({Status} {Code}); splitting it.",
                rows.Count, r.Status, r.ErrorCode ?? "-");
            return Step.Again;
        }

        // The streak is checked before it is incremented, so five lone rows in a row can be
        // dead-lettered; the sixth refusal holds the sender at MaxBackoff instead. A success
        // resets the streak.
        if (_clientErrorStreak >= 5)
        {
            return Failed(RelayErrorKind.ClientError, fixedWait: MaxHold());
        }

        _clientErrorStreak++;
        string reason = r.ErrorCode ?? "http_" + r.Status.ToString(CultureInfo.InvariantCulture);
        if (!TryComplete(store, [], [new DeadEntry(rows[0], reason)]))
        {
            return Failed(RelayErrorKind.OutboxUnavailable);
        }

        _log.LogWarning(
            "The relay refused a single message ({Status} {Code}); it was moved to the local dead-letter log.",
            r.Status, r.ErrorCode ?? "-");
        // A null wait records ClientError without a next attempt time, because the next round runs
        // immediately.
        SetSenderError(RelayErrorKind.ClientError, null);
        return Step.Again;
    }

    private TimeSpan MaxHold() => _o.MaxBackoff;

    private bool TryComplete(OutboxStore store, List<OutboxRow> done, List<DeadEntry> dead)
    {
        _pendingDone.AddRange(done);
        _pendingDead.AddRange(dead);
        return RetryPending(store);
    }

    /// <summary>
    /// Wait precedence: fixedWait first, then the server's Retry-After raised to at least 1 s, then
    /// jittered backoff. _failures grows in every case.
    /// </summary>
    private Step Failed(RelayErrorKind kind, TimeSpan? retryAfter = null, TimeSpan? fixedWait = null)
    {
        _failures++;

        TimeSpan wait = fixedWait
            ?? (retryAfter is TimeSpan hint
                ? (hint < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : hint)
                : Backoff(_failures));

        SetSenderError(kind, wait);
        LogLimited("fail:" + kind, () => _log.LogWarning(
            "The relay is not accepting messages right now ({Kind}); {Count} waiting, trying again in {Seconds} s.",
            kind, _store?.Count ?? 0, (int)wait.TotalSeconds));
        return Step.Fail(wait);
    }

    /// <summary>
    /// Example with MinBackoff 1 s, MaxBackoff 60 s and failures 4: the base is 1 × 2³ = 8 s, and
    /// jitter 0.5 gives 8 × 0.75 = 6 s. Results fall between half and all of the capped base, and
    /// failures ≤ 0 count as 1.
    /// </summary>
    private TimeSpan Backoff(int failures)
    {
        double baseSeconds = Math.Min(
            _o.MaxBackoff.TotalSeconds,
            _o.MinBackoff.TotalSeconds * Math.Pow(2, Math.Min(Math.Max(failures, 1) - 1, 30)));
        double fraction = Math.Clamp(_jitter(), 0, 1);
        return TimeSpan.FromSeconds(baseSeconds * (0.5 + (0.5 * fraction)));
    }

    private void SetSenderError(RelayErrorKind kind, TimeSpan? wait)
    {
        lock (_stateLock)
        {
            _lastError = kind;
            _lastErrorUtc = _time.GetUtcNow();
            _nextAttempt = wait is null ? null : _time.GetUtcNow() + wait.Value;
        }
    }

    /// <summary>
    /// Returns the delay before the next pull. Acknowledgements left over from an earlier round are
    /// sent before the new pull, so handled messages are not redelivered.
    /// </summary>
    private async Task<TimeSpan> PullStepAsync(CancellationToken ct)
    {
        OutboxStore? store = EnsureStore();
        if (store is null)
        {
            return StoreRetry;
        }

        if (!store.IsOwner)
        {
            // Passive instance: the owner does the polling.
            return TimeSpan.FromHours(1);
        }

        string? token = await GetTokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            return InboxFail(RelayErrorKind.NoLicence, _o.NoLicenceRetryInterval);
        }

        List<Guid> unacked = store.UnackedHandled(500);
        if (unacked.Count > 0)
        {
            await AckAsync(store, unacked, token, ct).ConfigureAwait(false);
        }

        long started = _time.GetTimestamp();
        RelayResponse response = await _transport
            .PostAsync("v1/inbox/pull", Wire.BuildPull(_o.InboxMaxMessages, _o.InboxWaitSeconds), token, false, _o.PullTimeout, ct)
            .ConfigureAwait(false);

        if (response.NoAnswer || response.Status == 0 || response.Status == 407)
        {
            return InboxFail(RelayErrorKind.Network);
        }

        if (!response.IsSuccess)
        {
            return response.Status switch
            {
                401 or 403 => InboxFail(
                    RelayErrorKind.LicenceRefused,
                    _o.LicenceRetryInterval),
                429 => InboxFail(RelayErrorKind.RateLimited, response.RetryAfter),
                _ => InboxFail(RelayErrorKind.ServerUnavailable, response.RetryAfter),
            };
        }

        List<RelayInboxMessage>? messages = Wire.ParsePull(response.Body);
        if (messages is null)
        {
            return InboxFail(RelayErrorKind.ServerUnavailable);
        }

        lock (_stateLock)
        {
            _inboxLastSuccess = _time.GetUtcNow();
            _inboxLastError = RelayErrorKind.None;
        }

        if (messages.Count == 0)
        {
            _inboxFailures = 0;
            // An empty answer that came back in under a second means the server did not long-poll,
            // so PullIdleDelay applies; a slower empty answer polls again at once.
            return _time.GetElapsedTime(started) < TimeSpan.FromSeconds(1) ? _o.PullIdleDelay : TimeSpan.Zero;
        }

        var toAck = new List<Guid>();
        int failed = 0;
        foreach (RelayInboxMessage message in messages.OrderBy(m => m.Seq))
        {
            ct.ThrowIfCancellationRequested();
            // A message already marked handled is only acknowledged, never handed to the handler a
            // second time.
            if (store.IsHandled(message.MessageId))
            {
                toAck.Add(message.MessageId);
                continue;
            }

            try
            {
                RelayHandleResult result = await _handler!.HandleAsync(message, ct).ConfigureAwait(false);
                // A result other than Handled is neither marked nor acknowledged, so the message
                // is redelivered later; it does not count as a failure.
                if (result != RelayHandleResult.Handled)
                {
                    continue;
                }

                store.MarkHandled(message.MessageId);
                Interlocked.Increment(ref _handledTotal);
                toAck.Add(message.MessageId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                failed++;
                _log.LogWarning(
                    "The inbox handler failed for a {Type} message ({ExceptionType}); it was not acknowledged and will be delivered again.",
                    message.Type, ex.GetType().Name);
            }
        }

        // Successful messages are acknowledged even when others in the same pull failed.
        if (toAck.Count > 0)
        {
            await AckAsync(store, toAck, token, ct).ConfigureAwait(false);
        }

        if (failed > 0)
        {
            return InboxFail(RelayErrorKind.HandlerFailed);
        }

        _inboxFailures = 0;
        return TimeSpan.Zero;
    }

    private async Task AckAsync(OutboxStore store, List<Guid> ids, string token, CancellationToken ct)
    {
        // Acknowledgements go out in chunks of 500 (1200 ids give 500, 500 and 200). The first
        // failed chunk stops the loop; earlier chunks are already marked, and the rest come back
        // through UnackedHandled on a later pull.
        for (int i = 0; i < ids.Count; i += 500)
        {
            List<Guid> chunk = ids.Skip(i).Take(500).ToList();
            RelayResponse response = await _transport
                .PostAsync("v1/inbox/ack", Wire.BuildAck(chunk), token, false, _o.RequestTimeout, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccess)
            {
                _log.LogWarning(
                    "An inbox acknowledgement did not go through ({Status}); it is repeated next time.",
                    response.Status);
                return;
            }

            store.MarkAcked(chunk);
        }
    }

    private TimeSpan InboxFail(RelayErrorKind kind, TimeSpan? retryAfter = null)
    {
        _inboxFailures++;
        // A hint of at least 1 s is used as given, a shorter hint becomes 1 s, and no hint uses
        // backoff on the inbox's own failure count.
        TimeSpan wait = retryAfter is TimeSpan hint && hint >= TimeSpan.FromSeconds(1)
            ? hint
            : retryAfter is TimeSpan
                ? TimeSpan.FromSeconds(1)
                : Backoff(_inboxFailures);

        lock (_stateLock)
        {
            _inboxLastError = kind;
        }

        LogLimited("inbox:" + kind, () => _log.LogWarning(
            "The relay inbox is not reachable right now ({Kind}); trying again in {Seconds} s.",
            kind, (int)wait.TotalSeconds));
        return wait;
    }

    /// <summary>
    /// Double-checked open: the fast path skips the lock, and inside the lock a disposed client or
    /// a retry time not yet reached yields null.
    /// </summary>
    private OutboxStore? EnsureStore()
    {
        OutboxStore? store = _store;
        if (store is not null)
        {
            return store;
        }

        lock (_storeLock)
        {
            if (_store is not null)
            {
                return _store;
            }

            if (_disposed || _time.GetTimestamp() < Volatile.Read(ref _nextStoreTry))
            {
                return null;
            }

            _store = TryOpenStore();
            return _store;
        }
    }

    private void ScheduleReopen()
    {
        if (_disposed || _time.GetTimestamp() < Volatile.Read(ref _nextStoreTry))
        {
            return;
        }

        // Only the caller that flips _reopening from 0 to 1 starts the background task.
        if (Interlocked.CompareExchange(ref _reopening, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(ReopenStore);
    }

    private void RememberBaseUrl(string url)
    {
        // Without a store the URL is not persisted, and store errors are ignored so a URL change
        // never fails the transport.
        try
        {
            _store?.SetMeta(BaseUrlMeta, url);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
        }
    }

    private void LogUnsendableToken()
    {
        _log.LogWarning("The licence token has characters that cannot be sent in a header; treated as no licence.");
    }

    /// <summary>
    /// Returns false when ct was cancelled and true otherwise. It races the nudge channel, the
    /// enqueue signal when honoured, and the delay when one is given; a null delay waits for a
    /// signal only.
    /// </summary>
    private async Task<bool> WaitAsync(TimeSpan? delay, bool honourEnqueue, Channel<bool> poke, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tasks = new List<Task>
        {
            poke.Reader.WaitToReadAsync(cts.Token).AsTask(),
        };

        if (honourEnqueue)
        {
            tasks.Add(_wake.Reader.WaitToReadAsync(cts.Token).AsTask());
        }

        if (delay is TimeSpan wait)
        {
            tasks.Add(Task.Delay(wait, _time, cts.Token));
        }

        try
        {
            await Task.WhenAny(tasks).ConfigureAwait(false);
        }
        finally
        {
            // Cancelling the linked source ends the waits that lost the race so they do not
            // linger.
            await cts.CancelAsync().ConfigureAwait(false);
        }

        if (ct.IsCancellationRequested)
        {
            return false;
        }

        // One pending signal is consumed after waking so the same signal does not end the next
        // wait at once.
        poke.Reader.TryRead(out _);
        if (honourEnqueue)
        {
            _wake.Reader.TryRead(out _);
        }

        return true;
    }

    /// <summary>
    /// Calls log only if this key has not logged within the last 60 s of TimeProvider time.
    /// </summary>
    private void LogLimited(string key, Action log)
    {
        long now = _time.GetTimestamp();
        lock (_lastLogged)
        {
            if (_lastLogged.TryGetValue(key, out long previous) && now - previous < _time.TimestampFrequency * 60L)
            {
                return;
            }

            _lastLogged[key] = now;
            // Above 200 keys the map is cleared to bound its size, which lets every key log again
            // at once.
            if (_lastLogged.Count > 200)
            {
                _lastLogged.Clear();
            }
        }

        log();
    }

    public void Dispose()
    {
        // Blocks the caller until the asynchronous disposal completes.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        Task? run;
        CancellationTokenSource? cts;
        lock (_stateLock)
        {
            if (_disposed)
            {
                return;
            }

            // Setting _disposed under the lock makes Start refuse from now on, and RunAsync skips
            // its shutdown flush.
            _disposed = true;
            run = _runTask;
            cts = _runCts;
        }

        if (cts is not null)
        {
            await cts.CancelAsync().ConfigureAwait(false);
            if (run is not null)
            {
                try
                {
                    // Loops get up to 10 s to end; after that, disposal continues regardless.
                    await run.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
                {
                }
            }

            cts.Dispose();
        }

        _transport.Dispose();
        _store?.Dispose();
        _sendGate.Dispose();
    }
}
