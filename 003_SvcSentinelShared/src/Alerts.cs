using System.Threading;

namespace SvcSentinel.Shared
{
    /// <summary>
    /// Fire-and-forget publishing of the canonical <see cref="AlertEvent"/> through the
    /// process-wide <see cref="Dispatcher"/>.
    /// </summary>
    public static class Alerts
   {
      /// <summary>
      /// Process-wide dispatcher. Starts with an e-mail channel; further channels may be added
      /// to this same instance.
      /// </summary>
      public static AlertDispatcher Dispatcher { get; } = new(new IAlertChannel[] { new EmailAlertChannel() });

      /// <summary>De-dupes restart-failure alerts: one Error when a service resists recovery, one recovery notice when it comes back.</summary>
      public static RestartFailureAlerts RestartFailures { get; } = new(Dispatcher);

      /// <summary>Publish without awaiting — monitoring loops must never block on e-mail.</summary>
      public static void Publish(AlertEvent alert) => Dispatcher.DispatchAsync(alert, CancellationToken.None);
   }
}
