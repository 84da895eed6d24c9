using System.Globalization;
using System.Text;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Discord webhook payload: a single embed kept within a combined 6000-character
/// budget across footer, title, description and fields, sent as a raw
/// `POST application/json`. Embed title is clamped at 256, the description at
/// 4096 and field values at 1024 characters, with at most 25 fields. The body
/// is built with <see cref="System.Text.Json.Nodes.JsonObject"/> and serialized
/// through <c>ToJsonString</c> — never string-concatenated into JSON.
/// </summary>
public static class DiscordPayload
{
    private const int TitleMax = 256;
    private const int DescriptionMax = 4096;
    private const int FieldNameMax = 256;
    private const int FieldValueMax = 1024;
    private const int TotalSectionMax = 6000;

    /// <summary>The request body: <c>{"embeds":[{"title","color",
    /// "footer":{"text"},"url"?,"timestamp"?,"description"?,
    /// "fields"?:[{"name","value","inline"}]}],"allowed_mentions":{"parse":[]}}</c>;
    /// <c>fields</c> is only present when the card has facts.</summary>
    public static string Build(NotificationCard card)
    {
        ArgumentNullException.ThrowIfNull(card);

        // One shared counter covers footer, title, description and fields in that order, so
        // earlier sections take priority and later ones get whatever remains.
        var budget = TotalSectionMax;
        var footerText = Take(CardBuilder.Footer(card), 2048, ref budget);
        // Defang runs before clamping, and the clamp happens twice: once as a one-line title, and
        // again against the remaining budget.
        var title = Take(NotificationText.OneLine(Defang(card.Title), TitleMax), TitleMax, ref budget);

        var embed = new System.Text.Json.Nodes.JsonObject
        {
            ["title"] = title,
            ["color"] = Color(card.Level),
            ["footer"] = new System.Text.Json.Nodes.JsonObject { ["text"] = footerText },
        };
        if (card.Url is { } url)
        {
            embed["url"] = url;
        }
        if (card.OccurredUtc is { } when)
        {
            embed["timestamp"] = when.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
        }

        var description = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(card.Text))
        {
            description.Append(Defang(card.Text!));
        }
        foreach (var line in card.Lines)
        {
            var text = Defang(line.Text);
            var entry = line.Url is not null
                ? $"{NotificationText.Marker(line.Level)} [{text}]({Escape(line.Url)})"
                : $"{NotificationText.Marker(line.Level)} {text}";
            // The +1 covers the newline separator. Lines that would overflow 4096 stop the loop,
            // so later lines are dropped entirely and never cut partway.
            if (description.Length + entry.Length + 1 > DescriptionMax)
            {
                break;
            }
            if (description.Length > 0)
            {
                description.Append('\n');
            }
            description.Append(entry);
        }
        if (card.MoreCount > 0)
        {
            var more = $"… +{card.MoreCount} more";
            // The +2 covers the blank-line separator. The "more" note is dropped if it does not
            // fit, with no truncation.
            if (description.Length + more.Length + 2 <= DescriptionMax)
            {
                description.Append("\n\n").Append(more);
            }
        }
        if (description.Length > 0)
        {
            // Here Take can still shorten the description below what the loop allowed if the
            // footer and title have already used the budget.
            embed["description"] = Take(description.ToString(), DescriptionMax, ref budget);
        }

        if (card.Facts.Count > 0)
        {
            var fields = new System.Text.Json.Nodes.JsonArray();
            foreach (var fact in card.Facts.Take(25))
            {
                // A field needs at least one character of name and one of value, so no field is
                // added below two characters of budget and the name leaves one for the value.
                if (budget < 2)
                {
                    break;
                }
                fields.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["name"] = Take(NotificationText.OneLine(Defang(fact.Name), FieldNameMax), Math.Min(FieldNameMax, budget - 1), ref budget),
                    ["value"] = Take(string.IsNullOrWhiteSpace(fact.Value) ? "—" : Defang(fact.Value!), FieldValueMax, ref budget),
                    ["inline"] = true,
                });
            }
            embed["fields"] = fields;
        }

        var root = new System.Text.Json.Nodes.JsonObject
        {
            ["embeds"] = new System.Text.Json.Nodes.JsonArray { embed },
            ["allowed_mentions"] = new System.Text.Json.Nodes.JsonObject
            {
                ["parse"] = new System.Text.Json.Nodes.JsonArray(),
            },
        };
        return root.ToJsonString(SlackPayload.JsonOptions);
    }

    private static int Color(NotificationLevel level) => level switch
    {
        NotificationLevel.Error => 0xD13438,
        NotificationLevel.Warning => 0xF7A600,
        NotificationLevel.Success => 0x2EA043,
        _ => 0x5865F2,
    };

    /// <summary>Turns square brackets into parentheses so card text cannot
    /// form Discord markdown links inside the embed.</summary>
    private static string Defang(string text)
        => string.IsNullOrEmpty(text) ? string.Empty : text.Replace('[', '(').Replace(']', ')');

    /// <summary>
    /// Percent-encodes parentheses and spaces so the URL cannot end the markdown link target early.
    /// </summary>
    private static string Escape(string value)
        => value.Replace(")", "%29").Replace("(", "%28").Replace(" ", "%20");

    /// <summary>Clamps to the requested max and decrements the embed budget.</summary>
    private static string Take(string text, int max, ref int budget)
    {
        // A negative budget is treated as zero. Example: max 1024 with 300 budget left keeps 300
        // characters and leaves the budget at 0.
        var take = Math.Min(max, Math.Max(budget, 0));
        var result = NotificationText.Truncate(text, take);
        budget -= result.Length;
        return result;
    }
}
