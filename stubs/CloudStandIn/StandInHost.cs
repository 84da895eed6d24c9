// Stand-in for two servers that can't be had here: the SOLMEVIO relay (v1/ingest, v1/inbox/pull,
// v1/inbox/ack, as 002's RelayTransport and Wire call them) and the NotificationCentral server
// (events, destinations, test, deliveries and signing secret, as 004's Client/ folder calls them).
// An event arriving by either way is matched to the destinations of its tenant and POSTed to each
// destination's target URL; every attempt is kept as a delivery. Everything is kept in memory.
// Listens on --urls or ASPNETCORE_URLS, else on DefaultUrl.
namespace CloudStandIn;

public static class StandInHost
{
    public const string DefaultUrl = "http://127.0.0.1:61034";

    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>The app with both servers mapped, not yet started (a test starts it on a port of its own).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? DefaultUrl);
        builder.Services.AddSingleton<Centre>();
        builder.Services.AddSingleton<Relay>();

        var app = builder.Build();
        Relay.Map(app);
        Centre.Map(app);
        return app;
    }
}
