using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SOLMEVIO.Tools;
using SvcSentinel.Shared;

namespace SvcSentinel;

/// <summary>
/// Licensing wrapper around the shared AppLicenseCore. Backed by
/// SOLMEVIO_Tools_Licensing_Client, so all purchase authority and trial quotas are
/// enforced server-side via the SOLMEVIO License API.
/// </summary>
internal static class Licensing
{
    public const string ProductKey = "SvcSentinel";
    public const string PurchaseUrl = "https://www.vendor.example/products_services";

    /// <summary>
    /// 1 while a background ensure pass is running. CompareExchange allows only one such pass at a
    /// time.
    /// </summary>
    private static int _ensureRunning;

    // How often the license file is re-read, and how often an unlicensed service
    // retries activation/trial in the background (see MonitoringAllowed).
    private static readonly TimeSpan LocalRefreshInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan EnsureRetryInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Starts at now, so the first background retry comes at least 15 minutes after startup.
    /// </summary>
    private static DateTime _lastEnsureUtc = DateTime.UtcNow;
    /// <summary>
    /// MinValue forces the first MonitoringAllowed, CurrentToken or Snapshot call to refresh.
    /// </summary>
    private static DateTime _lastRefreshUtc = DateTime.MinValue;
    /// <summary>
    /// Starts true so a service that is unlicensed at its first check logs the suspension once.
    /// </summary>
    private static bool _lastAllowed = true;
    private static DateTimeOffset? _expiresUtc;
    /// <summary>
    /// volatile because Refresh can write it on any calling thread while outbound API calls read
    /// it.
    /// </summary>
    private static volatile string? _token;

    /// <summary>
    /// Public RSA keys this product accepts, keyed by fingerprint (lowercase hex of
    /// the first 8 bytes of a key's SHA-256 DER hash). This is the fail-closed pin
    /// set: a license is validated against the keys that match its own pin, and one
    /// signed by any other key is rejected — see Shared.Licensing.
    ///
    /// This top entry is the INITIAL key — bootstrap only. After StartTrialAsync has
    /// installed a /trial/start credential that pins the live trial key, embedded
    /// keys are no longer accepted until that credential's own key closes its
    /// series; at that point additional keys the license issuer has introduced may
    /// be accepted as well, keyed by their certificates' fingerprints.
    /// </summary>
    public static Dictionary<string, string> PinnedKeys { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        // Initial public key — bootstrap only (see the note above).
        ["c1a5f2205c032a1b"] = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXzt8m0AMJPUajePKKXo2jYp6bDNTgxkPZxh0lDHY\nemD8LhaKdJg18Ev1DR7C+mJ49LFq2KczVt45gu9kyFZHRA==\n-----END PUBLIC KEY-----",
        // Key rotation: additional "fingerprint" -> PEM entries go HERE once the license
        // issuer has introduced a new signing key and the trial is running on it (the
        // entry then already exists — dormant — in a shipped build). SECURITY: edit this
        // dictionary ONLY in a review-controlled source change and ship it as an
        // ordinary update; a release must never make it remotely writable or extend it
        // at runtime.
    };

    /// <summary>Where the license file lives; override for tests.</summary>
    public static string? LicenseFilePathOverride { get; set; }

    /// <summary>Full path of the license file (APP/svcsentinel/license.dat).</summary>
    public static string LicenseFilePath =>
        !string.IsNullOrWhiteSpace(LicenseFilePathOverride)
            ? LicenseFilePathOverride!
            : Path.Combine(Settings.ProgramDataPath, "license.dat");

    /// <summary>
    /// Created on first use of Licensing. The file path is passed as a delegate, so a
    /// LicenseFilePathOverride set later still takes effect.
    /// </summary>
    public static AppLicenseCore Core { get; } = new AppLicenseCore(new AppLicenseOptions
    {
        ProductKey = ProductKey,
        DisplayName = "SvcSentinel",
        PurchaseUrl = PurchaseUrl,
        PrivacyUrl = "https://www.vendor.example/privacy",
        SupportUrl = "https://support.vendor.example",
        TrialDays = 7,
        PinnedKeys = PinnedKeys,   // validate against keys matching the license's own pin (fail-closed)
        LicenseFilePath = () => LicenseFilePath,
        NotLicensedText = "Not licensed - monitoring is suspended; start a free trial or activate a license",
        // Bound the locally-due revalidation so the startup gate (EnsureLicensed-
        // Async → RevalidateIfDueAsync) can never hang SvcSentinel's licence gate on a
        // lost connection.
        RevalidateTimeout = TimeSpan.FromSeconds(30),
    });

    /// <summary>True when monitoring is permitted right now (licensed or in trial).</summary>
    public static bool IsAllowed
    {
        get
        {
            // Also false once the cached expiry has passed, even while Core still reports it may
            // run.
            if (!Core.IsAllowedToRun) return false;
            if (_expiresUtc.HasValue && _expiresUtc.Value <= DateTimeOffset.UtcNow) return false;
            return true;
        }
    }

    /// <summary>
    /// Gate for each monitoring cycle. Cheap in steady state: the license is only
    /// re-evaluated after LocalRefreshInterval, and when unlicensed an activation/trial
    /// ensure-pass is kicked off in the background at most once per EnsureRetryInterval.
    /// Logs the flip from allowed to blocked — and back — so the first service log
    /// carries the reason monitoring is suspended.
    /// </summary>
    public static bool MonitoringAllowed()
    {
        // Rereads the file once more than 5 minutes have passed since the last refresh by any
        // caller.
        if (DateTime.UtcNow - _lastRefreshUtc > LocalRefreshInterval)
            Refresh();

        var allowed = IsAllowed;

        if (!allowed
            && DateTime.UtcNow - _lastEnsureUtc > EnsureRetryInterval
            && Interlocked.CompareExchange(ref _ensureRunning, 1, 0) == 0)
        {
            // Stamped before the task starts, so a slow or failing pass still waits the full 15
            // minutes before the next one.
            _lastEnsureUtc = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                // The flag is cleared in finally so a throwing pass does not block every later
                // retry.
                try { await EnsureLicensedAsync(); }
                catch (Exception ex) { AutoTicketLogging.NoErrorReport.Error(ex, "Licensing: background license retry failed"); }
                finally { Interlocked.Exchange(ref _ensureRunning, 0); }
            });
        }

        // Logs only on a change, so each transition produces one message rather than one per
        // cycle.
        if (allowed != _lastAllowed)
        {
            _lastAllowed = allowed;
            if (allowed)
                Log.Information("SvcSentinel license is valid again ({Status}) - monitoring resumed.",
                    Core.Status);
            else
                AutoTicketLogging.NoErrorReport.Error(
                    "SvcSentinel is not licensed ({Status}) - monitoring is suspended until a license or trial is active.",
                    Core.Status);
        }

        return allowed;
    }

    /// <summary>Re-evaluate entitlement from the local license file and cache the API token.</summary>
    public static void Refresh()
    {
        Core.Initialize();
        if (Core.IsPinRejected)
            AutoTicketLogging.NoErrorReport.Error(
                "SvcSentinel license is signed by an unrecognized key - it will not be honored.");
        _expiresUtc = Core.ExpiresUtc();
        // A pin-rejected file is never forwarded to the quotaed API.
        _token = Core.IsPinRejected ? null : ReadToken();
        _lastRefreshUtc = DateTime.UtcNow;
    }

    /// <summary>Licence token for outbound quotaed API calls (NotificationCentral,
    /// relay); refreshed at most every LocalRefreshInterval so callers don't each
    /// re-read the licence file per call.</summary>
    public static string? CurrentToken()
    {
        if (DateTime.UtcNow - _lastRefreshUtc > LocalRefreshInterval)
            Refresh();
        return _token;
    }

    /// <summary>Ensure a valid license is in place: activate stored key, else start a trial.</summary>
    public static async Task<bool> EnsureLicensedAsync()
    {
        // Refresh first so revalidation and the checks below see the current file. It is read
        // again if revalidation reports a change.
        Refresh();

        try
        {
            // Revalidation errors are logged and the local state is kept as it is.
            // RevalidateTimeout caps the wait at 30 seconds.
            if (await Core.RevalidateIfDueAsync())
                Refresh();
        }
        catch (Exception ex)
        {
            AutoTicketLogging.NoErrorReport.Error(ex, "Licensing: revalidation failed");
        }

        // Both are required: IsAllowed also applies the cached expiry.
        if (Core.IsLicensed && IsAllowed)
            return true;

        // When a key is configured a trial is never started, even if activation fails.
        if (!string.IsNullOrWhiteSpace(Settings.LicenseKey))
        {
            var (ok, error) = await ActivateAsync(Settings.LicenseKey, Settings.LicenseEmail);
            if (!ok)
                AutoTicketLogging.NoErrorReport.Error("SvcSentinel license activation failed: {Error}", error);
        }
        else if (Core.Status == LicenseStatus.None && !HasLicenseRecord())
        {
            // Never-expire note: NO LICENSE RECORD means no key was ever activated
            // and no trial ever started — start the free trial on first boot.
            // Anything EXISTING (an activated key, a valid file) is preserved
            // regardless of its validity state: a network blip or a rotating key
            // must never trigger new-user setup.
            var (ok, error) = await StartTrialAsync(Settings.LicenseEmail);
            if (ok) Log.Information("SvcSentinel trial started - {Days} day(s) remaining.", Core.TrialDaysRemaining);
            else AutoTicketLogging.NoErrorReport.Error("SvcSentinel could not start its trial: {Error}", error);
        }

        // Reflects the state after any activation or trial attempt, so a failed attempt returns
        // false.
        return IsAllowed;
    }

    public static async Task<(bool ok, string? error)> ActivateAsync(string? licenseKey, string? email)
    {
        var result = await Core.ActivateAsync(licenseKey, email ?? string.Empty);
        Refresh();
        return result;
    }

    /// <summary>Install a license pasted as text (validated against the pinned key).</summary>
    public static async Task<(bool ok, string? error)> ImportLicenseAsync(string? content)
    {
        // Core imports from a path, so the text goes through a temp file. The GUID keeps
        // concurrent imports from sharing a file.
        var temp = Path.Combine(Path.GetTempPath(), $"svcsentinel-import-{Guid.NewGuid():N}.lic");
        try
        {
            await File.WriteAllTextAsync(temp, content ?? string.Empty);
            return await Core.ImportLicenseFileAsync(temp);
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result carrying its message, which the endpoint
            // returns as a 400.
            return (false, ex.Message);
        }
        finally
        {
            // Delete errors are swallowed so cleanup cannot replace the import result. Refresh
            // runs after success and failure alike.
            try { File.Delete(temp); } catch { }
            Refresh();
        }
    }

    public static async Task<(bool ok, string? error)> StartTrialAsync(string? email)
    {
        // Checked before calling Core, so a missing email never reaches the trial request. The
        // email is trimmed.
        if (string.IsNullOrWhiteSpace(email))
            return (false, "An email address is required to start the free trial. Open SvcSentinel Settings, enter it on the License tab and click Start free 7-day trial.");

        var result = await Core.StartTrialAsync(email.Trim());
        Refresh();
        return result;
    }

    /// <summary>Shape returned by GET /api/license for the Settings UI.</summary>
    public static object Snapshot()
    {
        // Same 5-minute refresh rule as MonitoringAllowed and CurrentToken.
        if (DateTime.UtcNow - _lastRefreshUtc > LocalRefreshInterval)
            Refresh();
        // A pin-rejected file is never surfaced as details (IsLicensed is already
        // false for it, but Details() would otherwise still hand back its claims).
        var details = Core.IsPinRejected ? null : Core.Details();
        return new
        {
            allowed = IsAllowed,
            status = Core.Status.ToString(),
            isTrial = Core.IsTrialActive,
            trialDaysRemaining = Core.TrialDaysRemaining,
            expires = _expiresUtc,
            message = StatusText(),
            purchaseUrl = PurchaseUrl,

            // Display state for the branded License page (matches Shared.AppLicenseCore.ScreenState).
            screenState = ScreenState(),
            expiryWarning = Core.ExpiryWarning(),
            canStartTrial = Core.CanStartTrial,
            hasLicense = Core.Status == LicenseStatus.Licensed,
            machineName = Environment.MachineName,
            details = details == null ? null : new
            {
                application = details.Application,
                licensedTo = details.LicensedTo,
                customer = details.Customer,
                type = details.Type,
                issued = details.Issued,
                expires = details.Expires,
                computer = details.Computer,
                appVersion = details.AppVersion,
            },
        };
    }

    /// <summary>Map the core status to the screen state the UI keys off.</summary>
    internal static string ScreenState()
    {
        switch (Core.Status)
        {
            case LicenseStatus.Licensed: return "Licensed";
            case LicenseStatus.Trial:    return "Trial";
            case LicenseStatus.Expired:  return "Expired";
            default:
                // Any other status with a past expiry shows as Expired. A pin-rejected file always
                // shows NotLicensed.
                return Core.ExpiresUtc() is { } exp && exp < DateTimeOffset.UtcNow && !Core.IsPinRejected
                    ? "Expired" : "NotLicensed";
        }
    }

    /// <summary>Human-readable status line for logs, alerts, and the UI.</summary>
    public static string StatusText() => Core.StatusText();

    private static string? ReadToken()
    {
        try
        {
            // A missing file, unparsable JSON, or an absent or non-string token yields null. A
            // token is returned trimmed.
            if (!File.Exists(LicenseFilePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            var token = doc.RootElement.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString() : null;
            return string.IsNullOrWhiteSpace(token) ? null : token!.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when a usable license file exists (opaque token present). A
    /// file that is present but expired or rejected by the revalidate still counts —
    /// the never-expire rule must not start a fresh trial over an existing license.</summary>
    private static bool HasLicenseRecord()
    {
        try
        {
            if (!File.Exists(LicenseFilePath)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(LicenseFilePath));
            // A missing or non-string token throws here and counts as no record. A whitespace-only
            // token still counts as a record.
            return !string.IsNullOrEmpty(doc.RootElement.GetProperty("token").GetString());
        }
        catch { return false; }
    }
}
