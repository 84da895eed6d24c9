using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>Registers a <see cref="RelayClient"/> that runs with the host.</summary>
public static class RelayClientServiceCollectionExtensions
{
    /// <summary>Registers the client as <see cref="IRelayPublisher"/> and <see cref="IRelayStatusSource"/>; the host starts and stops it.</summary>
    public static IServiceCollection AddRelayClient(this IServiceCollection services, Action<RelayClientOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        return services.AddRelayClient((_, o) => configure(o));
    }

    /// <summary>As above, with the service provider at hand while the options are set. A registered <see cref="IRelayInboxHandler"/> receives the inbox.</summary>
    public static IServiceCollection AddRelayClient(this IServiceCollection services, Action<IServiceProvider, RelayClientOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        services.AddSingleton(sp =>
        {
            var options = new RelayClientOptions();
            configure(sp, options);
            return RelayClient.Create(options, sp.GetService<IRelayInboxHandler>(), sp.GetService<ILogger<RelayClient>>());
        });
        services.AddSingleton<IRelayPublisher>(sp => sp.GetRequiredService<RelayClient>());
        services.AddSingleton<IRelayStatusSource>(sp => sp.GetRequiredService<RelayClient>());
        services.AddHostedService(sp => new RelayClientHostedService(sp.GetRequiredService<RelayClient>()));
        return services;
    }

    /// <summary>Runs the client's loops for the life of the host; the stop flushes within the shutdown timeout.</summary>
    /// <remarks>Not a BackgroundService: that never calls ExecuteAsync when the host stops before the thread pool has started it, so that stop skipped the flush.</remarks>
    private sealed class RelayClientHostedService(RelayClient client) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            client.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => client.StopAsync(cancellationToken);
    }
}
