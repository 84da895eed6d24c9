using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace TelteFen.NotificationCentral.Client;

#region  --- models ---

/// <summary>
/// One record of the email channel's delivery history — what actually
/// happened, independent of what the caller believes. Exactly the central's
/// row: <b>no recipients, subject, content, or credentials</b>.
/// </summary>
public sealed record DeliveryInfo(
    long Id,
    DateTimeOffset AttemptUtc,
    string Outcome,
    int? HttpStatus,
    int ItemCount,
    bool IsTest,
    string Error,
    int ElapsedMs);

/// <summary>Structured error body returned by the central.</summary>
public sealed record ApiError(string Error, string Detail);

/// <summary>
/// Thrown for any non-2xx response, carrying the structured error body when
/// one came back. <see cref="IsTransient"/> separates "the queue/network
/// layer hiccupped, retry" from "this request itself is wrong".
/// </summary>
public sealed class NotificationCentralException : Exception
{
    /// <summary>
    /// Zero stands for a failure with no HTTP status. IsTransient counts it as retryable.
    /// </summary>
    public int StatusCode { get; }
    public string Error { get; }
    public string Detail { get; }

    public NotificationCentralException(int statusCode, string error, string? detail)
        : base(string.IsNullOrWhiteSpace(detail) ? error : $"{error}: {detail}")
    {
        StatusCode = statusCode;
        Error = error;
        Detail = detail ?? string.Empty;
    }

    /// <summary><c>not_configured</c> — never treated as transient.</summary>
    public const string NotConfigured = "not_configured";

    /// <summary>
    /// Retryable when the status is 5xx, 408 or 429, or 0. An error of not_configured is never
    /// retryable, even under those statuses, because repeating the same request cannot succeed
    /// until the central is configured. Any other 4xx marks the request itself as wrong.
    /// </summary>
    public bool IsTransient => Error != NotConfigured && (StatusCode >= 500 || StatusCode == 0 || StatusCode == 408 || StatusCode == 429);
}

#endregion

#region  --- options ---

/// <summary>
/// Configuration for <see cref="NotificationCentralClient"/>: where the
/// central's API lives, an optional application key, and a per-request
/// license token provider.
/// </summary>
public sealed class NotificationCentralClientOptions
{
    /// <summary>The configuration section the options are bound from.</summary>
    public const string SectionName = "NotificationCentral";

    /// <summary>Local development default.</summary>
    public const string DefaultBaseUrl = "http://127.0.0.1:61034";

    /// <summary>The production default.</summary>
    public const string PublicBaseUrl = "https://api.example/notificationcentral";

    /// <summary>
    /// Starts at the local development address. Deployments must set it, for example to
    /// PublicBaseUrl.
    /// </summary>
    public string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>Optional.</summary>
    public string AppKey { get; set; } = string.Empty;

    /// <summary>
    /// Supplies a fresh license token per request — this is a provider,
    /// not a stored value.
    /// </summary>
    public Func<string>? LicenseToken { get; set; }

    /// <summary>
    /// Starts as true, so the client is on unless configuration turns it off.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

#endregion
