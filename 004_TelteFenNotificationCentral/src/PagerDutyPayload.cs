using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Builds PagerDuty Events API v2 bodies. One body per distinct dedup_key: items that
/// share a key collapse to the latest one by OccurredUtc. No I/O, no clock.
/// </summary>
public static class PagerDutyPayload
{
    /// <summary>Maximum length used for payload.summary.</summary>
    public const int SummaryMax = 1024;

    /// <summary>One (dedup key, body) pair per distinct key, ordered by occurrence.</summary>
    public static IReadOnlyList<(string Key, string Body)> Build(IReadOnlyList<NotificationItem> items, string routingKey, string sourceName)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Keys compare ordinally, so keys differing only in case stay separate events; each group
        // keeps its latest item, and groups are then ordered by that item's time.
        return items.GroupBy(static b => b.EffectiveDedupKey, StringComparer.Ordinal)
            .Select(static b => b.OrderBy(static b => b.OccurredUtc).Last())
            .OrderBy(static b => b.OccurredUtc)
            .Select(b => (b.EffectiveDedupKey, Body(b, routingKey, sourceName)))
            .ToList();
    }

    /// <summary>
    /// One Events API v2 body. Open items give a trigger with payload and custom details
    /// (text when set, up to 10 named facts, tenant); resolved items give a bare resolve.
    /// A safe Url adds client_url and a links[] entry.
    /// </summary>
    public static string Body(NotificationItem item, string routingKey, string sourceName)
    {
        ArgumentNullException.ThrowIfNull(item);
        var root = new JsonObject
        {
            ["routing_key"] = routingKey,
            ["event_action"] = item.Resolved ? "resolve" : "trigger",
            ["dedup_key"] = item.EffectiveDedupKey,
        };
        // A resolve carries only routing_key, event_action and dedup_key; text, facts, URL and
        // tenant of a resolved item are not sent.
        if (!item.Resolved)
        {
            var custom = new JsonObject();
            if (!string.IsNullOrWhiteSpace(item.Text))
            {
                custom["text"] = NotificationText.Truncate(item.Text, NotificationLimits.Text);
            }
            // Null facts and blank names are skipped before the limit of 10 is applied, so skipped
            // entries do not use up slots.
            foreach (var fact in (item.Facts ?? Array.Empty<FactLine>()).Where(static f => f != null && !string.IsNullOrWhiteSpace(f.Name)).Take(NotificationLimits.Facts))
            {
                // Names are flattened and cut to 50 characters, so two facts whose names match
                // after that overwrite each other, and the last one wins.
                custom[NotificationText.OneLine(fact.Name, NotificationLimits.FactName)] = NotificationText.Truncate(fact.Value, NotificationLimits.FactValue);
            }

            // Written after the facts, so a fact named "tenant" is replaced by the item's tenant.
            custom["tenant"] = item.Tenant;
            var payload = new JsonObject
            {
                ["summary"] = NotificationText.OneLine(string.IsNullOrWhiteSpace(item.Title) ? item.EventType : item.Title, SummaryMax),
                ["source"] = NotificationText.OneLine(item.Scope ?? item.Tenant, 255),
                ["severity"] = Severity(item.Level),
                ["timestamp"] = item.OccurredUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
                ["class"] = NotificationText.OneLine(sourceName ?? item.App, 255),
                ["group"] = item.EventType,
                ["custom_details"] = custom,
            };
            if (item.Scope != null)
            {
                payload["component"] = NotificationText.OneLine(item.Scope, 255);
            }

            root["payload"] = payload;
            root["client"] = NotificationText.OneLine(sourceName ?? "NotificationCentral", 255);
            // Links are added only when SafeLink returns a value; otherwise the trigger goes out
            // with neither client_url nor links.
            var link = NotificationText.SafeLink(item.Url);
            if (link != null)
            {
                root["client_url"] = link;
                root["links"] = new JsonArray(new JsonObject { ["href"] = link, ["text"] = "Context" });
            }
        }

        // Serializes with the options defined on SlackPayload, so both payload builders share one
        // JSON output setting.
        return root.ToJsonString(SlackPayload.JsonOptions);
    }

    /// <summary>Maps the level to PagerDuty's severity vocabulary (Success -> info).</summary>
    public static string Severity(NotificationLevel level) => level switch
    {
        NotificationLevel.Warning => "warning",
        NotificationLevel.Error => "error",
        _ => "info",
    };
}
