using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Builds Google Chat webhook card messages. Pure: no HTTP, no config, no clock.
/// Every host-authored text is HTML-escaped before it reaches the card.
/// </summary>
public static class GoogleChatPayload
{
    /// <summary>
    /// Length cap for the rendered card lines; lines that do not fit are counted into
    /// the "+N more" paragraph.
    /// </summary>
    private const int Cap = 4000;

    /// <summary>
    /// One native Chat card string: text, up to 10 facts, the card lines, a "+N more"
    /// paragraph for everything unrendered, an optional link button and a footer.
    /// </summary>
    /// <exception cref="ArgumentNullException">card is null.</exception>
    public static string Build(NotificationCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        var widgets = new JsonArray();
        if (!string.IsNullOrWhiteSpace(card.Text))
        {
            widgets.Add(Paragraph(Html(NotificationText.Truncate(card.Text, NotificationLimits.Text))
                .Replace("\n", "<br>")));
        }
        // Unlike the PagerDuty body, facts here are neither null-filtered nor truncated, and only
        // the first 10 are shown.
        foreach (var fact in card.Facts.Take(NotificationLimits.Facts))
        {
            widgets.Add(new JsonObject
            {
                ["decoratedText"] = new JsonObject
                {
                    ["topLabel"] = Html(fact.Name),
                    ["text"] = Html(fact.Value),
                    ["wrapText"] = true,
                },
            });
        }

        // Starts from the count the card already reports as omitted, then adds the lines cut by
        // Cap below.
        var unrendered = card.MoreCount;
        if (card.Lines.Count > 0)
        {
            var b = new StringBuilder();
            var kept = 0;
            foreach (var line in card.Lines)
            {
                var escaped = Html(line.Text);
                var rendered = line.Url == null
                    ? NotificationText.Marker(line.Level) + " " + escaped
                    : $"{NotificationText.Marker(line.Level)} <a href=\"{Attr(line.Url)}\">{escaped}</a>";
                // The 4 reserves room for the "<br>" separator. The first line that does not fit
                // stops the loop, so later shorter lines are not tried and order is kept. With Cap
                // 4000 and 3990 characters kept, a 7-character line gives 4001 and stops.
                if (b.Length + rendered.Length + 4 > Cap)
                {
                    break; // no silent drop: the remaining lines are counted as unrendered below
                }

                if (b.Length > 0)
                {
                    b.Append("<br>");
                }

                b.Append(rendered);
                kept++;
            }
            // Every line not appended is counted, so 12 lines with 9 kept and MoreCount 3 shows
            // "+6 more".
            unrendered += card.Lines.Count - kept;
            // If even the first line exceeds Cap, no paragraph is added and all lines go into the
            // "+N more" count.
            if (b.Length > 0)
            {
                widgets.Add(Paragraph(b.ToString()));
            }
        }
        if (unrendered > 0)
        {
            widgets.Add(Paragraph($"<i>+{unrendered} more…</i>"));
        }
        // Unlike PagerDuty, the card URL is used as given, with no SafeLink check.
        if (card.Url != null)
        {
            widgets.Add(new JsonObject
            {
                ["buttonList"] = new JsonObject
                {
                    ["buttons"] = new JsonArray(new JsonObject
                    {
                        ["text"] = "Context",
                        ["onClick"] = new JsonObject { ["openLink"] = new JsonObject { ["url"] = card.Url } },
                    }),
                },
            });
        }

        // The footer is always the last widget, so it follows the more-count and link button.
        widgets.Add(Paragraph($"<font color=\"{Color(card.Level)}\">{NotificationText.Marker(card.Level)}</font> <font color=\"#5f6368\">{Html(CardBuilder.Footer(card))}</font>"));

        var root = new JsonObject
        {
            ["cardsV2"] = new JsonArray(new JsonObject
            {
                ["cardId"] = "notification",
                ["card"] = new JsonObject
                {
                    ["header"] = new JsonObject
                    {
                        ["title"] = NotificationText.OneLine(card.Title, NotificationLimits.Title),
                        ["subtitle"] = card.Source == null ? card.Level.ToString() : $"{card.Source} · {card.Level}",
                    },
                    ["sections"] = new JsonArray(new JsonObject { ["widgets"] = widgets }),
                },
            }),
        };
        return root.ToJsonString(SlackPayload.JsonOptions);
    }

    private static JsonObject Paragraph(string html) =>
        new JsonObject
        {
            ["textParagraph"] = new JsonObject { ["text"] = html },
        };

    private static string Color(NotificationLevel level) => level switch
    {
        NotificationLevel.Error => "#d93025",
        NotificationLevel.Warning => "#f9ab00",
        NotificationLevel.Success => "#1e8e3e",
        _ => "#5f6368",
    };

    /// <summary>
    /// Escapes the host-authored literal '&amp;' '&lt;' '&gt;' and '"' so text containing
    /// markup-looking characters can't inject a tag. '&amp;' goes first so the entities
    /// just produced are not escaped again.
    /// </summary>
    public static string Html(string? text) =>
        (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>Attribute value only (href).</summary>
    private static string Attr(string value) => Html(value);
}
