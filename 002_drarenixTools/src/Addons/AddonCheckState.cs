namespace drarenix.Tools.Addons;

// Client check state. Unactivated = no cached account key. Valid = hub result
// fresh. OfflineGrace = hub unreachable, cache within the offline grace
// period. Stale = offline grace exhausted.
public enum AddonCheckState
{
    /// <summary>
    /// Unactivated means no cached account key; Valid means the hub result is fresh.
    /// </summary>
    Unactivated,
    Valid,
    OfflineGrace,
    Stale
}
