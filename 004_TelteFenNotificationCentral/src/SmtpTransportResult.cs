namespace TelteFen.NotificationCentral;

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
