using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using CloudStandIn;
using Microsoft.AspNetCore.Builder;

namespace SvcSentinel.Tests;

/// <summary>The cloud stand-in (relay and NotificationCentral) on a loopback port of its own.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    private StandIn(WebApplication app, int port) { _app = app; Port = port; }

    public static async Task<StandIn> StartAsync(int? port = null)
    {
        int p = port ?? FreePort();
        var app = StandInHost.Build(["--urls", $"http://127.0.0.1:{p}", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new StandIn(app, p);
    }

    public static int FreePort()
    {
        // Port 0 makes the OS pick a free port; stopping the listener releases it for the caller
        // to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>A webhook receiver on a loopback port: every POST body is kept, and answered 200.</summary>
internal sealed class Hook : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Channel<string> _bodies = Channel.CreateUnbounded<string>();
    public string Url { get; }

    public Hook()
    {
        Url = $"http://127.0.0.1:{StandIn.FreePort()}/hook/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Background loop: once Dispose closes the listener, GetContextAsync throws and the catch
        // ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                // The body is queued before the 200 is sent, so it is readable by the time the
                // sender sees success.
                using (var r = new StreamReader(c.Request.InputStream)) await _bodies.Writer.WriteAsync(await r.ReadToEndAsync());
                c.Response.StatusCode = 200;
                c.Response.Close();
            }
        });
    }

    public async Task<string> NextAsync()
    {
        // If no body arrives within 20 seconds, ReadAsync throws OperationCanceledException and
        // the test fails.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return await _bodies.Reader.ReadAsync(cts.Token);
    }

    public void Dispose() => _listener.Close();
}

internal static class Wait
{
    /// <summary>Polls until the condition holds (at most 20 s).</summary>
    public static async Task UntilAsync(Func<Task<bool>> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!await condition())
        {
            // Checked only after the condition has failed, so a condition that is already true
            // returns at once.
            Assert.True(DateTime.UtcNow < until, "The condition did not come true in time.");
            await Task.Delay(50);
        }
    }

    public static Task UntilAsync(Func<bool> condition) => UntilAsync(() => Task.FromResult(condition()));
}
