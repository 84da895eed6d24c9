using System.Security.Cryptography;
using System.Text;
using TelteFen.NotificationCentral.Client;
using EventRequest = TelteFen.NotificationCentral.Client.EventRequest;

namespace TelteFen.NotificationCentral.Local;

/// <summary>Ingest constraints and normalization for events published on
/// the local install.</summary>
public static class LocalEventRules
{
  public const int MaxIdLength = 100;

  /// <summary>The reserved local tenant value.</summary>
  public const string LocalTenant = "local";

  /// <summary>How far into the future a producer-supplied occurredUtc is
  /// still trusted; beyond it the event is stamped with arrival time
  /// instead.</summary>
  public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

  /// <summary>Normalizes an accepted event into a
  /// <see cref="NotificationItem"/> stamped with the local tenant.
  /// error is a stable code.</summary>
  public static bool TryNormalize(
    string appKey, EventRequest input, DateTimeOffset now,
    out NotificationItem? item, out string error)
  {
    item = null;
    // Id, type and key are trimmed before validation, so the length limits apply to the trimmed
    // text.
    var eventId = input.EventId?.Trim();
    var scope = string.IsNullOrWhiteSpace(input.Scope) ? null : input.Scope.Trim();
    var type = input.EventType?.Trim();
    var key = string.IsNullOrWhiteSpace(input.DedupKey) ? null : input.DedupKey.Trim();
    if (string.IsNullOrEmpty(eventId))
      return Fail("event_id_required", out error);
    if (eventId.Length > MaxIdLength)
      return Fail($"event_id_must_be_at_most_{MaxIdLength}_chars", out error);
    if (scope is { Length: > MaxIdLength })
      return Fail($"scope_must_be_at_most_{MaxIdLength}_chars", out error);
    if (string.IsNullOrEmpty(type))
      return Fail("event_type_required", out error);
    if (!LocalDestinationRules.IsEventType(type))
      return Fail($"event_type_invalid_use_lowercase_dot_words_up_to_{NotificationLimits.EventType}", out error);
    if (key is { Length: > NotificationLimits.DedupKey })
      return Fail("dedup_key_too_long_max_255", out error);
    var title = NotificationText.OneLine(input.Title, NotificationLimits.Title);
    if (title.Length == 0)
      return Fail("title_required", out error);
    var body = NotificationText.Truncate(input.Text, NotificationLimits.Text);
    // Facts with null or blank names are skipped before Take(10), so blank entries do not use up
    // the ten slots.
    var facts = (input.Facts ?? []).Where(f => f is not null && !string.IsNullOrWhiteSpace(f.Name)).Take(NotificationLimits.Facts)
      .Select(f => new FactLine(NotificationText.OneLine(f.Name, NotificationLimits.FactName), NotificationText.Truncate(f.Value, NotificationLimits.FactValue)))
      .ToList();
    // A missing or default timestamp falls back to arrival time; an offset timestamp is converted
    // to UTC.
    var occurred = input.OccurredUtc is { } o && o != default ? o.ToUniversalTime() : now;
    // Timestamps more than five minutes ahead are replaced with now; past timestamps are kept as
    // given.
    if (occurred > now + MaxClockSkew)
      occurred = now;
    item = new NotificationItem(
      EventId: eventId,
      App: appKey,
      Tenant: LocalTenant,
      Scope: scope,
      EventType: type,
      Severity: NotificationLevels.Parse(input.Severity),
      Title: title,
      Text: body.Length == 0 ? null : body,
      Url: NotificationText.SafeLink(input.Url),
      Facts: facts,
      OccurredUtc: occurred,
      DedupKey: key is null ? null : ScopeDedupKey(appKey, LocalTenant, key),
      Resolved: input.Resolved);
    error = "";
    return true;
  }

  /// <summary>Scopes a dedup key by app and tenant; keys over 255 chars
  /// are folded into a prefix plus a hash suffix.</summary>
  public static string ScopeDedupKey(string appKey, string tenant, string key)
  {
    // Escaped app and tenant cannot contain '/', so the first two slashes always mark the segment
    // boundaries.
    var raw = Esc(appKey) + "/" + Esc(tenant) + "/" + key;
    if (raw.Length <= NotificationLimits.DedupKey)
      return raw;
    var suffix = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    // 255 minus 1 for "~" minus 16 hex chars leaves 238 characters of the raw key.
    var cut = NotificationLimits.DedupKey - "~".Length - suffix.Length;
    // Stepping back one avoids cutting between a surrogate pair, leaving the result at 254
    // characters in that case.
    if (char.IsHighSurrogate(raw[cut - 1]))
      cut--;
    return raw[..cut] + "~" + suffix;
  }

  // Segment escaping: a segment cannot then fake a boundary.
  internal static string Esc(string s) => s.Replace("~", "~~").Replace("/", "~s");

  static bool Fail(string code, out string error)
  { error = code; return false; }
}
