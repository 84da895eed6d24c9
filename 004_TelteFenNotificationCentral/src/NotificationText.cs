using System.Text.Json;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Shared text and presentation rules for notifications. Every client (phone, Windows,
/// Linux) has its own rendering, but they must all agree on where truncation falls and
/// what the level markers look like.
/// </summary>
public static class NotificationText
{
    /// <summary>
    /// Cut text to at most <paramref name="max"/> characters, backing up one position if
    /// the cut would land between a UTF-16 surrogate pair.
    /// </summary>
    public static string Truncate(string? value, int max)
    {
        if (string.IsNullOrEmpty(value) || max <= 0)
        {
            return "";
        }

        // Control characters other than tab, newline and carriage return are dropped before
        // measuring, so the length limit counts only visible text; a lone carriage return, like a
        // CR LF pair, becomes a newline.
        var text = new string(value.Where(
            b => !char.IsControl(b) || b is '\t' or '\n' or '\r').ToArray())
            .Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        if (text.Length <= max)
        {
            return text;
        }

        // One slot is kept for the ellipsis, so the result never exceeds max; for example, max 5
        // on "abcdefg" gives "abcd…".
        var cut = max - 1;
        // Backing up keeps a high surrogate from ending the string without its pair.
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]))
        {
            cut--;
        }

        return text[..cut] + "…";
    }

    /// <summary>Like <see cref="Truncate"/> but single-line, for titles and action lines.</summary>
    public static string OneLine(string? value, int max) =>
        Truncate(value?.Replace("\r", " ").Replace("\n", " ").Replace("\t", " "), max);

    /// <summary>
    /// Accepts only absolute http/https URLs without user info for link rendering, so a
    /// notification cannot carry <c>javascript:</c> or <c>file:</c> links.
    /// </summary>
    public static string? SafeLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var trimmed = url.Trim();
        // Over 2000 characters, relative, non-http(s) or carrying user info all yield null rather
        // than an error.
        if (trimmed.Length > NotificationLimits.Url
            || !Uri.TryCreate(trimmed, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)
            || !string.IsNullOrEmpty(u.UserInfo))
        {
            return null;
        }

        // Returns the normalised form, not the caller's trimmed text.
        return u.AbsoluteUri;
    }

    /// <summary>Monochrome level marker used in title-bar and tray text where there is no full icon.</summary>
    public static string Marker(NotificationLevel level) => level switch
    {
        NotificationLevel.Error => "✕",
        NotificationLevel.Warning => "▲",
        NotificationLevel.Success => "✓",
        _ => "●",
    };
}
