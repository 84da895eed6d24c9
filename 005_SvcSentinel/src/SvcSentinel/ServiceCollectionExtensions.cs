using Flurl.Http;
using Flurl.Http.Configuration;
using SvcSentinel.Notifications;
using SvcSentinel.Shared;
using TelteFen.NotificationCentral.Client;

namespace SvcSentinel;

internal static class ServiceCollectionExtensions
{
    /// <summary>Registers one Flurl client, built with the settings the delegate gives it.</summary>
    public static IServiceCollection AddFlurlClient(this IServiceCollection services, Action<IFlurlClientBuilder> configure)
        => services.AddSingleton<IFlurlClient>(_ =>
        {
            var builder = new FlurlClientBuilder();
            configure(builder);
            return builder.Build();
        });

    /// <summary>
    /// Registers the process-wide alert dispatcher (Alerts.Dispatcher) that the monitoring jobs publish to;
    /// when the host starts, its NotificationCentral channel joins the e-mail channel it starts with.
    /// </summary>
    public static IServiceCollection AddAlertDispatcher(this IServiceCollection services)
        => services.AddSingleton(Alerts.Dispatcher).AddHostedService<NotificationCentralChannelStart>();

    /// <summary>Adds the NotificationCentral channel to the dispatcher before the first job runs.</summary>
    private sealed class NotificationCentralChannelStart(IServiceProvider sp) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            sp.GetRequiredService<AlertDispatcher>().AddChannel(new NotificationCentralAlertChannel(
                sp.GetRequiredService<INotificationPublisher>(),
                () => Settings.NotificationsEnabled,
                Licensing.CurrentToken,
                sp.GetRequiredService<DestinationPresence>().AnyAsync,
                sp.GetRequiredService<AlertOutboxMonitor>()));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
