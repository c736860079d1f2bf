namespace drarenix.Tools.Sync;

/// <summary>
/// Everything this device needs to sync with a given logical group on a particular app.
/// <para>
/// Stored opaquely via <see cref="ISyncKeyStore"/>, keyed by <c>logicalGroupKey</c>; <c>AppId</c>
/// is recorded alongside the credentials for ownership and debugging.
/// </para>
/// </summary>
public sealed class SyncGroupSecret
{
    /// <summary>
    /// This is the bearer credential for every server call made on behalf of this device in the
    /// group.
    /// </summary>
    public required string DeviceToken { get; init; }
    /// <summary>
    /// This is the symmetric key for all change payloads. It is shared with other members only
    /// through the SAS-confirmed pairing wrap.
    /// </summary>
    public required byte[] GroupKey { get; init; }
    public required string DeviceId { get; init; }
    public required int AppId { get; init; }
    /// <summary>
    /// This is the highest acknowledged sequence number. It only moves forward, except for a reset
    /// to zero when the server requires a resync.
    /// </summary>
    public long LastSeenSeq { get; set; }
}
