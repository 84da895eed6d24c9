// Stand-in for SOLMEVIO.Tools.LicensingUI (the maker's licensing UI library): the adapter contract a
// product implements for the License screen, its options and its states. The licence details it shows
// are the licensing client's AppLicenseDetails (stand-in SOLMEVIO.Tools.Licensing).
namespace SOLMEVIO.Tools.LicensingUI;

/// <summary>Which state the License screen shows.</summary>
public enum LicenseScreenState
{
    NoLicense,
    Trial,
    Licensed,
    Expired,
}

/// <summary>The product's own notes shown on the License screen.</summary>
public sealed class LicenseScreenOptions
{
    public string? MachineNote { get; set; }
    public string? OfflineNote { get; set; }
    public string? Disclosure { get; set; }
}

/// <summary>Where the License screen reads its state and sends its actions.</summary>
public interface ILicenseScreenAdapter
{
    LicenseScreenOptions Screen { get; }
    string ProductDisplayName { get; }
    /// <summary>Re-reads the state before the screen shows it.</summary>
    void Refresh();
    string StatusText { get; }
    LicenseScreenState State { get; }
    string? ExpiryWarning { get; }
    string ComputerName { get; }
    AppLicenseDetails? Details { get; }
    bool TrialOffered { get; }
    bool CanStartTrial { get; }
    int TrialDays { get; }
    bool HasPurchasedLicense { get; }
    string PurchaseUrl { get; }
    string PrivacyUrl { get; }
    string SupportUrl { get; }
    Task<(bool Ok, string? Error)> ActivateAsync(string? licenseKey, string? email, Action<string>? progress);
    Task<(bool Ok, string? Error)> ImportAsync(string path);
    Task<(bool Ok, string? Error)> StartTrialAsync(string email, Action<string>? progress);
    /// <summary>Raised when an action changed the licence.</summary>
    event EventHandler? LicenseChanged;
}
