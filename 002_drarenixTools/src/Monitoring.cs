#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace drarenix.Tools;

/// <summary>
/// Class for Monitoring SDK
/// </summary>
/// <remarks>
/// Send events to the configured App Control Center endpoint.
/// </remarks>
public static class Monitoring
{
    /// <summary>
    /// Provides the current yes/no for crash and event reporting. Wired up by the
    /// app on startup, before any telemetry is sent. Defaults to always granted so
    /// code that never wires this up does not start failing closed.
    /// </summary>
    public static Func<bool> ConsentProvider { get; set; } = () => true;

    internal static bool IsConsentGiven()
    {
        // If the provider throws, consent counts as refused.
        try { return ConsentProvider(); }
        catch { return false; } // fail closed
    }

    /// <summary>
    /// Optional callback returning extra tags to attach to every telemetry event (e.g. the
    /// currently open game name/ID). Wired up by the app.
    /// </summary>
    public static Func<IDictionary<string, string>>? AdditionalTagsProvider { get; set; }

    /// <summary>
    /// Get or set the user ID for the telemetry. Can be used for logging and tracking.
    /// Please be careful with sensitive data.
    /// </summary>
    public static string? UserId { get; set; }

    /// <summary>
    /// Sends an exception. Use this if you want to track handled exceptions
    /// </summary>
    /// <param name="exc"></param>
    /// <param name="additionalinfo"></param>
    public static void SendAppException(Exception exc, string? additionalinfo = null)
    {
        // A null exception or missing consent returns silently, without the trace entry that
        // events get.
        if (exc == null || !AppControlCenterConfiguration.TelemetryEnabled || !IsConsentGiven()) return;
        Logger.Log("App-Exception: " + additionalinfo + ": " + exc.Message);

        var props = new Dictionary<string, string>();
        // The Info key is only added when there is text.
        if (!string.IsNullOrEmpty(additionalinfo)) props["Info"] = additionalinfo;
        AddAdditionalTags(props);

        AppControlCenterService.TrackException(exc, additionalinfo, props);
    }

    /// <summary>
    /// Sends an event with some named properties
    /// </summary>
    /// <param name="eventname"></param>
    /// <param name="props"></param>
    public static bool SendAppEvent(string eventname, IDictionary<string, string> props)
    {
        if (!AppControlCenterConfiguration.TelemetryEnabled || !IsConsentGiven())
        {
            Logger.Log("App-Event: " + eventname + " (transmission disabled by user)", LogLevel.Trace);
            return false;
        }

        Logger.Log("App-Event: " + eventname, LogLevel.Trace);
        // The caller's dictionary is modified in place, so a read-only dictionary throws here
        // before anything is sent.
        AddAdditionalTags(props);

        AppControlCenterService.TrackEvent(eventname, props, "info");

        // The result reports whether event tracking is configured, not whether this event was
        // delivered.
        return AppControlCenterConfiguration.IsEventTrackingConfigured;
    }

    /// <summary>
    /// Sends an event with up to two simple parameters
    /// </summary>
    /// <param name="eventname"></param>
    /// <param name="eventp1"></param>
    /// <param name="eventp2"></param>
    public static bool SendAppEvent(string eventname, string eventp1 = "", string eventp2 = "")
    {
        var p = new Dictionary<string, string>();
        // Empty parameters are left out rather than sent as empty values.
        if (!string.IsNullOrEmpty(eventp1)) p["eventp1"] = eventp1;
        if (!string.IsNullOrEmpty(eventp2)) p["eventp2"] = eventp2;

        return SendAppEvent(eventname, p);
    }

    private static void AddAdditionalTags(IDictionary<string, string> tags)
    {
        // The order matters: each write overwrites an existing key, so provider tags can replace
        // the caller's, feature, Is64Bit and user_id entries.
        tags["Is64Bit"] = Environment.Is64BitProcess.ToString();
        // A feature "Export" becomes the tag "Export used" = "true".
        foreach (var feature in FeatureUsage.GetFeatures()) tags[feature + " used"] = "true";
        if (!string.IsNullOrEmpty(UserId)) tags["user_id"] = UserId;

        var provider = AdditionalTagsProvider;
        if (provider == null) return;
        try
        {
            // If the provider throws partway, tags already copied stay in the bag.
            foreach (var pair in provider()) tags[pair.Key] = pair.Value;
        }
        catch
        {
            // never let telemetry-only tag enrichment break a real event/exception send
        }
    }

    /// <summary>
    /// Tracks that a named feature was used. The display name is sent as-is.
    /// </summary>
    /// <param name="feature">Feature display name.</param>
    public static void TrackFeatureUsed(string feature)
    {
        SendAppEvent("Feature.Used", new Dictionary<string, string> { ["feature"] = feature });
    }

    /// <summary>
    /// Sends a per-run snapshot of the simulation benchmark that PObserver / the Logs-Window otherwise
    /// hide once closed (see AppControlCenterConfiguration.SimulationBenchmarkTelemetryEnabled for the
    /// per-run throttle).
    /// </summary>
    public static bool SendBenchmarkMetrics(
        string backendName, string collisionHandler,
        int totalBodies, int heavyBodies, int lightBodies, bool isGalaxyMode,
        double speedFactor, double avgStepMs, double achievedSpeedRatio,
        double drawTimeMs, double framesPerSecond,
        double dataBrowserPreviewTimeMs, double snapshotTimeMs, double uiUpdateTimeMs,
        double frameSetupTimeMs, double d3dRenderTimeMs, double liveViewTimeMs, double overlayTimeMs,
        double theta,
        string appVersion,
        int simScore = 0)
    {
        // Invariant culture makes 1.5 always "1.5", never "1,5" on a user's locale; bool.ToString
        // gives "True"/"False" regardless of culture.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        return SendAppEvent("SimBenchmark", new Dictionary<string, string>
        {
            ["BackendName"] = backendName,
            ["CollisionHandler"] = collisionHandler,
            ["TotalBodies"] = totalBodies.ToString(culture),
            ["HeavyBodies"] = heavyBodies.ToString(culture),
            ["LightBodies"] = lightBodies.ToString(culture),
            ["IsGalaxyMode"] = isGalaxyMode.ToString(),
            ["SpeedFactor"] = speedFactor.ToString(culture),
            ["AvgStepMs"] = avgStepMs.ToString(culture),
            ["AchievedSpeedRatio"] = achievedSpeedRatio.ToString(culture),
            ["DrawTimeMs"] = drawTimeMs.ToString(culture),
            ["FramesPerSecond"] = framesPerSecond.ToString(culture),
            ["DataBrowserPreviewTimeMs"] = dataBrowserPreviewTimeMs.ToString(culture),
            ["SnapshotTimeMs"] = snapshotTimeMs.ToString(culture),
            ["UiUpdateTimeMs"] = uiUpdateTimeMs.ToString(culture),
            ["FrameSetupTimeMs"] = frameSetupTimeMs.ToString(culture),
            ["D3DRenderTimeMs"] = d3dRenderTimeMs.ToString(culture),
            ["LiveViewTimeMs"] = liveViewTimeMs.ToString(culture),
            ["OverlayTimeMs"] = overlayTimeMs.ToString(culture),
            ["Theta"] = theta.ToString(culture),
            ["AppVersion"] = appVersion,
            ["SimScore"] = simScore.ToString(culture),
        });
    }

    /// <summary>
    /// Tracks that a window or panel was opened. The window title is sent as-is.
    /// </summary>
    /// <param name="window">Window or panel display name.</param>
    public static void TrackWindow(string window)
    {
        SendAppEvent("Window.View", new Dictionary<string, string> { ["window"] = window });
    }

    /// <summary>
    /// Shutdown the SDK
    /// </summary>
    public static Task<bool> Shutdown()
    {
        return AppControlCenterService.ShutdownAsync();
    }
}
