namespace TelteFen.NotificationCentral;

/// <summary>
/// Was this value an acceptable URL? The parsed URI is returned with the answer, so a
/// caller does not have to parse the same string a second time.
/// </summary>
public sealed record UrlCheck(bool Ok, string? Error, Uri? Uri)
{
    /// <summary>
    /// A failure never carries a parsed URI.
    /// </summary>
    internal static UrlCheck Fail(string error) => new(false, error, null);
}
