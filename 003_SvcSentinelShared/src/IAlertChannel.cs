using System.Threading;
using System.Threading.Tasks;

namespace SvcSentinel.Shared;

/// <summary>
/// An outbound notification destination for alert events.
/// </summary>
public interface IAlertChannel
{
    /// <summary>Sends one alert.</summary>
    Task SendAsync(AlertEvent alert, CancellationToken cancellationToken);
}
