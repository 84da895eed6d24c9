using TelteFen.NotificationCentral.Client;
using SvcSentinel.Shared;

namespace SvcSentinel.Notifications;

/// <summary>
/// Manages the notification destinations of this SvcSentinel computer. The destinations live in
/// **NotificationCentral**; SvcSentinel checks what the page sends, passes it on and turns
/// NotificationCentral's errors into answers the web control can show.
/// </summary>
internal sealed class NotificationsLocalService
    {
    readonly NotificationCentralClient _client;
    readonly Func<string> _token;
    readonly Func<bool> _sendingEnabled;
    readonly Func<string> _computer;
    readonly DestinationPresence? _presence;
    readonly AlertOutboxMonitor? _outbox;

    /// <param name="computer">
    ///     The computer this service answers for — stored as a destination's computer restriction and shown
    ///     on the page. Defaults to this machine's fully qualified name.
    /// </param>
    /// <param name="presence">
    ///     Remembers whether destinations exist for this computer each time the list is fetched.
    ///     Optional, so a client can also be used directly.
    /// </param>
    /// <param name="outbox">
    ///     The alert outbox monitor, so the Notifications page can say when alerts could not be kept for
    ///     sending. Optional, so a client can also be used directly.
    /// </param>
    public NotificationsLocalService(NotificationCentralClient client, Func<string> licenseToken, Func<bool> sendingEnabled,
        Func<string>? computer = null, DestinationPresence? presence = null, AlertOutboxMonitor? outbox = null)
        {
        _presence = presence;
        _outbox = outbox;
        // client, licenseToken and sendingEnabled are required and fail at construction; presence
        // and outbox may stay null, and every use below goes through ?. so a bare client works.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _token = licenseToken ?? throw new ArgumentNullException(nameof(licenseToken));
        _sendingEnabled = sendingEnabled ?? throw new ArgumentNullException(nameof(sendingEnabled));
        // The computer is read through a delegate on every call, so a changed name is picked up
        // without rebuilding the service.
        _computer = computer ?? (() => AlertHost.MachineFqdn);
        }

    /// <summary>
    ///     The live state of the alert outbox, so the Notifications page can say when alerts could not
    ///     be kept (disk full, unusable outbox file, ...). Does not contact NotificationCentral. The
    ///     text is descriptive only; the Problem flag is what decides if it counts as a failure.
    /// </summary>
    public LocalAnswer Status()
        {
        // Without an outbox monitor the status reports empty text and no problem rather than
        // failing.
        var (outboxText, outboxProblem) = _outbox?.Describe() ?? (string.Empty, false);

        // HasLicense only checks that the token is non-blank; whether NotificationCentral accepts
        // it is learned on the first real call.
        return LocalAnswer.Ok(new NotificationsStatus {SendingEnabled = _sendingEnabled(), HasLicense = !string.IsNullOrWhiteSpace(_token()), Computer = _computer(), OutboxText = outboxText, OutboxProblem = outboxProblem});
        }

    public Task<LocalAnswer> ListAsync(CancellationToken ct)
        => Call(async () =>
        {
            // The whole list is fetched, not only this computer's, and the presence flag is
            // derived from it locally.
            var destinations = await _client.ListDestinationsAsync(tenant: null, ct: ct);

            // Remember whether this computer has any destination.
            _presence?.Set(DestinationPresence.AnyFor(destinations, _computer()));

            return LocalAnswer.Ok(destinations.Select(Map).ToList());
        });

    public Task<LocalAnswer> CreateAsync(NewNotificationDestination body, CancellationToken ct)
        {
        if (body is null)
            return Task.FromResult(BadRequest("Nothing to add."));

        // Null and whitespace-only names both become empty here, so the single length check below
        // covers missing, blank and padded input.
        var name = body.Name?.Trim() ?? "";
        var target = body.Target?.Trim() ?? "";

        if (name.Length == 0)
            return Task.FromResult(BadRequest("Enter a name for the destination."));

        // The 100-character limit is measured after trimming, so surrounding spaces never count
        // against it.
        if (name.Length > 100)
            return Task.FromResult(BadRequest("The name is too long (at most 100 characters)."));

        if (!NotificationKinds.IsKnown(body.Kind))
            return Task.FromResult(BadRequest("Pick where to send the alerts (Slack, Teams, ...)."));

        // The kind is checked before the target so the empty-target message can name the right
        // field for PagerDuty.
        if (target.Length == 0)
            return Task.FromResult(BadRequest(body.Kind == "PagerDuty"
                ? "Enter the PagerDuty integration key."
                : "Enter the webhook URL."));

        // Event types are normalised before the request is built; an empty or missing list becomes
        // "*" rather than an error.
        if (!TryEventTypes(body.EventTypes, out var types, out var error))
            return Task.FromResult(BadRequest(error));

        // Nothing given means Info. Unknown words are refused here instead of waiting to fail at NotificationCentral.
        var severity = string.IsNullOrWhiteSpace(body.MinSeverity) ? "Info" : body.MinSeverity.Trim();

        if (!NotificationSeverities.IsKnown(severity))
            return Task.FromResult(BadRequest("Pick a minimum severity: Info, Success, Warning or Error."));

        // With "this computer only" the machine becomes the destination's computer restriction;
        // the request also names this computer.
        var request = new CreateDestinationRequest(string.Empty, name, body.Kind, target, types, severity,
            body.ThisComputerOnly ? _computer() : null, $"SvcSentinel on {_computer()}");

        return Call(async () =>
        {
            var created = await _client.CreateDestinationAsync(request, ct);

            // The new one must be picked up immediately instead of the remembered old state.
            _presence?.Invalidate();

            return LocalAnswer.Ok(new CreatedNotificationDestination {Destination = Map(created.Destination), SigningSecret = created.SigningSecret});
        });
        }

    public Task<LocalAnswer> UpdateAsync(Guid id, NotificationDestinationChange body, CancellationToken ct)
        {
        if (body is null)
            return Task.FromResult(BadRequest("Nothing to change."));

        // Only validate the fields that are actually changed; omitted fields stay as they are.
        var name = body.Name?.Trim();

        // A name given as only spaces trims to empty and is refused, whereas a null name means
        // "leave unchanged".
        if (name is not null && name.Length == 0)
            return Task.FromResult(BadRequest("Enter a name for the destination."));

        if (name is not null && name.Length > 100)
            return Task.FromResult(BadRequest("The name is too long (at most 100 characters)."));

        List<string>? types = null;

        // types stays null when EventTypes is omitted, which leaves the stored types unchanged; an
        // empty list instead means all ("*").
        if (body.EventTypes is not null && !TryEventTypes(body.EventTypes, out types, out var error))
            return Task.FromResult(BadRequest(error));

        var severity = body.MinSeverity?.Trim();

        if (severity is not null && !NotificationSeverities.IsKnown(severity))
            return Task.FromResult(BadRequest("Pick a minimum severity: Info, Success, Warning or Error."));

        // Kind and computer restriction are passed as null, so this change never alters them.
        var change = new UpdateDestinationRequest(name, null, types, severity, null, body.Enabled);

        return Call(async () =>
        {
            var updated = await _client.UpdateDestinationAsync(id, tenant: null, change, ct);

            _presence?.Invalidate();

            // A null result from the update means the destination was not found and is reported as
            // 404.
            return updated is null ? Gone() : LocalAnswer.Ok(Map(updated));
        });
        }

    public Task<LocalAnswer> DeleteAsync(Guid id, CancellationToken ct)
        => Call(async () =>
        {
            var deleted = await _client.DeleteDestinationAsync(id, tenant: null, ct);

            _presence?.Invalidate();

            // 204 carries no body; a false result means the destination was already gone.
            return deleted ? new LocalAnswer(204, null) : Gone();
        });

    public Task<LocalAnswer> TestAsync(Guid id, CancellationToken ct)
        => Call(async () =>
        {
            var result = await _client.TestDestinationAsync(id, tenant: null, ct);

            return LocalAnswer.Ok(new NotificationTestResult {Outcome = result.Outcome, HttpStatus = result.HttpStatus, Error = result.Error, ElapsedMs = result.ElapsedMs});
        });

    public Task<LocalAnswer> DeliveriesAsync(Guid id, int take, CancellationToken ct)
        => Call(async () =>
        {
            // take is clamped to 1..200; for example 0 becomes 1 and 500 becomes 200.
            var deliveries = await _client.ListDeliveriesAsync(id, tenant: null, Math.Clamp(take, 1, 200), ct);

            return LocalAnswer.Ok(deliveries.Select(d => new NotificationDelivery
                {
                Id = d.Id, AttemptUtc = d.AttemptUtc, Outcome = d.Outcome, HttpStatus = d.HttpStatus, ItemCount = d.ItemCount,
                IsTest = d.IsTest, Error = d.Error, ElapsedMs = d.ElapsedMs
                }).ToList());
        });

    /// <summary>
    ///     The signing secret of a webhook destination. Fetched on request, not kept in SvcSentinel.
    /// </summary>
    public Task<LocalAnswer> SecretAsync(Guid id, CancellationToken ct)
        => Call(async () =>
        {
            var secret = await _client.GetSigningSecretAsync(id, tenant: null, ct);

            return secret is null
                ? LocalAnswer.Fail(404, "no_secret", "Only Webhook destinations have a signing secret (or the destination no longer exists).")
                : LocalAnswer.Ok(new NotificationSecret {SigningSecret = secret});
        });

    /// <summary>
    ///     One NotificationCentral destination as the web control shows it. NotificationCentral can leave
    ///     <c>EventTypes</c> unset; that arrives as an empty list, not null, so the page always gets a list.
    /// </summary>
    internal static NotificationDestination Map(DestinationInfo d) => new()
        {
        Id = d.Id, Name = d.Name, Kind = d.Kind, TargetHint = d.TargetHint, Scope = d.Scope,
        EventTypes = d.EventTypes?.ToList() ?? new List<string>(), MinSeverity = d.MinSeverity, Enabled = d.Enabled,
        DisabledReason = d.DisabledReason, ConsecutiveFailures = d.ConsecutiveFailures,
        LastSuccessUtc = d.LastSuccessUtc, LastFailureUtc = d.LastFailureUtc, LastError = d.LastError,
        CreatedUtc = d.CreatedUtc, CreatedBy = d.CreatedBy
        };

    /// <summary>
    ///     The alert event types to send to NotificationCentral: a list of known names, or "*" for everything.
    ///     Names not in <see cref="AlertEventTypes.All"/> are refused.
    /// </summary>
    internal static bool TryEventTypes(IEnumerable<string>? requested, out List<string> types, out string error)
    {
        // error must be assigned on every path because it is an out parameter; success leaves it
        // empty.
        error = "";

        var known = (requested ?? Enumerable.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Nothing given, "*", or every known name: all.
        if (known.Count == 0 || known.Contains("*") || AlertEventTypes.All.All(known.Contains))
        {
            types = new() {"*"};

            return true;
        }

        // Comparison is ordinal and case-sensitive, so "error" does not match "Error".
        var unknown = known.Where(t => !AlertEventTypes.All.Contains(t)).ToList();

        if (unknown.Count > 0)
        {
            types = new();
            error = $"Unknown alert type: {string.Join(", ", unknown)}.";

            return false;
        }

        // Duplicates are already removed; the first occurrence keeps its place.
        types = known; //in the order given

        return true;
    }

    private static LocalAnswer BadRequest(string text) => LocalAnswer.Fail(400, "invalid_request", text);

    /// <summary>The answer for a destination that no longer exists.</summary>
    private static LocalAnswer Gone() => LocalAnswer.Fail(404, "not_found", "That destination no longer exists. Refresh the list.");

    /// <summary>Runs a call to NotificationCentral and turns a <see cref="NotificationCentralException"/> into an answer with a friendly message.</summary>
    private static async Task<LocalAnswer> Call(Func<Task<LocalAnswer>> action)
        {
        try
            {
            return await action();
            }
        catch (NotificationCentralException ex)
            {
            var answer = Friendly(ex);

            // Only server-side and connection failures are logged; 4xx answers are the user's
            // input and are returned without logging.
            if (answer.StatusCode >= 500 || answer.Error == "unreachable")
                Serilog.Log.Warning("Notifications API: NotificationCentral answered {Status} {Error}", ex.StatusCode, ex.Error);

            return LocalAnswer.Fail(answer.StatusCode, answer.Error, answer.Message);
            }
        catch (Exception ex) when (ex is not OperationCanceledException)
            {
            //token failure, an endpoint answer that is not JSON, and so on
            Serilog.Log.Error("Notifications API: unexpected {ExceptionType} talking to NotificationCentral",
                ex.GetType().Name);

            return LocalAnswer.Fail(502, "bad_answer", "NotificationCentral sent an answer SvcSentinel could not read. Try again later.");
            }
        }

    /// <summary>
    ///     Turns a failed call to NotificationCentral into the status code, error and message the web
    ///     control returns. NotificationCentral's own text is used first when it gives one, and the
    ///     original status code is kept when it is an error status (400 to 599); anything else becomes 502.
    /// </summary>
    internal static (int StatusCode, string Error, string Message) Friendly(NotificationCentralException ex)
        {
        string Detail(string fallback) => string.IsNullOrWhiteSpace(ex.Detail) ? fallback : ex.Detail;

        // The conditions that say plainly where the problem is: SvcSentinel's own licence
        // (missing or refused) and the connection to NotificationCentral.
        if (ex.Error == "not_configured")
            return (403, "not_licensed", "Notifications need a SvcSentinel license or an active free trial. Start the trial or activate your license on the License tab.");

        // NotificationCentral's 401 is returned as 403 so the web control's own session is not
        // taken as signed out.
        if (ex.StatusCode == 401)
            return (403, "not_licensed", "NotificationCentral did not accept this computer's SvcSentinel license (expired, refunded or revoked). Check the License tab.");

        // Status 0 means no HTTP answer arrived at all.
        if (ex.StatusCode == 0)
            return (503, "unreachable", "SvcSentinel could not reach SOLMEVIO's NotificationCentral service (sguapi.telnorex.net). Check this computer's internet access, proxy and firewall, then try again.");

        var message = ex.Error switch
            {
            "not_found" => "That destination no longer exists. Refresh the list.",
            "invalid_url" => "That address was not accepted: " + Detail("check the URL or key and the kind you picked."),
            "invalid_kind" => Detail("That kind of destination is not supported."),
            "invalid_event_types" => Detail("The alert types were not accepted."),
            "invalid_severity" => Detail("Pick a minimum severity: Info, Success, Warning or Error."),
            "too_many_destinations" => Detail("You have reached the maximum number of destinations. Delete one first."),
            "too_soon" => Detail("A test was sent a moment ago. Wait a few minutes before the next one."),
            "too_many_failures" => Detail("Too many failed sign-ins from this network. Wait 10 minutes and try again."),
            "rate_limited" => Detail("Too many requests. Wait a few minutes and try again."),
            "licence_check_unavailable" => Detail("The license could not be checked right now; try again in a minute."),
            "not_confirmed" => Detail("This destination is waiting for a confirmation."),
            "invalid_request" => Detail("NotificationCentral did not accept the request."),
            _ => ex.StatusCode >= 500 ? $"NotificationCentral had a problem ({ex.Error}). Try again later." : Detail($"NotificationCentral answered {ex.StatusCode} ({ex.Error}).")
            };

        // Codes outside 400..599 (for example a 3xx or 200 carried on the exception) become 502.
        return (ex.StatusCode is >= 400 and <= 599 ? ex.StatusCode : 502, ex.Error, message);
        }
    }
