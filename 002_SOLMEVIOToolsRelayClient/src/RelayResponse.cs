namespace SOLMEVIO.Tools.RelayClient;

/// <summary>Eine Antwort des Relays. <see cref="Body"/> ist leer, wenn die Adresse nicht geantwortet hat.</summary>
internal sealed class RelayResponse
{
    /// <summary>
    /// 0 when no HTTP status arrived at all (timeout or connection failure).
    /// </summary>
    public int Status { get; init; }
    public string? ErrorCode { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    /// <summary>Die Adresse gab keine Antwort (Zeitablauf, Verbindungsfehler, Gateway-Antwort oder ein Fehler ohne Kennung des Relays) — dann kommt die nächste an die Reihe.</summary>
    public bool NoAnswer { get; init; }
    public byte[] Body { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Only 2xx counts as success; NoAnswer responses with status 0 are never successful.
    /// </summary>
    public bool IsSuccess => Status is >= 200 and < 300;
    /// <summary>Die Adresse, die diese Antwort geliefert hat.</summary>
    public string BaseUrl { get; init; } = "";
}
