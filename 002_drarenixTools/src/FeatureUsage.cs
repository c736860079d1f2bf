using System;
using System.Collections.Generic;
using System.Linq;

namespace drarenix.Tools;

/// <summary>
/// Collects, which features are used, that could not be seen with API-call-monitoring
/// </summary>
public static class FeatureUsage
{
    /// <summary>
    /// Entries are never removed and last for the process lifetime.
    /// </summary>
    private static readonly List<string> features = [];

    /// <summary>
    /// Adds a feature to the list of used features; prevents doubled input of the same feature-name.
    /// </summary>
    /// <param name="feature"></param>
    public static void AddFeature(string feature)
    {
        // Contains uses ordinal string equality, so "Export" and "export" are kept as two
        // features.
        if (!features.Contains(feature)) features.Add(feature);
    }

    /// <summary>
    /// gets a list of feature, used by the user, not detectable with API calls.
    /// </summary>
    /// <returns></returns>
    public static IList<string> GetFeatures()
    {
        // This returns the live list, not a copy; items added through it skip the duplicate check.
        return features;
    }
}
