/*
 * Wraps the app control center client in two halves: fetches of updates, notifications, app info
 * and MOTD that never throw and fall back to empty, null or a Failed outcome, and telemetry events
 * and exception reports. The telemetry calls share one lifecycle. The first event, exception
 * report or shutdown sends a single app-start event under a lock and hooks process exit. That exit
 * handler sends one shutdown event, guarded by an interlocked flag. Every request carries the same
 * version string, OS text and per-process session GUID, and each telemetry send attempt,
 * successful or failed, is reported through Transmitted.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace drarenix.Tools;

public static class AppControlCenterService
{
    /// <summary>
    /// Reserved lifecycle names; TrackEventAsync refuses them in any letter case, so only this
    /// class sends them.
    /// </summary>
    public const string AppStartEvent = "app-start";
    public const string ShutdownEvent = "shutdown";

    /// <summary>
    /// Guards the check-and-set of _startTask so concurrent first callers share one app-start send.
    /// </summary>
    private static readonly object LifecycleLock = new();
    /// <summary>
    /// Null until the first lifecycle start; afterwards every caller gets this same task, so
    /// app-start is sent at most once per process.
    /// </summary>
    private static Task<bool>? _startTask;
    /// <summary>
    /// 0 until ShutdownAsync first runs; swapped to 1 atomically so only one caller proceeds past
    /// the check.
    /// </summary>
    private static int _shutdownStarted;

    /// <summary>
    /// Raised after each send attempt in SendTelemetryEventAsync and TrackExceptionAsync, carrying
    /// the success flag and any error message; early configuration returns raise nothing.
    /// </summary>
    public static event Action<TelemetryTransmission>? Transmitted;

    private static string EventAppName => AppControlCenterConfiguration.EventAppName;

    public static string? VersionOverride { get; set; }

    public static string CurrentVersion
    {
        get
        {
            // A non-empty override wins over both detected versions.
            if(!string.IsNullOrEmpty(VersionOverride)) return VersionOverride;
            // Package identity throws for an unpackaged process; the empty catch falls through to
            // the assembly version.
            try
            {
                global::Windows.ApplicationModel.PackageVersion v = global::Windows.ApplicationModel.Package.Current.Id.Version;
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch
            {
            }

            Version? version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            if(version is not null) return $"{version.Major}.{version.Minor}.{version.Build}";

            // Reached only when the assembly reports no version.
            return "0.0.0";
        }
    }

    /// <summary>
    /// OsInfo and SessionId are captured once at type initialization, so every request in one
    /// process reports the same OS text and session GUID.
    /// </summary>
    public static string OsInfo { get; } = Environment.OSVersion.ToString();
    public static string SessionId { get; } = Guid.NewGuid().ToString("D");

    public enum UpdateCheckOutcome { UpdateAvailable, UpToDate, Failed, NotConfigured }

    public sealed class UpdateCheckResult
    {
        public required VersionInfo LatestVersion { get; init; }
        public required VersionInfo[] NewVersions { get; init; }
    }

    public sealed class UpdateCheckOutcomeResult
    {
        public required UpdateCheckOutcome Outcome { get; init; }
        public UpdateCheckResult? Update { get; init; }
        public string? ErrorMessage { get; init; }
    }

    public static async Task<UpdateCheckOutcomeResult> CheckForUpdatesDetailedAsync()
    {
        // Returns before any network call when the control center isn't configured.
        if(!IsConfigured())
        {
            return new UpdateCheckOutcomeResult { Outcome = UpdateCheckOutcome.NotConfigured };
        }

        try
        {
            ChangelogItem changelog = await AppControlCenterClient.Instance.GetChangelogAsync(CurrentVersion);
            // A non-empty Versions array is read as an update being available; a null reply or
            // empty array means up to date.
            if(changelog?.Versions is { Length: > 0 })
            {
                PmTelemetry.Track("norraria.acc.update_check_result", PmTelemetry.Props(
                    ("outcome", "available"), ("version_count", changelog.Versions.Length.ToString())), "info");
                // The first array element is taken as the latest version, and the whole array is
                // kept as NewVersions.
                return new UpdateCheckOutcomeResult
                {
                    Outcome = UpdateCheckOutcome.UpdateAvailable,
                    Update = new UpdateCheckResult { LatestVersion = changelog.Versions[0], NewVersions = changelog.Versions },
                };
            }

            PmTelemetry.Track("norraria.acc.update_check_result", PmTelemetry.Props(("outcome", "none")), "info");
            return new UpdateCheckOutcomeResult { Outcome = UpdateCheckOutcome.UpToDate };
        }
        catch(Exception ex)
        {
            // Any exception, including network failure, becomes a Failed outcome carrying its
            // message instead of propagating.
            PmTelemetry.TrackException("norraria.acc.update_check_exception", ex);
            Logger.Log("[ACC] Update check failed: " + ex.Message, LogLevel.Normal);
            return new UpdateCheckOutcomeResult { Outcome = UpdateCheckOutcome.Failed, ErrorMessage = ex.Message };
        }
    }

    public static async Task<UpdateCheckResult?> CheckForUpdatesAsync()
    {
        UpdateCheckOutcomeResult result = await CheckForUpdatesDetailedAsync();
        // Collapses up-to-date, failed and not-configured into null, so callers can't tell those
        // apart.
        return result.Outcome == UpdateCheckOutcome.UpdateAvailable ? result.Update : null;
    }


    /// <summary>
    /// Never returns null: not configured, a null response or a failure all yield an empty array.
    /// </summary>
    public static async Task<AppNotificationItem[]> GetNotificationsAsync()
    {
        if(!IsConfigured())
        {
            return Array.Empty<AppNotificationItem>();
        }

        try
        {
            AppNotificationResponse? result = await AppControlCenterClient.Instance.GetAppNotificationsAsync();
            AppNotificationItem[] notifications = result?.Notifications ?? Array.Empty<AppNotificationItem>();
            PmTelemetry.Track("norraria.acc.notifications_result", PmTelemetry.Props(
                ("outcome", "success"), ("notification_count", notifications.Length.ToString())), "info");
            return notifications;
        }
        catch(Exception ex)
        {
            PmTelemetry.TrackException("norraria.acc.notifications_exception", ex);
            Logger.Log("[ACC] Notification fetch failed: " + ex.Message, LogLevel.Normal);
            return Array.Empty<AppNotificationItem>();
        }
    }

    /// <summary>
    /// Null means not configured, no info, or a failed fetch; exceptions are reported to telemetry
    /// and logged.
    /// </summary>
    public static async Task<AppInfo?> GetAppInfoAsync()
    {
        if(!IsConfigured())
        {
            return null;
        }

        try
        {
            return await AppControlCenterClient.Instance.GetAppInfoAsync();
        }
        catch(Exception ex)
        {
            PmTelemetry.TrackException("norraria.acc.app_info_exception", ex);
            Logger.Log("[ACC] App info fetch failed: " + ex.Message, LogLevel.Normal);
            return null;
        }
    }

    public static async Task<MotdResult?> GetMotdAsync()
    {
        if(!IsConfigured())
        {
            return null;
        }

        try
        {
            MotdResult? motd = await AppControlCenterClient.Instance.GetMotdAsync();
            // has_url records only whether a link was present, not the link itself.
            PmTelemetry.Track("norraria.acc.motd_result", PmTelemetry.Props(
                ("outcome", motd is null ? "none" : "success"), ("has_url", (motd?.Url is not null).ToString())), "info");
            return motd;
        }
        catch(Exception ex)
        {
            PmTelemetry.TrackException("norraria.acc.motd_exception", ex);
            Logger.Log("[ACC] MOTD fetch failed: " + ex.Message, LogLevel.Normal);
            return null;
        }
    }

    /// <summary>
    /// Fire-and-forget: the task and its bool result are discarded; send failures are caught and
    /// logged inside SendTelemetryEventAsync.
    /// </summary>
    public static void TrackEvent(string eventName) => _ = TrackEventAsync(eventName);

    public static async Task<bool> TrackEventAsync(string eventName)
        => await TrackEventAsync(eventName, new Dictionary<string, string>(), "info");

    public static void TrackEvent(string eventName, IDictionary<string, string> properties, string level = "info")
        => _ = TrackEventAsync(eventName, properties, level);

    public static async Task<bool> TrackEventAsync(string eventName, IDictionary<string, string> properties, string level = "info")
    {
        if(!IsEventTrackingConfigured())
        {
            return false;
        }

        // Keeps callers from sending lifecycle events; "App-Start" is refused too because the
        // comparison ignores case.
        if(IsLifecycleEvent(eventName))
        {
            Logger.Log("[ACC] Event name '" + eventName + "' is reserved for norraRia lifecycle tracking.", LogLevel.Normal);
            return false;
        }

        // Awaited so app-start goes out before the first custom event; its result is ignored and
        // the custom event is sent either way.
        await EnsureLifecycleStartedAsync();
        return await SendTelemetryEventAsync(eventName, properties, level);
    }

    public static Task<bool> EnsureLifecycleStartedAsync()
    {
        if(!IsEventTrackingConfigured())
        {
            return Task.FromResult(false);
        }

        // The lock makes the null check, handler registration and task creation one step, so
        // ProcessExit is hooked exactly once.
        lock(LifecycleLock)
        {
            if(_startTask is not null)
            {
                return _startTask;
            }

            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            // Started inside the lock but not awaited there; the method runs synchronously only
            // until its first await.
            _startTask = SendTelemetryEventAsync(AppStartEvent, new Dictionary<string, string>(), "info");
            return _startTask;
        }
    }

    public static async Task<bool> ShutdownAsync()
    {
        // The flag is set before the configuration check, so only the first call can send; later
        // calls return true without sending, even if the first returned false.
        if(Interlocked.Exchange(ref _shutdownStarted, 1) != 0)
        {
            return true;
        }

        if(!IsEventTrackingConfigured())
        {
            return false;
        }

        // Ensures app-start precedes shutdown even when no other event was tracked.
        await EnsureLifecycleStartedAsync();
        return await SendTelemetryEventAsync(ShutdownEvent, new Dictionary<string, string>(), "info");
    }

    private static async Task<bool> SendTelemetryEventAsync(string eventName, IDictionary<string, string>? properties, string level)
    {
        if(!IsEventTrackingConfigured())
        {
            return false;
        }

        // Copies the caller's properties so later changes to their dictionary alter neither the
        // request nor the reported transmission; null becomes empty.
        var snapshot = new Dictionary<string, string>(properties ?? new Dictionary<string, string>());
        try
        {
            // The install token is made ready before the client call.
            await InstallTokenProvider.EnsureAsync();
            TelemetryEventRequest request = new()
            {
                App = EventAppName,
                Event = eventName,
                Level = level,
                Properties = new Dictionary<string, string>(snapshot),
                AppVersion = CurrentVersion,
                Os = OsInfo,
                SessionId = SessionId,
            };
            await AppControlCenterClient.Instance.TrackTelemetryEventAsync(request);
            // Success is reported only after the client call returns without throwing.
            Transmitted?.Invoke(new TelemetryTransmission(DateTime.UtcNow, eventName, level, snapshot, true, null));
            return true;
        }
        catch(Exception ex)
        {
            Transmitted?.Invoke(new TelemetryTransmission(DateTime.UtcNow, eventName, level, snapshot, false, ex.Message));
            Logger.Log("[ACC] TrackEvent '" + eventName + "' failed: " + ex.Message, LogLevel.Normal);
            return false;
        }
    }

    private static bool IsLifecycleEvent(string eventName)
        => string.Equals(eventName, AppStartEvent, StringComparison.OrdinalIgnoreCase)
        || string.Equals(eventName, ShutdownEvent, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs while the process exits, so it waits at most two seconds for the shutdown send and
    /// swallows any error instead of delaying or breaking exit.
    /// </summary>
    private static void OnProcessExit(object? sender, EventArgs e)
    {
        try
        {
            _ = ShutdownAsync().Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }


    public static void TrackException(Exception ex, string? additionalInfo, IDictionary<string, string>? properties = null)
        => _ = TrackExceptionAsync(ex, additionalInfo, properties);

    public static async Task<bool> TrackExceptionAsync(Exception ex, string? additionalInfo, IDictionary<string, string>? properties = null)
    {
        // A null exception or missing event-tracking configuration returns false with no request
        // and no Transmitted notification.
        if(!IsEventTrackingConfigured() || ex is null)
        {
            return false;
        }

        try
        {
            if(!IsEventTrackingConfigured())
            {
                return false;
            }

            // Sends app-start first, as TrackEventAsync does.
            await EnsureLifecycleStartedAsync();
            await InstallTokenProvider.EnsureAsync();
            Dictionary<string, string> props = properties is null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(properties);
            if(!string.IsNullOrEmpty(additionalInfo))
            {
                // Overwrites any Info key the caller supplied.
                props["Info"] = additionalInfo;
            }

            TelemetryExceptionRequest request = new()
            {
                App = EventAppName,
                ExceptionType = ex.GetType().FullName ?? ex.GetType().Name,
                Message = ex.Message,
                StackTrace = ex.ToString(),
                Properties = props,
                AppVersion = CurrentVersion,
                Os = OsInfo,
                SessionId = SessionId,
            };

            await AppControlCenterClient.Instance.TrackTelemetryExceptionAsync(request);
            // The transmission is named by the short exception type and always has level error.
            Transmitted?.Invoke(new TelemetryTransmission(DateTime.UtcNow, ex.GetType().Name, "error", props, true, null));
            return true;
        }
        catch(Exception fex)
        {
            // The failure record uses the caller's properties, without the Info entry added above.
            Transmitted?.Invoke(new TelemetryTransmission(DateTime.UtcNow, ex.GetType().Name, "error",
                new Dictionary<string, string>(properties ?? new Dictionary<string, string>()), false, fex.Message));
            Logger.Log("[ACC] TrackException failed: " + fex.Message, LogLevel.Normal);
            return false;
        }
    }

    /// <summary>
    /// Telemetry and the fetch methods check separate configuration flags, so one can be enabled
    /// without the other.
    /// </summary>
    private static bool IsEventTrackingConfigured() => AppControlCenterConfiguration.IsEventTrackingConfigured;
    private static bool IsConfigured() => AppControlCenterConfiguration.IsConfigured;

}
