namespace TelteFen.NotificationCentral;

using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;

/// <summary>
/// Delivers formatted requests to a destination over HTTPS. The response is read for its
/// outcome — status code plus an error preview — then disposed.
///
/// Each attempt is bounded by a per-attempt <see cref="CancellationTokenSource.CancelAfter"/>
/// linked with the caller's token. Only the per-attempt deadline firing — a timeout — is a
/// retryable Transient; the caller's cancellation is re-thrown.
///
/// The client is injected. Stateless per send.
/// </summary>
public sealed class NotificationSender {

    /// <summary>The name the host registers this sender's client under.</summary>
    public const string HttpClientName = "NotificationCentral.Sender";

    /// <summary>The service's user-agent identity.</summary>
    public const string UserAgent = "SOLMEVIO-NotificationCentral/1";

    /// <summary>
    /// The per-attempt deadline, also used as the guarded client's overall timeout.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The ceiling on an honoured Retry-After — a hostile destination cannot park the worker.</summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromHours(1);

    /// <summary>The most bytes read from an error body for its preview.</summary>
    private const int PreviewBytes = 4096;

    private readonly HttpClient client;
    private readonly Func<DestinationHostRules> rules;
    private readonly TimeProvider time;

    /// <summary>
    /// Builds the sender over an injected, already-configured client.
    /// </summary>
    /// <param name="http">The shared, pre-configured client.</param>
    /// <param name="rules">The supplier of the URL guardrail rules; defaults to <see cref="DestinationHostRules.Default"/>.</param>
    /// <param name="time">The clock the Retry-After date is measured against; defaults to the system clock.</param>
    public NotificationSender(HttpClient http, Func<DestinationHostRules>? rules = null, TimeProvider? time = null) {
        this.client = http ?? throw new ArgumentNullException(nameof(http));
        // The supplier defaults to the shared rules; it is invoked per send, never cached here.
        this.rules = rules ?? (() => DestinationHostRules.Default);
        this.time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// The host's standard client: the guarded handler, disposed with the client, and the
    /// <see cref="DefaultTimeout"/> client timeout.
    /// </summary>
    public static HttpClient CreateGuardedHttpClient() =>
        new(GuardedHttpHandler.Create(), disposeHandler: true) { Timeout = DefaultTimeout };

    /// <summary>
    /// Maps an HTTP status to a delivery outcome. 2xx is a success; 408/425/429/5xx are
    /// transient; 401/403/404/410 mark the destination Gone; everything else is Rejected.
    /// </summary>
    public static SendOutcome Classify(int status) {
        // 2xx is checked first and 5xx next, so the switch below sees only 1xx, 3xx and 4xx; a
        // redirect such as 302 falls through to Rejected.
        if (status is >= 200 and < 300) {
return SendOutcome.Sent;
}
        if (status >= 500) {
return SendOutcome.Transient;
}

        return status switch {
            401 or 403 or 404 or 410 => SendOutcome.Gone,
            408 or 425 or 429 => SendOutcome.Transient,
            _ => SendOutcome.Rejected,
        };
    }

    /// <summary>
    /// The exact outbound body for a destination-typed JSON request. Slack, Teams, Discord and
    /// Google Chat carry the shared card envelope; Webhook posts the item list as-is. Throws
    /// ArgumentOutOfRangeException for a kind that has no JSON envelope.
    /// </summary>
    public static string BuildBody(SendRequest request) {
        ArgumentNullException.ThrowIfNull(request);
        return request.Kind switch {
            DestinationKind.Slack => SlackPayload.Build(CardBuilder.Build(request.Items, request.SourceName, request.IsTest)),
            DestinationKind.Teams => TeamsPayload.Build(CardBuilder.Build(request.Items, request.SourceName, request.IsTest)),
            DestinationKind.Webhook => WebhookPayload.Build(request.Items, request.DeliveryId, request.IsTest, request.SourceName),
            DestinationKind.Discord => DiscordPayload.Build(CardBuilder.Build(request.Items, request.SourceName, request.IsTest)),
            DestinationKind.GoogleChat => GoogleChatPayload.Build(CardBuilder.Build(request.Items, request.SourceName, request.IsTest)),

            // PagerDuty posts one event per item; the body here joins every event's JSON.
            // Target carries the routing key.
            DestinationKind.PagerDuty =>
                string.Join("\n", PagerDutyPayload.Build(request.Items, request.Target.Trim(), request.SourceName).Select(x => x.Item2)),

            _ => throw new ArgumentOutOfRangeException(nameof(request), $"'{request.Kind}' has no JSON envelope (email sends are not implemented)."),
        };
    }

    /// <summary>
    /// PagerDuty outcome refinement: a 400 whose body names one of the two permanent error
    /// markers classifies as Gone, since re-sending cannot fix it. Every other status
    /// classifies exactly like <see cref="Classify"/>. Matching is case-insensitive.
    /// </summary>
    public static SendOutcome ClassifyPagerDuty(int status, string? body) {
        // Only a 400 is refined; a body null or without either marker falls back to the plain
        // status mapping, so a 400 stays Rejected.
        if (status == 400 && body is not null && (
            body.Contains(gf.he.bK(), StringComparison.OrdinalIgnoreCase) ||
            body.Contains(gf.he.bk(), StringComparison.OrdinalIgnoreCase))) {
            return SendOutcome.Gone;
        }

        return Classify(status);
    }

    /// <summary>
    /// Delivers one request and reports exactly how it turned out. A timeout or connection
    /// failure is an outcome, never an exception to the caller. Empty item lists, email and
    /// SMTP kinds and targets failing the URL rules are refused before any request exists.
    /// </summary>
    public async Task<SendResult> SendAsync(SendRequest request, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(request);
        var clock = Stopwatch.StartNew();

        // Empty lists are refused before any network.
        if (request.Items is null || request.Items.Count == 0) {
// Refused with no request sent, and the elapsed time is close to zero.
return new SendResult(SendOutcome.Rejected, null, gf.he.FO(), Elapsed: clock.Elapsed);
}

        // Email and SMTP never ride the HTTP path: a permanent refusal.
        if (request.Kind == DestinationKind.Email) {
return new SendResult(SendOutcome.Rejected, null, gf.he.Fo(), Elapsed: clock.Elapsed);
}
        if (request.Kind == DestinationKind.Smtp) {
            return new SendResult(SendOutcome.Rejected, null, gf.he.FP(), Elapsed: clock.Elapsed);
        }

        // The rules supplier is called on every send, so a changed rule set applies to the next
        // delivery without rebuilding the sender.
        UrlCheck check = DestinationUrlRules.Check(request.Kind, request.Target, this.rules());
        if (!check.Ok) {
// A target failing the URL rules is Gone, not Rejected: no resend to the same address can pass.
return new SendResult(SendOutcome.Gone, null, check.Error, Elapsed: clock.Elapsed);
}

        // PagerDuty bypasses BuildBody here because it posts each event separately rather than one
        // joined body.
        if (request.Kind == DestinationKind.PagerDuty) {
            return await this.SendPagerDutyAsync(request, check.Uri!, clock, cancellationToken).ConfigureAwait(false);
        }

        byte[] body;
        try {
            // Body construction errors of these two kinds become a Rejected outcome; any other
            // exception type still escapes to the caller.
            body = Encoding.UTF8.GetBytes(BuildBody(request));
        } catch (Exception error) when (error is ArgumentException or InvalidOperationException) {
            return new SendResult(SendOutcome.Rejected, null, Cap(gf.he.Fp() + error.Message), Elapsed: clock.Elapsed);
        }

        // Only the webhook gets the delivery metadata headers and, with a secret, the signature.
        return await this.PostAsync(
            check.Uri!,
            body,
            request.Kind == DestinationKind.Webhook
                ? message => {
                    message.Headers.TryAddWithoutValidation(gf.he.Fj(), request.DeliveryId);
                    message.Headers.TryAddWithoutValidation(gf.he.FK(), request.Items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(request.SigningSecret)) {
                        // The signature covers the exact bytes posted, so the body must be encoded
                        // once and the same array sent.
                        message.Headers.TryAddWithoutValidation(gf.he.Fk(), NotificationSignature.Create(request.SigningSecret, this.time.GetUtcNow(), body));
                    }
                }
                : null,
            classify: static (status, _) => Classify(status),
            stopwatch: clock,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// PagerDuty posts one event per item and is delivered only if every post succeeds; the
    /// first non-success is the outcome. A test send posts an info event and then resolves it.
    /// </summary>
    private async Task<SendResult> SendPagerDutyAsync(SendRequest request, Uri destination, Stopwatch stopwatch, CancellationToken cancellationToken) {
        string key = request.Target.Trim();
        IReadOnlyList<string> bodies;
        if (request.IsTest) {
            // A test send ignores all items but the first and posts a fresh info event with a
            // unique dedup key, then resolves it, so the probe does not collide with a real
            // incident.
            NotificationItem probe = request.Items[0] with {
                DedupKey = gf.he.FQ() + Guid.NewGuid().ToString(gf.he.i()), Level = NotificationLevel.Info, Resolved = false };
            bodies = [
                PagerDutyPayload.Body(probe, key, request.SourceName),
                PagerDutyPayload.Body(probe with { Resolved = true }, key, request.SourceName),
            ];
        } else {
            bodies = PagerDutyPayload.Build(request.Items, key, request.SourceName).Select(static x => x.Item2).ToList();
        }

        SendResult? outcome = null;
        foreach (string json in bodies) {
            // The one stopwatch spans every post, so the reported elapsed time is the total across
            // all events, not the last one.
            outcome = await this.PostAsync(destination, Encoding.UTF8.GetBytes(json), null, ClassifyPagerDuty, stopwatch, cancellationToken).ConfigureAwait(false);
            // Stops at the first failure; earlier events already posted stay posted, so a retry
            // resends them too.
            if (!outcome.IsSuccess) {
return outcome;
}
        }

        // Reached with null only if no bodies were produced; that is reported like an empty item
        // list.
        return outcome ?? new SendResult(SendOutcome.Rejected, null, gf.he.FO(), Elapsed: stopwatch.Elapsed);
    }

    /// <summary>
    /// The shared POST machinery: the extra headers and the outcome classifier are the
    /// parameterised parts. The attempt runs under the per-attempt deadline linked with the
    /// caller's token; the response is disposed.
    /// </summary>
    private async Task<SendResult> PostAsync(
        Uri destination,
        byte[] body,
        Action<HttpRequestMessage>? addHeaders,
        Func<int, string?, SendOutcome> classify,
        Stopwatch stopwatch,
        CancellationToken cancellationToken) {
        using var request = new HttpRequestMessage(HttpMethod.Post, destination);
        request.Content = new ByteArrayContent(body);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(gf.he.FL()) { CharSet = gf.he.Fl() };
        request.Headers.UserAgent.ParseAdd(gf.he.FM());
        request.Headers.Accept.ParseAdd(gf.he.FL());
        addHeaders?.Invoke(request);

        // Linked with the caller's token and bounded per attempt.
        using var attemptBound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline is set after the request is built, so only network time counts against it;
        // the same linked token bounds the preview read, so headers plus error body share one
        // 10-second budget.
        attemptBound.CancelAfter(DefaultTimeout);

        try {
            using HttpResponseMessage response = await this.client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptBound.Token)
                .ConfigureAwait(false);
            int status = (int)response.StatusCode;

            // A success returns without reading the body; the response is disposed unread.
            if (status is >= 200 and < 300) {
                return new SendResult(SendOutcome.Sent, status, null, null, stopwatch.Elapsed);
            }

            // The error body preview is read under the same per-attempt deadline.
            string preview = await ReadPreviewAsync(response, attemptBound.Token).ConfigureAwait(false);
            SendOutcome verdict = classify(status, preview);
            // A 3xx gets a fixed message without the body preview, since the handler does not
            // follow the redirect into a result.
            string? error = status is >= 300 and < 400
                ? gf.he.Em() + status + gf.he.Fm()
                : $"HTTP {status}" + (string.IsNullOrWhiteSpace(preview) ? gf.he.C() : " — " + preview);
            return new SendResult(verdict, status, Cap(error), this.RetryAfter(response), stopwatch.Elapsed);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw; // the caller's cancellation is not an outcome
        } catch (OperationCanceledException) {
            return new SendResult(SendOutcome.Transient, null, $"Timed out after {DefaultTimeout.TotalSeconds:F0}s", Elapsed: stopwatch.Elapsed);
        } catch (HttpRequestException error) when (BlockedPeer(error) is { } blocked) {
            // The guarded handler refused the peer: retrying cannot help.
            return new SendResult(SendOutcome.Gone, null, Cap(blocked.Message), Elapsed: stopwatch.Elapsed);
        } catch (HttpRequestException error) {
            return new SendResult(SendOutcome.Transient, null, Cap(gf.he.Fn() + Describe(error)), Elapsed: stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Finds the guarded handler's own peer-block refusal anywhere in a send failure's chain.
    /// </summary>
    private static BlockedDestinationException? BlockedPeer(Exception? failure)
    {
        // Walks the whole InnerException chain because the handler's refusal may be wrapped more
        // than once by the HTTP stack.
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is BlockedDestinationException blocked)
            {
                return blocked;
            }
        }

        return null;
    }

    private static string Describe(HttpRequestException error) =>
        error.HttpRequestError switch {
            HttpRequestError.NameResolutionError => gf.he.bL(),
            HttpRequestError.ConnectionError => gf.he.bl(),
            HttpRequestError.SecureConnectionError => gf.he.bM(),
            _ => error.HttpRequestError.ToString(),
        };

    /// <summary>
    /// Extracts the destination's Retry-After (delay-seconds or HTTP-date), clamped at the
    /// ceiling; none when absent or not in the future.
    /// </summary>
    private TimeSpan? RetryAfter(HttpResponseMessage response) {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null) {
            return null;
        }

        // Delta wins when present; a date is turned into a delay against the injected clock, so
        // tests can pin "now". A date 30 seconds ahead gives 30 seconds; one in the past gives a
        // negative delay and is dropped below.
        TimeSpan? delay = retryAfter.Delta ?? (retryAfter.Date.HasValue
            ? retryAfter.Date.Value - this.time.GetUtcNow()
            : null);
        if (delay is null || delay.Value <= TimeSpan.Zero) {
            return null;
        }

        // Clamped to one hour: a Retry-After of 7200 seconds is reported as 3600.
        return delay.Value > NotificationSender.MaxRetryAfter ? NotificationSender.MaxRetryAfter : delay.Value;
    }

    /// <summary>
    /// Reads the destination's error body into a bounded single-line preview. Deliberately
    /// best-effort and non-throwing: a slow, blocked, or disposed read must not turn an
    /// already-known outcome into an exception.
    /// </summary>
    private static async Task<string> ReadPreviewAsync(HttpResponseMessage response, CancellationToken ct) {
        try {
            await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[PreviewBytes];
            var total = 0;
            int read;

            // Stops at 4096 bytes even if the body is longer, so a huge error body is never fully
            // read; the response is disposed unread past that point.
            while (total < buffer.Length &&
                   (read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0) {
                total += read;
            }

            // A multi-byte UTF-8 character cut at the 4096-byte boundary decodes as a replacement
            // character rather than failing.
            return Encoding.UTF8.GetString(buffer, 0, total).Replace('\r', ' ').Replace('\n', ' ').Trim();
        } catch (Exception error) when (error is IOException or HttpRequestException or OperationCanceledException) {
            return string.Empty;
        }
    }

    /// <summary>
    /// Results never exceed 400 characters: 399 kept plus the suffix, e.g. a 1000-character message
    /// keeps its first 399.
    /// </summary>
    private static string Cap(string value) => value.Length <= 400 ? value : value[..399] + gf.he.c();
}
