namespace TelteFen.NotificationCentral.Local;

/// <summary>Durable storage for local destinations.</summary>
public interface ILocalDestinationStore
{
    /// <summary>
    /// Runs read against the current state and returns its result. UpdateAsync with durable false
    /// changes only memory until FlushAsync writes the pending changes to disk.
    /// </summary>
    Task<T> ReadAsync<T>(Func<LocalState, T> read, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mutates and (when asked) persists the state.
    /// </summary>
    Task<T> UpdateAsync<T>(
        Func<LocalState, T> update, bool durable = true, CancellationToken cancellationToken = default);

    /// <summary>Writes pending changes to disk.</summary>
    Task FlushAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Protects and recovers local secrets.
/// </summary>
public interface ISecretProtector
{
    /// <summary>Returns text that contains no plaintext credential.</summary>
    string Protect(string plainText);

    /// <summary>
    /// Recovers what <see cref="Protect"/> produced.
    /// </summary>
    string Unprotect(string protectedText);
}
