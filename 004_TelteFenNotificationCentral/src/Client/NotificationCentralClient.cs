using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// Typed client for TelteFen Tools — Notification Central. Inject via DI
/// (<see cref="NotificationCentralServiceCollectionExtensions.AddNotificationCentralClient"/>)
/// and call <see cref="PublishAsync"/> / the destination methods. Non-success replies,
/// network failures and request timeouts are raised as <see cref="NotificationCentralException"/>.
/// </summary>
/// <remarks>Per-call authentication is resolved by the options delegate on
/// every request: the license token (<c>X-SOLMEVIO-Token</c>) when one is supplied — highest precedence — otherwise the
/// <c>AppKey</c> key (<c>Authorization: AppKey …</c>).</remarks>
public sealed partial class NotificationCentralClient
{
    /// <summary>Name of the HttpClient registration used by this client.</summary>
    public const string HttpClientName = "NotificationCentral.Client";

    /// <summary>Header name carrying the license token — preferred
    /// over the <c>AppKey</c> scheme.</summary>
    public const string LicenseTokenHeader = "X-SOLMEVIO-Token";

    private readonly HttpClient _http;
    private readonly Func<NotificationCentralClientOptions> _options;

    /// <summary>DI constructor; registered via
    /// <see cref="NotificationCentralServiceCollectionExtensions.AddNotificationCentralClient"/>.</summary>
    public NotificationCentralClient(HttpClient http, Func<NotificationCentralClientOptions> options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Publishes an event. The request is stamped with an event id and occurrence time
    /// when those are missing; non-success replies raise <see cref="NotificationCentralException"/>.
    /// </summary>
    public async Task<EventAccepted> PublishAsync(EventRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Prepare returns a copy, so the caller's request object keeps its missing id and time.
        return await SendAsync<EventAccepted>(HttpMethod.Post, NotificationCentralPaths.ProducerEventsPath, Prepare(request), ct, requireResult: false)
            .ConfigureAwait(false);
    }

    /// <summary>Assigns an event id when none is set and the current time when no occurrence time is set.</summary>
    internal static EventRequest Prepare(EventRequest request)
        => request with
        {
            EventId = string.IsNullOrWhiteSpace(request.EventId)
                ? Guid.NewGuid().ToString("N")
                : request.EventId,
            OccurredUtc = request.OccurredUtc ?? DateTimeOffset.UtcNow,
        };

    /// <summary>Lists a tenant's destinations, optionally narrowed to a <paramref name="scope"/>.</summary>
    public async Task<IReadOnlyList<DestinationInfo>> ListDestinationsAsync(
        string? tenant,
        string? scope = null,
        CancellationToken ct = default)
    {
        // A null body on a successful reply becomes an empty list, so callers never receive null.
        return await SendAsync<List<DestinationInfo>>(
                   HttpMethod.Get, $"/destinations{Query(("tenant", tenant), ("scope", scope))}", body: null, ct, requireResult: false)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>Gets one destination of a tenant; <c>null</c> when it does not exist (404).</summary>
    public Task<DestinationInfo?> GetDestinationAsync(Guid id, string? tenant, CancellationToken ct = default)
        => SendAsync<DestinationInfo>(HttpMethod.Get,
            Path(id, tenant), body: null, ct, requireResult: true, nullOn404: true);

    /// <summary>Creates a destination. The response is the created destination; its signing secret
    /// can be fetched again with <see cref="GetSigningSecretAsync"/>.</summary>
    public async Task<CreatedDestination> CreateDestinationAsync(CreateDestinationRequest request, CancellationToken ct = default)
    {
        return await SendAsync<CreatedDestination>(HttpMethod.Post, "/destinations", request, ct, requireResult: false).ConfigureAwait(false);
    }

    /// <summary>Updates a destination's mutable fields; <c>null</c> when it does not exist (404).</summary>
    public Task<DestinationInfo?> UpdateDestinationAsync(
        Guid id,
        string? tenant,
        UpdateDestinationRequest request,
        CancellationToken ct = default)
        => SendAsync<DestinationInfo>(HttpMethod.Patch,
            Path(id, tenant), request, ct, requireResult: true, nullOn404: true);

    /// <summary>Removes a destination. <c>false</c> when it does not exist
    /// (404); other non-success statuses raise.</summary>
    public async Task<bool> DeleteDestinationAsync(Guid id, string? tenant, CancellationToken ct = default)
    {
        // This overload returns the raw response without checking its status, which lets the 404
        // case be told apart.
        using var response = await SendAsync(
            HttpMethod.Delete, $"/destinations/{id:D}{Query(("tenant", tenant))}", body: null, ct)
            .ConfigureAwait(false);
        // A 404 is checked before EnsureSuccessAsync, so a missing destination returns false
        // instead of throwing.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return false;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>Connectivity + credential diagnostic for a destination.</summary>
    public async Task<TestResult> TestDestinationAsync(Guid id, string? tenant, CancellationToken ct = default)
        => (await SendAsync<TestResult>(HttpMethod.Post,
            Path(id, tenant, "/test"), body: null, ct, requireResult: false).ConfigureAwait(false))!;

    /// <summary>Recent delivery attempts for a destination; <paramref name="take"/> is clamped to 1–500.</summary>
    public async Task<IReadOnlyList<DeliveryInfo>> ListDeliveriesAsync(
        Guid id,
        string? tenant,
        int take = 50,
        CancellationToken ct = default)
    {
        return await SendAsync<List<DeliveryInfo>>(
                       HttpMethod.Get,
                       Path(id, tenant, "/deliveries", ("take", Math.Clamp(take, 1, 500).ToString(CultureInfo.InvariantCulture))),
                       body: null,
                       ct,
                       requireResult: false)
                   .ConfigureAwait(false)
               ?? [];
    }

    /// <summary>Fetches the destination's signing secret again; <c>null</c> when the destination does not exist (404).</summary>
    public async Task<string?> GetSigningSecretAsync(Guid id, string? tenant, CancellationToken ct = default)
    {
        var answer = await SendAsync<SecretAnswer>(
            HttpMethod.Get, Path(id, tenant, "/signing-secret"), body: null, ct, requireResult: true, nullOn404: true)
            .ConfigureAwait(false);
        // Null when the reply carries no secret or the destination is not found.
        return answer?.SigningSecret;
    }

    /// <summary>Deserializer options matching the wire casing.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds a query string from name/value pairs: pairs with an empty name or value are omitted,
    /// values are URL-escaped, the whole string leads with <c>?</c>; no pairs → "".
    /// </summary>
    private static string Query(params ValueTuple<string, string?>[] pairs)
    {
        // A pair is dropped when its name or value is null or empty. A null scope or a default
        // extra tuple therefore adds nothing. For example, tenant "a b" with no scope gives
        // "?tenant=a%20b".
        var kept = pairs
            .Where(p => !string.IsNullOrEmpty(p.Item1) && !string.IsNullOrEmpty(p.Item2))
            .Select(p => $"{p.Item1}={Uri.EscapeDataString(p.Item2!)}")
            .ToList();
        return kept.Count == 0 ? "" : "?" + string.Join("&", kept);
    }

    /// <summary>Path + <c>?a=..&b=..</c> (or the bare path), tenant first then the extras.</summary>
    private static string Path(Guid id, string? tenant, string tail = "", ValueTuple<string, string?> extra = default)
        => $"/destinations/{id:D}{tail}" + Query(("tenant", tenant), extra);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var options = _options();

        // Per-call token resolution — never cached, so a renewed key is picked up by the next call:
        // the provider wins, and a failed provider falls through to the static AppKey.
        string? token = null;
        // Resolved on every call and never cached, so a renewed token is used by the next request.
        // A provider that throws counts as no token and the AppKey is used instead. Cancellation
        // still propagates.
        if (options.LicenseToken is { } provider)
        {
            try { token = provider()?.Trim(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { token = null; }
        }

        // Fails before any request is built when neither credential is usable. The hint depends on
        // whether a token provider was configured at all. Status 0 marks a client-side failure,
        // not an HTTP reply.
        if (string.IsNullOrEmpty(token) && string.IsNullOrWhiteSpace(options.AppKey))
        {
            throw new NotificationCentralException(
                0,
                NotificationCentralException.NotConfigured,
                options.LicenseToken is null
                    ? "Notification Central uses a license key only; configure AppKeys before calling it."
                    : "Refresh the license key; the current key is not usable for the current call.");
        }

        var baseUrl = string.IsNullOrWhiteSpace(options.BaseUrl)
            ? NotificationCentralPaths.DefaultBaseUrl
            : options.BaseUrl;
        var apiRoot = new Uri(baseUrl.TrimEnd('/') + NotificationCentralPaths.ApiPrefix);

        // A license token is a credential — never sent over plaintext except to a loopback host.
        if (!string.IsNullOrEmpty(token) && apiRoot.Scheme != Uri.UriSchemeHttps && !apiRoot.IsLoopback)
            throw new NotificationCentralException(0,
                NotificationCentralException.NotConfigured,
                "Use an https:// base URL, or a loopback host for local development.");

        // The path is appended to apiRoot, so a path in the base URL and the API prefix stay in
        // front of it. With an absolute Uri, a BaseAddress on the HttpClient plays no part.
        var request = new HttpRequestMessage(method, new Uri(apiRoot.AbsoluteUri + path));
        try
        {
            // License token takes precedence: when present, send the X-SOLMEVIO-Token header; the AppKey remains the fallback.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.TryAddWithoutValidation(LicenseTokenHeader, token);
            }
            else
            {
                // Only reached when the token is empty. The check above guarantees that AppKey is
                // then non-blank.
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    NotificationCentralPaths.AppKeyScheme, options.AppKey);
            }

            if (body is not null)
            {
                // The actual runtime type, so the body serializes as its concrete shape.
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            }
            // The two catches turn transport failures into NotificationCentralException with
            // status 0. When cancellation comes from ct itself, the TaskCanceledException passes
            // through unchanged.
            try
            {
                return await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Network-level failures are raised as NotificationCentralException too.
                throw new NotificationCentralException(
                    0, "Could not reach the Notification Central service.", ex.HttpRequestError.ToString());
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // HttpClient request-timeout elapsed — a service failure, not caller
                // cancellation, so it is also raised as NotificationCentralException.
                throw new NotificationCentralException(
                    0,
                    "The Notification Central service did not respond within the request timeout.",
                    "Retry later or raise the HttpClient timeout.");
            }
        }
        finally
        {
            // The request is disposed after the response has been returned. The caller owns the
            // response and must dispose it.
            request.Dispose();
        }
    }

    /// <summary>
    /// Sends the request and reads the JSON reply as <typeparamref name="T"/>. A non-success reply raises
    /// <see cref="NotificationCentralException"/>, except a 404 when <paramref name="nullOn404"/> is set,
    /// which gives null. An empty or <c>null</c> body gives null, or raises when <paramref name="requireResult"/> is set.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct,
        bool requireResult, bool nullOn404 = false)
        where T : class
    {
        using var response = await SendAsync(method, path, body, ct).ConfigureAwait(false);
        if (nullOn404 && response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        await EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var result = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<T>(text, Json);
        if (result is null && requireResult)
            throw new NotificationCentralException((int)response.StatusCode, "empty_response",
                "Notification Central answered without a result.");
        return result;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read on a best-effort basis. If it cannot be parsed, the error code
        // falls back to "HTTP_" plus the status, e.g. "HTTP_503", and the detail is null.
        ApiError? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            // Non-JSON or mismatched error body — surface the HTTP status only.
        }

        throw new NotificationCentralException(
            (int)response.StatusCode,
            error?.Error ?? "HTTP_" + ((int)response.StatusCode),
            error?.Detail);
    }

    /// <summary>Wire shape of the signing-secret reply.</summary>
    private sealed record SecretAnswer(string? SigningSecret);
}
