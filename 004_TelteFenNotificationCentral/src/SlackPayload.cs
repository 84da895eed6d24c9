using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace TelteFen.NotificationCentral;

/// <summary>
/// Builds the Slack Block Kit payload for a notification card: a header, the text, the facts, the
/// diagnostic lines, an open button and a context footer.
/// </summary>
public static class SlackPayload
{
    private const int TitleMax = 150;
    private const int TextMax = 3000;
    private const int FieldMax = 2000;

    /// <summary>
    /// The card as a Block Kit message, serialized to JSON.
    /// </summary>
    public static string Build(NotificationCard card)
    {
        ArgumentNullException.ThrowIfNull(card);

        var blocks = new JsonArray
        {
            new JsonObject { ["type"] = "header", ["text"] = Text(NotificationText.OneLine(card.Title, TitleMax)) }
        };

        if (!string.IsNullOrWhiteSpace(card.Text))
        {
            blocks.Add(new JsonObject { ["type"] = "section", ["text"] = Text(NotificationText.Truncate(card.Text, TextMax)) });
        }

        if (card.Facts.Count > 0)
        {
            var fields = new JsonArray();
            // Only the first ten facts are sent; any beyond that are dropped without adding to the
            // "more" count.
            foreach (var fact in card.Facts.Take(NotificationLimits.Facts))
            {
                // Truncation runs after escaping, so a cut can split an entity such as "&amp;" and
                // the limit applies to the escaped length.
                fields.Add(Field(NotificationText.Truncate("*" + Escape(fact.Name) + ":* " + Escape(fact.Value), FieldMax)));
            }

            blocks.Add(new JsonObject { ["type"] = "section", ["fields"] = fields });
        }

        var more = card.MoreCount;
        if (card.Lines.Count > 0)
        {
            var text = new StringBuilder();
            var shown = 0;
            foreach (var line in card.Lines)
            {
                var body = Escape(line.Text);
                // Inside a link the label is escaped but the URL only has its delimiters
                // percent-encoded; "&" in a URL is left as is.
                var rendered = line.Url != null ? NotificationText.Marker(line.Level) + " <" + SafeUrl(line.Url) + "|" + body + ">" : NotificationText.Marker(line.Level) + " " + body;
                // The +1 reserves room for the newline joining this line to the previous one,
                // keeping the section within TextMax.
                if (text.Length + rendered.Length + 1 > TextMax)
                {
                    // Stops at the first line that does not fit instead of skipping to shorter
                    // ones, so lines keep their order and the unshown ones form a contiguous tail.
                    break;
                }

                if (text.Length > 0)
                {
                    text.Append('\n');
                }

                text.Append(rendered);
                shown++;
            }

            // Lines cut off here are added to whatever MoreCount the card already carried, so the
            // footer reports both.
            more += card.Lines.Count - shown;
            if (text.Length > 0)
            {
                // Sent as mrkdwn so the link markup renders; each line was escaped above.
                blocks.Add(new JsonObject { ["type"] = "section", ["text"] = Field(text.ToString()) });
            }
        }

        if (more > 0)
        {
            blocks.Add(Context("..." + more + " more"));
        }

        if (card.Url != null)
        {
            blocks.Add(new JsonObject
            {
                ["type"] = "actions",
                ["elements"] = new JsonArray
                {
                    new JsonObject { ["type"] = "button", ["text"] = Text("Open"), ["url"] = card.Url }
                }
            });
        }

        // Marker and footer are escaped together since the footer text is interpolated into
        // mrkdwn.
        blocks.Add(Context(Escape(NotificationText.Marker(card.Level) + " " + CardBuilder.Footer(card))));

        return new JsonObject
        {
            // Plain text fallback for notifications, and for anything that cannot render the blocks.
            ["text"] = Escape(NotificationText.OneLine(card.Title, TitleMax)),
            ["blocks"] = blocks,
            ["username"] = false,
            ["icon_emoji"] = false
        }.ToJsonString(JsonOptions);
    }

    /// <summary>A plain text object.</summary>
    private static JsonObject Text(string text)
    {
        // Plain text is not parsed as markup, so the header and button label are not escaped.
        return new JsonObject { ["type"] = "plain_text", ["text"] = text, ["verbatim"] = true };
    }

    private static JsonObject Field(string text)
    {
        return new JsonObject { ["type"] = "mrkdwn", ["text"] = text };
    }

    private static JsonObject Context(string text)
    {
        return new JsonObject
        {
            ["type"] = "context",
            ["elements"] = new JsonArray
            {
                Field(text)
            }
        };
    }

    /// <summary>
    /// Escapes mrkdwn's three special characters. Ampersand first, or the entities just produced would be
    /// escaped again.
    /// </summary>
    public static string Escape(string? text)
    {
        // A null input yields an empty string instead of throwing.
        return (text ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    /// <summary>A pipe or angle bracket inside a link's URL would break the `<url|label>` markup.</summary>
    private static string SafeUrl(string url)
    {
        // Only the three delimiters are encoded; everything else in the URL passes through
        // unchanged.
        return url.Replace("|", "%7C").Replace(">", "%3E").Replace("<", "%3C");
    }

    /// <summary>
    /// Serializer options shared by the chat payloads; non-ASCII text is written unescaped.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
