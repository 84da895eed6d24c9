using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>
/// Verkehrt mit dem Relay: POST (gegebenenfalls gzip-gepackt) mit Zeitablauf und einem Adressen-Schalter.
/// Alle Adressen zeigen auf dasselbe Relay unter unterschiedlichen Namen — das hält den Versand am Laufen, wenn die zuerst
/// angebotene Adresse einmal nicht antwortet. Er wechselt nur, wenn eine Adresse KEINE Antwort gibt (Zeitablauf,
/// Verbindungsfehler, Gateway-Antwort oder ein Fehler ohne Kennung des Relays), und zwar einmal im Kreis; eine Antwort vom Relay selbst ist immer
/// die maßgebliche Antwort. Die Adresse, die zuletzt geantwortet hat, wird gemeldet und als erste gefragt.
/// </summary>
internal sealed class RelayTransport : IDisposable
{
    /// <summary>
    /// A response whose declared length exceeds this cap (24 MiB) counts as no answer, so the next
    /// address is tried.
    /// </summary>
    private const int MaxResponseBytes = 24 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string[] _bases;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly Action<string> _remember;
    /// <summary>
    /// Index into _bases of the address asked first; it is read and written only under _gate.
    /// </summary>
    private int _current;
    private readonly object _gate = new();
    private readonly string _agent;

    public RelayTransport(RelayClientOptions o, TimeProvider time, ILogger log, string? lastGood, Action<string> remember)
    {
        _time = time;
        _log = log;
        _remember = remember;
        // Die feste Adresse zuerst, die Ausweichadressen danach; Gross-/Kleinschreibung und nachgestellter „/“ spielen keine Rolle.
        _bases = new[] { o.BaseUrl }.Concat(o.FallbackBaseUrls).Select(RelayAddress.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // lastGood comes from the remember callback of an earlier run; if it is not among the
        // configured addresses, index 0 stays first.
        if (lastGood != null)
        {
            int i = Array.FindIndex(_bases, b => string.Equals(b, lastGood, StringComparison.OrdinalIgnoreCase));
            // FindIndex gives -1 when there is no match, and 0 is already the default, so only a
            // positive index changes anything.
            if (i > 0) _current = i;                      // die letzte angenommene Adresse zuerst
        }

        HttpMessageHandler handler = o.HttpHandlerFactory?.Invoke() ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,                    // ein Relay redirigiert nicht — eine Umleitung ist ein Fremder, der das Token sehen will
            UseProxy = true,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            // Die Antwort wird roh gelesen, nie selbst ausgepackt.
            AutomaticDecompression = DecompressionMethods.None
        };
        // Each call sets its own timeout through a linked token; HttpClient's default of 100 s
        // would otherwise cut off longer per-call timeouts.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        // ToString(3) gives major.minor.build, for example "1.4.2"; without an assembly version
        // the agent ends in "0".
        _agent = "SOLMEVIO-RelayClient/" + (typeof(RelayTransport).Assembly.GetName().Version?.ToString(3) ?? "0");
    }

    /// <summary>Die Adresse, die gerade im Einsatz ist.</summary>
    public string Current { get { lock (_gate) return _bases[_current]; } }

    /// <summary>
    /// POST <paramref name="path"/> mit dem (bereits gepackten) <paramref name="body"/>. Die erste Antwort gilt —
    /// kein zweiter Versuch. Antwortet eine Adresse nicht oder antwortet eine über ihr Reverse-Proxy statt des Relays,
    /// wird die nächste gefragt, und die antwortende wird zur Adresse im Einsatz. Die zurückgelieferte Antwort ist die
    /// eines Relays, oder (wenn keine der Adressen antwortet) die letzte eingegangene.
    /// </summary>
    public async Task<RelayResponse> PostAsync(string path, byte[] body, string token, bool gzip, TimeSpan timeout, CancellationToken ct)
    {
        // The constructor always adds BaseUrl, so the loop runs at least once and last is set
        // before the return.
        RelayResponse? last = null;
        int start;
        // Snapshot of the start index: even if another caller moves _current meanwhile, this loop
        // visits every address exactly once.
        lock (_gate) start = _current;
        for (int n = 0; n < _bases.Length; n++)
        {
            // With three addresses and start 2, the order is 2, 0, 1.
            int index = (start + n) % _bases.Length;
            RelayResponse r = await SendOneAsync(_bases[index], path, body, token, gzip, timeout, ct).ConfigureAwait(false);
            // Any answer from the relay itself, including a 4xx, ends the loop; the same request
            // is never sent twice to a relay that answered.
            if (!r.NoAnswer)
            {
                lock (_gate)
                {
                    if (_current != index)
                    {
                        _current = index;
                        _log.LogInformation("The relay address in use changed to {Host} (the previous one did not answer).", Host(_bases[index]));
                    }
                }
                // Runs outside the lock so the callback never holds _gate, and it is called on
                // every answer, even if the address did not change.
                _remember(_bases[index]);
                return r;
            }
            last = r;
        }
        // No address answered, so the result is the NoAnswer response of the address tried last.
        return last!;
    }

    private async Task<RelayResponse> SendOneAsync(string baseUrl, string path, byte[] body, string token, bool gzip, TimeSpan timeout, CancellationToken ct)
    {
        // The timeout runs on _time, and it covers reading the body as well as waiting for the
        // headers.
        using var timeoutCts = new CancellationTokenSource(timeout, _time);  // der Zeitablauf beendet auch die Antwort, die noch unterwegs ist
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUrl), path));
            request.Headers.TryAddWithoutValidation(Wire.TokenHeader, token);
            request.Headers.UserAgent.ParseAdd(_agent);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            if (gzip) content.Headers.ContentEncoding.Add("gzip");
            request.Content = content;

            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // Only a declared Content-Length is checked here; a body without one is read in full.
            if (response.Content.Headers.ContentLength is { } len && len > MaxResponseBytes)
                return NoAnswer(baseUrl, (int)response.StatusCode);   // zu groß für eine Antwort des Relays: gilt als keine Antwort
            byte[] responseBody = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);

            int status = (int)response.StatusCode;
            // A relay error code is looked for only on 4xx/5xx; it is what tells the relay apart
            // from a proxy in front of it.
            string? error = status >= 400 ? Wire.ReadErrorCode(responseBody) : null;
            // 502 and 504 always count as no answer; a 404 or other 5xx counts only when the body
            // carries no relay error code.
            bool unanswered = status is (int)HttpStatusCode.BadGateway or (int)HttpStatusCode.GatewayTimeout
                              || ((status == (int)HttpStatusCode.NotFound || status >= 500) && error is null);
            return new RelayResponse
            {
                Status = status, ErrorCode = error, BaseUrl = baseUrl, NoAnswer = unanswered,
                RetryAfter = Wire.ParseRetryAfter(response.Headers.RetryAfter, _time.GetUtcNow()),
                Body = responseBody
            };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The when filter lets the caller's own cancellation propagate; only the per-call
            // timeout becomes NoAnswer.
            _log.LogWarning("The relay at {Host} did not answer within {Seconds} s.", Host(baseUrl), (int)timeout.TotalSeconds);
            return NoAnswer(baseUrl, 0);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException or UriFormatException)
        {
            // Only these exception types mean the address could not be reached; any other
            // exception propagates out of PostAsync.
            _log.LogWarning("The relay at {Host} could not be reached ({ExceptionType}).", Host(baseUrl), e.GetType().Name);
            return NoAnswer(baseUrl, 0);
        }
    }

    private static RelayResponse NoAnswer(string baseUrl, int status) => new()
    {
        NoAnswer = true, Status = status, BaseUrl = baseUrl
    };

    /// <summary>
    /// Logs carry only the host, never the path or the token; "relay" stands in when the address
    /// cannot be parsed.
    /// </summary>
    private static string Host(string baseUrl) => Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? u) ? u.Host : "relay";

    public void Dispose() => _http.Dispose();
}
