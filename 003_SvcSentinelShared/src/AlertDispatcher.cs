using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// Fans one <see cref="AlertEvent"/> out to every registered <see cref="IAlertChannel"/>,
    /// independently and all of them. A channel that throws must never stop the others or
    /// propagate out of <see cref="DispatchAsync"/> — the caller is usually on a monitoring
    /// thread and that thread must not die because e-mail is down or misconfigured.
    /// </summary>
    public sealed class AlertDispatcher
   {
      // Thread-safe for (infrequent) mutation: a channel may be added while the background
      // monitor thread reads this list on every alert. Reads take a snapshot.
      private volatile IAlertChannel[] _channels;
      /// <summary>
      /// Serializes writers only; readers never lock and instead read whichever array _channels
      /// currently points to.
      /// </summary>
      private readonly object _gate = new();

      public AlertDispatcher(IEnumerable<IAlertChannel> channels)
      {
         // A null sequence becomes an empty list, and null entries are dropped so dispatch never
         // calls a null channel.
         _channels = (channels ?? Enumerable.Empty<IAlertChannel>()).Where(c => c != null).ToArray();
      }

      public IReadOnlyList<IAlertChannel> Channels => _channels;

      /// <summary>Add a channel at runtime (no-op if an instance of that type is already present).</summary>
      public void AddChannel(IAlertChannel channel)
      {
         if (channel == null) return;
         lock (_gate)
         {
            // At most one channel per concrete type: a second instance of the same type is
            // ignored, even if configured differently.
            if (_channels.Any(c => c.GetType() == channel.GetType())) return;
            // Copy-on-write: a new array replaces the old one, so a dispatch already iterating
            // keeps its own snapshot.
            _channels = _channels.Append(channel).ToArray();
         }
      }

      public async Task DispatchAsync(AlertEvent alert, CancellationToken cancellationToken = default)
      {
         // A null alert is silently dropped.
         if (alert is null) return;

         if (!AlertEventTypes.IsValid(alert.EventType))
         {
            Serilog.Log.Warning("Alert not sent — invalid event type {EventType}", alert.EventType);
            return;
         }

         // Every channel is started before any is awaited, so a slow channel does not delay the
         // others; each failure is contained in SendToChannelAsync, so WhenAll does not fault.
         await Task.WhenAll(_channels.Select(c => SendToChannelAsync(c, alert, cancellationToken)));
      }

      private static async Task SendToChannelAsync(IAlertChannel channel, AlertEvent alert, CancellationToken cancellationToken)
      {
         try
         {
            await channel.SendAsync(alert, cancellationToken);
         }
         catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
         {
            // Shutting down — not an error worth logging.
         }
         catch (Exception ex)
         {
            Serilog.Log.Error(ex, "Alert channel {Channel} failed to send {EventType} for {DedupKey}",
                              channel.GetType().Name, alert.EventType, alert.DedupKey);
         }
      }
   }
}
