namespace TelteFen.NotificationCentral;

using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// SMTP connection and delivery target as a validated immutable value.
///
/// <c>MailKit</c>/<c>MimeKit</c> types stay out of this model.
///
/// <para><b>Secret handling.</b> The password never appears in
/// <c>ToString</c> or in any validation error, and <see cref="MaskTarget"/>
/// shows only the host.</para>
///
/// <para><see cref="TryCreate"/> and
/// <see cref="TryParse(string?, out SmtpSettings?, out string?)"/> return a plain
/// <c>bool</c> try-pattern. A password is required exactly when a user name is given.</para>
/// </summary>
public sealed record SmtpSettings(
    string Host,
    int Port,
    SmtpSecurity Security,
    string? UserName,
    string? Password,
    string FromAddress,
    string? FromDisplayName,
    IReadOnlyList<string> To)
{
    /// <summary>Maximum recipients per logical delivery.</summary>
    public const int MaxRecipients = 20;

    /// <summary>Maximum Unicode characters for a DNS host or IP literal.</summary>
    public const int MaxHostLength = 253;

    /// <summary>Maximum Unicode characters for an SMTP authentication user name.</summary>
    public const int MaxUserNameLength = 256;

    /// <summary>Maximum Unicode characters for an SMTP credential.</summary>
    public const int MaxPasswordLength = 512;

    /// <summary>Maximum Unicode characters for a From display name.</summary>
    public const int MaxDisplayNameLength = 100;

    /// <summary>Maximum serialized destination characters accepted by <see cref="TryParse(string?, out SmtpSettings?, out string?)"/>.</summary>
    public const int MaxJsonLength = 8 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class Dto
    {
        public string? Host { get; set; }

        public int? Port { get; set; }

        public SmtpSecurity Security { get; set; } = SmtpSecurity.StartTls;

        public string? UserName { get; set; }

        public string? Password { get; set; }

        public string? FromAddress { get; set; }

        public string? FromDisplayName { get; set; }

        public List<string>? To { get; set; }
    }

    /// <summary>Serialise the destination for storage.</summary>
    public string ToTarget() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Copy of these settings with the credential removed.</summary>
    public SmtpSettings WithoutPassword() => this with { Password = null };

    /// <summary>Normalise, validate and construct. A password is required exactly when a user name is given.</summary>
    public static bool TryCreate(
        string host,
        int port,
        SmtpSecurity security,
        string? userName,
        string? password,
        string fromAddress,
        string? fromDisplayName,
        IEnumerable<string> to,
        out SmtpSettings? settings,
        out string? error)
    {
        settings = null;

        var normalizedHost = host?.Trim().TrimEnd('.') ?? string.Empty;
        if (normalizedHost.StartsWith('[') && normalizedHost.EndsWith(']'))
        {
            normalizedHost = normalizedHost[1..^1];
        }

        if (!IsValidHost(normalizedHost))
        {
            error = "The SMTP host is malformed.";
            return false;
        }

        if (port is < 1 or > 65535)
        {
            error = "The SMTP port must be between 1 and 65535.";
            return false;
        }

        if (!Enum.IsDefined(security))
        {
            error = "The SMTP security mode is not supported.";
            return false;
        }

        var normalizedUser = string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
        if (normalizedUser is not null && (normalizedUser.Length > MaxUserNameLength || HasControl(normalizedUser)))
        {
            error = "The SMTP user name is malformed.";
            return false;
        }

        var normalizedPassword = string.IsNullOrEmpty(password) ? null : password;
        if (normalizedPassword is not null && (normalizedPassword.Length > MaxPasswordLength || HasControl(normalizedPassword)))
        {
            error = "The SMTP password is malformed.";
            return false;
        }

        if (normalizedUser is not null && normalizedPassword is null)
        {
            error = "The SMTP password is required when a user name is set.";
            return false;
        }

        if (normalizedUser is null && normalizedPassword is not null)
        {
            error = "The SMTP password requires a user name.";
            return false;
        }

        if (!DestinationUrlRules.TryEmailAddress(fromAddress, out var normalizedFrom, out _))
        {
            error = "The SMTP From address is malformed.";
            return false;
        }

        var normalizedDisplayName = string.IsNullOrWhiteSpace(fromDisplayName) ? null : fromDisplayName.Trim();
        if (normalizedDisplayName is not null && (normalizedDisplayName.Length > MaxDisplayNameLength || HasControl(normalizedDisplayName)))
        {
            error = $"The SMTP From display name must be at most {MaxDisplayNameLength} characters without control characters.";
            return false;
        }

        var recipients = new List<string>();
        foreach (var raw in to ?? [])
        {
            if (!DestinationUrlRules.TryEmailAddress(raw, out var recipient, out _))
            {
                error = "An SMTP recipient is malformed.";
                return false;
            }

            if (!recipients.Contains(recipient, StringComparer.OrdinalIgnoreCase))
            {
                recipients.Add(recipient);
            }
        }

        if (recipients.Count == 0)
        {
            error = "The SMTP destination needs at least one recipient.";
            return false;
        }

        if (recipients.Count > MaxRecipients)
        {
            error = $"The SMTP destination supports at most {MaxRecipients} recipients.";
            return false;
        }

        settings = new SmtpSettings(
            normalizedHost,
            port,
            security,
            normalizedUser,
            normalizedPassword,
            normalizedFrom,
            normalizedDisplayName,
            recipients);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Deserialise and validate the stored/edited SMTP destination.
    /// A missing password fails when a user name is given.
    /// </summary>
    public static bool TryParse(string? json, out SmtpSettings? settings, out string? error) =>
        TryParse(json, previous: null, out settings, out error);

    /// <summary>
    /// Import variant that preserves an unchanged credential when the user name exactly
    /// matches <paramref name="previous"/>. Missing and malformed passwords remain errors.
    /// </summary>
    public static bool TryParse(string? json, SmtpSettings? previous, out SmtpSettings? settings, out string? error)
    {
        settings = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "The SMTP destination JSON is missing.";
            return false;
        }

        if (json.Length > MaxJsonLength)
        {
            error = "The SMTP destination JSON is too large.";
            return false;
        }

        Dto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<Dto>(json, JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            error = "The SMTP destination JSON could not be read.";
            return false;
        }

        if (dto is null)
        {
            error = "The SMTP destination JSON is missing.";
            return false;
        }

        var password = dto.Password;
        if (string.IsNullOrEmpty(password))
        {
            var preservedPassword = previous?.Password;
            if (preservedPassword is { Length: > 0 }
                && !string.IsNullOrWhiteSpace(dto.UserName)
                && string.Equals(dto.UserName.Trim(), previous!.UserName, StringComparison.Ordinal))
            {
                password = preservedPassword;
            }
        }

        return TryCreate(
            dto.Host!,
            dto.Port ?? default,
            dto.Security,
            dto.UserName,
            password,
            dto.FromAddress!,
            dto.FromDisplayName,
            dto.To ?? [],
            out settings,
            out error);
    }

    /// <summary>Mask the target for display and diagnostics. The password can never appear.</summary>
    public static string MaskTarget(string? json)
    {
        if (!TryParse(json, out var settings, out _))
        {
            return "***";
        }

        return settings!.Host;
    }

    /// <summary>
    /// SMTP has no HTTP endpoint; credentials and recipients stay out of the display URI.
    /// </summary>
    public Uri ToUri() => new($"smtp://{(Host.Contains(':') ? "[" + Host + "]" : Host)}:{Port}");

    /// <summary>Credentials are never emitted by the record printer.</summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Host = ").Append(Host).Append(", Port = ").Append(Port);
        return true;
    }

    internal static bool HasControl(string value) => value.Any(char.IsControl);

    private static bool IsValidHost(string value)
    {
        if (value.Length == 0 || value.Length > MaxHostLength)
        {
            return false;
        }

        var literal = value.StartsWith('[') && value.EndsWith(']') ? value[1..^1] : value;
        if (IPAddress.TryParse(literal, out _))
        {
            // IPv6 zone IDs are interface-local. Configuration needs stable addresses.
            return !literal.Contains('%');
        }

        return value.Split('.').All(static label =>
            label.Length is > 0 and <= 63
            && label.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            && label[0] != '-'
            && label[^1] != '-');
    }
}
