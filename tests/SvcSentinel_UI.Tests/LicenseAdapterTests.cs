/*
 * Tests the licence screen adapter against LocalService, a loopback HTTP server that answers
 * through a delegate and records every request. Each adapter is created with a shared HttpClient
 * and a function that gives the service's base URL. The tests check how a snapshot maps to screen
 * state, which inputs are refused before any request is sent, the exact POST bodies, which error
 * text is shown, and when LicenseChanged is raised. They also cover a port with no listener.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using SOLMEVIO.Tools.LicensingUI;

namespace SvcSentinel_UI.Tests;

/// <summary>A local HTTP server on a free loopback port that answers each request through a handler and keeps what it received.</summary>
internal sealed class LocalService : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Receives the method, the path with its query, and the body. It returns a status and an
    /// optional JSON body.
    /// </summary>
    private readonly Func<string, string, string, (int Status, string? Body)> _answer;

    public LocalService(Func<string, string, string, (int Status, string? Body)> answer)
    {
        _answer = answer;
        // The port is picked before the prefix is added because HttpListener needs an explicit
        // port.
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    /// <summary>
    /// Client holds the X-SvcSentinel-Client header, or null when the request has none. The list is
    /// locked because the loop task adds to it.
    /// </summary>
    public List<(string Method, string Path, string Body, string? Client)> Requests { get; } = new();

    public static int FreePort()
    {
        // Binding to port 0 lets the OS assign a free port. The probe stops at once, so the number
        // can be bound by HttpListener or left without any listener, as the unreachable-service
        // tests need.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener; catching the exception ends
            // the loop quietly.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string body;
            // The body is read in full before the handler runs. Requests are served one at a time
            // because the loop awaits each one.
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var path = context.Request.Url!.PathAndQuery;
            lock (Requests) Requests.Add((context.Request.HttpMethod, path, body, context.Request.Headers["X-SvcSentinel-Client"]));
            var (status, answer) = _answer(context.Request.HttpMethod, path, body);
            context.Response.StatusCode = status;
            // A null answer sends only the status, e.g. a bare 404 or 204.
            if (answer is not null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

public sealed class LicenseAdapterTests
{
    /// <summary>
    /// One client is shared by every test; the 10-second timeout bounds how long a call to a port
    /// without a listener can hang.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // Licensing.Snapshot() as the service's GET /api/license writes it (the licence stand-in refuses, so: not licensed).
    private const string NotLicensed = "{\"allowed\":false,\"status\":\"None\",\"isTrial\":false,\"trialDaysRemaining\":0,\"expires\":null," +
        "\"message\":\"Not licensed - monitoring is suspended; start a free trial or activate a license\",\"purchaseUrl\":\"https://www.vendor.example/products_services\"," +
        "\"screenState\":\"NotLicensed\",\"expiryWarning\":null,\"canStartTrial\":true,\"hasLicense\":false,\"machineName\":\"BOX-7\",\"details\":null}";

    private const string Licensed = "{\"allowed\":true,\"status\":\"Licensed\",\"isTrial\":false,\"trialDaysRemaining\":0,\"expires\":\"2027-01-31T00:00:00+00:00\"," +
        "\"message\":\"Licensed to Ada\",\"screenState\":\"Licensed\",\"expiryWarning\":\"The license ends in 5 days.\",\"canStartTrial\":false,\"hasLicense\":true," +
        "\"machineName\":\"BOX-7\",\"details\":{\"application\":\"SvcSentinel\",\"licensedTo\":\"Ada\",\"customer\":\"Acme\",\"type\":\"Standard\"," +
        "\"issued\":\"2026-01-31T00:00:00+00:00\",\"expires\":\"2027-01-31T00:00:00+00:00\",\"computer\":\"BOX-7\",\"appVersion\":\"2.1.0\"}}";

    /// <summary>
    /// Builds the {"error": text} body that the refusals carry.
    /// </summary>
    private static string Error(string text) => new JObject { ["error"] = text }.ToString();

    [Fact]
    public async Task Shows_the_services_snapshot()
    {
        var snapshot = NotLicensed;
        // The handler captures the local snapshot, so reassigning it below changes the next answer
        // without restarting the server.
        using var service = new LocalService((_, path, _) => path == "/api/license" ? (200, snapshot) : (404, null));
        // The base URL here ends in "/", unlike in the other tests. The handler matches
        // "/api/license" exactly, so the adapter must not produce a double slash.
        var adapter = LicenseScreen.CreateAdapter(Http, () => service.BaseUrl + "/");

        await adapter.UpdateAsync();
        // A "None" status maps to NoLicense, and a null details object leaves Details null.
        Assert.Equal(LicenseScreenState.NoLicense, adapter.State);
        Assert.Equal("Not licensed - monitoring is suspended; start a free trial or activate a license", adapter.StatusText);
        Assert.Equal("BOX-7", adapter.ComputerName);
        Assert.True(adapter.CanStartTrial);
        Assert.False(adapter.HasPurchasedLicense);
        Assert.Null(adapter.Details);

        snapshot = Licensed;
        await adapter.UpdateAsync();
        Assert.Equal(LicenseScreenState.Licensed, adapter.State);
        Assert.True(adapter.HasPurchasedLicense);
        Assert.Equal("The license ends in 5 days.", adapter.ExpiryWarning);
        var details = adapter.Details!;
        // Most detail fields come from the nested details object, but Message comes from the
        // snapshot's top-level message.
        Assert.Equal(("Ada", "Acme", "2.1.0", "Licensed to Ada"), (details.LicensedTo, details.Customer, details.AppVersion, details.Message));
        Assert.Equal(new DateTimeOffset(2027, 1, 31, 0, 0, 0, TimeSpan.Zero), details.Expires);
    }

    [Fact]
    public async Task Actions_reach_the_service_and_show_its_refusal()
    {
        // The routes and error bodies of the service's Program.cs, with the licence stand-in's refusal.
        using var service = new LocalService((method, path, body) => (method, path) switch
        {
            ("GET", "/api/license") => (200, NotLicensed),
            ("POST", "/api/license/import") when string.IsNullOrWhiteSpace((string?)JObject.Parse(body)["Content"])
                => (400, Error("The license file is empty.")),
            ("POST", _) => (400, Error("The licence server refused the request.")),
            _ => (404, null),
        });
        var adapter = LicenseScreen.CreateAdapter(Http, () => service.BaseUrl);
        var changed = 0;
        adapter.LicenseChanged += (_, _) => changed++;

        // A blank key, an invalid email and an empty file are all refused with local text.
        Assert.Equal((false, "Enter both the license key and the email address you purchased with."), await adapter.ActivateAsync("", "a@b.example", null));
        Assert.Equal((false, "Enter a valid email address to start your free trial."), await adapter.StartTrialAsync("not-an-email", null));
        // GetTempFileName creates an empty file, which drives the empty-file refusal.
        var empty = Path.GetTempFileName();
        try
        {
            Assert.Equal((false, "The license file is empty."), await adapter.ImportAsync(empty));
            // No requests were made, so those three checks happen inside the adapter and are not
            // followed by a refresh.
            Assert.Empty(service.Requests);

            File.WriteAllText(empty, "{\"token\":\"abc\"}");
            Assert.Equal((false, "The licence server refused the request."), await adapter.ImportAsync(empty));
            // The file's text is sent unchanged as a JSON string under "Content".
            Assert.Equal("{\"token\":\"abc\"}", (string?)JObject.Parse(service.Requests[0].Body)["Content"]);
        }
        finally
        {
            File.Delete(empty);
        }
        // The key is trimmed before sending (" KEY-1 " becomes "KEY-1"), and the service's error
        // text is returned as the message.
        Assert.Equal((false, "The licence server refused the request."), await adapter.ActivateAsync(" KEY-1 ", "a@b.example", null));
        Assert.Equal((false, "The licence server refused the request."), await adapter.StartTrialAsync("a@b.example", null));
        // Only POSTs are compared, because the refresh GETs after each refusal fall between them.
        var posts = service.Requests.Where(r => r.Method == "POST").Select(r => r.Path + " " + r.Body).ToList();
        Assert.Equal(new[]
        {
            "/api/license/import {\"Content\":\"{\\\"token\\\":\\\"abc\\\"}\"}",
            "/api/license/activate {\"licenseKey\":\"KEY-1\",\"email\":\"a@b.example\"}",
            "/api/license/trial {\"email\":\"a@b.example\"}",
        }, posts);
        // Refusals never raise LicenseChanged.
        Assert.Equal(0, changed);
        // After each refusal the adapter shows the service's current state again.
        Assert.Equal("BOX-7", adapter.ComputerName);
    }

    [Fact]
    public async Task A_success_takes_the_new_snapshot_and_raises_LicenseChanged()
    {
        // Every POST succeeds with the licensed snapshot, while GET keeps answering not licensed.
        using var service = new LocalService((method, _, _) => method == "POST" ? (200, Licensed) : (200, NotLicensed));
        var adapter = LicenseScreen.CreateAdapter(Http, () => service.BaseUrl);
        var changed = 0;
        adapter.LicenseChanged += (_, _) => changed++;

        Assert.True((await adapter.ActivateAsync("KEY-1", "a@b.example", null)).Ok);

        Assert.Equal(1, changed);
        // The Licensed state can only come from the POST's answer, because a GET here reports not
        // licensed.
        Assert.Equal(LicenseScreenState.Licensed, adapter.State);
    }

    [Fact]
    public async Task A_stopped_service_is_named_as_unreachable()
    {
        // Nothing listens on this port, so every connection is refused.
        var url = "http://127.0.0.1:" + LocalService.FreePort();
        var adapter = LicenseScreen.CreateAdapter(Http, () => url);

        await adapter.UpdateAsync();
        // The status names the URL that was tried, the state falls back to NoLicense, and actions
        // fail instead of throwing.
        Assert.Equal("Could not reach the SvcSentinel service at " + url + " - is it running?", adapter.StatusText);
        Assert.Equal(LicenseScreenState.NoLicense, adapter.State);
        Assert.False((await adapter.StartTrialAsync("a@b.example", null)).Ok);
    }
}
