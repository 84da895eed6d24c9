/// <summary>
/// Request bodies for the license activation, trial and import endpoints.
/// </summary>
internal record LicenseActivateRequest(string LicenseKey, string? Email = null);

internal record LicenseTrialRequest(string? Email = null);

internal record LicenseImportRequest(string Content);
