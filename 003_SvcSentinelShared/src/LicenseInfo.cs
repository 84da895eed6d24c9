namespace SvcSentinel.Shared;

/// <summary>
/// Licensing identifiers shared by the Service and the UI.
/// </summary>
public static class LicenseInfo
{
    /// <summary>Product key the license is issued for ("SvcSentinel").</summary>
    public const string ProductKey = "SvcSentinel";

    /// <summary>User-facing product name shown in upgrade/trial copy.</summary>
    public const string DisplayName = "SvcSentinel";

    /// <summary>Destination for the paid upgrade.</summary>
    public const string PurchaseUrl = "https://www.vendor.example/products_services";

    /// <summary>Privacy policy URL surfaced alongside licensing links.</summary>
    public const string PrivacyUrl = "https://www.vendor.example/privacy";

    /// <summary>Support destination for licensing/purchase assistance.</summary>
    public const string SupportUrl = "https://support.vendor.example";

    /// <summary>Length of the trial window before a license is required.</summary>
    public const int TrialDays = 7;
}
