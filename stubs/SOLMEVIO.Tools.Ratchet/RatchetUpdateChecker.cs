// Stand-in for the Ratchet update program (SOLMEVIO's update service) as its checker library
// reports it. Everything Ratchet would know is one small "key=value" file, named by
// SVCSENTINEL_RATCHET_FILE (default: SvcSentinelRatchet.txt under the temp folder):
//   Installed=true|false      Ratchet is installed on this computer (no file: not installed)
//   Managing=true|false       Ratchet keeps this product up to date
//   ServiceRunning=true|false the Ratchet service runs (default true)
//   LatestVersion=1.3.0       the newest released version of this product
//   ReleaseNotes=https://...  its release-notes link
//   Disabled=true             update checks turned off for the computer by an administrator
// The checker writes back what the user chooses: SkippedVersion, ReminderShownAt,
// ReminderDismissed, MessagesOff, MessagesOffAll (and Managing=true after "Add to Ratchet").
using System.Globalization;

namespace SOLMEVIO.Tools;

public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    NotManaged,
    Disabled,
    Failed,
}

public enum RatchetState
{
    NotInstalled,
    InstalledNotManaging,
    Managed,
    WorkerNotRunning,
}

public sealed class RatchetUpdateCheckerConfig
{
    public Guid ProductGuid { get; init; }
    public string AppName { get; init; } = "";
}

public sealed record UpdateCheckResult
{
    public UpdateCheckStatus Status { get; init; }
    public string? Error { get; init; }
    public string LatestVersionText { get; init; } = "";
    public string? ReleaseNotesUrl { get; init; }
    public bool ShowUpdateNotice { get; init; }
    public bool ShowRatchetReminder { get; init; }
    public bool CanAddToRatchet { get; init; }
    public string RatchetAddOffer { get; init; } = "";
    public string RatchetReminder { get; init; } = "";
    public RatchetState RatchetState { get; init; }
    public bool IsManagedByRatchet { get; init; }
    public bool UpdateMessagesOff { get; init; }
}

public sealed record AddToRatchetResult(RatchetState Status, string? Error)
{
    public bool IsManaged => Status == RatchetState.Managed;
}

public sealed class RatchetUpdateChecker
{
    /// <summary>A reminder marked as shown comes back after this long.</summary>
    private static readonly TimeSpan ReminderPause = TimeSpan.FromDays(7);
    private readonly RatchetUpdateCheckerConfig _config;
    private readonly object _gate = new();

    public RatchetUpdateChecker(RatchetUpdateCheckerConfig config) => _config = config;

    public static string FilePath => Environment.GetEnvironmentVariable("SVCSENTINEL_RATCHET_FILE")
        ?? Path.Combine(Path.GetTempPath(), "SvcSentinelRatchet.txt");

    public bool AreUpdateMessagesOff => Flag(Read(), "MessagesOff") || Flag(Read(), "MessagesOffAll");

    public Task<UpdateCheckResult> CheckForUpdateAsync(string installedVersion) => Task.Run(() =>
    {
        Dictionary<string, string> v = Read();
        RatchetState state = StateOf(v);
        if (Flag(v, "Disabled"))
            return new UpdateCheckResult { Status = UpdateCheckStatus.Disabled, RatchetState = state };

        v.TryGetValue("LatestVersion", out string? latest);
        if (string.IsNullOrWhiteSpace(latest))
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.NotManaged,
                Error = $"No release of {_config.AppName} is known on this computer.",
                RatchetState = state,
            };
        if (!Version.TryParse(latest, out Version? latestVersion) || !Version.TryParse(installedVersion, out Version? installed))
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Failed,
                Error = $"Cannot compare versions '{latest}' and '{installedVersion}'.",
                RatchetState = state,
            };

        bool newer = Normal(latestVersion) > Normal(installed);
        bool off = AreUpdateMessagesOff;
        bool managed = state == RatchetState.Managed;
        bool reminderPaused = DateTime.TryParse(v.TryGetValue("ReminderShownAt", out string? at) ? at : null,
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime shownAt)
            && DateTime.UtcNow - shownAt < ReminderPause;
        v.TryGetValue("ReleaseNotes", out string? notes);
        return new UpdateCheckResult
        {
            Status = newer ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate,
            LatestVersionText = latest!.Trim(),
            ReleaseNotesUrl = notes,
            ShowUpdateNotice = newer && !off && !managed
                && !string.Equals(v.TryGetValue("SkippedVersion", out string? skipped) ? skipped : null, latest.Trim(), StringComparison.Ordinal),
            ShowRatchetReminder = newer && !off && !managed && !Flag(v, "ReminderDismissed") && !reminderPaused,
            CanAddToRatchet = state == RatchetState.InstalledNotManaging,
            RatchetAddOffer = state == RatchetState.InstalledNotManaging
                ? $"Ratchet is installed on this computer: add {_config.AppName} to it and it keeps {_config.AppName} up to date." : "",
            RatchetReminder = state switch
            {
                RatchetState.NotInstalled => $"Ratchet, the free SOLMEVIO update service, can keep {_config.AppName} up to date.",
                RatchetState.WorkerNotRunning => $"The Ratchet service is not running, so it cannot update {_config.AppName}. Start it from Services.",
                _ => "",
            },
            RatchetState = state,
            IsManagedByRatchet = managed,
            UpdateMessagesOff = off,
        };
    });

    public Task<AddToRatchetResult> AddToRatchetAsync() => Task.Run(() =>
    {
        RatchetState state = StateOf(Read());
        if (state == RatchetState.NotInstalled)
            return new AddToRatchetResult(state, "Ratchet is not installed on this computer.");
        Write(("Managing", "true"));
        state = StateOf(Read());
        return new AddToRatchetResult(state, state == RatchetState.Managed ? null : "The Ratchet service is not running.");
    });

    public void SkipVersion(string version) => Write(("SkippedVersion", version));

    public void MarkRatchetReminderShown() => Write(("ReminderShownAt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)));

    public void DismissRatchetReminder() => Write(("ReminderDismissed", "true"));

    public void TurnOnUpdateMessages() => Write(("MessagesOff", "false"), ("MessagesOffAll", "false"));

    public void TurnOffUpdateMessages(bool allApplications) => Write((allApplications ? "MessagesOffAll" : "MessagesOff", "true"));

    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static RatchetState StateOf(Dictionary<string, string> v) =>
        !Flag(v, "Installed") ? RatchetState.NotInstalled
        : !Flag(v, "Managing") ? RatchetState.InstalledNotManaging
        : v.TryGetValue("ServiceRunning", out string? running) && running.Equals("false", StringComparison.OrdinalIgnoreCase) ? RatchetState.WorkerNotRunning
        : RatchetState.Managed;

    private static bool Flag(Dictionary<string, string> v, string key) =>
        v.TryGetValue(key, out string? s) && bool.TryParse(s, out bool b) && b;

    private Dictionary<string, string> Read()
    {
        lock (_gate)
        {
            Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(FilePath)) return values;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] pair = line.Split(['='], 2);
                if (pair.Length == 2) values[pair[0].Trim()] = pair[1].Trim();
            }
            return values;
        }
    }

    /// <summary>Writes choices back; with no file (Ratchet not installed) they are kept in a new one.</summary>
    private void Write(params (string Key, string Value)[] changes)
    {
        lock (_gate)
        {
            Dictionary<string, string> values = Read();
            foreach ((string key, string value) in changes) values[key] = value;
            File.WriteAllLines(FilePath, values.Select(p => p.Key + "=" + p.Value));
        }
    }
}
