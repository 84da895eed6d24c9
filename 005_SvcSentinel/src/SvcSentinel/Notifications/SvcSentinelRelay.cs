using SOLMEVIO.Tools.RelayClient;

namespace SvcSentinel.Notifications;

/// <summary>
///     How this client reaches the SOLMEVIO notification relay: the fixed default endpoint, the file the
///     alert outbox lives in, and the optional overrides for pointing it elsewhere. The overrides are
///     read from the process environment only.
/// </summary>
internal static class SvcSentinelRelay
    {
    /// <summary>
    ///     Optional override of the relay endpoint for this one process (local development: this
    ///     client running against a relay on the same machine). Read from the environment of the
    ///     process only. Unset or unacceptable values fall back to the default endpoint.
    /// </summary>
    public const string BaseUrlVariable = "SVCSENTINEL_RELAY_URL";

    /// <summary>
    ///     Semicolon-separated list of fallback base URLs for the relay. Unset means the default
    ///     fallback list (none), and operators can re-point the client to a self-hosted relay
    ///     without recompiling.
    /// </summary>
    public const string FallbackUrlsVariable = "SVCSENTINEL_RELAY_FALLBACK_URLS";

    /// <summary>SvcSentinel's own notification outbox file.</summary>
    /// <param name="programDataPath">The data folder passed in by the service.</param>
    public static string OutboxPath(string programDataPath)
        => Path.Combine(programDataPath, "Notifications", "relay.db");

    /// <summary>
    ///     The relay endpoint: the default relay unless an override asks for another one. A bad
    ///     override is ignored rather than fatal: alerts keep flowing to the default.
    /// </summary>
    public static string ResolveBaseUrl(Func<string, string?> env)
        {
        var configured = env(BaseUrlVariable)?.Trim();

        // A blank or unacceptable override falls back silently, so a bad value never stops alerts.
        return !string.IsNullOrEmpty(configured) && IsAcceptable(configured)
            ? Normalize(configured)
            : "https://sguapi.telnorex.net/relay/";
        }

    /// <summary>
    ///     Fallback relay endpoints, in order. Reads <see cref="FallbackUrlsVariable"/> from the
    ///     process environment; unset or empty returns the default fallback list. Bad or
    ///     unacceptable URLs are silently dropped, so a typo in one address does not neutralise the others.
    /// </summary>
    public static List<string> ResolveFallbackUrls(Func<string, string?> env)
        {
        var configured = env(FallbackUrlsVariable);
        // A set but blank variable counts as unset and gives the default list.
        if (!string.IsNullOrWhiteSpace(configured))
            return configured.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(IsAcceptable)
                .Select(Normalize)
                .ToList();

        return DefaultFallbackBaseUrls.ToList();
        }

    /// <summary>No fallback relays by default.</summary>
    public static readonly string[] DefaultFallbackBaseUrls = Array.Empty<string>();

    /// <summary>
    ///     Anything that cannot form an endpoint is ignored. HTTPS, except plain HTTP to loopback so a
    ///     relay running on this same machine (local development) can be pointed at. Embedded
    ///     credentials are never acceptable.
    /// </summary>
    public static bool IsAcceptable(string url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
           && string.IsNullOrEmpty(uri.UserInfo)
           && (uri.Scheme == Uri.UriSchemeHttps ||
               (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>Exactly one trailing separator: the paths published are given relative to it.</summary>
    public static string Normalize(string url) => url.Trim().TrimEnd('/') + '/';

    /// <summary>Applies the endpoint and failover list on top of options that already carry every other fixed default.</summary>
    public static void Tune(RelayClientOptions o, Func<string, string?> env)
        {
        o.BaseUrl = ResolveBaseUrl(env);
        o.FallbackBaseUrls = ResolveFallbackUrls(env);
        }
    }
