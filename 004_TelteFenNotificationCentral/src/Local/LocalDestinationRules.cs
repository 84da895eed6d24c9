/*
 * Validates and normalizes the fields a caller supplies for a local notification destination. The
 * name, scope, event-type and severity checks write a normalized or default value and return false
 * with a snake_case error code on rejection, leaving error as "" on success. TryKind instead
 * reports recognition through its return value and local support through supportedLocally. The
 * checks share only the constants and the event-type pattern, so they can run in any order.
 */
using System.Text.RegularExpressions;

namespace TelteFen.NotificationCentral.Local;

/// <summary>Constraints on the local install's destinations.</summary>
public static partial class LocalDestinationRules
{
  public const int MaxDestinations = 20;
  public const int MaxEventTypes = 20;
  public const int MaxName = 100;
  public const int MaxScope = 100;
  public const int MaxCreatedBy = 200;
  public const string NotSupportedLocallyError = "kind_not_supported_locally";

  /// <summary>The match-all filter.</summary>
  public static IReadOnlyList<string> AllEventTypes { get; } = [NotificationEvents.All];

  /// <summary>Lowercase words joined by '.', '_' or '-'.</summary>
  [GeneratedRegex(@"^[a-z0-9]+(?:[._-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
  public static partial Regex EventTypePattern();

  /// <summary>
  /// An empty value, or one longer than NotificationLimits.EventType, fails before the regex runs;
  /// "order.created" matches, but "Order.Created" and "a..b" do not.
  /// </summary>
  public static bool IsEventType(string? value)
    => value is { Length: > 0 and <= NotificationLimits.EventType } && EventTypePattern().IsMatch(value);

  public static bool TryName(string? value, out string name, out string error)
  {
    // int.MaxValue leaves all length limiting to the MaxName check below.
    name = NotificationText.OneLine(value, int.MaxValue);
    error = "";
    if (name.Length == 0)
    {
      error = "destination_name_required";
      return false;
    }
    if (name.Length > MaxName)
    {
      error = $"destination_name_too_long_max_{MaxName}";
      return false;
    }
    return true;
  }

  public static bool TryScope(string? value, out string? scope, out string error)
  {
    // Blank input becomes null, and the length check applies to the trimmed text, so "  abc  "
    // counts as 3.
    scope = string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
    error = "";
    if (scope is { Length: > MaxScope })
    {
      error = $"scope_too_long_max_{MaxScope}";
      return false;
    }
    return true;
  }

  /// <summary>A filter is a list of event types, prefix patterns or
  /// <c>"*"</c> for all. Null means all; an empty list is refused.</summary>
  public static bool TryEventTypes(IReadOnlyList<string>? values, out IReadOnlyList<string> types, out string error)
  {
    error = "";
    // types starts as the match-all list, so it holds that list on every false return as well as
    // for null input.
    types = AllEventTypes;
    if (values is null)
      return true;
    if (values.Count == 0)
    {
      error = "event_types_must_not_be_empty";
      return false;
    }
    if (values.Count > MaxEventTypes)
    {
      error = $"event_types_max_{MaxEventTypes}";
      return false;
    }
    var normalized = new List<string>();
    foreach (var raw in values)
    {
      var value = raw?.Trim() ?? "";
      // A trimmed entry passes if it equals NotificationEvents.All, is an event type, or ends with
      // PrefixSuffix and is an event type once its last two characters are removed.
      if (value != NotificationEvents.All && !IsEventType(value)
        && !(value.EndsWith(NotificationEvents.PrefixSuffix, StringComparison.Ordinal)
          && IsEventType(value[..^2])))
      {
        error = "event_types_must_be_all_event_prefix_pattern_or_known_types";
        return false;
      }
      // Duplicates after trimming are dropped and first-seen order is kept, so ["a", " a "] yields
      // ["a"].
      if (!normalized.Contains(value))
        normalized.Add(value);
    }
    types = normalized;
    return true;
  }

  /// <summary>Optional minimum-severity floor filter.</summary>
  public static bool TryMinSeverity(string? value, out NotificationLevel level, out string error)
  {
    error = "";
    level = NotificationLevel.Info;
    // Null is accepted and yields Info; a rejected value's error lists every level name joined by
    // '|'.
    if (value is null)
      return true;
    if (NotificationLevels.TryParseExact(value, out level))
      return true;
    error = "min_severity_must_be_one_of_"
      + string.Join("|", Enum.GetNames<NotificationLevel>());
    return false;
  }

  /// <summary>PascalCase names of every kind that can exist locally.</summary>
  public static string SupportedKindNames { get; } = string.Join("|",
    Enum.GetValues<DestinationKind>().Where(DestinationKinds.IsSupportedLocally).Select(k => k.ToString()));

  /// <summary>Parses a kind name and reports whether that kind is
  /// supported locally.</summary>
  public static bool TryKind(string? value, out DestinationKind kind, out bool supportedLocally)
  {
    supportedLocally = false;
    kind = DestinationKind.Slack;
    // A trimmed, case-insensitive "Ntfy" returns true with kind still Slack and supportedLocally
    // false, so callers must check supportedLocally before using kind.
    if (string.Equals(value?.Trim(), "Ntfy", StringComparison.OrdinalIgnoreCase))
      return true; // recognized, but not supported locally
    if (!DestinationKinds.TryParse(value, out kind))
      return false;
    supportedLocally = DestinationKinds.IsSupportedLocally(kind);
    return true;
  }
}
