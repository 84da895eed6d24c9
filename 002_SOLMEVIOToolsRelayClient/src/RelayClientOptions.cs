namespace SOLMEVIO.Tools.RelayClient;

/// <summary>What to do with a new message when the outbox has reached its size limits.</summary>
public enum OutboxFullPolicy
{
    /// <summary>The oldest messages of equal or lower priority are dropped to make room.</summary>
    DropOldest,

    /// <summary>Nothing is deleted; the new message is refused as a whole.</summary>
    RejectNew,
}

/// <summary>Settings of a <see cref="RelayClient"/>. <see cref="RelayClient.Create"/> validates and keeps a copy.</summary>
public sealed class RelayClientOptions
{
    /// <summary>The relay address asked first. Required; the caller names its relay.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Other names of the same relay, asked in order when an address gives no answer. None by default.</summary>
    public List<string> FallbackBaseUrls { get; set; } = [];

    /// <summary>The SQLite outbox file. Required; "&lt;outbox&gt;.lock" beside it decides which instance sends.</summary>
    public string OutboxPath { get; set; } = "";

    /// <summary>Builds the HTTP handler for the transport; null uses a <see cref="SocketsHttpHandler"/>.</summary>
    public Func<HttpMessageHandler>? HttpHandlerFactory { get; set; }

    /// <summary>Only store messages; sending is left to the instance that owns the outbox file.</summary>
    public bool EnqueueOnly { get; set; }

    /// <summary>Commits with synchronous = FULL instead of NORMAL.</summary>
    public bool DurableCommits { get; set; }

    /// <summary>Batches of at least <see cref="GzipMinBytes"/> go gzip-compressed.</summary>
    public bool UseGzip { get; set; } = true;

    /// <summary>Smaller batch bodies go uncompressed. Default 1 KiB.</summary>
    public int GzipMinBytes { get; set; } = 1024;

    /// <summary>The byte cap of the queued message bodies. Default 64 MiB.</summary>
    public long MaxOutboxBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>The cap of the outbox file on disk (database plus WAL); zero takes <see cref="EffectiveMaxFileBytes"/>'s default.</summary>
    public long MaxFileBytes { get; set; }

    /// <summary><see cref="MaxFileBytes"/> when set, else <see cref="MaxOutboxBytes"/> plus 16 MiB for the file's own overhead.</summary>
    public long EffectiveMaxFileBytes => MaxFileBytes > 0 ? MaxFileBytes : MaxOutboxBytes + (16L << 20);

    /// <summary>A single message body larger than this is refused. Default 256 KiB.</summary>
    public int MaxItemBytes { get; set; } = 256 * 1024;

    /// <summary>At most this many messages in one ingest batch. Default 100.</summary>
    public int MaxBatchItems { get; set; } = 100;

    /// <summary>At most this many body bytes in one ingest batch (a larger single message still goes alone). Default 1 MiB.</summary>
    public long MaxBatchBytes { get; set; } = 1024 * 1024;

    /// <summary>A message at or above this size always travels alone. Default 256 KiB.</summary>
    public long SoloItemBytes { get; set; } = 256 * 1024;

    /// <summary>Below this much free space on the outbox drive the outbox does not grow; zero or less turns the check off. Default 100 MiB.</summary>
    public long MinFreeDiskBytes { get; set; } = 100L * 1024 * 1024;

    /// <summary>Reports the free bytes of the outbox drive; null asks the drive. A null answer counts as enough space.</summary>
    public Func<long?>? FreeDiskBytesProvider { get; set; }

    /// <summary>What happens to a new message when the outbox is full. Default <see cref="OutboxFullPolicy.DropOldest"/>.</summary>
    public OutboxFullPolicy FullPolicy { get; set; } = OutboxFullPolicy.DropOldest;

    /// <summary>Outbox messages older than this are dropped; zero or less means never. Default 7 days.</summary>
    public TimeSpan MaxOutboxAge { get; set; } = TimeSpan.FromDays(7);

    /// <summary>A partial batch waits until its oldest message is this old; zero sends at once. Default 5 s.</summary>
    public TimeSpan MaxBatchAge { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>The dead-letter log keeps at most this many entries. Default 1000.</summary>
    public int DeadLetterMaxRows { get; set; } = 1000;

    /// <summary>Dead letters older than this are deleted. Default 30 days.</summary>
    public TimeSpan DeadLetterMaxAge { get; set; } = TimeSpan.FromDays(30);

    /// <summary>At most this many acknowledged inbox ids are remembered. Default 10000.</summary>
    public int HandledMaxRows { get; set; } = 10000;

    /// <summary>Acknowledged inbox ids older than this are forgotten. Default 7 days.</summary>
    public TimeSpan HandledMaxAge { get; set; } = TimeSpan.FromDays(7);

    /// <summary>How long a stop may spend sending what is queued; zero skips the shutdown flush. Default 5 s.</summary>
    public TimeSpan ShutdownFlushTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>The wait when there is no licence token. Default 5 minutes.</summary>
    public TimeSpan NoLicenceRetryInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>The wait after the relay refused the licence (401/403). Default 30 minutes.</summary>
    public TimeSpan LicenceRetryInterval { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>The timeout of one ingest or ack request. Default 30 s.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The timeout of one inbox pull; longer than <see cref="InboxWaitSeconds"/>. Default 45 s.</summary>
    public TimeSpan PullTimeout { get; set; } = TimeSpan.FromSeconds(45);

    /// <summary>The pause after an empty pull the relay answered at once. Default 5 s.</summary>
    public TimeSpan PullIdleDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>At most this many inbox messages per pull. Default 50.</summary>
    public int InboxMaxMessages { get; set; } = 50;

    /// <summary>How long the relay may hold a pull open while the inbox is empty. Default 25 s.</summary>
    public int InboxWaitSeconds { get; set; } = 25;

    /// <summary>The first backoff after a failure; it doubles up to <see cref="MaxBackoff"/>. Default 2 s.</summary>
    public TimeSpan MinBackoff { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>The longest backoff. Default 5 minutes.</summary>
    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>The clock; null uses <see cref="TimeProvider.System"/>.</summary>
    public TimeProvider? TimeProvider { get; set; }

    /// <summary>Names the wire type of a typed message; null uses <see cref="MessageIdentityTypeNamer"/>.</summary>
    public IRelayTypeNamer? TypeNamer { get; set; }

    /// <summary>Gives a fraction between 0 and 1 that scales the backoff; null uses <see cref="Random.Shared"/>.</summary>
    public Func<double>? JitterSource { get; set; }

    /// <summary>Turns a typed message into its body; null writes it as JSON.</summary>
    public Func<object, byte[]>? Serializer { get; set; }

    /// <summary>Gives the licence token sent with every request; a null or blank token means no licence.</summary>
    public Func<CancellationToken, Task<string?>>? TokenProvider { get; set; }

    /// <summary>A copy; the fallback list is copied too.</summary>
    public RelayClientOptions Clone()
    {
        var copy = (RelayClientOptions)MemberwiseClone();
        copy.FallbackBaseUrls = [.. FallbackBaseUrls ?? []];
        return copy;
    }

    /// <summary>Checks the options.</summary>
    /// <exception cref="ArgumentException">An option is missing or out of range.</exception>
    public void Validate()
    {
        if (!IsRelayUrl(BaseUrl))
        {
            throw new ArgumentException("BaseUrl must be an absolute http or https address.", nameof(BaseUrl));
        }

        if (FallbackBaseUrls is null || FallbackBaseUrls.Any(u => !IsRelayUrl(u)))
        {
            throw new ArgumentException("Every fallback address must be an absolute http or https address.", nameof(FallbackBaseUrls));
        }

        if (string.IsNullOrWhiteSpace(OutboxPath))
        {
            throw new ArgumentException("OutboxPath is required.", nameof(OutboxPath));
        }

        Require(GzipMinBytes >= 0, nameof(GzipMinBytes));
        Require(MaxOutboxBytes > 0, nameof(MaxOutboxBytes));
        Require(MaxFileBytes >= 0 && EffectiveMaxFileBytes >= MaxOutboxBytes, nameof(MaxFileBytes));
        Require(MaxItemBytes > 0, nameof(MaxItemBytes));
        Require(MaxBatchItems > 0, nameof(MaxBatchItems));
        Require(MaxBatchBytes > 0, nameof(MaxBatchBytes));
        Require(SoloItemBytes > 0, nameof(SoloItemBytes));
        Require(Enum.IsDefined(FullPolicy), nameof(FullPolicy));
        Require(MaxBatchAge >= TimeSpan.Zero, nameof(MaxBatchAge));
        Require(DeadLetterMaxRows >= 0 && HandledMaxRows >= 0, nameof(DeadLetterMaxRows));
        Require(DeadLetterMaxAge > TimeSpan.Zero && HandledMaxAge > TimeSpan.Zero, nameof(DeadLetterMaxAge));
        Require(ShutdownFlushTimeout >= TimeSpan.Zero, nameof(ShutdownFlushTimeout));
        Require(NoLicenceRetryInterval > TimeSpan.Zero && LicenceRetryInterval > TimeSpan.Zero, nameof(LicenceRetryInterval));
        Require(RequestTimeout > TimeSpan.Zero, nameof(RequestTimeout));
        Require(InboxMaxMessages > 0, nameof(InboxMaxMessages));
        Require(InboxWaitSeconds >= 0 && PullTimeout > TimeSpan.FromSeconds(InboxWaitSeconds), nameof(PullTimeout));
        Require(PullIdleDelay >= TimeSpan.Zero, nameof(PullIdleDelay));
        Require(MinBackoff > TimeSpan.Zero && MaxBackoff >= MinBackoff, nameof(MaxBackoff));
    }

    private static bool IsRelayUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    private static void Require(bool ok, string name)
    {
        if (!ok)
        {
            throw new ArgumentException(name + " is out of range.", name);
        }
    }
}
