using System;

namespace TelteFen.NotificationCentral;

/// <summary>Versand-Ergebnis einer einzelnen Sendung. <see cref="IsSuccess" /> gilt nur für <see cref="SendOutcome.Sent" />.</summary>
/// <param name="HttpStatus">HTTP-Statuscode der Antwort oder <c>null</c>.</param>
/// <param name="Error">Textklassifikation eines Fehlerwertes oder Netzfehlers.</param>
/// <param name="RetryAfter">Retry-After-Hinweis oder <c>null</c>.</param>
/// <param name="Elapsed">Dauer bis zur finalen Transportentscheidung bei diesem Ziel.</param>
/// <param name="FailureKind">Maschinenlesbarer Fehlergrund oder <c>null</c>.</param>
public sealed record SendResult(SendOutcome Outcome, int? HttpStatus, string? Error, TimeSpan? RetryAfter,
                                TimeSpan Elapsed, string? FailureKind = null)
{
  /// <summary>Gesendet und angenommen.</summary>
  public bool IsSuccess => Outcome is SendOutcome.Sent;
}
