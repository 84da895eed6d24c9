namespace TelteFen.NotificationCentral;

using System.Text.Json;

/// <summary>Message severity.</summary>
public enum NotificationLevel
{
    /// <summary>
    /// Members have no explicit values, so each one's number is its position. Add new levels at the
    /// end so stored or numeric values keep their meaning.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>The provider type behind a destination.</summary>
public enum DestinationKind
{
    /// <summary>
    /// Values are ordinal. Inserting a kind before Smtp renumbers every later member.
    /// </summary>
    Slack,
    Teams,
    Webhook,
    Discord,
    PagerDuty,
    GoogleChat,
    Email,
    /// <summary>SMTP, the direct mail channel.</summary>
    Smtp,
}

/// <summary>How one delivery attempt to a destination ended.</summary>
public enum SendOutcome
{
    Sent,
    Transient,
    Gone,
    Rejected,
}

/// <summary>How one mail send ended.</summary>
public enum MailOutcome
{
    Sent,
    Transient,
    Failed,
}

/// <summary>Reason codes reported when a mail is not sent.</summary>
public static class MailFailureKinds
{
    /// <summary>
    /// The string values are the reported codes, not the constant names. Changing a value changes
    /// what gets reported.
    /// </summary>
    public const string InvalidMail = "invalid_mail";
    public const string FileTooLarge = "attachment_too_large";
    public const string TotalTooLarge = "attachments_too_large_total";
    public const string TooManyFiles = "too_many_attachments";
    public const string Empty = "attachment_empty";
    public const string TypeNotAllowed = "attachment_type_not_allowed";
    public const string NameInvalid = "attachment_name_invalid";
    public const string NoRecipients = "no_recipients";
    public const string SmtpTooLarge = "smtp_too_large";
    public const string NotAllowed = "not_allowed";
    public const string QuotaExceeded = "quota_exceeded";
    public const string ServiceUnavailable = "service_unavailable";
    public const string NotConfigured = "not_configured";
}

/// <summary>Shared limits.</summary>
public static class NotificationLimits
{
    /// <summary>Maximum lengths, in characters.</summary>
    public const int EventType = 60;
    public const int Title = 200;
    public const int Text = 2000;
    public const int Url = 2000;
    /// <summary>
    /// Facts, Recipients and DigestLines are maximum counts of items, not character lengths.
    /// </summary>
    public const int Facts = 10;
    public const int FactName = 50;
    public const int Recipients = 20;
    /// <summary>Maximum length of one recipient address.</summary>
    public const int RecipientLength = 254;
    /// <summary>
    /// FactValue and DedupKey are character lengths, like the limits above.
    /// </summary>
    public const int FactValue = 500;
    public const int DigestLines = 10;
    public const int DedupKey = 255;
}
