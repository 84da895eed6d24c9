namespace TelteFen.NotificationCentral;

/// <summary>Text bodies of one SMTP message.</summary>
public sealed record SmtpMail(
    string Subject,
    string TextBody,
    string? HtmlBody,
    bool IsTest);
