namespace TelteFen.NotificationCentral;

/// <summary>
/// The result of one send attempt: the receiver-relevant facts (outcome, failure kind, attempt
/// count, per-recipient rows). Console and log lines are the caller's job.
/// </summary>
public sealed record MailResult(
    MailOutcome Outcome,
    string FailureKind,
    string Error,
    int Attempts,
    IReadOnlyList<MailRecipientResult> Recipients)
{
    /// <summary>
    /// Only Sent counts as success; every other outcome is treated as a failure.
    /// </summary>
    public bool IsSuccess => Outcome == MailOutcome.Sent;

    /// <summary>
    /// Attempts is 0 because the problem is reported before any send is tried.
    /// </summary>
    internal static MailResult Fail(MailProblem problem) => new(MailOutcome.Failed, problem.FailureKind, problem.Message, 0, Array.Empty<MailRecipientResult>());
}

/// <summary>
/// Parsing of the central notification level. Invalid input degrades to <see cref="NotificationLevel.Info"/>.
/// </summary>
public static class NotificationLevels
{
    public static NotificationLevel Parse(string? value)
    {
        // Null takes the default arm, so missing input also becomes Info; matching ignores case
        // and surrounding spaces.
        return value?.Trim().ToLowerInvariant() switch
        {
            "success" or "ok" => NotificationLevel.Success,
            "warning" or "warn" => NotificationLevel.Warning,
            "error" or "critical" or "fatal" => NotificationLevel.Error,
            _ => NotificationLevel.Info
        };
    }

    /// <summary>Strict parsing: true only for a known value (case-insensitive).</summary>
    public static bool TryParseExact(string? value, out NotificationLevel level)
    {
        // IsDefined rejects values that parse but name no member, such as "99" or comma-combined
        // names.
        return Enum.TryParse(value?.Trim(), true, out level) && Enum.IsDefined(level);
    }
}

/// <summary>
/// Parsing and classification of the delivery kinds for notifications. Only the named form is accepted
/// by <see cref="TryParse"/>; purely numeric input is rejected.
/// </summary>
public static class DestinationKinds
{
    /// <summary>Parsing the named form of a <see cref="DestinationKind"/>.</summary>
    public static bool TryParse(string? value, out DestinationKind kind)
    {
        // The out value must be assigned on every path; Slack is only a placeholder, so callers
        // must check the return value.
        kind = DestinationKind.Slack;
        // Enum.TryParse also accepts numeric strings such as "3", and IsDefined would pass any
        // defined value, so all-digit input is rejected first to keep only the named form.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().All(char.IsDigit))
        {
            return false;
        }

        return Enum.TryParse(value.Trim(), true, out kind) && Enum.IsDefined(kind);
    }

    /// <summary>True for a local-only leg (Smtp).</summary>
    public static bool IsLocalOnly(DestinationKind kind) => kind == DestinationKind.Smtp;

    /// <summary>True for a leg that is not local-only.</summary>
    public static bool IsCentral(DestinationKind kind) => !IsLocalOnly(kind);

    /// <summary>True if this leg can be delivered locally (every kind except Email).</summary>
    public static bool IsSupportedLocally(DestinationKind kind) => kind != DestinationKind.Email;
}

public sealed record FactLine(string Name, string Value);

/// <summary>
/// Without a DedupKey, the key is App::Tenant::Scope::EventType, for example
/// "web::acme::prod::backup". Either form is cut to 255 characters, so two long keys with the same
/// first 255 characters collide.
/// </summary>
public sealed record NotificationItem(
    string EventId,
    string App,
    string Tenant,
    string Scope,
    string EventType,
    NotificationLevel Level,
    string Title,
    string Text,
    string Url,
    IReadOnlyList<FactLine> Facts,
    DateTimeOffset OccurredUtc,
    string? DedupKey = null,
    bool Resolved = false)
{
    /// <summary>The canonical dedup key; otherwise a stable fallback built from app, tenant, scope and event type.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string EffectiveDedupKey => NotificationText.Truncate(
        string.IsNullOrWhiteSpace(DedupKey) ? App + "::" + Tenant + "::" + Scope + "::" + EventType : DedupKey!.Trim(),
        NotificationLimits.DedupKey);

    /// <summary>What the panel/targets show: all items are visibly green while <see cref="Resolved"/>; otherwise the app's own level.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NotificationLevel ShownLevel => Resolved ? NotificationLevel.Success : Level;
}

public sealed record CardLine(string Text, string? Url, NotificationLevel Level);
