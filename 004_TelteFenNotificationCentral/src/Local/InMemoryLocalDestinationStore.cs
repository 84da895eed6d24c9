/*
 * Keeps one LocalState in memory and lets read and update selectors run against it one at a time,
 * guarded by a single-slot semaphore. Both paths work the same way. The durable flag is ignored
 * and flushing completes at once, because nothing is written out.
 */
namespace TelteFen.NotificationCentral.Local;

/// <summary>
/// Ephemeral <see cref="ILocalDestinationStore"/> that keeps its state in memory
/// and persists nothing.
/// </summary>
public sealed class InMemoryLocalDestinationStore : ILocalDestinationStore
{
    /// <summary>
    /// With one slot it acts as an async lock, and a cancelled wait throws before any selector
    /// runs.
    /// </summary>
    private readonly SemaphoreSlim coordinator = new(1, 1);
    private readonly LocalState state = new();

    /// <inheritdoc/>
    public async Task<T> ReadAsync<T>(Func<LocalState, T> selector, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selector);
        await coordinator.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return selector(state);
        }
        finally
        {
            // Released in finally so that a selector that throws does not leave the lock held.
            coordinator.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<T> UpdateAsync<T>(Func<LocalState, T> selector, bool durable = true, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(selector);
        await coordinator.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return selector(state);
        }
        finally
        {
            coordinator.Release();
        }
    }

    /// <inheritdoc/>
    public Task FlushAsync(CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
}
