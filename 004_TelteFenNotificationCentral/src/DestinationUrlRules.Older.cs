/*
 * Validates a notification destination for its DestinationKind and turns it into a UrlCheck, and
 * builds masked strings for showing stored targets. Check sends PagerDuty keys, SMTP settings and
 * email addresses to their own parsers. Every other kind is parsed as an absolute URI, must pass
 * shared scheme, credential and internal-host checks, and then goes through a per-kind switch on
 * host, port and path. MaskTarget routes by kind to MaskEmail, SmtpSettings.MaskTarget, a Google
 * Chat space mask, a PagerDuty key mask or the generic Mask.
 */
using System.Linq;
using System.Net;
using System.Net.Mail;
using TelteFen.Tools.RelayClient;

namespace TelteFen.NotificationCentral;

/// <summary>Destination parsing, validation, and safe masking for the tenant/admin UI.</summary>
public static class DestinationUrlRules
{
    /// <summary>Hard cap on any destination string.</summary>
    public const int MaxLength = 2048;

    /// <summary>RFC 5321 path maximum.</summary>
    public const int MaxEmailLength = 254;

    /// <summary>
    /// Validates <paramref name="url"/> for a given platform. The returned URL is the
    /// absolute URI produced by <see cref="System.Uri"/>.
    /// </summary>
    public static UrlCheck Check(DestinationKind kind, string? url, DestinationHostRules? rules = null)
    {
        // A null rules argument falls back to DestinationHostRules.Default, so the allowlists and
        // the local-webhook switch below always come from a policy object.
        rules ??= DestinationHostRules.Default;
        // For PagerDuty the input is a routing key, not a URL, so it returns before any URI
        // parsing.
        if (kind == DestinationKind.PagerDuty)
            return Pagerduty(url, rules);

        if (kind == DestinationKind.Smtp)
        {
            // SmtpSettings' error text is passed through unchanged; on success the settings' ToUri
            // form becomes the result.
            return !SmtpSettings.TryParse(url, out var settings, out var error)
                ? UrlCheck.Error(error)
                : new UrlCheck(true, null, settings.ToUri());
        }
        if (kind == DestinationKind.Email)
        {
            return !TryEmailAddress(url, out var address, out var error)
                ? UrlCheck.Error(error)
                : new UrlCheck(true, null, new Uri("mailto:" + address));
        }

        if (string.IsNullOrWhiteSpace(url)) return UrlCheck.Error("A destination URL is required.");
        var text = url.Trim();
        // The cap is measured after trimming, so surrounding whitespace does not count toward
        // MaxLength.
        if (text.Length > MaxLength) return UrlCheck.Error($"Destination URLs must be {MaxLength} characters or fewer.");
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return UrlCheck.Error("Enter a full destination URL.");
        // IdnHost gives the ASCII form of an internationalized host, and dropping a trailing dot
        // and lowercasing lets "Host.Example." match an allowlist entry "host.example".
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        var isInternal = NetGuard.IsInternalHostName(host);
        var allowLocalWebhook = kind == DestinationKind.Webhook && rules.AllowLocalNetworkWebhooks;

        // HTTP passes only when local webhooks are allowed, the host is flagged internal and the
        // scheme is exactly http. An http URL to a public host is rejected even under the local
        // policy.
        var httpsRequired = uri.Scheme != Uri.UriSchemeHttps && !(allowLocalWebhook && isInternal && uri.Scheme == Uri.UriSchemeHttp);
        if (httpsRequired)
        {
            return UrlCheck.Error(allowLocalWebhook
                ? "Only local webhooks may use HTTP; other destinations use HTTPS."
                : "Destination URLs must use HTTPS; non-TLS destinations are rejected.");
        }
        if (!string.IsNullOrEmpty(uri.UserInfo)) return UrlCheck.Error("Do not include credentials in the URL.");
        // Internal names are refused for every kind except an allowed local webhook; IP-literal
        // hosts get address checks in the Webhook case below.
        if (isInternal && !allowLocalWebhook)
            return UrlCheck.Error("Internal, loopback, and link-local hosts are not permitted.");

        switch (kind)
        {
            case DestinationKind.Slack:
                // The host must equal a SlackHosts entry exactly (case-insensitive), not merely
                // end with one.
                if (!rules.SlackHosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Error("Unsupported Slack host. Only hooks.slack.com is accepted.");
                if (!uri.IsDefaultPort) return UrlCheck.Error("Slack webhooks must use the default port.");
                var pathParts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // /services/A/B/C splits into four segments and passes, while /services/A/B gives
                // three and fails.
                if (pathParts.Length < 4 || !string.Equals(pathParts[0], "services", StringComparison.Ordinal))
                    return UrlCheck.Error("This does not look like a Slack incoming-webhook URL.");
                break;
            case DestinationKind.Teams:
                // Only suffixes starting with '.' count, and the host must be longer than the
                // suffix: with ".example.com", "x.example.com" passes but "example.com" and
                // "badexample.com" fail.
                if (!rules.TeamsHostSuffixes.Any(s =>
                    s.StartsWith('.') && host.Length > s.Length && host.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Error("Unsupported Teams host.");
                if (!uri.IsDefaultPort) return UrlCheck.Error("Teams webhooks must use the default port.");
                // A path of length one is just "/", so no webhook path was given.
                if (uri.AbsolutePath.Length <= 1) return UrlCheck.Error("A Teams webhook path is required.");
                break;
            case DestinationKind.Webhook:
                // IPv6 brackets are stripped so the host parses as an address; named hosts skip
                // both address checks.
                if (!allowLocalWebhook && System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var address) && !NetGuard.IsPublic(address))
                    return UrlCheck.Error("Internal, loopback, and link-local hosts are not permitted.");
                if (allowLocalWebhook && System.Net.IPAddress.TryParse(host.Trim('[', ']'), out var localAddress) && !NetGuard.IsPublicOrLocalNetwork(localAddress))
                    return UrlCheck.Error("Only private localhost-development webhook targets are allowed.");
                break;
            case DestinationKind.GoogleChat:
                if (!rules.GoogleChatHosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Error("This must be a Chat API space messages URL.");
                if (!uri.IsDefaultPort) return UrlCheck.Error("This must be a Chat API space messages URL.");
                var chatParts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // The path must be exactly v1/spaces/{space}/messages, with a non-empty space
                // segment.
                if (chatParts.Length != 4 || chatParts[0] != "v1" || chatParts[1] != "spaces" || chatParts[2].Length == 0 || chatParts[3] != "messages")
                    return UrlCheck.Error("This must be a Chat API space messages URL.");
                var queryParts = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
                // Both key= and token= need a non-empty value, so a bare "key=" of length 4 fails.
                if (!queryParts.Any(p => p.StartsWith("key=", StringComparison.Ordinal) && p.Length > 4) ||
                    !queryParts.Any(p => p.StartsWith("token=", StringComparison.Ordinal) && p.Length > 6))
                    return UrlCheck.Error("This must be a Chat API space messages URL.");
                break;
            case DestinationKind.Discord:
                if (!rules.DiscordHosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)))
                    return UrlCheck.Error("This does not look like a Discord webhook URL.");
                if (!uri.IsDefaultPort) return UrlCheck.Error("This does not look like a Discord webhook URL.");
                var discordParts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var index = 0;
                // The index walks the path in order: "api", then an optional version such as "v10"
                // (a 'v' followed only by digits), then "webhooks".
                if (discordParts.Length == 0 || discordParts[index++] != "api") return UrlCheck.Error("This does not look like a Discord webhook URL.");
                if (index < discordParts.Length && discordParts[index].Length > 1 && discordParts[index][0] == 'v' &&
                    discordParts[index][1..].All(char.IsDigit)) index++;
                if (index >= discordParts.Length || discordParts[index] != "webhooks") return UrlCheck.Error("This does not look like a Discord webhook URL.");
                // For /api/v10/webhooks/123/{token} the index is 2 at "webhooks", so there must be
                // exactly 5 segments, with an all-digit id and a token of 20 or more characters.
                if (discordParts.Length != index + 3 || discordParts[index + 1].Length == 0 ||
                    !discordParts[index + 1].All(char.IsDigit) || discordParts[index + 2].Length < 20)
                    return UrlCheck.Error("This does not look like a Discord webhook URL.");
                break;
            // Kinds without a case are rejected even after passing the shared checks.
            default:
                return UrlCheck.Error("Unsupported destination type.");
        }
        return new UrlCheck(true, null, uri);
    }

    private static UrlCheck Pagerduty(string? key, DestinationHostRules rules)
    {
        var text = key?.Trim() ?? string.Empty;
        if (text.Length != 32 || !text.All(char.IsAsciiLetterOrDigit)) return UrlCheck.Error("PagerDuty routing keys must be exactly 32 letters and numbers.");
        // The returned URL is the configured PagerDutyEventsUrl, never the caller's input, and it
        // must itself be absolute https.
        return Uri.TryCreate(rules.PagerDutyEventsUrl, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? new UrlCheck(true, null, uri)
            : UrlCheck.Error("The PagerDuty Events API endpoint is not configured.");
    }

    /// <summary>Validates one addr-spec.</summary>
    public static bool TryEmailAddress(string? value, out string address, out string error)
    {
        address = string.Empty;
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0) { error = "A recipient address is required."; return false; }
        if (text.Length > MaxEmailLength) { error = $"Email addresses must be {MaxEmailLength} characters or fewer."; return false; }
        // Refusing these characters up front stops MailAddress from accepting display names,
        // comments, quoted parts, bracketed domains or address lists.
        if (text.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '"' or '(' or ')' or ',' or ';' or '<' or '>' or '[' or '\\' or ']'))
        { error = "Enter a valid email address."; return false; }
        MailAddress parsed;
        try { parsed = new MailAddress(text); } catch (FormatException) { error = "Enter a valid email address."; return false; }
        // The parsed address must equal the input exactly, so any form that MailAddress rewrites
        // is rejected.
        if (!string.Equals(parsed.Address, text, StringComparison.Ordinal) || !string.IsNullOrEmpty(parsed.DisplayName))
        { error = "Enter a valid email address."; return false; }
        var at = text.LastIndexOf('@');
        var domain = at > 0 ? text[(at + 1)..].ToLowerInvariant() : string.Empty;
        if (at <= 0 || text.IndexOf('@') != at || domain.Length == 0 || !domain.Contains('.') ||
            domain.Split('.').Any(label => label.Length == 0))
        { error = "Enter a valid email address."; return false; }
        if (IPAddress.TryParse(domain, out _)) { error = "Email domains cannot be IP addresses."; return false; }
        if (domain == "localhost" || domain.EndsWith(".localhost", StringComparison.Ordinal))
        { error = "Internal, loopback, and link-local hosts are not permitted."; return false; }
        address = text; error = string.Empty; return true;
    }

    public static string MaskEmail(string? address)
    {
        var text = address?.Trim() ?? string.Empty;
        var at = text.LastIndexOf('@');
        if (at <= 0 || at == text.Length - 1) return "Email •••";
        var first = char.IsSurrogate(text[0]) && text.Length > 1 ? text[..2] : text[..1];
        return $"{first}••• @ {text[(at + 1)..].ToLowerInvariant()}";
    }

    public static string MaskTarget(DestinationKind kind, string? target)
    {
        if (kind == DestinationKind.Smtp) return SmtpSettings.MaskTarget(target);
        if (kind == DestinationKind.Email) return MaskEmail(target);
        // A Google Chat target that does not parse as a URI falls through to the generic Mask.
        if (kind == DestinationKind.GoogleChat && Uri.TryCreate(target?.Trim(), UriKind.Absolute, out var webhook))
        {
            var parts = webhook.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var space = parts.Length >= 3 ? parts[2] : string.Empty;
            return space.Length < 4 ? $"{webhook.Host}/spaces/•••/messages" : $"{webhook.Host}/spaces/•••{space[^4..]}";
        }
        if (kind != DestinationKind.PagerDuty) return Mask(target);
        var key = target?.Trim() ?? string.Empty;
        // Only the last four characters of a key of eight or more are shown.
        return key.Length < 8 ? "PagerDuty •••" : $"PagerDuty •••{key[^4..]}";
    }

    /// <summary>
    /// Returns a masked form of a destination URL safe to show in lists and audit
    /// summaries. Only the host, the first path segment, and the last four path
    /// characters are displayed.
    /// </summary>
    public static string Mask(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return "Webhook •••";

        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var prefix = parts.Length > 0 ? "/" + (parts[0].Length > 20 ? parts[0][..20] : parts[0]) : string.Empty;
        var path = uri.AbsolutePath.TrimEnd('/');
        var suffix = parts.Length > 1 && path.Length >= 4 ? path[^4..] : string.Empty;
        // With zero or one segment only the host and prefix remain; for /services/T1/B2/XYZW9876
        // the result is the host plus "/services/•••9876".
        return parts.Length <= 1 ? uri.Host + prefix : $"{uri.Host}{prefix}/•••{suffix}";
    }
}
