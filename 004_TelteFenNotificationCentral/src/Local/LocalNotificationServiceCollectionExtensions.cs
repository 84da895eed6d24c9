using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TelteFen.NotificationCentral.Client;
namespace TelteFen.NotificationCentral.Local;
/// <summary>The local wiring — registrations only, behaviour in the
/// pieces. Registrations use TryAdd, so an INotificationPublisher the host
/// registered first keeps priority over the embedded local publisher.</summary>
public static class LocalNotificationServiceCollectionExtensions
{
  /// <summary>Registers a self-contained local notifier for this one
  /// embedded app. Every dependency stays swappable: concrete types are
  /// registered TryAdd so an app can pre-register its own
  /// ILocalDestinationStore / ISmtpTransport / ISecretProtector first.
  /// The dispatcher is registered unconditionally.</summary>
  public static IServiceCollection AddLocalNotifications(
    this IServiceCollection services, Action<LocalNotificationOptions>? configure = null)
  {
    ArgumentNullException.ThrowIfNull(services);
    // Options bind once: an explicit configure delegate replaces configuration binding entirely,
    // so the named section is ignored whenever a delegate is passed.
    var options = services.AddOptions<LocalNotificationOptions>();
    if (configure != null)
      options.Configure(configure);
    else
      options.BindConfiguration(LocalNotificationOptions.SectionName);

    // TryAdd lets a test or host supply its own TimeProvider; every time-dependent piece below
    // resolves this one instance.
    services.TryAddSingleton(TimeProvider.System);
    services.TryAddSingleton<ISecretProtector>(p =>
    {
      // Options are read when the protector is first resolved, so later changes to ProtectionScope
      // or AppKey do not reach this singleton.
      var local = p.GetRequiredService<IOptions<LocalNotificationOptions>>().Value;
      return new DpapiSecretProtector(local.ProtectionScope, local.AppKey);
    });
    services.TryAddSingleton<ILocalDestinationStore>(p =>
      new JsonFileLocalDestinationStore(
        p.GetRequiredService<IOptions<LocalNotificationOptions>>().Value.ResolveStorePath(),
        p.GetRequiredService<ISecretProtector>(),
        p.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()
          ?.CreateLogger<JsonFileLocalDestinationStore>()));
    services.TryAddSingleton<ISmtpTransport, MailKitSmtpTransport>();
    // Host rules are passed as a delegate, so each send reads the current options value rather
    // than a snapshot taken at construction.
    services.TryAddSingleton<ILocalSender>(p => LocalSender.CreateGuarded(
      hostRules: () => p.GetRequiredService<IOptions<LocalNotificationOptions>>().Value.HostRules,
      transport: p.GetRequiredService<ISmtpTransport>()));
    services.TryAddSingleton<LocalNotificationService>(p =>
      new LocalNotificationService(
        p.GetRequiredService<ILocalDestinationStore>(),
        p.GetRequiredService<ILocalSender>(),
        p.GetRequiredService<IOptions<LocalNotificationOptions>>().Value,
        p.GetService<ILogger<LocalNotificationService>>(),
        p.GetRequiredService<TimeProvider>()));
    // The shared public contract resolves to the local service — an
    // embedding app never learns it swapped transports.
    services.TryAddSingleton<INotificationPublisher>(p => p.GetRequiredService<LocalNotificationService>());
    // Plain AddSingleton, not TryAdd: calling this method twice registers two dispatchers over the
    // same service and store.
    services.AddSingleton<IHostedService>(p =>
      new LocalNotificationDispatcher(
        p.GetRequiredService<LocalNotificationService>(),
        p.GetRequiredService<ILocalDestinationStore>(),
        p.GetRequiredService<ILocalSender>(),
        p.GetService<ILogger<LocalNotificationDispatcher>>(),
        p.GetRequiredService<TimeProvider>()));
    // Returned for chaining; nothing is resolved here, so a bad store path or options fail only on
    // first resolution.
    return services;
  }
}
