// Stand-in for the SOLMEVIO licensing client (SOLMEVIO.Tools.AppLicenseCore and its options, status and
// details types). Its licence server can't be had, so this client always refuses: activation, trial start,
// import and revalidation fail with a plain reason, Status stays None, the program is not allowed to run
// and there is no licence (no details, no expiry). IsValidEmail and CleanError do their real work.
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace SOLMEVIO.Tools;

public enum LicenseStatus
{
    None,
    Trial,
    Licensed,
    Expired,
}

public sealed record AppLicenseDetails(string Application, string? LicensedTo, string? Customer, string? Type,
    DateTimeOffset? Issued, DateTimeOffset? Expires, string Computer, string AppVersion, string? Message);

public sealed class AppLicenseOptions
{
    public string ProductKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PurchaseUrl { get; set; } = string.Empty;
    public string PrivacyUrl { get; set; } = string.Empty;
    public string SupportUrl { get; set; } = string.Empty;
    public int TrialDays { get; set; }
    public IDictionary<string, string> PinnedKeys { get; set; } = new Dictionary<string, string>();
    public Func<string> LicenseFilePath { get; set; } = () => string.Empty;
    public string NotLicensedText { get; set; } = "Not licensed";
    public TimeSpan RevalidateTimeout { get; set; } = TimeSpan.FromSeconds(30);
}

public sealed class AppLicenseCore(AppLicenseOptions options)
{
    public LicenseStatus Status => LicenseStatus.None;
    public bool IsLicensed => false;
    public bool IsAllowedToRun => false;
    public bool IsTrialActive => false;
    public int TrialDaysRemaining => 0;
    public bool IsPinRejected => false;
    public bool CanStartTrial => Status == LicenseStatus.None;

    public void Initialize() { }

    public DateTimeOffset? ExpiresUtc() => null;

    public AppLicenseDetails? Details() => null;

    public string? ExpiryWarning() => null;

    public string StatusText() => options.NotLicensedText;

    public Task<bool> RevalidateIfDueAsync() => Task.FromResult(false);

    public Task<(bool ok, string? error)> ActivateAsync(string? licenseKey, string email) =>
        Refuse($"{Name} could not activate the license key: the license server can't be reached.");

    public Task<(bool ok, string? error)> StartTrialAsync(string email) =>
        Refuse($"{Name} could not start the {options.TrialDays}-day trial: the license server can't be reached.");

    public Task<(bool ok, string? error)> ImportLicenseFileAsync(string path) =>
        Refuse(File.Exists(path)
            ? $"{Name} could not verify the license file: the license server can't be reached."
            : $"The license file {path} was not found.");

    private string Name => string.IsNullOrWhiteSpace(options.DisplayName) ? options.ProductKey : options.DisplayName;

    private static Task<(bool ok, string? error)> Refuse(string reason) => Task.FromResult<(bool, string?)>((false, reason));

    public static bool IsValidEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        try
        {
            var address = new MailAddress(email!.Trim());
            return address.Address == email.Trim() && address.Host.Contains('.');
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>A server's error text made fit to show: tags stripped, spaces collapsed, cut to 300 characters.</summary>
    public static string CleanError(string? text)
    {
        var clean = Regex.Replace(Regex.Replace(text ?? string.Empty, "<[^>]*>", " "), @"\s+", " ").Trim().Trim('"');
        if (clean.Length == 0) return "Unknown error.";
        return clean.Length > 300 ? clean.Substring(0, 300) + "..." : clean;
    }
}
