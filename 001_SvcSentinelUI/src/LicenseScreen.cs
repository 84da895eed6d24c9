/*
 * Backs the licensing screen with state held by the SvcSentinel service instead of working it out
 * locally. UpdateAsync fetches a JSON snapshot from the service's license endpoint and stores it,
 * and most screen properties then read fields from that one JObject, falling back to defaults when
 * it or a field is missing. Actions check their input locally, post to a license endpoint and take
 * the reply as the new snapshot, re-reading it when the reply is not usable. A successful post
 * raises LicenseChanged, and a failed one refreshes the snapshot so the screen shows what the
 * service now holds.
 */
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using SvcSentinel;
using SvcSentinel.Shared;

namespace SvcSentinel_UI;

/// <summary>
/// SvcSentinel's usage of SOLMEVIO.Tools.LicensingUI. The tray holds no license logic of its
/// own - it reads everything from the service process (GET /api/license) and
/// forwards actions (POST /api/license/*).
/// </summary>
internal static class LicenseScreen
{
    /// <summary>
    /// Shown on the license screen through Options as its data disclosure text.
    /// </summary>
    internal const string Disclosure =
        "What SvcSentinel sends off this computer: (1) to the SOLMEVIO licensing server, when you start a " +
        "trial, activate a key, or about every 12 hours to confirm the license is still valid: the " +
        "license key, your email address (trial and activation), a hashed machine id, the product name " +
        "and version. (2) Error-level program messages go to SOLMEVIO's support log service so we can fix " +
        "problems, tagged with the product, version and computer name. (3) Notification emails about " +
        "your services go through the mail server you configure, to the recipients you list. " +
        "(4) Only if you add a Slack, Teams, Discord, Google Chat, PagerDuty or webhook destination on " +
        "the Notifications tab: each alert goes to SOLMEVIO's NotificationCentral service, which passes it " +
        "on (details on that tab). Your service list, application list and settings stay on this computer.";

    /// <summary>
    /// Builds a new options object on each call, pairing the machine and offline notes with the
    /// disclosure.
    /// </summary>
    internal static LicenseScreenOptions Options() => new()
    {
        MachineNote = "A license covers the computer that runs the SvcSentinel service. It is bound to the first computer that activates it.",
        OfflineNote = "No internet on the computer that runs the service? Download a license file from your account on the SOLMEVIO website, then import it here.",
        Disclosure = Disclosure,
    };

    /// <summary>
    /// The base URL is passed as a function so each request reads the current service address.
    /// </summary>
    internal static ServiceLicenseAdapter CreateAdapter(HttpClient http, Func<string> serviceBaseUrl) =>
        new(http, serviceBaseUrl, Options());
}

/// <summary>
/// Reads the license snapshot from the SvcSentinel service's local API and sends every
/// action back through it.
/// </summary>
internal sealed class ServiceLicenseAdapter : ILicenseScreenAdapter
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;
    /// <summary>
    /// Holds the last snapshot from the service. It is null before the first successful read and
    /// after a failed one, and the properties then use their defaults.
    /// </summary>
    private JObject? _snapshot;
    /// <summary>
    /// A non-null value means there is no usable snapshot. This starting text is what StatusText
    /// shows until UpdateAsync first finishes.
    /// </summary>
    private string? _unreachable = "Checking the license with the SvcSentinel service...";

    public ServiceLicenseAdapter(HttpClient http, Func<string> baseUrl, LicenseScreenOptions screen)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
        // A null options argument is replaced with defaults, while the two required dependencies
        // throw on null.
        Screen = screen ?? new LicenseScreenOptions();
    }

    public LicenseScreenOptions Screen { get; }
    public string ProductDisplayName => "SvcSentinel";

    public void Refresh()
    {
        // The snapshot comes from the service API; UpdateAsync re-reads it.
    }

    /// <summary>Whether the exception means the service could not be reached.</summary>
    private static bool IsUnreachable(Exception ex) => ex switch
    {
        HttpRequestException => true,
        TaskCanceledException => true,
        UriFormatException => true,
        InvalidOperationException => true,
        ArgumentException => true,
        _ => false,
    };

    /// <summary>
    /// On success, Store replaces the snapshot and clears the unreachable text. A network failure,
    /// a bad URL or malformed JSON drops the snapshot and records a message naming the address. Any
    /// other exception reaches the caller.
    /// </summary>
    public async Task UpdateAsync()
    {
        try
        {
            var json = await _http.GetStringAsync(BaseUrl + "/api/license");
            Store(ParseSnapshot(json));
        }
        catch (Exception ex) when (IsUnreachable(ex) || ex is JsonException)
        {
            _snapshot = null;
            _unreachable = "Could not reach the SvcSentinel service at " + BaseUrl + " - is it running?";
        }
    }

    /// <summary>
    /// Precedence is the unreachable text, then the snapshot's message field, then "unknown".
    /// </summary>
    public string StatusText => _unreachable ?? (string?)_snapshot?["message"] ?? "unknown";

    /// <summary>
    /// screenState must match a LicenseScreenState member name, and this overload of Enum.TryParse
    /// is case-sensitive. A missing snapshot, a missing field or an unknown name all give
    /// NoLicense.
    /// </summary>
    public LicenseScreenState State =>
        _snapshot is not null && Enum.TryParse<LicenseScreenState>((string?)_snapshot["screenState"], out var state)
            ? state
            : LicenseScreenState.NoLicense;

    public string? ExpiryWarning => (string?)_snapshot?["expiryWarning"];

    /// <summary>
    /// An absent or empty machineName falls back to this computer's own name.
    /// </summary>
    public string ComputerName => (string?)_snapshot?["machineName"] is { Length: > 0 } result ? result : Environment.MachineName;

    public AppLicenseDetails? Details
    {
        get
        {
            // Returns null when there is no snapshot or its details field is absent or not an
            // object.
            if (_snapshot?["details"] is not JObject details)
            {
                return null;
            }
            // Dates arrive as strings because ParseSnapshot turns off date parsing, and the
            // DateTimeOffset? casts parse them here, keeping whatever offset the service wrote.
            return new AppLicenseDetails(
                Application: (string?)details["application"] ?? "SvcSentinel",
                LicensedTo: (string?)details["licensedTo"],
                Customer: (string?)details["customer"],
                Type: (string?)details["type"],
                Issued: (DateTimeOffset?)details["issued"],
                Expires: (DateTimeOffset?)details["expires"],
                Computer: (string?)details["computer"] ?? ComputerName,
                AppVersion: (string?)details["appVersion"] ?? "",
                Message: StatusText);
        }
    }

    public bool TrialOffered => true;
    /// <summary>
    /// Both service-driven flags are false when there is no snapshot or the field is absent.
    /// </summary>
    public bool CanStartTrial => (bool?)_snapshot?["canStartTrial"] ?? false;
    public int TrialDays => 7;
    public bool FreeTier => false;
    public bool HasPurchasedLicense => (bool?)_snapshot?["hasLicense"] ?? false;

    public string PurchaseUrl => "https://www.vendor.example/products_services";
    public string PrivacyUrl => "https://www.vendor.example/privacy";
    public string SupportUrl => "https://support.vendor.example";

    public bool IsValidEmail(string? email) => AppLicenseCore.IsValidEmail(email);

    public Task<(bool Ok, string? Error)> ActivateAsync(string? licenseKey, string? email, Action<string>? progress)
    {
        // Trimming first means a key or email made only of spaces counts as empty. Then no request
        // is sent and the error comes back at once.
        licenseKey = (licenseKey ?? "").Trim();
        email = (email ?? "").Trim();
        if (licenseKey.Length == 0 || email.Length == 0)
        {
            return Task.FromResult<(bool, string?)>((false, "Enter both the license key and the email address you purchased with."));
        }
        return PostAsync("/api/license/activate", new { licenseKey, email });
    }

    /// <summary>
    /// Reads the file here and posts its whole text as Content. Read failures and blank files
    /// return without any request.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ImportAsync(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return (false, "Could not read the file: " + ex.Message);
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            return (false, "The license file is empty.");
        }
        return await PostAsync("/api/license/import", new { Content = text });
    }

    public Task<(bool Ok, string? Error)> StartTrialAsync(string email, Action<string>? progress)
    {
        // Validation checks the email as given, but the trimmed form is what gets sent.
        if (!IsValidEmail(email))
        {
            return Task.FromResult<(bool, string?)>((false, "Enter a valid email address to start your free trial."));
        }
        return PostAsync("/api/license/trial", new { email = email.Trim() });
    }

    /// <summary>
    /// Evaluated on every use and stripped of trailing slashes, so a base ending in "/" or "//"
    /// still joins "/api/license" with a single slash.
    /// </summary>
    private string BaseUrl => _baseUrl().TrimEnd('/');

    /// <summary>
    /// Dates stay strings so that Details can parse them itself. A body of JSON null deserializes
    /// to null and becomes a JsonSerializationException, which callers catch as a JsonException
    /// like any other parse failure.
    /// </summary>
    private static JObject ParseSnapshot(string json)
    {
        return JsonConvert.DeserializeObject<JObject>(
            json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })
            ?? throw new JsonSerializationException("Empty license status.");
    }

    private void Store(JObject snapshot)
    {
        // Clearing the unreachable text lets StatusText fall through to the snapshot's message.
        _snapshot = snapshot;
        _unreachable = null;
    }

    /// <summary>
    /// Returns (true, "") on success and (false, message) on an error status or when the service
    /// cannot be reached. On every failure path the snapshot is re-read.
    /// </summary>
    private async Task<(bool Ok, string? Error)> PostAsync(string path, object body)
    {
        try
        {
            // Anonymous objects serialize with their property names as written, such as
            // licenseKey, email or Content.
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(BaseUrl + path, content);
            // The body is read for either outcome: a new snapshot on success or an error object on
            // failure.
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    Store(ParseSnapshot(text));
                }
                catch (JsonException)
                {
                    // A success reply that is not a snapshot is handled by fetching the snapshot
                    // directly.
                    await UpdateAsync();
                }
                // Raised only after the snapshot is updated, so handlers read the new state.
                LicenseChanged?.Invoke(this, EventArgs.Empty);
                return (true, "");
            }
            string? error = null;
            try
            {
                // Expects a body such as {"error":"..."}. A body that is not a JSON object leaves
                // error null.
                error = (string?)JObject.Parse(text)["error"];
            }
            catch (JsonException)
            {
            }
            await UpdateAsync();
            // Without a usable error field, the raw body goes through AppLicenseCore.CleanError
            // instead.
            return (false, string.IsNullOrWhiteSpace(error) ? AppLicenseCore.CleanError(text) : error);
        }
        catch (Exception ex) when (IsUnreachable(ex))
        {
            // Refreshing here lets UpdateAsync record the unreachable status text while the
            // service stays down.
            await UpdateAsync();
            return (false, "Could not reach the SvcSentinel service at " + BaseUrl + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Raised only by a successful post.
    /// </summary>
    public event EventHandler? LicenseChanged;
}
