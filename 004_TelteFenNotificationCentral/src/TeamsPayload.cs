using System.Text.Json.Nodes;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Builds the Teams Adaptive Card payload: the card's title, text, facts and lines as an Adaptive Card,
/// wrapped in the message envelope an Incoming Webhook accepts.
/// </summary>
public static class TeamsPayload
{
    /// <summary>
    /// The Adaptive Card schema version the payload declares.
    /// </summary>
    public const string CardVersion = "1.4";

    /// <summary>
    /// The card as an Adaptive Card in an Incoming Webhook message envelope, serialized to JSON.
    /// </summary>
    public static string Build(NotificationCard card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // Teams receives the title cut at 200 characters, not the 150 used for Slack.
        var body = new JsonArray(new JsonObject { ["type"] = "TextBlock", ["text"] = CleanLinkLabel(NotificationText.OneLine(card.Title, NotificationLimits.Title)), ["style"] = "heading", ["weight"] = "bolder", ["wrap"] = true, ["color"] = TeamsColor(card.Level) });

        if (!string.IsNullOrWhiteSpace(card.Text))
        {
            // The body text is sent without a length limit, unlike the Slack section.
            body.Add(new JsonObject { ["type"] = "TextBlock", ["text"] = CleanLinkLabel(card.Text), ["wrap"] = true });
        }

        if (card.Facts.Count > 0)
        {
            var facts = new JsonArray();
            // The same ten-fact cap as Slack, keeping both outputs consistent.
            foreach (var fact in card.Facts.Take(NotificationLimits.Facts))
            {
                facts.Add(new JsonObject { ["title"] = CleanLinkLabel(fact.Name), ["value"] = CleanLinkLabel(fact.Value) });
            }

            body.Add(new JsonObject { ["type"] = "FactSet", ["facts"] = facts });
        }

        if (card.Lines.Count > 0)
        {
            // Every line becomes its own TextBlock; Teams output has no length budget, so no lines
            // are added to the "more" count here.
            foreach (var line in card.Lines)
            {
                // A markdown link is [label](target): square brackets in the label would close it early.
                var label = CleanLinkLabel(line.Text);
                // Parentheses were substituted for square brackets in the label; the target has
                // ")" encoded so it cannot close the link early.
                var text = line.Url != null ? NotificationText.Marker(line.Level) + " [" + LinkLabel(label) + "](" + SafeUrl(line.Url) + ")" : NotificationText.Marker(line.Level) + " " + label;
                body.Add(new JsonObject { ["type"] = "TextBlock", ["text"] = text, ["wrap"] = true, ["size"] = "small" });
            }
        }

        if (card.MoreCount > 0)
        {
            body.Add(new JsonObject { ["type"] = "TextBlock", ["text"] = "..." + card.MoreCount + " more", ["isSubtle"] = true, ["wrap"] = true });
        }

        body.Add(new JsonObject { ["type"] = "TextBlock", ["text"] = CleanLinkLabel(CardBuilder.Footer(card)), ["isSubtle"] = true, ["size"] = "small", ["wrap"] = true });

        var content = new JsonObject
        {
            ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
            ["type"] = "AdaptiveCard",
            ["version"] = CardVersion,
            ["msteams"] = new JsonObject { ["width"] = "Full" },
            ["body"] = body
        };

        if (card.Url != null)
        {
            // Actions sit on the card itself, not in the body, so the button shows below all
            // TextBlocks.
            content["actions"] = new JsonArray(new JsonObject { ["type"] = "Action.OpenUrl", ["title"] = "Open", ["url"] = card.Url });
        }

        var attachments = new JsonArray(new JsonObject { ["contentType"] = "application/vnd.microsoft.card.adaptive", ["contentUrl"] = null, ["content"] = content });

        // Reuses the Slack serializer options so non-ASCII text is written unescaped in both
        // payloads.
        return new JsonObject { ["type"] = "message", ["attachments"] = attachments }.ToJsonString(SlackPayload.JsonOptions);
    }

    /// <summary>Maps a level onto the named colours an Adaptive Card TextBlock accepts.</summary>
    private static string TeamsColor(NotificationLevel level)
    {
        return level switch
        {
            NotificationLevel.Error => "Attention",
            NotificationLevel.Warning => "Warning",
            NotificationLevel.Success => "Good",
            _ => "Accent"
        };
    }

    private static string CleanLinkLabel(string text)
    {
        // Null or empty gives an empty string, so the fact title and value never become JSON null.
        return string.IsNullOrEmpty(text) ? string.Empty : text.Replace('[', '(').Replace(']', ')');
    }

    private static string LinkLabel(string label)
    {
        return label;
    }

    /// <summary>Escapes the characters that would break a markdown link target.</summary>
    private static string SafeUrl(string url)
    {
        // Only space and closing parenthesis are encoded; other characters, such as the ampersands
        // between query parameters, pass through unchanged.
        return url.Replace(" ", "%20").Replace(")", "%29");
    }
}
