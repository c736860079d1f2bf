using System;
using System.Collections.Generic;

namespace drarenix.Tools;

/// <summary>
/// Direct call-site facade for App Control Center telemetry across the engine
/// and platform layers of this solution. Gated at the source by
/// <see cref="Monitoring.SendAppEvent(string, IDictionary{string, string})"/> /
/// <see cref="Monitoring.SendAppException(Exception, string)"/>.
/// </summary>
/// <remarks>
/// This class intentionally has no knowledge of any specific app or product.
/// </remarks>
internal static class PmTelemetry
{
    /// <summary>Track a custom telemetry event directly at a call site.</summary>
    public static void Track(string eventName, IDictionary<string, string>? properties = null, string type = "info")
    {
        // Exceptions are swallowed so telemetry cannot break the calling code; null properties
        // become an empty bag.
        try { AppControlCenterService.TrackEvent(eventName, properties ?? new Dictionary<string, string>(), type); }
        catch { }
    }

    /// <summary>Track an exception plus contextual properties directly at a call site.</summary>
    public static void TrackException(string eventName, Exception exception, IDictionary<string, string>? properties = null)
    {
        try { AppControlCenterService.TrackException(exception, eventName, properties ?? new Dictionary<string, string>()); }
        catch { }
    }

    /// <summary>Build a properties bag from name/value pairs.</summary>
    public static Dictionary<string, string> Props(params (string Key, string Value)[] values)
    {
        // Keys are case-insensitive and the last duplicate wins: ("a","1"),("A","2") gives one
        // entry, "a" = "2".
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in values) d[k] = v;
        return d;
    }
}
