using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using SvcSentinel.Notifications;
using SvcSentinel.Shared;
using TelteFen.NotificationCentral.Client;
using Xunit;

namespace SvcSentinel.Tests;

public class NotificationsApiTests
{
    /// <summary>The service's notifications API as Program wires it, talking to NotificationCentral at <paramref name="centre"/>.</summary>
    private static async Task<(WebApplication App, HttpClient Http)> StartAsync(string centre, string? token)
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free port; app.Urls reports the bound address once the app
        // has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // The token delegate returns the given token, which is null in the unlicensed case.
        builder.Services.AddNotificationCentralClient(o => { o.BaseUrl = centre; o.LicenseToken = () => token!; });
        builder.Services.AddSingleton(sp => DestinationPresence.For(sp.GetRequiredService<NotificationCentralClient>(), () => "box"));
        builder.Services.AddSingleton(sp => new NotificationsLocalService(sp.GetRequiredService<NotificationCentralClient>(), () => token!, () => true,
            () => "box", sp.GetRequiredService<DestinationPresence>(), new AlertOutboxMonitor()));
        WebApplication app = builder.Build();
        app.MapNotificationsApi();
        await app.StartAsync();
        // The base address must end in "/" so that relative paths such as "status" are appended
        // under the prefix instead of replacing its last segment.
        var http = new HttpClient { BaseAddress = new Uri(app.Urls.First() + NotificationsLocalApi.Prefix + "/") };
        // Requests without this header are refused as local_only, as the bare client below shows.
        http.DefaultRequestHeaders.Add(NotificationsLocalApi.ClientHeader, "test");
        return (app, http);
    }

    /// <summary>
    /// Checks the status before reading the body, so a wrong status fails clearly instead of
    /// surfacing as a JSON read error.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage r, HttpStatusCode expected)
    {
        Assert.Equal(expected, r.StatusCode);
        return await r.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Each_route_works_through_NotificationCentral()
    {
        using var hook = new Hook();
        await using StandIn centre = await StandIn.StartAsync();
        var (app, http) = await StartAsync(centre.Url, "api-token");
        await using var _ = app;

        JsonElement status = await Json(await http.GetAsync("status"), HttpStatusCode.OK);
        Assert.Equal((true, "box"), (status.GetProperty("hasLicense").GetBoolean(), status.GetProperty("computer").GetString()));

        JsonElement webhook = await Json(await http.PostAsJsonAsync("destinations", new { name = "Hook", kind = "Webhook", target = hook.Url, minSeverity = "Warning" }), HttpStatusCode.OK);
        // Kept so it can be compared with what the secret route returns later.
        string secret = webhook.GetProperty("signingSecret").GetString()!;
        string hookId = webhook.GetProperty("destination").GetProperty("id").GetString()!;
        JsonElement slack = await Json(await http.PostAsJsonAsync("destinations", new { name = "Chat", kind = "Slack", target = "http://127.0.0.1:9/slack", thisComputerOnly = true }), HttpStatusCode.OK);
        string slackId = slack.GetProperty("destination").GetProperty("id").GetString()!;
        // thisComputerOnly scopes the destination to the computer name given in StartAsync.
        Assert.Equal("box", slack.GetProperty("destination").GetProperty("scope").GetString());

        Assert.Equal(2, (await Json(await http.GetAsync("destinations"), HttpStatusCode.OK)).GetArrayLength());
        Assert.Equal("Renamed", (await Json(await http.PatchAsJsonAsync($"destinations/{hookId}", new { name = "Renamed" }), HttpStatusCode.OK)).GetProperty("name").GetString());
        Assert.False((await Json(await http.PatchAsJsonAsync($"destinations/{slackId}", new { enabled = false }), HttpStatusCode.OK)).GetProperty("enabled").GetBoolean());

        // A test delivery goes through the centre to the webhook: the body carries "test":true,
        // and the delivery log records it as a test.
        JsonElement test = await Json(await http.PostAsync($"destinations/{hookId}/test", null), HttpStatusCode.OK);
        Assert.Equal(("Sent", 200), (test.GetProperty("outcome").GetString(), test.GetProperty("httpStatus").GetInt32()));
        Assert.Contains("\"test\":true", await hook.NextAsync());
        JsonElement delivery = (await Json(await http.GetAsync($"destinations/{hookId}/deliveries"), HttpStatusCode.OK)).EnumerateArray().Single();
        Assert.True(delivery.GetProperty("isTest").GetBoolean());

        Assert.Equal(secret, (await Json(await http.GetAsync($"destinations/{hookId}/secret"), HttpStatusCode.OK)).GetProperty("signingSecret").GetString());
        // A Slack destination has no signing secret, so this route answers 404 with no_secret.
        Assert.Equal("no_secret", (await Json(await http.GetAsync($"destinations/{slackId}/secret"), HttpStatusCode.NotFound)).GetProperty("code").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"destinations/{hookId}")).StatusCode);
        // Once the destination is deleted, deleting or patching it again answers 404 with
        // not_found.
        Assert.Equal("not_found", (await Json(await http.DeleteAsync($"destinations/{hookId}"), HttpStatusCode.NotFound)).GetProperty("code").GetString());
        Assert.Equal("not_found", (await Json(await http.PatchAsJsonAsync($"destinations/{hookId}", new { name = "x" }), HttpStatusCode.NotFound)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Bad_input_a_missing_licence_header_or_centre_get_their_answers()
    {
        // Nothing listens on this port, so every call that needs the centre fails.
        int down = StandIn.FreePort();
        var (app, http) = await StartAsync($"http://127.0.0.1:{down}", "api-token");
        await using var _ = app;
        (object Body, string Error)[] bad =
        [
            (new { name = " ", kind = "Slack", target = "u" }, "Enter a name for the destination."),
            (new { name = "n", kind = "Fax", target = "u" }, "Pick where to send the alerts (Slack, Teams, ...)."),
            (new { name = "n", kind = "PagerDuty", target = "" }, "Enter the PagerDuty integration key."),
            (new { name = "n", kind = "Slack", target = "u", eventTypes = new[] { "service.exploded" } }, "Unknown alert type: service.exploded."),
            (new { name = "n", kind = "Slack", target = "u", minSeverity = "Fatal" }, "Pick a minimum severity: Info, Success, Warning or Error."),
        ];
        // Each body breaks one rule. All of them get 400 with a specific message even though the
        // centre is down.
        foreach (var (body, error) in bad)
            Assert.Equal(error, (await Json(await http.PostAsJsonAsync("destinations", body), HttpStatusCode.BadRequest)).GetProperty("error").GetString());

        // Listing needs the centre, so an unreachable centre gives 503 unreachable.
        Assert.Equal("unreachable", (await Json(await http.GetAsync("destinations"), HttpStatusCode.ServiceUnavailable)).GetProperty("code").GetString());
        var bare = new HttpClient { BaseAddress = http.BaseAddress };
        // Without the client header the API answers 403 local_only.
        Assert.Equal("local_only", (await Json(await bare.GetAsync("status"), HttpStatusCode.Forbidden)).GetProperty("code").GetString());

        var (unlicensed, http2) = await StartAsync($"http://127.0.0.1:{down}", null);
        await using var __ = unlicensed;
        // With no token, the answer is not_licensed rather than unreachable, even though the
        // centre is also down.
        Assert.Equal("not_licensed", (await Json(await http2.GetAsync("destinations"), HttpStatusCode.Forbidden)).GetProperty("code").GetString());
    }

    [Fact]
    public void Friendly_maps_centre_failures_to_local_answers()
    {
        // Keeps the status and error code and ignores the message.
        static (int, string) F(int status, string error, string? detail = null)
        {
            var (code, err, _) = NotificationsLocalService.Friendly(new NotificationCentralException(status, error, detail));
            return (code, err);
        }

        // Mapping: a client that is not configured and a 401 both become 403 not_licensed, and
        // status 0 with "network" becomes 503 unreachable. A 409 keeps its own code, and an
        // unexpected 302 becomes 502 while keeping the error text.
        Assert.Equal((403, "not_licensed"), F(0, NotificationCentralException.NotConfigured));
        Assert.Equal((403, "not_licensed"), F(401, "unauthorized"));
        Assert.Equal((503, "unreachable"), F(0, "network"));
        Assert.Equal((409, "too_many_destinations"), F(409, "too_many_destinations"));
        Assert.Equal((502, "odd"), F(302, "odd"));
        // invalid_url shows the detail to the user. A 500 names the error code but leaves out the
        // detail ("x" does not appear).
        Assert.Equal("That address was not accepted: bad host", NotificationsLocalService.Friendly(new NotificationCentralException(400, "invalid_url", "bad host")).Message);
        Assert.Equal("NotificationCentral had a problem (boom). Try again later.", NotificationsLocalService.Friendly(new NotificationCentralException(500, "boom", "x")).Message);
    }

    [Fact]
    public void TryEventTypes_takes_all_or_known_names_in_order()
    {
        // Null and the full list both become ["*"]. Names are trimmed, and blanks and repeats are
        // dropped in first-seen order. Matching is case-sensitive, so "App.Relaunched" is
        // rejected.
        Assert.True(NotificationsLocalService.TryEventTypes(null, out var types, out _));
        Assert.Equal(["*"], types);
        Assert.True(NotificationsLocalService.TryEventTypes(AlertEventTypes.All, out types, out _));
        Assert.Equal(["*"], types);
        Assert.True(NotificationsLocalService.TryEventTypes([" app.relaunched", "license.invalid", "app.relaunched", ""], out types, out _));
        Assert.Equal(["app.relaunched", "license.invalid"], types);
        Assert.False(NotificationsLocalService.TryEventTypes(["App.Relaunched"], out _, out string error));
        Assert.Equal("Unknown alert type: App.Relaunched.", error);
    }
}
