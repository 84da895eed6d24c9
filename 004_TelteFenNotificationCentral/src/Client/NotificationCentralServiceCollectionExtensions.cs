using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace TelteFen.NotificationCentral.Client;

public static class NotificationCentralServiceCollectionExtensions
{
    /// <summary>
    /// Wires the client from its config section (appsettings / env / Docker secrets), or from
    /// <paramref name="configure"/> when one is given.
    /// </summary>
    public static IServiceCollection AddNotificationCentralClient(this IServiceCollection services, Action<NotificationCentralClientOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var optionsBuilder = services.AddOptions<NotificationCentralClientOptions>();
        // An explicit configure delegate replaces config-section binding entirely; the two are
        // never combined.
        if (configure != null)
            optionsBuilder.Configure(configure);
        else
            optionsBuilder.BindConfiguration(NotificationCentralClientOptions.SectionName);

        // No proxy (the client talks to internal endpoints), no redirects (a misbehaving endpoint must
        // not bounce a signed request to another host), and a generous 15s timeout.
        services.AddHttpClient(NotificationCentralClient.HttpClientName, c => c.Timeout = TimeSpan.FromSeconds(15))
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false });

        // The client gets a delegate over IOptionsMonitor.CurrentValue, so reloaded settings apply
        // on each call instead of being fixed at construction.
        services.AddSingleton(sp =>
        {
            var o = sp.GetRequiredService<IOptionsMonitor<NotificationCentralClientOptions>>();
            return new NotificationCentralClient(
                sp.GetRequiredService<IHttpClientFactory>().CreateClient(NotificationCentralClient.HttpClientName),
                options: () => o.CurrentValue);
        });
        services.AddSingleton(sp =>
        {
            var o = sp.GetRequiredService<IOptionsMonitor<NotificationCentralClientOptions>>();
            return new NotificationCentralPublisher(
                sp.GetRequiredService<NotificationCentralClient>(),
                options: () => o.CurrentValue,
                log: sp.GetService<Microsoft.Extensions.Logging.ILogger<NotificationCentralPublisher>>(),
                time: sp.GetService<TimeProvider>());
        });
        // Services resolve INotificationPublisher through this factory, not the concrete
        // publisher.
        services.AddSingleton<INotificationPublisher>(sp =>
        {
            // The switch between the HTTP centre and the relay lives in the relay extensions' own
            // factory.
            return NotificationCentralRelayServiceCollectionExtensions.CreatePublisher(sp);
        });
        // The hosted service is the same singleton that producers write into. A separate instance
        // would run a loop over a queue nobody fills.
        services.AddHostedService(sp => sp.GetRequiredService<NotificationCentralPublisher>());
        return services;
    }
}
