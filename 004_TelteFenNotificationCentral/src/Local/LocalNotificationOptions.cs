namespace TelteFen.NotificationCentral.Local;

/// <summary>Options for <see cref="LocalNotificationCenter"/>.</summary>
public sealed class LocalNotificationOptions
{
    /// <summary>Stable application key for this local machine and user profile.</summary>
    public string AppKey { get; set; } = "default";

    /// <summary>Human-readable display name. Defaults to <see cref="AppKey"/>.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Whether the local queue and worker are active.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Directory for the encrypted local store. Defaults to a per-OS app-data folder.</summary>
    public string? StorePath { get; set; }

    /// <summary>DPAPI scope for the local store.</summary>
    public LocalProtectionScope ProtectionScope { get; set; } = LocalProtectionScope.LocalMachine;

    /// <summary>Host-acceptance rules. Webhooks default-allowed on local networks for local inboxes.</summary>
    public DestinationHostRules HostRules { get; set; } = new() { AllowLocalNetworkWebhooks = true };

    /// <summary>Batching window for each stream. Default 60 seconds.</summary>
    public TimeSpan BatchWindow { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Maximum notifications in one POST. Default 100.</summary>
    public int MaxItemsPerPost { get; set; } = 100;

    /// <summary>Maximum pending notifications per stream. Default 500.</summary>
    public int PendingCap { get; set; } = 500;

    /// <summary>Maximum age of pending notifications before drop. Default 24 hours.</summary>
    public TimeSpan MaxPendingAge { get; set; } = TimeSpan.FromHours(24);

    /// <summary>Consecutive per-stream 410 Gone responses before automatic unsubscribe.</summary>
    public int GoneLimit { get; set; } = 3;

    /// <summary>Consecutive non-Gone failures before that stream retires.</summary>
    public int FailureLimit { get; set; } = 20;

    /// <summary>Duplicate-event suppression window. Default 48 hours.</summary>
    public TimeSpan DedupWindow { get; set; } = TimeSpan.FromHours(48);

    /// <summary>Delivery-history retention. Default 30 days.</summary>
    public TimeSpan DeliveryRetention { get; set; } = TimeSpan.FromDays(30);

    /// <summary>Maximum retained delivery rows per destination. Default 500.</summary>
    public int MaxDeliveriesPerDestination { get; set; } = 500;

    /// <summary>Worker poll interval. Default 2 seconds.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Maximum queued operations before producer-side overflow. Default 10000.</summary>
    public int QueueCapacity { get; set; } = 10000;

    /// <summary>
    /// A display name that is blank or whitespace falls back to AppKey without trimming. A
    /// non-blank one is trimmed.
    /// </summary>
    internal string EffectiveDisplayName()
        => string.IsNullOrWhiteSpace(DisplayName) ? AppKey : DisplayName.Trim();

    /// <summary>
    /// Resolves the local-store directory: <see cref="StorePath"/> if set, else a folder
    /// for the sanitized <see cref="AppKey"/> under the application-data root
    /// (CommonApplicationData for LocalMachine scope, LocalApplicationData otherwise).
    /// </summary>
    public string ResolveStorePath()
    {
        // A whitespace-only StorePath counts as unset. A set path is returned exactly as given,
        // without trimming or sanitizing.
        if (!string.IsNullOrWhiteSpace(StorePath))
        {
            return StorePath;
        }

        // The root follows ProtectionScope, so changing the scope moves the default store to
        // another folder. Items written under the old scope are not found there.
        var root = Environment.GetFolderPath(ProtectionScope == LocalProtectionScope.LocalMachine
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData);
        // Every character other than an ASCII letter, digit, '-', '.' or '_' becomes '_', so the
        // key is always one path segment. For example, "my app/v2" gives "my_app_v2". Different
        // keys can map to the same folder, as "a b" and "a/b" both give "a_b".
        var key = new string(AppKey.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
        // An empty AppKey leaves an empty key, so it falls back to "default". A whitespace-only
        // AppKey does not, because it becomes underscores.
        return Path.Combine(root, "NotificationCentral", key.Length == 0 ? "default" : key);
    }
}
