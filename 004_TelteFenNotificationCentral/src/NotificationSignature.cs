using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Signs and verifies webhook deliveries:
/// <c>NotificationCentral-Signature: t=&lt;unix-seconds&gt;,h=&lt;hex HMAC-SHA256(secret, "{t}.")&gt;</c>, with the body
/// appended to the signed string. A header without both the timestamp and the signature field does not verify.
/// </summary>
public static class NotificationSignature
{
    public const string HeaderName = "NotificationCentral-Signature";
    public const string DeliveryHeaderName = "NotificationCentral-Delivery";
    public const string EventCountHeaderName = "NotificationCentral-Event-Count";

    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A fresh secret: 32 random bytes, base64url-encoded without padding.
    /// </summary>
    public static string NewSecret()
    {
        // Standard base64 then mapped to the URL-safe alphabet, so the secret can sit in a header
        // or query string; 32 bytes give a 43-character string.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Builds the signed header for one POST. The timestamp is unix seconds.</summary>
    public static string Create(string secret, DateTimeOffset timestamp, ReadOnlySpan<byte> body)
    {
        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("The signing secret is empty.", nameof(secret));
        }

        var unix = timestamp.ToUnixTimeSeconds();
        return "t=" + unix.ToString(CultureInfo.InvariantCulture) + ",h=" + Sign(secret, unix, body);
    }

    /// <summary>
    /// True when the header carries a valid signature over the body within tolerance of now. The body must be the raw
    /// JSON bytes exactly as they arrived: deserializing and reserializing would not reproduce the signature.
    /// </summary>
    public static bool Verify(string secret, string header, ReadOnlySpan<byte> body, DateTimeOffset now, TimeSpan? tolerance = null)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrWhiteSpace(header))
        {
            return false;
        }

        long? unix = null;
        var signatures = new List<string>();
        foreach (var part in header.Split(','))
        {
            var segment = part.Trim();
            var separator = segment.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var key = segment[..separator];
            var value = segment[(separator + 1)..];
            // NumberStyles.None rejects signs, spaces and decimals, so "t=-5" or "t= 5" leaves the
            // timestamp unset; a later valid "t" overwrites an earlier one.
            if (key == "t" && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                unix = parsed;
            }
            else if (key == "h")
            {
                // Every "h" field is kept, so a header may carry several signatures and verifies
                // if any one matches.
                signatures.Add(value);
            }
        }

        // Both fields are required; a header with only one of them never verifies.
        if (unix == null || signatures.Count == 0)
        {
            return false;
        }

        // Reject a timestamp .NET cannot even represent before DateTimeOffset.FromUnixTimeSeconds throws.
        if (unix.Value is < MinUnixSeconds or > MaxUnixSeconds)
        {
            return false;
        }

        var skew = now - DateTimeOffset.FromUnixTimeSeconds(unix.Value);
        // Duration makes the check symmetric: a timestamp five minutes in the future fails just
        // like one five minutes old.
        if (skew.Duration() > (tolerance ?? DefaultTolerance))
        {
            return false;
        }

        var expected = Encoding.ASCII.GetBytes(Sign(secret, unix.Value, body));
        var valid = false;
        // Every candidate is compared, with no early exit on a match, so the time taken does not
        // reveal which one matched.
        foreach (var candidate in signatures)
        {
            // FixedTimeEquals returns false on a length mismatch, so a truncated or upper-case hex
            // value never matches.
            valid |= CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(candidate));
        }

        return valid;
    }

    // timestamp + "." + raw JSON body, lower-case hex digest.
    private static string Sign(string secret, long unix, ReadOnlySpan<byte> body)
    {
        // The dot separates timestamp from body, so "12" with body "3..." and "123" with body
        // "..." sign different strings.
        var prefix = Encoding.ASCII.GetBytes(unix.ToString(CultureInfo.InvariantCulture) + ".");
        var signed = new byte[prefix.Length + body.Length];
        prefix.CopyTo(signed, 0);
        body.CopyTo(signed.AsSpan(prefix.Length));
        // The secret is hashed as its UTF-8 text, not base64-decoded; both sides must pass the
        // same string.
        return Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), signed));
    }

    // DateTimeOffset.MinValue in unix seconds (year 1); anything smaller throws from FromUnixTimeSeconds.
    private const long MinUnixSeconds = -62135596800;

    // DateTimeOffset.MaxValue in unix seconds (December 9999); anything larger throws from FromUnixTimeSeconds.
    private const long MaxUnixSeconds = 253402300799;
}
