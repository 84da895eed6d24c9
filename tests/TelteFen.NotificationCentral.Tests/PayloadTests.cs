/*
 * Builds one error notification into every outgoing payload format and checks that each body keeps
 * the title and the fact. The chat formats are rendered from a shared card made by CardBuilder,
 * while the webhook and paging payloads take the items directly. The signature helpers are then
 * checked on the webhook body: a header verifies only for the exact signed bytes within a time
 * window, so one minute later passes and six minutes later fails. Two formatting edge cases close
 * the test.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace TelteFen.NotificationCentral.Tests;

public class PayloadTests
{
    [Fact]
    public void Each_kind_carries_the_title_and_facts_and_a_signed_body_verifies_only_unchanged_and_in_time()
    {
        NotificationItem[] items =
        [
            new("e1", "", "tenant", "PC-1", "svcsentinel.service.restart_failed", NotificationLevel.Error, "Spooler did not start",
                "Tried 3 times.", "", [new FactLine("Host", "srv-07")], DateTimeOffset.UtcNow)
        ];
        // One card serves all the chat formats, so a loss in one body points to that format's
        // renderer.
        NotificationCard card = CardBuilder.Build(items, null);
        string webhook = WebhookPayload.Build(items, "1", false, null);
        // The paging builder returns one payload per item; Single takes the only one.
        foreach (string body in new[] { SlackPayload.Build(card), TeamsPayload.Build(card), DiscordPayload.Build(card), GoogleChatPayload.Build(card),
                     webhook, PagerDutyPayload.Build(items, "routing-key", null!).Single().Body })
        {
            Assert.Contains("Spooler did not start", body);
            Assert.Contains("Host", body);
            Assert.Contains("srv-07", body);
        }

        string secret = NotificationSignature.NewSecret();
        byte[] signed = Encoding.UTF8.GetBytes(webhook);
        DateTimeOffset at = DateTimeOffset.UtcNow;
        string header = NotificationSignature.Create(secret, at, signed);
        Assert.True(NotificationSignature.Verify(secret, header, signed, at.AddMinutes(1)));
        // Changing one fact value in the signed bytes makes verification fail even at the signing
        // time.
        Assert.False(NotificationSignature.Verify(secret, header, Encoding.UTF8.GetBytes(webhook.Replace("srv-07", "srv-08")), at));
        Assert.False(NotificationSignature.Verify(secret, header, signed, at.AddMinutes(6)));

        // A link's query keeps the ampersands between its parameters in the Teams card.
        NotificationItem linked = items[0] with { Url = "https://ops.example.test/run?id=7&tab=log" };
        // The second item differs from the first only in its event id.
        string teams = TeamsPayload.Build(CardBuilder.Build([linked, linked with { EventId = "e2" }], null));
        // The ampersands in the link are kept as they are rather than escaped.
        Assert.Contains("(https://ops.example.test/run?id=7&tab=log)", teams);

        // Discord's shared budget runs out among the facts: no field is left without a name or a value.
        FactLine[] facts = [.. Enumerable.Range(1, 10).Select(n => new FactLine("Fact " + n, new string('v', 500)))];
        // Each pass shortens the text by one character, moving the point where the shared budget
        // runs out through the facts; 510 passes span more than one fact's 500-character value
        // plus its name.
        for (int cut = 0; cut < 510; cut++)
        {
            NotificationItem item = items[0] with { Text = new string('t', 2000 - cut), Facts = facts };
            JsonElement fields = JsonDocument.Parse(DiscordPayload.Build(CardBuilder.Build([item], null))).RootElement.GetProperty("embeds")[0].GetProperty("fields");
            // Wherever the cut falls, no field may end with an empty name or an empty value.
            Assert.All(fields.EnumerateArray(), f => Assert.False(f.GetProperty("name").GetString() == "" || f.GetProperty("value").GetString() == ""));
        }
    }
}
