/*
 * Tests the notifications panel against NotificationsServiceDouble, which LocalService hosts
 * through its Answer method. The double keeps destinations in a list and returns camelCase JSON
 * and coded error bodies; setting HasLicense to false refuses every route except status. Each
 * panel wraps a NotificationsClient that gets the loopback host and the double's port through
 * delegates. The tests cover managing destinations from creation to deletion, showing the
 * service's error texts, the unlicensed status line, and a port with no listener.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SvcSentinel.Shared;
using SvcSentinel_UI.Notifications;

namespace SvcSentinel_UI.Tests;

/// <summary>Answers /api/notifications as the service's NotificationsApi does (camelCase JSON, its error bodies), over an in-memory list.</summary>
internal sealed class NotificationsServiceDouble
{
    /// <summary>
    /// Responses are written in camelCase. Request bodies are read with default settings, whose
    /// case-insensitive matching also accepts the panel's PascalCase keys.
    /// </summary>
    private static readonly JsonSerializerSettings Camel = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };
    public readonly List<NotificationDestination> Destinations = new();
    public bool HasLicense = true;

    private static (int, string?) Json(object body, int status = 200) => (status, JsonConvert.SerializeObject(body, Camel));
    private static (int, string?) Fail(int status, string code, string error) => Json(new NotificationsError { Code = code, Error = error }, status);

    public (int, string?) Answer(string method, string path, string body)
    {
        // Status is answered even without a licence, so the status line can report the licence
        // state.
        if (path == "/api/notifications/status")
            return Json(new NotificationsStatus { SendingEnabled = true, HasLicense = HasLicense, Computer = "box-7.example", OutboxText = "No alerts are waiting." });
        if (!HasLicense)
            return Fail(403, "not_licensed", "Notifications need a SvcSentinel license or an active free trial. Start the trial or activate your license on the License tab.");
        // The query is dropped before splitting. The leading "/" yields an empty first part, so
        // index 4 holds the destination id and index 5 the action, when present.
        var parts = path.Split('?')[0].Split('/');
        // Ids are compared in "D" form, i.e. hyphenated; an unknown or absent id leaves d null.
        var d = parts.Length > 4 ? Destinations.FirstOrDefault(x => x.Id.ToString("D") == parts[4]) : null;
        switch (method, parts.Length > 5 ? parts[5] : null)
        {
            // This first switch covers the collection routes, listing and creating, which need no
            // destination.
            case ("GET", null): return Json(Destinations);
            case ("POST", null):
                var n = JsonConvert.DeserializeObject<NewNotificationDestination>(body)!;
                // A name that is empty after trimming gets 400. A new destination is enabled,
                // takes all event types ("*"), and is scoped to the computer name only when
                // ThisComputerOnly is set.
                if (n.Name.Trim().Length == 0) return Fail(400, "invalid_request", "Enter a name for the destination.");
                var created = new NotificationDestination { Id = Guid.NewGuid(), Name = n.Name.Trim(), Kind = n.Kind, Enabled = true, EventTypes = new() { "*" }, MinSeverity = n.MinSeverity, Scope = n.ThisComputerOnly ? "box-7.example" : "" };
                Destinations.Add(created);
                // Only Webhook destinations get a signing secret when created.
                return Json(new CreatedNotificationDestination { Destination = created, SigningSecret = n.Kind == NotificationKinds.Webhook ? "whsec_1" : null });
        }
        // Every route past this point needs an existing destination; an unknown id gets 404
        // not_found.
        if (d is null) return Fail(404, "not_found", "That destination no longer exists. Refresh the list.");
        switch (method, parts.Length > 5 ? parts[5] : null)
        {
            case ("PATCH", null):
                var change = JsonConvert.DeserializeObject<NotificationDestinationChange>(body)!;
                // Null fields in the change leave the stored values as they are.
                d.Name = change.Name ?? d.Name;
                d.Enabled = change.Enabled ?? d.Enabled;
                return Json(d);
            case ("DELETE", null): Destinations.Remove(d); return (204, null);
            // A test stamps LastSuccessUtc, which the panel's last-result column then reports as a
            // success.
            case ("POST", "test"): d.LastSuccessUtc = DateTimeOffset.UtcNow; return Json(new NotificationTestResult { Outcome = "Sent", HttpStatus = 200, ElapsedMs = 42 });
            case ("GET", "secret"):
                return d.Kind == NotificationKinds.Webhook ? Json(new NotificationSecret { SigningSecret = "whsec_1" })
                    : Fail(404, "no_secret", "Only Webhook destinations have a signing secret (or the destination no longer exists).");
            default: return (404, null);
        }
    }
}

public sealed class NotificationsPanelTests
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // A control would install WinForms' synchronization context on the test thread, which has no message loop to run the panel's continuations.
    static NotificationsPanelTests() => WindowsFormsSynchronizationContext.AutoInstall = false;

    /// <summary>
    /// The client is built with fixed host and port delegates, so each panel talks only to the
    /// given loopback port.
    /// </summary>
    private static NotificationsPanel Panel(int port) => new(new NotificationsClient(Http, () => "127.0.0.1", () => port));

    [Fact]
    public async Task Manages_destinations_through_the_service()
    {
        var double_ = new NotificationsServiceDouble();
        using var service = new LocalService(double_.Answer);
        using var panel = Panel(service.Port);

        await panel.RefreshAsync();
        // The status line is assembled from the status fields: sending state, licence, outbox text
        // and computer name.
        Assert.Equal("Sending is on. Licensed. No alerts are waiting. This computer: box-7.example.", panel.StatusText);

        var created = await panel.AddAsync(new NewNotificationDestination { Name = "Ops hook", Kind = NotificationKinds.Webhook, Target = "https://hooks.example/x", ThisComputerOnly = true });
        Assert.Equal("whsec_1", created!.SigningSecret);
        var d = Assert.Single(panel.Destinations);
        // Where shows the scope, which ThisComputerOnly set to the computer name.
        Assert.Equal(("Ops hook", "box-7.example"), (d.Name, NotificationsScreen.Where(d)));

        Assert.True(await panel.TestAsync(d));
        Assert.Equal("Test delivered in 42 ms. Check the channel for the test card.", panel.MessageText);
        Assert.Equal(true, NotificationsScreen.LastResult(panel.Destinations[0]).Ok);

        Assert.Equal("whsec_1", await panel.SecretAsync(d));
        Assert.True(await panel.SetEnabledAsync(d, false));
        Assert.False(panel.Destinations[0].Enabled);
        Assert.True(await panel.RenameAsync(d, "Ops"));
        Assert.Equal("Renamed to \"Ops\".", panel.MessageText);
        Assert.True(await panel.DeleteAsync(d));
        Assert.Empty(panel.Destinations);
        // Every request carried the client header with the value "SvcSentinel_UI".
        Assert.All(service.Requests, r => Assert.Equal("SvcSentinel_UI", r.Client));
        // Disabling sends a PATCH whose Enabled is a JSON boolean false, not a string.
        Assert.Contains(service.Requests, r => r.Method == "PATCH" && JObject.Parse(r.Body)["Enabled"]!.Type == JTokenType.Boolean && !(bool)JObject.Parse(r.Body)["Enabled"]!);
    }

    [Fact]
    public async Task Shows_the_services_error_texts()
    {
        var double_ = new NotificationsServiceDouble();
        using var service = new LocalService(double_.Answer);
        using var panel = Panel(service.Port);

        // A whitespace name gets 400 from the service; AddAsync returns null and shows the
        // service's text.
        Assert.Null(await panel.AddAsync(new NewNotificationDestination { Name = " ", Kind = NotificationKinds.Slack, Target = "https://hooks.slack.com/services/x" }));
        Assert.Equal("Enter a name for the destination.", panel.MessageText);

        // This destination was never created, so the double does not know its id and answers 404.
        var gone = new NotificationDestination { Id = Guid.NewGuid(), Name = "Old", Kind = NotificationKinds.Slack };
        Assert.False(await panel.TestAsync(gone));
        Assert.Equal("That destination no longer exists. Refresh the list.", panel.MessageText);
    }

    [Fact]
    public async Task Without_a_license_or_a_service_the_status_line_says_so()
    {
        var double_ = new NotificationsServiceDouble { HasLicense = false };
        using (var service = new LocalService(double_.Answer))
        using (var panel = Panel(service.Port))
        {
            await panel.RefreshAsync();
            // The 403 reply affects only the status line; MessageText stays empty.
            Assert.Contains(NotificationsScreen.NotLicensedText, panel.StatusText);
            Assert.Equal("", panel.MessageText);
        }

        // Nothing listens on this port, so the refresh fails to connect.
        var port = LocalService.FreePort();
        using var stopped = Panel(port);
        await stopped.RefreshAsync();
        Assert.Equal($"Could not reach the SvcSentinel service at http://127.0.0.1:{port} - is it running?", stopped.StatusText);
        // A failed refresh leaves the destination list empty.
        Assert.Empty(stopped.Destinations);
    }
}
