using System.Collections.Generic;

namespace TelteFen.NotificationCentral;

/// <summary>
/// The notification relay connects to user-chosen destination URLs (webhooks and chat
/// services). These are the per-provider host allow-lists and the private-address rule
/// that decide which destinations the relay may reach.
/// </summary>
public sealed class DestinationHostRules
{
    /// <summary>
    /// Used as the whole Events API endpoint, not a host, because PagerDuty has one fixed URL.
    /// </summary>
    public const string DefaultPagerDutyEventsUrl = "https://events.pagerduty.com/v2/enqueue";

    public const string DefaultGoogleChatHost = "chat.googleapis.com";

    // ---- per-provider host allow-lists: an exact host, or — for Teams — any subdomain --------

    public static IReadOnlyList<string> DefaultTeamsHostSuffixes { get; } =
        ["webhook.office.com", ".webhook.office.com"];

    public static IReadOnlyList<string> DefaultSlackHosts { get; } = ["hooks.slack.com"];

    /// <summary>
    /// Exact host names only; subdomains of these are not matched unless listed here.
    /// </summary>
    public static IReadOnlyList<string> DefaultDiscordHosts { get; } =
    [
        "discord.com",
        "ptb.discord.com",
        "canary.discord.com",
        "discordapp.com",
    ];

    /// <summary>The allow-list every relay deployment must start from.</summary>
    public static DestinationHostRules Default { get; } = new();

    /// <summary>
    /// The bare host is listed beside the dotted suffix so that the apex name matches as well as
    /// any subdomain of it.
    /// </summary>
    public IReadOnlyList<string> TeamsHostSuffixes { get; init; } = DefaultTeamsHostSuffixes;

    public IReadOnlyList<string> SlackHosts { get; init; } = DefaultSlackHosts;

    public IReadOnlyList<string> DiscordHosts { get; init; } = DefaultDiscordHosts;

    /// <summary>
    /// PagerDuty has no separate self-hosted endpoint — its Events API URL is fixed.
    /// </summary>
    public string PagerDutyEventsUrl { get; init; } = DefaultPagerDutyEventsUrl;

    /// <summary>
    /// A fresh one-item list, unlike the other lists, which share the static default instance.
    /// </summary>
    public IReadOnlyList<string> GoogleChatHosts { get; init; } = [DefaultGoogleChatHost];

    /// <summary>
    /// Whether a destination may name a private / loopback / link-local address.
    /// Default <c>false</c>.
    /// </summary>
    public bool AllowLocalNetworkWebhooks { get; init; }

    /// <param name="allow">
    /// Whether the returned rules let a destination name a private-network address.
    /// All other lists are copied unchanged.
    /// </param>
    public DestinationHostRules WithLocalNetworkWebhooks(bool allow) =>
        new()
        {
            TeamsHostSuffixes = TeamsHostSuffixes,
            SlackHosts = SlackHosts,
            DiscordHosts = DiscordHosts,
            PagerDutyEventsUrl = PagerDutyEventsUrl,
            GoogleChatHosts = GoogleChatHosts,
            AllowLocalNetworkWebhooks = allow,
        };
}
