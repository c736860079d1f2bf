namespace drarenix.Tools.BackendUi;

/// <summary>
/// Keeps the most recent telemetry transmissions in memory, for a backend UI to show (that UI is
/// not part of this library). Subscribes once to AppControlCenterService.Transmitted.
/// </summary>
public static class TelemetryMonitorBuffer
{
    public const int Capacity = 200;

    private static readonly object Sync = new();
    private static readonly LinkedList<TelemetryTransmission> Items = new();
    private static bool _subscribed;

    public static void EnsureSubscribed()
    {
        lock (Sync)
        {
            if (_subscribed)
                return;
            _subscribed = true;
            AppControlCenterService.Transmitted += Add;
        }
    }

    /// <summary>
    /// Oldest first.
    /// </summary>
    public static IReadOnlyList<TelemetryTransmission> Snapshot()
    {
        lock (Sync)
            return Items.ToList();
    }

    private static void Add(TelemetryTransmission transmission)
    {
        lock (Sync)
        {
            Items.AddLast(transmission);
            if (Items.Count > Capacity)
                Items.RemoveFirst();
        }
    }
}
