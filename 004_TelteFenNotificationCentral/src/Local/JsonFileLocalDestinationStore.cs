using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelteFen.NotificationCentral.Local;

/// <summary>
///     Durable, per-installation <see cref="ILocalDestinationStore" />. Destinations, the outbox, the
///     delivery log, duplicate suppression and quiet hours are kept in a <c>*.json</c> file, so they
///     survive restarts. Writes go to a temp file opened with write-through. That file then replaces
///     the target, and the previous version is kept as <c>*.corrupt</c>. A missing file is a normal
///     first start. A corrupt file is parked as <c>*.json.corrupt-&lt;timestamp&gt;</c> and
///     <see cref="LoadProblem" /> reports the reset. Subscription targets are protected with an
///     <see cref="ISecretProtector" />. When a target cannot be decrypted, its destination stays
///     listed but is disabled with <see cref="UndecryptableReason" />.
/// </summary>
public sealed class JsonFileLocalDestinationStore : ILocalDestinationStore, IDisposable
{
    /// <summary>
    ///     Shown (never the secret, never decrypted material) for a destination whose saved target
    ///     cannot be read on this machine or under this Windows account.
    /// </summary>
    public const string UndecryptableReason =
        "The saved target of this destination cannot be read on this machine or Windows account. Enter it again.";

    /// <summary>
    /// Web defaults give camelCase names, and enums are written as strings. Ignore condition Never
    /// writes null properties explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions
        jsonOptions = new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

    private readonly ISecretProtector protector;
    private readonly ILogger logger;
    private readonly string path;
    private readonly SemaphoreSlim sync = new(1, 1);
    private readonly Dictionary<Guid, (string? Protected, string? SigningProtected)> rawTargets = new();
    private LocalState? state;
    private bool dirty;

    /// <summary>
    ///     Creates a store that loads from and flushes to <paramref name="path" />. No file system
    ///     access happens until the first async method is called.
    /// </summary>
    /// <param name="path">Absolute path or path relative to the current working directory.</param>
    /// <param name="protector">Protects persisted subscription targets.</param>
    /// <param name="log">Receives reset/fallback warnings and flush failures.</param>
    /// <exception cref="ArgumentException"><paramref name="path" /> is missing.</exception>
    public JsonFileLocalDestinationStore(string path, ISecretProtector protector, ILogger? log = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("The destination file path is required.", nameof(path));
        // The path is resolved once here, so a later change of the working directory does not move
        // the file.
        this.path = Path.GetFullPath(path);
        this.protector = protector ?? throw new ArgumentNullException(nameof(protector));
        logger = log ?? NullLogger.Instance;
    }

    /// <summary>Absolute path of the <c>*.json</c> file receiving every update.</summary>
    public string FilePath => path;

    /// <summary>
    ///     Why the most recent load deviated from a normal start (corrupt file reset and/or
    ///     destinations disabled because their target cannot be decrypted); <c>null</c> until the
    ///     first load or when the file was read cleanly.
    /// </summary>
    public string? LoadProblem { get; private set; }

    /// <inheritdoc />
    public async Task<T> ReadAsync<T>(Func<LocalState, T> read, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        await sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The first read loads the file lazily while holding the lock, so concurrent callers
            // see a single load.
            return read(Current());
        }
        finally
        {
            sync.Release();
        }
    }

    /// <summary>Writes any unflushed changes to the destination file.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        await sync.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Nothing is written when no change is pending or the state was never loaded, so a
            // store that was only read never creates the file.
            if (!dirty || state is null) return;
            await FlushNoLockAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            sync.Release();
        }
    }

    /// <summary>
    ///     Writes any unflushed changes and releases the store. Call it (or let the host dispose the
    ///     store) on shutdown so a last-second update is not lost.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Dispose blocks on the asynchronous flush. A failure is logged rather than thrown, so
            // shutdown goes on.
            FlushAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            logger.LogWarning("Flushing the destination file failed on close: {Type}.", ex.GetType().Name);
        }

        // After this, every method that waits on sync fails, so the store cannot be used again.
        sync.Dispose();
    }

    private LocalState Current()
    {
        if (state is not null) return state;
        List<string> problems = new();
        state = LoadFile(path, problems);
        if (state is null && File.Exists(path))
        {
            // The timestamp is precise to the second. The overwriting move below means that two
            // resets within the same second keep only the later file.
            var parked = $"{path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            try
            {
                File.Move(path, parked, true);
                problems.Add("Corrupt destination file moved aside.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The unreadable file stays at path. The next successful flush replaces it through
                // File.Replace.
                problems.Add("Corrupt destination file could not be moved aside; it is replaced on next shutdown.");
            }

            // File.Replace in FlushNoLockAsync leaves the previous version at path + ".corrupt".
            // That copy is the fallback when the main file cannot be read.
            state = LoadFile(path + ".corrupt", problems);
            if (state is not null)
            {
                problems.Add("Backup of destinations restored from the newest *.corrupt file.");
                // Marked for the next flush, so the restored state is written back to path.
                dirty = true;
            }
        }

        // A missing file, or an unreadable file with no usable backup, both start from an empty
        // state.
        state ??= new LocalState();
        if (problems.Count > 0)
        {
            LoadProblem = string.Join(" ", problems);
            logger.LogWarning("Destination file {FileName}: {Problem}", Path.GetFileName(path), LoadProblem);
        }

        return state;
    }

    private LocalState? LoadFile(string file, List<string> problems)
    {
        if (!File.Exists(file)) return null;
        FileModel? model;
        try
        {
            using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // ReadWrite sharing allows the load to succeed while another handle still has the file
            // open.
            model = JsonSerializer.Deserialize<FileModel>(stream, jsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                       or NotSupportedException)
        {
            return null;
        }

        // A JSON document that is just null deserializes to null and is treated the same as a
        // corrupt file.
        if (model is null) return null;
        LocalState loaded = new()
        {
            Pending = model.Pending ?? new List<LocalPendingRecord>(),
            Deliveries = model.Deliveries ?? new List<LocalDeliveryRecord>(),
            RecentEvents = model.RecentEvents ?? new Dictionary<string, DateTime>(),
            QuietHours = model.QuietHours,
            LastPendingId = model.LastPendingId,
            LastDeliveryId = model.LastDeliveryId
        };
        // A pending record without its item cannot be delivered; drop it.
        loaded.Pending.RemoveAll(p => p.Item is null);
        // Cleared on each successful parse, so only the file that was actually loaded supplies
        // kept ciphertext. When the main file fails to parse, the method returns before this line
        // and the backup load fills the map instead.
        rawTargets.Clear();
        foreach (FileDestination stored in model.Destinations ?? new List<FileDestination>())
        {
            LocalDestinationRecord record = stored.ToRecord();
            try
            {
                // A missing protected target loads as an empty string. That empty string is also
                // what FileDestination.From checks before it reuses raw ciphertext.
                record.Target = stored.TargetProtected is null ? string.Empty : protector.Unprotect(stored.TargetProtected);
                record.SigningSecret = stored.SigningSecretProtected is null
                    ? null
                    : protector.Unprotect(stored.SigningSecretProtected);
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                           or PlatformNotSupportedException or FormatException)
            {
                record.Target = string.Empty;
                record.SigningSecret = null;
                record.Enabled = false;
                record.DisabledReason = UndecryptableReason;
                // This keeps the original ciphertext for this id so that FileDestination.From can
                // write it back on flush. Without it, the next save would replace the target with
                // null.
                rawTargets[record.Id] = (stored.TargetProtected, stored.SigningSecretProtected);
                problems.Add("Some destination targets are not readable on this machine or under this account.");
            }

            loaded.Destinations.Add(record);
        }

        return loaded;
    }

    private async Task FlushNoLockAsync(CancellationToken cancellationToken)
    {
        LocalState current = state!;
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new FileModel
        {
            Version = 1,
            Destinations = current.Destinations.Select(ToFile).ToList(),
            Pending = current.Pending,
            Deliveries = current.Deliveries,
            RecentEvents = current.RecentEvents,
            QuietHours = current.QuietHours,
            LastPendingId = current.LastPendingId,
            LastDeliveryId = current.LastDeliveryId
        }, jsonOptions);
        var directory = Path.GetDirectoryName(path)!;
        // The temp file sits in the same directory as the target, so the replace stays on one
        // volume. The unique name together with CreateNew never overwrites an existing file.
        var temporary = Path.Combine(directory, $"{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(directory);
            // Write-through and the explicit flush push the bytes to disk before the file takes
            // the place of the target.
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                             FileOptions.WriteThrough))
            {
                await output.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            if (File.Exists(path))
                File.Replace(temporary, path, path + ".corrupt", true);
            else
                File.Move(temporary, path);
            // The dirty flag is cleared only after the new file is in place. A failed flush leaves
            // it set, so a later flush tries again.
            dirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(temporary);
            }
            catch (Exception)
            {
                // Best effort: a leftover temp file is ignored and never read as the destination file.
            }

            // Only the exception type is logged. The thrown IOException carries no inner
            // exception.
            logger.LogError("Flushing the destination file failed: {Type}.", ex.GetType().Name);
            throw new IOException("The destination file could not be written.");
        }
    }

    private FileDestination ToFile(LocalDestinationRecord record) => FileDestination.From(record, protector, rawTargets);

    private sealed class FileModel
    {
        /// <summary>
        /// Every flush writes 1. Loading does not read this value.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<FileDestination>? Destinations { get; set; }
        public List<LocalPendingRecord>? Pending { get; set; }
        public List<LocalDeliveryRecord>? Deliveries { get; set; }
        public Dictionary<string, DateTime>? RecentEvents { get; set; }
        public QuietHoursSetting? QuietHours { get; set; }
        public long LastPendingId { get; set; }
        public long LastDeliveryId { get; set; }
    }

    private sealed class FileDestination
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public DestinationKind Kind { get; set; }
        public string? TargetProtected { get; set; }
        public string TargetHint { get; set; } = string.Empty;
        public string? SigningSecretProtected { get; set; }
        public List<string> EventTypes { get; set; } = null!;
        public NotificationLevel MinSeverity { get; set; }
        public string Scope { get; set; } = null!;
        public bool Enabled { get; set; }
        public string? DisabledReason { get; set; }
        public int ConsecutiveFailures { get; set; }
        public int ConsecutiveGone { get; set; }
        public DateTime? NextAttemptUtc { get; set; }
        public DateTime? LastSentUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
        public DateTime? LastFailureUtc { get; set; }
        public string? LastError { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public string? CreatedBy { get; set; }

        public LocalDestinationRecord ToRecord() => new()
        {
            Id = Id,
            Name = Name,
            Kind = Kind,
            TargetHint = TargetHint,
            EventTypes = EventTypes is { Count: > 0 } ? EventTypes.ToList() : ["*"],
            MinSeverity = MinSeverity,
            Scope = Scope,
            Enabled = Enabled,
            DisabledReason = DisabledReason,
            ConsecutiveFailures = ConsecutiveFailures,
            ConsecutiveGone = ConsecutiveGone,
            NextAttemptUtc = NextAttemptUtc,
            LastSentUtc = LastSentUtc,
            LastSuccessUtc = LastSuccessUtc,
            LastFailureUtc = LastFailureUtc,
            LastError = LastError,
            CreatedUtc = CreatedUtc,
            UpdatedUtc = UpdatedUtc,
            CreatedBy = CreatedBy
        };

        public static FileDestination From(LocalDestinationRecord record, ISecretProtector protector,
            Dictionary<Guid, (string? Protected, string? SigningProtected)> raw)
        {
            string? target;
            string? signing;
            // An empty target whose ciphertext was kept at load time is written back unchanged. A
            // destination that cannot be decrypted on this machine therefore keeps its saved
            // target, which may still open under another account. Once a new target is entered,
            // its length is above zero and it is protected again below.
            if (record.Target.Length == 0 && raw.TryGetValue(record.Id, out (string? Protected, string? SigningProtected) old))
            {
                target = old.Protected;
                signing = old.SigningProtected;
            }
            else
            {
                target = record.Target.Length == 0 ? null : protector.Protect(record.Target);
                signing = string.IsNullOrEmpty(record.SigningSecret) ? null : protector.Protect(record.SigningSecret);
            }

            return new FileDestination
            {
                Id = record.Id,
                Name = record.Name,
                Kind = record.Kind,
                TargetProtected = target,
                TargetHint = record.TargetHint,
                SigningSecretProtected = signing,
                EventTypes = record.EventTypes.ToList(),
                MinSeverity = record.MinSeverity,
                Scope = record.Scope,
                Enabled = record.Enabled,
                DisabledReason = record.DisabledReason,
                ConsecutiveFailures = record.ConsecutiveFailures,
                ConsecutiveGone = record.ConsecutiveGone,
                NextAttemptUtc = record.NextAttemptUtc,
                LastSentUtc = record.LastSentUtc,
                LastSuccessUtc = record.LastSuccessUtc,
                LastFailureUtc = record.LastFailureUtc,
                LastError = record.LastError,
                CreatedUtc = record.CreatedUtc,
                UpdatedUtc = record.UpdatedUtc,
                CreatedBy = record.CreatedBy
            };
        }
    }
}
