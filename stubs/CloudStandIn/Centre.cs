// Stand-in for the NotificationCentral server: the destination, test, deliveries, signing-secret and
// events calls as 004's NotificationCentralClient makes them (licence token in X-SOLMEVIO-Token, or an
// app key in Authorization), plus the events the relay hands over. Destinations, deliveries and seen
// event ids are kept in memory. Each delivery's body and signature come from 004's own payload classes.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteFen.NotificationCentral;

namespace CloudStandIn;

internal sealed class Centre(ILogger<Centre> log)
{
    /// <summary>The request paths the client calls.</summary>
    public const string DestinationsPath = "/v1/destinations";
    public const string SecretTail = "/signing-secret";
    public const string EventsPath = "/v1/events";

    /// <summary>Severities from lowest to highest; a destination takes events at or above its minimum.</summary>
    private static readonly string[] Severities = ["Info", "Success", "Warning", "Error"];
    private static readonly string[] Kinds = ["Slack", "Teams", "Discord", "GoogleChat", "Webhook", "PagerDuty"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ConcurrentDictionary<Guid, Destination> _destinations = new();
    private readonly ConcurrentDictionary<string, byte> _events = new();
    private readonly HttpClient _http = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };
    private long _deliveryIds;

    public static void Map(WebApplication app)
    {
        app.MapPost(EventsPath, (Event body, HttpContext http, Centre c) => c.Accept(TenantOf(body.Tenant, Credential(http)!), body) is { } r
            ? Results.Json(new { accepted = true, duplicate = r.Duplicate, matched = r.Matched, reason = r.Duplicate ? "duplicate" : "accepted" }, Json, statusCode: 202)
            : Error(400, "invalid_request", "eventType and title are required.")).AddEndpointFilter(NeedsCredential);

        RouteGroupBuilder g = app.MapGroup(DestinationsPath).AddEndpointFilter(NeedsCredential);
        g.MapGet("", (string? tenant, string? scope, HttpContext http, Centre c) => Results.Json(c._destinations.Values
            .Where(d => d.Tenant == TenantOf(tenant, Credential(http)!) && (string.IsNullOrEmpty(scope) || d.Scope.Length == 0 || d.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(d => d.CreatedUtc).Select(d => d.Info()).ToList(), Json));
        g.MapGet("/{id:guid}", (Guid id, string? tenant, HttpContext http, Centre c) => c.Find(id, tenant, http) is { } d ? Results.Json(d.Info(), Json) : NotFound());
        g.MapPost("", (NewDestination body, HttpContext http, Centre c) => c.Create(body, Credential(http)!));
        g.MapPatch("/{id:guid}", (Guid id, string? tenant, DestinationChange body, HttpContext http, Centre c) => c.Find(id, tenant, http) is { } d ? Change(d, body) : NotFound());
        g.MapDelete("/{id:guid}", (Guid id, string? tenant, HttpContext http, Centre c) => c.Find(id, tenant, http) is { } d && c._destinations.TryRemove(id, out _) ? Results.NoContent() : NotFound());
        g.MapPost("/{id:guid}/test", async (Guid id, string? tenant, HttpContext http, Centre c) =>
        {
            if (c.Find(id, tenant, http) is not { } d) return NotFound();
            var test = new Event(d.Tenant, Guid.NewGuid().ToString("N"), "notificationcentral.test", "Info", "Test notification",
                $"This is a test of the destination \"{d.Name}\".", d.Scope, null, null, DateTimeOffset.UtcNow, null, false);
            Delivery r = await c.DeliverAsync(d, test, isTest: true);
            return Results.Json(new { outcome = r.Outcome, httpStatus = r.HttpStatus, error = r.Error.Length == 0 ? null : r.Error, elapsedMs = (long)r.ElapsedMs }, Json);
        });
        g.MapGet("/{id:guid}/deliveries", (Guid id, string? tenant, int? take, HttpContext http, Centre c) =>
        {
            if (c.Find(id, tenant, http) is not { } d) return NotFound();
            lock (d) return Results.Json(d.Deliveries.AsEnumerable().Reverse().Take(Math.Clamp(take ?? 50, 1, 500)).ToList(), Json);
        });
        g.MapGet("/{id:guid}" + SecretTail, (Guid id, string? tenant, HttpContext http, Centre c) => c.Find(id, tenant, http) is { } d
            ? Results.Json(new { signingSecret = d.SigningSecret }, Json) : NotFound());
    }

    /// <summary>
    /// Takes one event in for a tenant: null when it lacks a type or title; a repeated event id is a
    /// duplicate; otherwise it goes to every matching destination (in the background) and the count is
    /// returned.
    /// </summary>
    public (bool Duplicate, int Matched)? Accept(string tenant, Event e)
    {
        if (string.IsNullOrWhiteSpace(e.EventType) || string.IsNullOrWhiteSpace(e.Title)) return null;
        if (!string.IsNullOrWhiteSpace(e.EventId) && !_events.TryAdd(tenant + "/" + e.EventId.Trim(), 0)) return (true, 0);

        List<Destination> matched = _destinations.Values.Where(d => d.Tenant == tenant && Matches(d, e)).ToList();
        log.LogInformation("NotificationCentral: event {EventType} ({Severity}, scope {Scope}) matched {Count} destination(s).", e.EventType, e.Severity, e.Scope, matched.Count);
        foreach (Destination d in matched) _ = Task.Run(() => DeliverAsync(d, e, isTest: false));
        return (false, matched.Count);
    }

    /// <summary>Enabled, the event type listed (or "*", or no list), the severity at or above the minimum, and the scope empty or the event's.</summary>
    internal static bool Matches(Destination d, Event e)
        => d.Enabled
           && (d.EventTypes.Count == 0 || d.EventTypes.Contains("*") || d.EventTypes.Contains(e.EventType!, StringComparer.Ordinal))
           && Rank(e.Severity) >= Rank(d.MinSeverity)
           && (d.Scope.Length == 0 || string.Equals(d.Scope, e.Scope?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static int Rank(string? severity) => Math.Max(0, Array.FindIndex(Severities, s => s.Equals(severity?.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>An event as JSON: the events call's body, or the relay body of NotificationCentralRelayPublisher.Body (same field names).</summary>
    public static Event? ReadEvent(byte[] json)
    {
        try { return JsonSerializer.Deserialize<Event>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The tenant a call names, or else the one its credential stands for (SvcSentinel has no tenant of its own; its licence token names it).</summary>
    public static string TenantOf(string? named, string credential)
        => !string.IsNullOrWhiteSpace(named) ? named.Trim() : "licence-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(credential)))[..16];

    private static string? Credential(HttpContext http)
    {
        string token = http.Request.Headers[Relay.TokenHeader].ToString().Trim();
        if (token.Length > 0) return token;
        return AuthenticationHeaderValue.TryParse(http.Request.Headers.Authorization.ToString(), out AuthenticationHeaderValue? a)
               && !string.IsNullOrWhiteSpace(a.Parameter) ? a.Parameter.Trim() : null;
    }

    private static ValueTask<object?> NeedsCredential(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        => Credential(context.HttpContext) is null
            ? ValueTask.FromResult<object?>(Error(401, "unauthorized", "Send the licence token (X-SOLMEVIO-Token) or an app key."))
            : next(context);

    private Destination? Find(Guid id, string? tenant, HttpContext http)
        => _destinations.TryGetValue(id, out Destination? d) && d.Tenant == TenantOf(tenant, Credential(http)!) ? d : null;

    private IResult Create(NewDestination body, string credential)
    {
        if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "invalid_request", "A name is required.");
        var d = new Destination { Tenant = TenantOf(body.Tenant, credential), Name = body.Name.Trim(), CreatedBy = body.CreatedBy ?? "" };
        if (Check(d, body.Kind ?? "", body.Target ?? "", body.EventTypes, body.MinSeverity ?? "Info", body.Scope ?? "") is { } bad) return bad;
        // Only a Webhook signs its posts.
        d.SigningSecret = d.Kind == "Webhook" ? NotificationSignature.NewSecret() : null;
        _destinations[d.Id] = d;
        return Results.Json(new { destination = d.Info(), signingSecret = d.SigningSecret }, Json, statusCode: 201);
    }

    private static IResult Change(Destination d, DestinationChange body)
    {
        lock (d)
        {
            if (body.Name is not null && body.Name.Trim().Length == 0) return Error(400, "invalid_request", "A name is required.");
            if (Check(d, null, body.Target, body.EventTypes, body.MinSeverity, body.Scope) is { } bad) return bad;
            if (body.Name is not null) d.Name = body.Name.Trim();
            if (body.Enabled is { } on)
            {
                d.Enabled = on;
                d.DisabledReason = null;
                if (on) d.ConsecutiveFailures = 0;
            }
            return Results.Json(d.Info(), Json);
        }
    }

    /// <summary>Checks the given fields (null: unchanged) and, when all are right, sets them.</summary>
    private static IResult? Check(Destination d, string? kind, string? target, List<string>? types, string? severity, string? scope)
    {
        string? k = kind is null ? d.Kind : Kinds.FirstOrDefault(x => x.Equals(kind.Trim(), StringComparison.OrdinalIgnoreCase));
        if (k is null) return Error(400, "invalid_kind", $"\"{kind}\" is not a kind of destination.");
        if (target is not null && (k == "PagerDuty" ? target.Trim().Length == 0
                : !Uri.TryCreate(target.Trim(), UriKind.Absolute, out Uri? u) || u.Scheme is not ("http" or "https")))
            return Error(400, "invalid_url", k == "PagerDuty" ? "The integration key is empty." : "The target is not an http(s) URL.");
        string? s = severity is null ? d.MinSeverity : Severities.FirstOrDefault(x => x.Equals(severity.Trim(), StringComparison.OrdinalIgnoreCase));
        if (s is null) return Error(400, "invalid_severity", $"\"{severity}\" is not a severity (Info, Success, Warning, Error).");
        if (types is not null && types.Any(string.IsNullOrWhiteSpace)) return Error(400, "invalid_event_types", "An event type is empty.");

        d.Kind = k;
        d.MinSeverity = s;
        if (target is not null) d.Target = target.Trim();
        if (types is not null) d.EventTypes = types.Count == 0 ? ["*"] : types.Select(t => t.Trim()).Distinct().ToList();
        if (scope is not null) d.Scope = scope.Trim();
        return null;
    }

    /// <summary>POSTs the event to the destination's target (signed for a Webhook) and keeps the attempt as a delivery.</summary>
    private async Task<Delivery> DeliverAsync(Destination d, Event e, bool isTest)
    {
        DateTimeOffset at = DateTimeOffset.UtcNow;
        long started = Stopwatch.GetTimestamp();
        long id = Interlocked.Increment(ref _deliveryIds);
        string outcome, error = "";
        int? status = null;
        string target, kind;
        string? secret;
        lock (d) (target, kind, secret) = (d.Target, d.Kind, d.SigningSecret);

        if (!Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
        {
            (outcome, error) = ("Rejected", "This stand-in delivers only to http(s) URLs.");
        }
        else
        {
            try
            {
                byte[] body = Payload(kind, target, d.Tenant, e, id, isTest);
                using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(body) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                if (secret is not null)
                {
                    request.Headers.TryAddWithoutValidation(NotificationSignature.HeaderName, NotificationSignature.Create(secret, at, body));
                    request.Headers.TryAddWithoutValidation(NotificationSignature.DeliveryHeaderName, id.ToString(CultureInfo.InvariantCulture));
                    request.Headers.TryAddWithoutValidation(NotificationSignature.EventCountHeaderName, "1");
                }
                using HttpResponseMessage response = await _http.SendAsync(request);
                status = (int)response.StatusCode;
                outcome = response.IsSuccessStatusCode ? "Sent" : status is 404 or 410 ? "Gone" : status is 408 or 429 or >= 500 ? "Transient" : "Rejected";
                if (!response.IsSuccessStatusCode) error = "HTTP " + status;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                (outcome, error) = ("Transient", ex.Message);
            }
        }

        var delivery = new Delivery(id, at, outcome, status, 1, isTest, error, (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        lock (d)
        {
            d.Deliveries.Add(delivery);
            if (outcome == "Sent")
            {
                d.ConsecutiveFailures = 0;
                d.LastSuccessUtc = at;
            }
            else
            {
                d.ConsecutiveFailures++;
                d.LastFailureUtc = at;
                d.LastError = error;
            }
        }
        log.LogInformation("NotificationCentral: delivery {Id} of {EventType} to {Name}: {Outcome} {Status}", id, e.EventType, d.Name, outcome, status);
        return delivery;
    }

    /// <summary>
    /// The body for the destination's kind as NotificationSender.BuildBody makes it, from the event as one
    /// NotificationItem: a chat gets its card, a Webhook the notificationcentral.delivery batch, PagerDuty an
    /// Events API v2 body with the target as routing key.
    /// </summary>
    private static byte[] Payload(string kind, string target, string tenant, Event e, long deliveryId, bool isTest)
    {
        NotificationItem[] items =
        [
            new(e.EventId!, "", tenant, e.Scope!, e.EventType!, NotificationLevels.Parse(e.Severity), e.Title!, e.Text!, e.Url!, e.Facts!,
                e.OccurredUtc ?? DateTimeOffset.UtcNow, e.DedupKey, e.Resolved)
        ];
        return Encoding.UTF8.GetBytes(kind switch
        {
            "Slack" => SlackPayload.Build(CardBuilder.Build(items, null, isTest)),
            "Teams" => TeamsPayload.Build(CardBuilder.Build(items, null, isTest)),
            "Webhook" => WebhookPayload.Build(items, deliveryId.ToString(CultureInfo.InvariantCulture), isTest, null),
            "Discord" => DiscordPayload.Build(CardBuilder.Build(items, null, isTest)),
            "GoogleChat" => GoogleChatPayload.Build(CardBuilder.Build(items, null, isTest)),
            "PagerDuty" => string.Join("\n", PagerDutyPayload.Build(items, target.Trim(), null!).Select(x => x.Body)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), $"'{kind}' has no JSON envelope."),
        });
    }

    internal static IResult Error(int status, string error, string detail) => Results.Json(new { error, detail }, Json, statusCode: status);

    private static IResult NotFound() => Error(404, "not_found", "No such destination.");
}

/// <summary>An event: the events call's body or the relay's NotificationEventMessage.</summary>
internal sealed record Event(string? Tenant, string? EventId, string? EventType, string? Severity, string? Title, string? Text, string? Scope,
    string? Url, List<FactLine>? Facts, DateTimeOffset? OccurredUtc, string? DedupKey, bool Resolved);

internal sealed record NewDestination(string? Tenant, string? Name, string? Kind, string? Target, List<string>? EventTypes, string? MinSeverity, string? Scope, string? CreatedBy);

internal sealed record DestinationChange(string? Name, string? Target, List<string>? EventTypes, string? MinSeverity, string? Scope, bool? Enabled);

internal sealed record Delivery(long Id, DateTimeOffset AttemptUtc, string Outcome, int? HttpStatus, int ItemCount, bool IsTest, string Error, int ElapsedMs);

internal sealed class Destination
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Tenant { get; init; } = "";
    public string Scope { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Target { get; set; } = "";
    public List<string> EventTypes { get; set; } = ["*"];
    public string MinSeverity { get; set; } = "Info";
    public bool Enabled { get; set; } = true;
    public string? DisabledReason { get; set; }
    public int ConsecutiveFailures { get; set; }
    public DateTimeOffset? LastSuccessUtc { get; set; }
    public DateTimeOffset? LastFailureUtc { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;
    public string CreatedBy { get; init; } = "";
    public string? SigningSecret { get; set; }
    public List<Delivery> Deliveries { get; } = [];

    /// <summary>The destination as the client's DestinationInfo reads it: no target, only a hint at it.</summary>
    public object Info()
    {
        lock (this)
        {
            string hint = (Uri.TryCreate(Target, UriKind.Absolute, out Uri? u) ? u.Host + " " : "") + "***" + Target[Math.Max(0, Target.Length - 4)..];
            return new
            {
                Id, Tenant, Scope, Name, Kind, TargetHint = hint, EventTypes = EventTypes.ToList(), MinSeverity, Enabled, DisabledReason, ConsecutiveFailures,
                LastSuccessUtc, LastFailureUtc, LastError, CreatedUtc, CreatedBy
            };
        }
    }
}
