namespace TelteFen.NotificationCentral.Local;

/// <summary>A coalescing wake-up: signals given before a wait count as one.</summary>
internal sealed class WakeSignal
{
  /// <summary>
  /// Maximum count 1 is what coalesces: a second Release before a wait throws and is swallowed.
  /// </summary>
  private readonly SemaphoreSlim _semaphore = new(0, 1);

  public void Signal()
  {
    try
    {
      _semaphore.Release();
    }
    catch (SemaphoreFullException)
    {
      // already signalled
    }
  }

  public async Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
  {
    // The boolean result is discarded, so a timeout and a real signal both just return; callers
    // recheck work either way.
    await _semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
  }
}
