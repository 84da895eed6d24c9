namespace TelteFen.NotificationCentral.Local;

/// <summary>The interface external channels send through.</summary>
public interface ILocalSender
{
    /// <summary>
    /// Delivery and configuration failures come back in the <see cref="SendResult"/>.
    /// </summary>
    Task<SendResult> SendAsync(SendRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Mail sending with a how-it-ended report.
/// </summary>
public interface ILocalMailSender
{
    /// <summary>
    /// Unlike ILocalSender, this takes explicit SMTP settings and mail per call. The outcome comes
    /// back in the SendResult.
    /// </summary>
    Task<SendResult> SendMailAsync(
        SmtpSettings settings, SmtpMail mail, CancellationToken cancellationToken = default);
}
