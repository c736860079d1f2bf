/*
 * Gathers every setting that Configure(options) and ConfigureAsync apply in one call. ApiKey,
 * AppId and EventAppName must be set at creation, and all members are init-only. Passing these
 * options to Configure overwrites the matching static stores and providers, so any store left null
 * here clears one set earlier.
 */
using drarenix.Tools.Addons;
using drarenix.Tools.Licensing;
using drarenix.Tools.Storage;
using drarenix.Tools.Sync;

namespace drarenix.Tools;

/// <summary>
/// Options for initializing AppControlCenter in one call during app startup.
/// </summary>
public sealed class AppControlCenterOptions
{
    public required string ApiKey { get; init; }
    public required int AppId { get; init; }
    public required string EventAppName { get; init; }
    public string BaseUrl { get; init; } = "https://www.controlcenter.example";
    public string Platform { get; init; } = "";
    public bool TelemetryEnabled { get; init; } = true;
    public string? VersionOverride { get; init; }
    public string? BugReportServerPublicKey { get; init; }
    public IInstallTokenStore? InstallTokenStore { get; init; }
    public ILicenseStore? LicenseStore { get; init; }
    public IAddonStore? AddonStore { get; init; }
    public ISyncKeyStore? SyncKeyStore { get; init; }
    public IQrScanner? QrScanner { get; init; }
    public IStorageCredentialStore? StorageCredentialStore { get; init; }
    public string? LicenseDeviceName { get; init; }
    public Func<bool>? TelemetryConsentProvider { get; init; }
    public Func<IDictionary<string, string>>? TelemetryAdditionalTagsProvider { get; init; }
    public string? TelemetryUserId { get; init; }
    /// <summary>
    /// These three flags are read only by ConfigureAsync. ValidateLicense needs LicenseStore and
    /// ValidateAddons needs AddonStore, otherwise ConfigureAsync throws.
    /// </summary>
    public bool EnsureInstallToken { get; init; }
    public bool ValidateLicense { get; init; }
    public bool ValidateAddons { get; init; }
}
