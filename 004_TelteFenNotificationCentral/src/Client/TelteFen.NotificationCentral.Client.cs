/*
 * Wraps a remote HTTP API for publishing events, managing destinations and sending mail with
 * attachments. Each HTTP call goes through SendAsync, which rereads the options, picks either the
 * license token header or an ApiKey authorization header, builds the URL and turns transport
 * failures into NotificationCentralException with status 0. Req layers 404-to-null handling,
 * error-body decoding through EnsureSuccessAsync and JSON reading on top of that. SendMailAsync
 * checks the title, idempotency key and attachments locally, then repeats PostMailAsync while the
 * result stays Transient. PostMailAsync reports failures as a MailResult built by Outcome rather
 * than throwing.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// HTTP client for Notification Central (NC).
/// You supply the <see cref="HttpClient"/> and a function returning the options.
/// </summary>
public sealed partial class NotificationCentralClient
{
    /// <summary>The name to use with <c>IHttpClientFactory.CreateClient(HttpClientName)</c>.</summary>
    public const string HttpClientName = "NotificationCentral.Client";

    /// <summary>The header that carries the license token on each request.</summary>
    public const string LicenseTokenHeader = "X-SOLMEVIO-Token";

    private readonly HttpClient http;
    /// <summary>
    /// Invoked again on every SendAsync call and at the start of each SendMailAsync, so option
    /// changes apply to later requests without rebuilding the client.
    /// </summary>
    private readonly Func<NotificationCentralClientOptions> getOptions;

    public NotificationCentralClient(HttpClient http, Func<NotificationCentralClientOptions> options)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        this.getOptions = options ?? throw new ArgumentNullException(nameof(options));
    }

    // ---------------------------------------------------------------- events

    public async Task<EventAccepted> PublishAsync(EventRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Stamp runs per call, so two calls with the same request lacking an EventId send two
        // different generated ids.
        return (await Req<EventAccepted>(HttpMethod.Post, "/v1/events", Stamp(request), ct).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading; this one instance
    /// serves every request body and response read here.
    /// </summary>
    internal static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    /// <summary>Fills in a missing <c>EventId</c> and <c>OccurredUtc</c>.</summary>
    internal static EventRequest Stamp(EventRequest r) =>
        r with
        {
            EventId = string.IsNullOrWhiteSpace(r.EventId) ? Guid.NewGuid().ToString("N") : r.EventId,
            OccurredUtc = r.OccurredUtc ?? DateTimeOffset.UtcNow,
        };

    // ---------------------------------------------------------- destinations

    public async Task<IReadOnlyList<DestinationInfo>> ListDestinationsAsync(string tenant, string? scope = null,
        CancellationToken ct = default)
    {
        // A null scope or tenant is passed through and then dropped by Query, which skips empty
        // values, so no empty parameter is sent.
        var q = Query((Key: "tenant", Value: tenant), (Key: "scope", Value: scope!));
        // A JSON null body becomes an empty list rather than null.
        return await Req<List<DestinationInfo>>(HttpMethod.Get, "/v1/destinations" + q, null, ct).ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// With nullOn404 a missing destination completes with null; the ! only silences the nullable
    /// warning, so callers must still check.
    /// </summary>
    public Task<DestinationInfo> GetDestinationAsync(Guid id, string tenant, CancellationToken ct = default) =>
        Req<DestinationInfo>(HttpMethod.Get, DestPath(id, tenant), null, ct, nullOn404: true)!;

    public async Task<CreatedDestination> CreateDestinationAsync(CreateDestinationRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return (await Req<CreatedDestination>(HttpMethod.Post, "/v1/destinations", request, ct).ConfigureAwait(false))!;
    }

    public Task<DestinationInfo> UpdateDestinationAsync(Guid id, string tenant, UpdateDestinationRequest request,
        CancellationToken ct = default) =>
        Req<DestinationInfo>(HttpMethod.Patch, DestPath(id, tenant), request, ct, nullOn404: true)!;

    /// <returns><c>true</c> if it was deleted, <c>false</c> if it did not exist.</returns>
    public async Task<bool> DeleteDestinationAsync(Guid id, string tenant, CancellationToken ct = default)
    {
        // Calls SendAsync directly because there is no body to read; a 404 maps to false, while
        // any other error status throws from EnsureSuccessAsync.
        using var r = await SendAsync(HttpMethod.Delete, DestPath(id, tenant), null, ct).ConfigureAwait(false);
        if (r.StatusCode == HttpStatusCode.NotFound) return false;
        await EnsureSuccessAsync(r, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Without nullOn404, a missing destination throws here instead of returning null.
    /// </summary>
    public Task<TestResult> TestDestinationAsync(Guid id, string tenant, CancellationToken ct = default) =>
        Req<TestResult>(HttpMethod.Post, DestPath(id, tenant, "/test"), null, ct)!;

    public async Task<IReadOnlyList<DeliveryInfo>> ListDeliveriesAsync(Guid id, string tenant, int take = 50,
        CancellationToken ct = default)
    {
        // take is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500; invariant culture keeps
        // the digits plain.
        var q = Query((Key: "tenant", Value: tenant),
            (Key: "take", Value: Math.Clamp(take, 1, 500).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return await Req<List<DeliveryInfo>>(HttpMethod.Get, $"/v1/destinations/{id}/deliveries{q}", null, ct)
            .ConfigureAwait(false) ?? [];
    }

    /// <summary>The destination's signing secret; <c>null</c> if the destination is not found.</summary>
    public async Task<string?> GetSigningSecretAsync(Guid id, string tenant, CancellationToken ct = default)
    {
        var a = await Req<SecretAnswer>(HttpMethod.Get, DestPath(id, tenant, "/secret"), null, ct, nullOn404: true).ConfigureAwait(false);
        // Null covers a 404, a JSON null body and a response without a secret alike.
        return a?.SigningSecret;
    }

    // ------------------------------------------------------------------ mail

    private sealed record SecretAnswer(string? SigningSecret);

    public async Task<MailResult> SendMailAsync(
        MailRequest request,
        string? tenant = null,
        AttachmentLimits? limits = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var title = NotificationText.OneLine(request.Title, NotificationLimits.Title);
        // An empty title after NotificationText.OneLine is rejected locally, and no request is
        // made.
        if (title.Length == 0)
            return MailResult.FromProblem(new MailProblem(Bad, "mail_body_invalid"));

        var key = request.IdempotencyKey?.Trim();
        // After trimming, the key must be 1 to 100 characters with no control characters, so "
        // abc  " passes as "abc" and a 101-character key fails.
        if (string.IsNullOrEmpty(key) || key.Length > 100 || key.Any(char.IsControl))
            return MailResult.FromProblem(new MailProblem(Bad, "Idempotency_Key_Required"));

        if (!AttachmentRules.TryValidate(request.Attachments, limits, out var files, out var problem))
            return MailResult.FromProblem(problem!);

        // Each delay buys one retry, so a plan of two delays allows at most three attempts.
        var plan = getOptions().MailRetryDelays ?? Array.Empty<TimeSpan>();
        var attempts = 0;
        while (true)
        {
            attempts++;
            // Each attempt resends the same normalized title and trimmed key; Attempts is
            // overwritten because PostMailAsync always reports 1.
            MailResult outcome =
                (await PostMailAsync(request with { Title = title, IdempotencyKey = key }, files, tenant, ct)
                    .ConfigureAwait(false)) with { Attempts = attempts };
            // With two delays, a Transient result on attempt 3 gives 3 > 2 and is returned as is.
            if (outcome.Outcome != MailOutcome.Transient || attempts > plan.Count)
                return outcome;
            // The delay after attempt n is plan[n-1]; zero or negative delays retry at once, and
            // Task.Delay throws if ct is cancelled while waiting.
            var wait = plan[attempts - 1];
            if (wait <= TimeSpan.Zero) continue;
            await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    private async Task<MailResult> PostMailAsync(
        MailRequest r,
        IReadOnlyList<NotificationAttachment> files,
        string? tenant,
        CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // The content is passed as a factory, so the credential and transport checks in
            // SendAsync run before the form is built, and every attempt gets a new form.
            response = await SendAsync(HttpMethod.Post, "/v1/mail", null, ct,
                    content: () =>
                    {
                        var form = new MultipartFormDataContent("----solmevio_" + Guid.NewGuid().ToString("N"));
                        var body = new MailBody(tenant,
                            r.Title, r.Text, r.Level.ToString(), r.Facts?.Select(f => new MailFactBody(f.Name, f.Value)).ToList(),
                            r.IdempotencyKey);
                        // The JSON part is named data and each file is added as a separate part
                        // named attachment, carrying its own file name and content type.
                        form.Add(JsonContent.Create(body, options: json), "data");
                        foreach (var a in files)
                        {
                            var part = new ByteArrayContent(a.Content.ToArray());
                            part.Headers.ContentType = MediaTypeHeaderValue.Parse(a.ContentType);
                            form.Add(part, "attachment", a.FileName);
                        }
                        return form;
                    })
                .ConfigureAwait(false);
        }
        catch (NotificationCentralException ex)
        {
            // SendAsync throws with status 0: Unclear credential or transport refusals become
            // Failed in Outcome, while Reach and Limited become Transient and can be retried.
            return NotificationCentralClient.Outcome(ex.StatusCode, ex.Error, ex.Detail);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                ApiError? err;
                try { err = await response.Content.ReadFromJsonAsync<ApiError>(json, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { err = null; }
                // An unreadable error body falls back to HttpPhrase followed by the numeric
                // status, for example 503.
                return Outcome((int)response.StatusCode,
                    err?.Error ?? HttpPhrase + ((int)response.StatusCode).ToString(), err?.Detail);
            }

            MailAnswer? ans;
            try
            {
                ans = await response.Content.ReadFromJsonAsync<MailAnswer>(json, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
            {
                ans = null;
            }

            // A success status with an unreadable or null body is treated as Transient, so
            // SendMailAsync may retry it.
            if (ans is null)
                return new MailResult(MailOutcome.Transient, Down, MailBodyMissing, 1, Array.Empty<MailRecipientResult>());

            // A recipient outcome of Ok or Sent maps to Sent, Transient stays Transient, and any
            // other value, null included, becomes Failed.
            var results = (ans.Results ?? new List<MailRecipientAnswer>())
                .Select(x => new MailRecipientResult(x.DestinationId,
                    x.Outcome is Ok or Sent ? MailOutcome.Sent
                    : x.Outcome is Transient ? MailOutcome.Transient : MailOutcome.Failed,
                    x.FailureKind, x.Error))
                .ToList();

            // The Complete flag decides success by itself, whatever the individual recipient
            // entries say.
            if (ans.Complete)
                return new MailResult(MailOutcome.Sent, null, null, 1, results);

            // Otherwise the result is Transient if any recipient is transient, else Failed; kind
            // and error come from the first unsent recipient, falling back to Down and "unknown"
            // when there is none.
            var firstProblem = results.FirstOrDefault(x => x.Outcome != MailOutcome.Sent);
            var outcome = results.Any(x => x.Outcome == MailOutcome.Transient)
                ? MailOutcome.Transient
                : MailOutcome.Failed;
            return new MailResult(
                outcome,
                firstProblem?.FailureKind ?? Down,
                firstProblem?.Error ?? "unknown",
                1,
                results);
        }
    }

    // --------------------------------------------------------- private body

    private sealed record MailBody(
        string? Tenant,
        string Title,
        string Text,
        string Level,
        List<MailFactBody>? Facts,
        string IdempotencyKey);

    private sealed record MailFactBody(string Name, string Value);

    /// <summary>
    /// The checks run in order: Unclear fails first, then a 413 without an Attach_ prefix becomes
    /// BodyMis, then 0, 408, 5xx or 429 with Busy become Transient. A 429 with an unlisted error
    /// maps to Limit, while other unlisted errors map to Bad.
    /// </summary>
    private static MailResult Outcome(int status, string error, string? detail)
    {
        // The detail, when not blank, replaces the error as the reported code, while the kind is
        // still chosen from the error.
        var code = string.IsNullOrWhiteSpace(detail) ? error : detail!;
        if (error == Unclear)
            return new MailResult(MailOutcome.Failed, Unclear, code, 1, Array.Empty<MailRecipientResult>());
        if (status == 413 && !error.StartsWith(Attach_, StringComparison.Ordinal))
            return new MailResult(MailOutcome.Failed, BodyMis, code, 1, Array.Empty<MailRecipientResult>());
        if (status is 0 or 408 or >= 500 || (status == 429 && error == Busy))
            return new MailResult(MailOutcome.Transient, Down, code, 1, Array.Empty<MailRecipientResult>());
        var kind = error switch
        {
            Bad or AttGot or Trust or BodyMis or Bound or Item or Each or Addr or Only or Limit => error,
            No => Bad,
            Nope => Only,
            _ => status == 429 ? Limit : Bad,
        };
        return new MailResult(MailOutcome.Failed, kind, code, 1, Array.Empty<MailRecipientResult>());
    }

    // ------------------------------------------------------------- plumbing

    private async Task<T?> Req<T>(HttpMethod method, string path, object? body, CancellationToken ct,
        bool nullOn404 = false)
        where T : class
    {
        using var r = await SendAsync(method, path, body, ct).ConfigureAwait(false);
        if (nullOn404 && r.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(r, ct).ConfigureAwait(false);
        // A JSON null body deserializes to null, which callers such as PublishAsync pass on
        // unchecked.
        return await r.Content.ReadFromJsonAsync<T>(json, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body,
        CancellationToken ct, Func<HttpContent>? content = null)
    {
        var o = getOptions();
        string? token = null;
        if (o.LicenseToken is { } lt)
        {
            // Exceptions from the token provider are swallowed, except cancellation, and the
            // request falls back to AppKey; a blank result also counts as no token.
            try { token = lt()?.Trim(); }
            catch (Exception ex) when (ex is not OperationCanceledException) { token = null; }
        }
        // The message tells apart a provider that produced nothing (LicistOrCoulBadLac) from no
        // provider at all (MissingToken).
        if (string.IsNullOrEmpty(token) && string.IsNullOrWhiteSpace(o.AppKey))
            throw new NotificationCentralException(0, Unclear,
                o.LicenseToken != null ? LicistOrCoulBadLac : MissingToken);
        var url = new Uri((string.IsNullOrWhiteSpace(o.BaseUrl) ? "http://127.0.0.1:8080" : o.BaseUrl).TrimEnd('/') + "/");
        // A token is sent only over HTTPS or to a loopback host; AppKey authentication has no such
        // check.
        if (!string.IsNullOrEmpty(token) && url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)
            throw new NotificationCentralException(0, Unclear, TokenTransportRefused);

        using var req = new HttpRequestMessage(method, new Uri(url, path));
        // Only one credential is attached: the token header when present, otherwise the ApiKey
        // scheme with AppKey.
        if (!string.IsNullOrEmpty(token))
            req.Headers.TryAddWithoutValidation(LicenseTokenHeader, token);
        else
            req.Headers.Authorization = new AuthenticationHeaderValue("ApiKey", o.AppKey);
        // A content factory takes precedence over body; the body is serialized by its runtime type
        // so properties of derived types are included.
        if (content is not null)
            req.Content = content();
        else if (body is not null)
            req.Content = JsonContent.Create(body, body.GetType(), options: json);
        try
        {
            return await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException httpEx)
        {
            // The HttpRequestError name becomes the detail, and Outcome maps it to Transient
            // through status 0.
            throw new NotificationCentralException(0, Reach, httpEx.HttpRequestError.ToString());
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, as with an HttpClient
            // timeout; a real caller cancellation propagates unchanged.
            throw new NotificationCentralException(0, Limited, TransportTimeout);
        }
    }

    /// <summary>
    /// Leaves the response undisposed; callers own it through their using declarations.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode) return;
        ApiError? err;
        try { err = await r.Content.ReadFromJsonAsync<ApiError>(json, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { err = null; }
        throw new NotificationCentralException((int)r.StatusCode,
            err?.Error ?? HttpPhrase + ((int)r.StatusCode).ToString(), err?.Detail);
    }

    /// <summary>
    /// For example, DestPath(id, "a b", "/secret") gives /v1/destinations/{id}/secret?tenant=a%20b;
    /// the default extra has a null key and is dropped.
    /// </summary>
    private static string DestPath(Guid id, string tenant, string suffix = "", (string Key, string Value) extra = default) =>
        "/v1/destinations/" + id + suffix + Query((Key: "tenant", Value: tenant), extra);

    private static string Query(params (string Key, string Value)[] pairs)
    {
        // Only values are escaped, not keys; pairs with an empty key or value are skipped, and no
        // pairs at all yields an empty string with no "?".
        var q = pairs.Where(p => !string.IsNullOrEmpty(p.Key) && !string.IsNullOrEmpty(p.Value))
            .Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)).ToList();
        return q.Count == 0 ? "" : "?" + string.Join("&", q);
    }
}
