namespace TelteFen.NotificationCentral;

/// <summary>Sends one mail over SMTP and reports how the attempt ended.</summary>
public interface ISmtpTransport
{
    Task<SmtpTransportResult> SendAsync(SmtpSettings settings, SmtpMail mail, CancellationToken cancellationToken);
}

/// <summary>How one SMTP attempt ended.</summary>
public enum SmtpFailureKind
{
    /// <summary>
    /// None means the attempt succeeded. MessageTooLarge sits last, so adding it left the earlier
    /// numbers unchanged.
    /// </summary>
    None,
    ConnectFailed,
    Timeout,
    TlsFailed,
    AuthFailed,
    SenderRefused,
    RecipientRefused,
    TemporaryReply,
    PermanentReply,
    ConnectionLost,
    Unknown,
    /// <summary>The server refused the message as too large.</summary>
    MessageTooLarge,
}

/// <summary>The wire TLS mode.</summary>
public enum SmtpSecurity
{
    /// <summary>Plaintext only.</summary>
    None,
    /// <summary>
    /// StartTls connects in plaintext and upgrades. SslOnConnect uses TLS from the first byte.
    /// </summary>
    StartTls,
    SslOnConnect,
}
