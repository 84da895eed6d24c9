/*
 * Checks a destination string against per-kind rules and returns a UrlCheck carrying the canonical
 * URI, and produces masked forms of targets for display. Check reads the optional
 * DestinationHostRules once and hands PagerDuty, SMTP and email input to dedicated parsers. URL
 * kinds pass scheme, credential and loopback gates before the kind switch applies host allowlists,
 * port and path shape. TryEmailAddress backs the Email branch, and MaskTarget chooses a masking
 * style by kind, ending in Mask for plain URLs.
 */
using System.Net;

namespace TelteFen.NotificationCentral;

/// <summary>Strict destination grammar.</summary>
public static class DestinationUrlRules
{
    /// <summary>Maximum accepted URL length.</summary>
    public const int MaxLength = 2048;

    /// <summary>Maximum practical RFC 5321 mailbox length accepted from user input.</summary>
    public const int MaxEmailLength = 254;

    /// <summary>Validates a destination and returns the canonical URL for HTTP-family destinations.</summary>
    public static UrlCheck Check(DestinationKind kind, string url, DestinationHostRules? rules = null)
    {
        // The policy is resolved once here, and every allowlist lookup below reads from it.
        var policy = rules ?? DestinationHostRules.Default;
        if (kind == DestinationKind.PagerDuty) return CheckPagerDuty(url, policy);
        if (kind == DestinationKind.Smtp)
        {
            // On failure the SMTP parser's own message is returned; on success its ToUri result is
            // the canonical URI.
            if (!SmtpSettings.TryParse(url, out var smtp, out var error)) return UrlCheck.Fail(error!);
            return new UrlCheck(true, null, smtp!.ToUri());
        }
        if (kind == DestinationKind.Email)
        {
            if (!TryEmailAddress(url, out var email, out var email_error)) return UrlCheck.Fail(email_error);
            // The accepted address is wrapped under an "email:" scheme so the Email kind also
            // yields a Uri.
            return new UrlCheck(true, null, new Uri("email:" + email));
        }
        // Null, empty and whitespace-only input all fail here, even though the parameter is
        // declared non-nullable.
        if (string.IsNullOrWhiteSpace(url)) return UrlCheck.Fail("Enter a destination URL.");
        string trimmed = url.Trim();
        if (trimmed.Length > MaxLength) return UrlCheck.Fail($"A destination URL cannot be longer than {MaxLength} characters.");
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed)) return UrlCheck.Fail("The destination URL is not valid.");

        // Normalizing the host before any comparison makes "Hooks.Example." and "hooks.example"
        // equal.
        string host = parsed.IdnHost.TrimEnd('.').ToLowerInvariant();
        bool loopback = NetGuard.IsInternalHostName(host);
        // Only Webhook destinations can receive the local-network allowance, and only when the
        // policy enables it.
        bool allows_local_network = kind == DestinationKind.Webhook && policy.AllowLocalNetworkWebhooks;
        if (parsed.Scheme != Uri.UriSchemeHttps && !(allows_local_network && loopback && parsed.Scheme == Uri.UriSchemeHttp))
            return UrlCheck.Fail(allows_local_network
                ? "The webhook URL must use HTTPS, or HTTP only for a local-network/loopback host."
                : "The destination URL must use HTTPS.");
        // A user or user:password part before the host rejects the URL.
        if (!string.IsNullOrEmpty(parsed.UserInfo)) return UrlCheck.Fail("The destination URL cannot contain credentials.");

        // This gate runs before the kind switch, so no allowlisted chat host can bring a loopback
        // name back in.
        if (loopback && !allows_local_network) return UrlCheck.Fail("Local and loopback destinations require the development reviewer.");

        switch (kind)
        {
            case DestinationKind.Slack:
                if (!policy.SlackHosts.Any(allowed => host.Equals(allowed, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Fail("The destination host is not an approved Slack host.");
                if (!parsed.IsDefaultPort) return UrlCheck.Fail("Slack URLs cannot contain an explicit port.");
                string[] slack = parsed.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // At least four segments are needed and the first must be exactly "services",
                // compared case-sensitively.
                if (slack.Length < 4 || !string.Equals(slack[0], "services", StringComparison.Ordinal))
                    return UrlCheck.Fail("The Slack URL does not use the expected webhook path.");
                break;
            case DestinationKind.Teams:
                // Requiring a leading dot and a longer host means the suffix only matches whole
                // labels, never a bare domain or a partial label.
                if (!policy.TeamsHostSuffixes.Any(suffix => suffix.StartsWith('.') && host.Length > suffix.Length
                    && host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Fail("The destination host is not an expected Microsoft Teams host.");
                if (!parsed.IsDefaultPort) return UrlCheck.Fail("Teams URLs cannot contain an explicit port.");
                // "/" alone is rejected, so some webhook path has to follow the host.
                if (parsed.AbsolutePath.Length <= 1) return UrlCheck.Fail("The Teams URL is missing its webhook path.");
                break;
            case DestinationKind.Webhook:
                // Without the allowance, any IP-literal host that NetGuard.IsPublic rejects is
                // refused, and named hosts continue.
                if (!allows_local_network && IPAddress.TryParse(host.Trim('[', ']'), out var address) && !NetGuard.IsPublic(address))
                    return UrlCheck.Fail("Local and loopback destinations require the development reviewer.");
                // With the allowance, IP literals are still filtered through
                // IsPublicOrLocalNetwork rather than accepted outright.
                if (allows_local_network && IPAddress.TryParse(host.Trim('[', ']'), out var local_address) && !NetGuard.IsPublicOrLocalNetwork(local_address))
                    return UrlCheck.Fail("Local-network webhooks cannot target loopback, multicast, reserved, or cloud-metadata addresses.");
                break;
            case DestinationKind.GoogleChat:
                if (!policy.GoogleChatHosts.Any(allowed => host.Equals(allowed, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Fail("The destination host is not an approved Google Chat host.");
                if (!parsed.IsDefaultPort) return UrlCheck.Fail("The destination host is not an approved Google Chat host.");
                string[] chat = parsed.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // Exactly four segments are required: a fifth segment or a missing space id fails.
                if (chat.Length != 4 || chat[0] != "v1" || chat[1] != "spaces" || chat[2].Length == 0 || chat[3] != "messages")
                    return UrlCheck.Fail("The destination host is not an approved Google Chat host.");
                string[] chat_query = parsed.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
                // Both key and token parameters must carry a value; "token=" on its own has length
                // 6 and fails.
                if (!chat_query.Any(q => q.StartsWith("key=", StringComparison.Ordinal) && q.Length > 4)
                    || !chat_query.Any(q => q.StartsWith("token=", StringComparison.Ordinal) && q.Length > 6))
                    return UrlCheck.Fail("The destination host is not an approved Google Chat host.");
                break;
            case DestinationKind.Discord:
                if (!policy.DiscordHosts.Any(allowed => host.Equals(allowed, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Fail("The destination host is not an approved Discord host.");
                if (!parsed.IsDefaultPort) return UrlCheck.Fail("The destination host is not an approved Discord host.");
                string[] discord = parsed.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                int discord_index = 0;
                if (discord.Length == 0 || discord[discord_index++] != "api") return UrlCheck.Fail("The destination host is not an approved Discord host.");
                // The version segment is optional, so both /api/webhooks/... and
                // /api/v9/webhooks/... reach the "webhooks" test.
                if (discord_index < discord.Length && discord[discord_index].Length > 1 && discord[discord_index][0] == 'v'
                    && discord[discord_index][1..].All(char.IsDigit)) discord_index++;
                if (discord_index >= discord.Length || discord[discord_index] != "webhooks")
                    return UrlCheck.Fail("The destination host is not an approved Discord host.");
                // After "webhooks" exactly two segments may follow: an all-digit id and a token of
                // at least 20 characters; /api/webhooks/1/{token} has index 1 and needs 4
                // segments.
                if (discord.Length != discord_index + 3 || discord[discord_index + 1].Length == 0 || !discord[discord_index + 1].All(char.IsDigit) || discord[discord_index + 2].Length < 20)
                    return UrlCheck.Fail("The destination host is not an approved Discord host.");
                break;
            default:
                // Enum values with no case here are refused.
                return UrlCheck.Fail("The destination type is not supported.");
        }
        // The parsed Uri is returned rather than the trimmed text.
        return new UrlCheck(true, null, parsed);
    }

    static UrlCheck CheckPagerDuty(string? key, DestinationHostRules rules)
    {
        string trimmed = key?.Trim() ?? string.Empty;
        // After trimming, the key must be 32 ASCII letters or digits; a key with a hyphen or 33
        // characters fails.
        if (trimmed.Length != 32 || !trimmed.All(char.IsAsciiLetterOrDigit)) return UrlCheck.Fail("The PagerDuty Events V2 integration key is not valid.");
        // The endpoint comes only from configuration and must be an absolute https URI.
        if (!Uri.TryCreate(rules.PagerDutyEventsUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return UrlCheck.Fail("No approved PagerDuty Events endpoint is configured.");
        return new UrlCheck(true, null, uri);
    }

    /// <summary>Validates a practical mailbox address and returns its canonical form.</summary>
    public static bool TryEmailAddress(string? value, out string address, out string error)
    {
        address = string.Empty;
        string trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) { error = "Enter an email address."; return false; }
        if (trimmed.Length > MaxEmailLength) { error = $"An email address cannot be longer than {MaxEmailLength} characters."; return false; }
        // These characters are rejected before parsing, so display-name, comment, quoted and
        // bracketed forms never reach MailAddress.
        if (trimmed.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch) || ch is '<' or '>' or ',' or ';' or '"' or '(' or ')' or '[' or '\\' or ']'))
        { error = "Enter only the email address, not a display name or address list."; return false; }
        try
        {
            var parsed = new System.Net.Mail.MailAddress(trimmed);
            // A round-trip test: the parsed Address must match the input character for character,
            // and no display name may appear.
            if (!string.Equals(parsed.Address, trimmed, StringComparison.Ordinal) || !string.IsNullOrEmpty(parsed.DisplayName))
            { error = "Enter only the email address, not a display name or address list."; return false; }
        }
        catch (FormatException)
        { error = "Enter only the email address, not a display name or address list."; return false; }

        int at = trimmed.LastIndexOf('@');
        string domain = at > 0 ? trimmed[(at + 1)..].ToLowerInvariant() : string.Empty;
        // The '@' must be unique and not first, and the lowercased domain needs a dot with
        // non-empty labels, so "x@y" and "x@.y.z" fail.
        if (at <= 0 || trimmed.IndexOf('@') != at || domain.Length == 0 || !domain.Contains('.') || domain.Split('.').Any(label => label.Length == 0))
        { error = "Enter only the email address, not a display name or address list."; return false; }
        if (System.Net.IPAddress.TryParse(domain, out _)) { error = "An email address cannot use an IP-address domain."; return false; }
        // Both "localhost" and any subdomain ending in ".localhost" are refused.
        if (domain == "localhost" || domain.EndsWith(".localhost", StringComparison.Ordinal))
        { error = "An email address cannot use a localhost domain."; return false; }
        address = trimmed;
        error = string.Empty;
        return true;
    }

    /// <summary>Masks an email address while keeping enough information to identify the mailbox locally.</summary>
    public static string MaskEmail(string? address)
    {
        string trimmed = address?.Trim() ?? string.Empty;
        int at = trimmed.LastIndexOf('@');
        // A missing, leading or trailing '@' gives the fixed placeholder instead of a partial
        // mask.
        if (at <= 0 || at == trimmed.Length - 1) return "(invalid email)";
        return (char.IsSurrogate(trimmed[0]) && trimmed.Length > 1 ? trimmed[..2] : trimmed[..1]) + "…@" + trimmed[(at + 1)..].ToLowerInvariant();
    }

    /// <summary>Masks the credential-bearing target specific to a destination kind.</summary>
    public static string MaskTarget(DestinationKind kind, string? target)
    {
        if (kind == DestinationKind.Smtp) return SmtpSettings.MaskTarget(target);
        if (kind == DestinationKind.Email) return MaskEmail(target);
        // Only a Google Chat target that parses as a URI is masked here; otherwise it falls
        // through to Mask.
        if (kind == DestinationKind.GoogleChat && Uri.TryCreate(target?.Trim(), UriKind.Absolute, out var chat))
        {
            string[] chat_parts = chat.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string space = chat_parts.Length >= 3 ? chat_parts[2] : string.Empty;
            // The space id (the third path segment) shows its last four characters only when it
            // has at least four.
            return space.Length >= 4 ? chat.Host + "/…/" + space[^4..] : chat.Host + "/…";
        }
        if (kind != DestinationKind.PagerDuty) return Mask(target);
        string trimmed = target?.Trim() ?? string.Empty;
        // A key shorter than eight characters shows no tail, and a 32-character key shows
        // "PagerDuty/…" plus its last four.
        return trimmed.Length < 8 ? "(invalid PagerDuty key)" : "PagerDuty/…" + trimmed[^4..];
    }

    /// <summary>Masks a webhook URL while retaining the host, the start of the first path segment and the last four characters only.</summary>
    public static string Mask(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return "(invalid webhook URL)";
        string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first path segment is kept, cut to 20 characters.
        string prefix = parts.Length != 0 ? "/" + (parts[0].Length > 20 ? parts[0][..20] : parts[0]) : string.Empty;
        string suffix = uri.AbsolutePath.TrimEnd('/');
        string tail = parts.Length > 1 && suffix.Length >= 4 ? suffix[^4..] : string.Empty;
        // Paths with two or more segments become host, prefix, "/…/…" and the last four characters
        // of the path without its trailing slash; /a/b1234 gives "host/a/…/…1234".
        return parts.Length > 1 ? uri.Host + prefix + "/…/…" + tail : uri.Host + prefix;
    }
}
