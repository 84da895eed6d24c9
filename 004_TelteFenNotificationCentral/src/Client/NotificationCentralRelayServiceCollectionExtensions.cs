using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SOLMEVIO.Tools.RelayClient;

namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// DI registration for the durable relay path (SOLMEVIO_Tools_RelayClient): the
/// local append-only outbox is a reserved CRITICAL lane.
/// Defaults are persisted-and-retried; every knob MaxOutboxBytes, durable
/// commits and the rest - stays overridable through the tune callback.
/// The singleton [INotificationPublisher] is the relay-backed
/// [NotificationCentralRelayPublisher] when a relay client is registered:
/// a synchronous dispatch (IsAsync false) keeps the
/// awaited subscriber contract, an asynchronous one is FIRE-AND-FORGET.
/// </summary>
public static class NotificationCentralRelayServiceCollectionExtensions
{
    /// <summary>The default byte cap of the local outbox (16 MiB).</summary>
    public const long DefaultMaxOutboxBytes = 16L * 1024 * 1024;

    /// <summary>The per-payload size guard aligned with the central cap of 64 KiB.</summary>
    public const int DefaultMaxItemBytes = 64 * 1024;

    /// <summary>
    /// Applies the default relay wiring to a [RelayClientOptions] instance: the local
    /// append-only outbox is a reserved CRITICAL lane.
    /// </summary>
    /// <param name="o">The options instance to be configured.</param>
    /// <param name="outboxPath">The path of the local outbox file.</param>
    /// <param name="options">Resolves the CURRENT central options; its license token authorizes the BUILD channels at the relay route.</param>
    public static void ApplyDefaults(
        RelayClientOptions o,
        string outboxPath,
        Func<NotificationCentralClientOptions> options)
    {
        ArgumentNullException.ThrowIfNull(o);
        ArgumentNullException.ThrowIfNull(options);

        o.OutboxPath = outboxPath;
        o.MaxOutboxBytes = DefaultMaxOutboxBytes;
        // The single-file cap of 80 MiB is set above the 16 MiB outbox cap.
        o.MaxFileBytes = 80L * 1024 * 1024;
        // 64 KiB, the same cap the central side applies to one payload.
        o.MaxItemBytes = DefaultMaxItemBytes;
        // When the outbox reaches MaxOutboxBytes, new items are refused (RejectNew) instead of
        // dropping old ones.
        o.FullPolicy = OutboxFullPolicy.RejectNew;
        o.DurableCommits = true;
        // A zero age sets no wait for further items before a batch is formed.
        o.MaxBatchAge = TimeSpan.Zero;

        // Re-resolved on every batch, so a rotated central options token flows on. A lookup fault DEFERS the
        // batch rather than silently sending it without the authorization header.
        o.TokenProvider = ct =>
        {
            // A null from the options lookup, the token delegate or its result yields a null token
            // rather than a throw; surrounding whitespace is trimmed off each time.
            try { return Task.FromResult(options().LicenseToken?.Invoke()?.Trim()); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return Task.FromResult<string?>(null); }
        };
    }

    /// <summary>
    /// Registers the durable relay path (SOLMEVIO_Tools_RelayClient). The local append-only outbox is
    /// a reserved CRITICAL lane: defaults persisted and retried. Every knob
    /// (MaxOutboxBytes, DurableCommits, FullPolicy) stays overridable through [tune]
    /// </summary>
    /// <param name="services">The DI services.</param>
    /// <param name="outboxPath">The path of the local outbox file.</param>
    /// <param name="tune">tunes optional configuration of the outbox options.</param>
    /// <returns>The <see cref="IServiceCollection"/> instance.</returns>
    public static IServiceCollection AddNotificationCentralRelay(
        this IServiceCollection services,
        string outboxPath,
        Action<RelayClientOptions>? tune = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Empty or whitespace-only paths are rejected up front, before any registration is added.
        if (string.IsNullOrWhiteSpace(outboxPath))
        {
            throw new ArgumentException(
                "A local outbox path is required for the durable relay path.", nameof(outboxPath));
        }

        // Own outbox registration: a second relay client (e.g. NotificationSpool's) has its
        // own path and coexists; an already shared client is reused unchanged
        if (!services.Any(d => d.ServiceType == typeof(IRelayPublisher)))
        {
            // This branch is skipped when an IRelayPublisher is already registered, and then
            // neither the defaults nor tune are applied to that client.
            services.AddRelayClient((sp, o) =>
            {
                var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<NotificationCentralClientOptions>>();
                // The delegate reads CurrentValue on each call, so the token provider sees options
                // reloaded after startup rather than the snapshot taken here.
                ApplyDefaults(o, outboxPath, () => opts.CurrentValue);

                // Tune runs after the defaults, so any value it sets overrides them.
                tune?.Invoke(o);
            });
        }

        // The publisher is registered even when the relay client was already present, so both
        // paths end with it available.
        return AddNotificationCentralRelayPublisher(services);
    }

    /// <summary>
    /// Registers the relay-backed [NotificationCentralRelayPublisher] as a singleton on top of
    /// the registered relay client. An already present registration is left in place.
    /// </summary>
    /// <param name="services">The DI services.</param>
    /// <returns>The <see cref="IServiceCollection"/> instance.</returns>
    public static IServiceCollection AddNotificationCentralRelayPublisher(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd: an existing NotificationCentralRelayPublisher registration wins
        services.TryAddSingleton<NotificationCentralRelayPublisher>(sp =>
        {
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<NotificationCentralClientOptions>>();

            return new NotificationCentralRelayPublisher(sp.GetRequiredService<IRelayPublisher>(), () => opts.CurrentValue, sp.GetService<Microsoft.Extensions.Logging.ILogger<NotificationCentralRelayPublisher>>());
        });

        return services;
    }

    /// <summary>
    /// Builds the singleton [INotificationPublisher]: the relay-backed
    /// [NotificationCentralRelayPublisher] takes part when a relay client is registered;
    /// without one the HTTP publisher remains the plain single-service wiring.
    /// </summary>
    /// <param name="sp">The service provider.</param>
    /// <returns>The routing publisher.</returns>
    internal static INotificationPublisher CreatePublisher(IServiceProvider sp)
    {
        // The HTTP publisher is always required; the relay publisher only joins it.
        var http = sp.GetRequiredService<NotificationCentralPublisher>();
        var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<NotificationCentralClientOptions>>();

        // Resolved inline (GetService): registered only when the host wired a
        // relay client; a missing one is the plain HTTP wiring
        var relay = sp.GetService<IRelayPublisher>() is not null ? sp.GetService<NotificationCentralRelayPublisher>() : null;

        // Options go in as a delegate so routing follows reloaded values; a missing logger passes
        // null.
        return new NotificationCentralRoutingPublisher(http, relay, () => opts.CurrentValue, sp.GetService<Microsoft.Extensions.Logging.ILogger<NotificationCentralRoutingPublisher>>());
    }
}
