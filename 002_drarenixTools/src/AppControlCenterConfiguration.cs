/*
 * Keeps the process-wide control-center settings in static properties that the client and the
 * other services read. Both Configure overloads write these values, subscribe the telemetry buffer
 * and start the service lifecycle without waiting for it. ConfigureAsync checks its prerequisites
 * first, calls Configure, then awaits the lifecycle and runs the install-token, license and add-on
 * steps in that order. Because AppControlCenterClient.Instance copies BaseUrl, ApiKey and AppId
 * when it is first used, configuration must happen before that first use.
 */
using drarenix.Tools.Addons;
using drarenix.Tools.BackendUi;
using drarenix.Tools.Licensing;
using drarenix.Tools.Storage;
using drarenix.Tools.Sync;

namespace drarenix.Tools;

public static class AppControlCenterConfiguration
{
    public static string BaseUrl { get; set; } = "https://www.controlcenter.example";
    public static string ApiKey { get; set; } = "";
    public static int AppId { get; set; }
    public static string EventAppName { get; set; } = "";
    public static string Platform { get; set; } = "";
    public static bool TelemetryEnabled { get; set; } = true;
    public static string BugReportServerPublicKey { get; set; } = "";

    /// <summary>
    /// True once the values needed by the app-id endpoints are present; telemetry and consent are
    /// not considered.
    /// </summary>
    public static bool IsConfigured =>
        !string.IsNullOrEmpty(BaseUrl) &&
        !string.IsNullOrEmpty(ApiKey) &&
        AppId > 0;

    /// <summary>
    /// TelemetryEnabled is tested first, so the consent check is never run while telemetry is
    /// switched off.
    /// </summary>
    public static bool IsEventTrackingConfigured =>
        TelemetryEnabled &&
        Monitoring.IsConsentGiven() &&
        !string.IsNullOrEmpty(BaseUrl) &&
        !string.IsNullOrEmpty(ApiKey) &&
        !string.IsNullOrEmpty(EventAppName);

    /// <summary>
    /// Endpoint-Konfiguration für Telemetry (ohne Consent-Check).
    /// </summary>
    internal static bool IsEventTrackingEndpointConfigured =>
        !string.IsNullOrEmpty(BaseUrl) &&
        !string.IsNullOrEmpty(ApiKey) &&
        !string.IsNullOrEmpty(EventAppName);

    /// <summary>
    /// Sets only the connection values and the telemetry switch and leaves every store and provider
    /// untouched. The lifecycle task is discarded, so this method returns before startup finishes
    /// and does not observe its exceptions.
    /// </summary>
    public static void Configure(string apiKey, int appId, string eventAppName, string? baseUrl = null, string? platform = null, bool telemetryEnabled = true)
    {
        TelemetryEnabled = telemetryEnabled;

        ApplyConfiguration(apiKey, appId, eventAppName, baseUrl, platform);

        TelemetryMonitorBuffer.EnsureSubscribed();
        _ = AppControlCenterService.EnsureLifecycleStartedAsync();
    }

    private static void ApplyConfiguration(
        string apiKey,
        int appId,
        string eventAppName,
        string? baseUrl,
        string? platform)
    {
        // A null key becomes "", which keeps IsConfigured false instead of making the client
        // constructor throw later. EventAppName is stored as given.
        ApiKey = apiKey ?? "";
        AppId = appId;
        EventAppName = eventAppName;

        // A null base URL or platform keeps the current value, while an empty string overwrites
        // it.
        if (baseUrl is not null)
            BaseUrl = baseUrl;

        if (platform is not null)
            Platform = platform;
    }

    /// <summary>
    /// Each store, the tag provider and the user id are assigned unconditionally, so a null in the
    /// options clears whatever was set before. The bug-report key, device name and consent provider
    /// change only when the options supply them.
    /// </summary>
    public static void Configure(AppControlCenterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        ApplyConfiguration(options.ApiKey, options.AppId, options.EventAppName, options.BaseUrl, options.Platform);
        TelemetryEnabled = options.TelemetryEnabled;
        InstallTokenProvider.Store = options.InstallTokenStore;
        LicenseService.Store = options.LicenseStore;
        AddonService.Store = options.AddonStore;
        DeviceSyncService.KeyStore = options.SyncKeyStore;
        DeviceSyncService.QrScanner = options.QrScanner;
        StorageService.CredentialStore = options.StorageCredentialStore;
        AppControlCenterService.VersionOverride = options.VersionOverride;
        if (options.BugReportServerPublicKey is not null)
            BugReportServerPublicKey = options.BugReportServerPublicKey;
        if (!string.IsNullOrWhiteSpace(options.LicenseDeviceName))
            LicenseService.DeviceName = options.LicenseDeviceName;
        if (options.TelemetryConsentProvider is not null)
            Monitoring.ConsentProvider = options.TelemetryConsentProvider;
        Monitoring.AdditionalTagsProvider = options.TelemetryAdditionalTagsProvider;
        Monitoring.UserId = options.TelemetryUserId;

        TelemetryMonitorBuffer.EnsureSubscribed();
        _ = AppControlCenterService.EnsureLifecycleStartedAsync();
    }

    public static async Task ConfigureAsync(AppControlCenterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Both checks run before Configure, so a missing store throws without changing any global
        // setting.
        if (options.ValidateLicense && options.LicenseStore is null)
            throw new InvalidOperationException("ValidateLicense requires AppControlCenterOptions.LicenseStore.");
        if (options.ValidateAddons && options.AddonStore is null)
            throw new InvalidOperationException("ValidateAddons requires AppControlCenterOptions.AddonStore.");

        Configure(options);
        // Waits here for the lifecycle start that Configure began without awaiting, so the steps
        // below run only after it completes.
        await AppControlCenterService.EnsureLifecycleStartedAsync();

        // An install token is ensured when it is requested directly or when license or add-on
        // validation is requested, and it comes before those checks.
        if (options.EnsureInstallToken || options.ValidateLicense || options.ValidateAddons)
            await InstallTokenProvider.EnsureAsync();

        // The license is validated before the add-ons, and both calls pass false.
        if (options.ValidateLicense)
            await LicenseService.EnsureValidAsync(false);
        if (options.ValidateAddons)
            await AddonService.EnsureValidAsync(false);
    }

}
