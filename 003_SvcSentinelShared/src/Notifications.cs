using Microsoft.Extensions.Configuration;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// The supported notification kinds. One destination has one kind —
    /// for two Slack channels, add two destinations.
    /// </summary>
    public static class NotificationKinds
    {
        /// <summary>
        /// These strings are the stored kind values and are matched ordinally. Renaming one breaks
        /// destinations that are already stored.
        /// </summary>
        public const string Slack = "Slack";
        public const string Teams = "Teams";
        public const string Discord = "Discord";
        public const string GoogleChat = "GoogleChat";
        public const string Webhook = "Webhook";
        public const string PagerDuty = "PagerDuty";

        public static IReadOnlyList<string> All { get; } =
            new[] { Slack, Teams, Discord, GoogleChat, Webhook, PagerDuty };

        /// <summary>
        /// Null is mapped to an empty string, which is never a known kind, so null returns false.
        /// </summary>
        public static bool IsKnown(string? kind) => All.Contains(kind ?? string.Empty, StringComparer.Ordinal);
        #region Display Helpers
        /// <summary>Display name of a kind.</summary>
        public static string DisplayName(string? kind) => (kind) switch
        {
            Slack => "Slack",
            Teams => "Microsoft Teams",
            Discord => "Discord",
            GoogleChat => "Google Chat",
            Webhook => "Webhook (HTTPS)",
            PagerDuty => "PagerDuty",
            _ => kind ?? string.Empty
        };

        /// <summary>Example line shown under the target box — documentation of expected input.</summary>
        public static string TargetHint(string? kind) => kind switch
        {
            Slack => "Slack incoming webhook URL: https://hooks.slack.com/services/...",
            Teams => "Teams Workflows URL (workflow \"When a Teams webhook request is received\"): https://...logic.azure.com/... or https://...api.powerplatform.com/...",
            Discord => "Discord channel webhook URL: https://discord.com/api/webhooks/...",
            GoogleChat => "Google Chat space webhook URL: https://chat.googleapis.com/v1/spaces/...",
            Webhook => "Your HTTPS endpoint. Each post is signed (header NotificationCentral-Signature) with a secret shown after you add it.",
            PagerDuty => "The 32-character integration key of a PagerDuty service (Events API v2).",
            _ => string.Empty
        };

        /// <summary>Label of the single input box for a kind (PagerDuty has no URL).</summary>
        public static string TargetCaption(string? kind) => kind == PagerDuty ? "Integration key" : "Webhook URL";
        #endregion
    }

    /// <summary>
    /// Severity names, taken from AlertSeverity.
    /// </summary>
    public static class NotificationSeverities
    {
        /// <summary>
        /// Mirrors the AlertSeverity member names exactly, so renaming an enum member changes the
        /// valid severity strings.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = Enum.GetNames(typeof(AlertSeverity));

        /// <summary>
        /// Case-sensitive: "info" is not accepted where "Info" is.
        /// </summary>
        public static bool IsKnown(string? severity) => All.Contains(severity ?? string.Empty, StringComparer.Ordinal);
    }

    /// <summary>
    /// A destination as read back for display and diagnostics.
    /// </summary>
    public sealed class NotificationDestination
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        /// <summary>The target with credentials masked — never the stored target.</summary>
        public string TargetHint { get; set; } = string.Empty;
        public string Scope { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string? DisabledReason { get; set; }
        public List<string> EventTypes { get; set; } = new();
        /// <summary>
        /// Must be one of the NotificationSeverities names.
        /// </summary>
        public string MinSeverity { get; set; } = "Info";
        public int ConsecutiveFailures { get; set; }
        public DateTimeOffset? LastSuccessUtc { get; set; }
        public DateTimeOffset? LastFailureUtc { get; set; }
        public string? LastError { get; set; }
        public DateTimeOffset CreatedUtc { get; set; }
        public string? CreatedBy { get; set; }
    }
}
