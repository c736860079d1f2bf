/*
 * Sync contracts: a QR scanner, a store of group secrets keyed by logical group key, and records
 * for pairing results and polled changes. A poll yields ordered changes, each with a sequence
 * number and raw payload, plus flags for a required resync and rejected credentials.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace drarenix.Tools.Sync;

public interface IQrScanner
{
    Task<string?> ScanAsync(CancellationToken cancellationToken = default);
}

public interface ISyncKeyStore
{
    Task StoreGroupSecretAsync(string logicalGroupKey, SyncGroupSecret secret);
    Task<SyncGroupSecret?> LoadGroupSecretAsync(string logicalGroupKey);
    Task DeleteGroupSecretAsync(string logicalGroupKey);
    Task<IReadOnlyList<string>> ListKnownGroupIdsAsync();
}

public sealed record PairingCompletionResult(bool Success, string? DeviceId = null, string? ErrorMessage = null);

/// <summary>
/// The payload is raw bytes, and ContentType tells the reader how to interpret them.
/// </summary>
public sealed record SyncChange(long Seq, byte[] Payload, string ContentType, DateTime CreatedAt);

/// <summary>
/// CredentialsInvalid is set when the server rejected this device's token.
/// </summary>
public sealed record SyncPollResult(IReadOnlyList<SyncChange> Changes, bool ResyncRequired)
{
    /// <summary>
    /// An init-only property that sits outside the constructor, so it stays false unless set
    /// explicitly.
    /// </summary>
    public bool CredentialsInvalid { get; init; }
}
