namespace TelteFen.NotificationCentral.Client;

/// <summary>
/// Publishes events to NotificationCentral.
/// </summary>
public interface INotificationPublisher
{
    /// <summary>
    /// Queues the event and returns immediately.
    /// </summary>
    /// <returns>True if the event was accepted for delivery, false if dropped.</returns>
    bool TryPublish(EventRequest request);
}
