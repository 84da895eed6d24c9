namespace TelteFen.NotificationCentral;

/// <summary>Secret-free terminal transport failure taxonomy.</summary>
public enum SmtpFailureKind
{
    /// <summary>
    /// None marks acceptance; IsAccepted checks for this member alone, so every other kind counts
    /// as a failure.
    /// </summary>
    None,
    Policy,
    Authentication,
    ConnectionRefused,
    ConnectionTimedOut,
    TlsCertificate,
    Transient,
    Permanent,
    ProtocolViolation,
    Transport,
    Cancelled,
}

/// <summary>Outcome of one SMTP delivery attempt.</summary>
public sealed record SmtpTransportResult(
    SmtpFailureKind Kind,
    int? ReplyCode = null,
    string? ServerText = null)
{
    /// <summary>Successful delivery result.</summary>
    public static SmtpTransportResult Accepted { get; } = new(SmtpFailureKind.None);

    /// <summary><see langword="true"/> only for terminal acceptance.</summary>
    public bool IsAccepted => Kind == SmtpFailureKind.None;
}
