/*
 * Routes each send request to one of three senders by destination kind and returns that sender's
 * result task. Webhook requests need a signing secret; without one, the request ends as Gone
 * before any sender is called. CreateGuarded builds the HTTP clients and the default host rules,
 * and Dispose releases the HTTP clients held in fields.
 */
namespace TelteFen.NotificationCentral.Local;

/// <summary>Routes each send by destination kind: webhooks to the
/// local-network-capable sender, SMTP to the mail sender, everything else
/// to the public sender.</summary>
public sealed partial class LocalSender : ILocalSender, IDisposable
{
  private readonly NotificationSender _webhooks;
  private readonly NotificationSender _lanWebhooks;
  private readonly SmtpSender _smtp;
  private readonly HttpClient? _publicHttp;
  private readonly HttpClient? _lanHttp;

  public LocalSender(NotificationSender publicSender, NotificationSender lanSender, SmtpSender smtpSender)
  {
    _webhooks = publicSender ?? throw new ArgumentNullException(nameof(publicSender));
    _lanWebhooks = lanSender ?? throw new ArgumentNullException(nameof(lanSender));
    _smtp = smtpSender ?? throw new ArgumentNullException(nameof(smtpSender));
  }

  /// <summary>Constructs the guarded sender. A null transport is backed by
  /// MailKit's network client; null host rules allow local-network
  /// webhooks.</summary>
  public static LocalSender CreateGuarded(Func<DestinationHostRules>? hostRules = null, ISmtpTransport? transport = null)
  {
    // Passing true makes each client dispose its guarded handler along with it; the lan flag is
    // the only difference between the two clients.
    HttpClient Build(bool lan)
      => new(GuardedHttpHandler.Create(null, lan), true)
      {
        Timeout = NotificationSender.DefaultTimeout,
      };
    return new(
      Build(lan: false), Build(lan: true),
      hostRules ?? (() => new DestinationHostRules { AllowLocalNetworkWebhooks = true }),
      new(transport ?? new MailKitSmtpTransport()));
  }

  private static DestinationHostRules PublicOnly(DestinationHostRules rules)
  {
    return rules.WithLocalNetworkWebhooks(false);
  }

  public Task<SendResult> SendAsync(SendRequest request, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    // Null and empty secrets both count as missing, so an unsigned webhook never reaches the
    // network.
    if (request.Kind == DestinationKind.Webhook && string.IsNullOrEmpty(request.SigningSecret))
      return Task.FromResult<SendResult>(new(SendOutcome.Gone, null, "webhook secret missing locally"));
    // Webhook goes to the local-network sender and Smtp to the SMTP sender; Slack, Teams, Email
    // and every other kind fall through to the public sender.
    return request.Kind switch
    {
      DestinationKind.Webhook => _lanWebhooks.SendAsync(request, cancellationToken),
      DestinationKind.Smtp => _smtp.SendAsync(request, cancellationToken),
      _ => _webhooks.SendAsync(request, cancellationToken),
    };
  }

  public void Dispose()
  {
    _publicHttp?.Dispose();
    _lanHttp?.Dispose();
  }
}
