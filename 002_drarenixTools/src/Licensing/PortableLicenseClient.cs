/*
 * Plain data types for portable licensing: entitlement and pool-status records with derived slot
 * counts, per-key details, results of pool registration and key generation, and a mutable state
 * class whose string properties start empty rather than null.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace drarenix.Tools.Licensing;

public sealed record PortableLicenseEntitlements(
    int TotalSlots,
    bool Unlimited,
    System.Collections.Generic.IReadOnlyList<string> AddonIds)
{
    /// <summary>
    /// Counts slots beyond the first, clamped at zero: TotalSlots 3 gives 2, and TotalSlots 0 gives
    /// 0 rather than -1.
    /// </summary>
    public int ExtraSlots => Math.Max(0, TotalSlots - 1);
}

public sealed record PortableLicensePoolStatus(
    int TotalSlots,
    int UsedSlots,
    bool Unlimited,
    System.Collections.Generic.IReadOnlyList<string> AddOnIds,
    System.Collections.Generic.IReadOnlyList<PortableLicenseKeyInfo> Keys,
    bool EmailVerificationRequired = false)
{
    /// <summary>
    /// Not clamped, so UsedSlots 5 with TotalSlots 3 gives -2.
    /// </summary>
    public int SlotsRemaining => TotalSlots - UsedSlots;
}

public sealed record PortableLicenseKeyInfo(
    int Id,
    string MachineId,
    string Status,
    string CreatedAt,
    string LastValidated,
    string? PlaintextKey = null,
    string Comment = "");

public sealed record PortableLicensePoolRegistrationResult(
    PortableLicensePoolRegistrationOutcome Outcome,
    string Message,
    PortableLicensePoolStatus? Status);

public sealed record PortableLicenseKeyGenerationResult(
    bool Success,
    string Key,
    int KeyId,
    string Message);

public sealed class PortableLicenseState
{
    public string PoolToken { get; set; } = "";
    public string PublisherUserId { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public bool PoolEmailVerified { get; set; }
    public string CachedAddOnsJson { get; set; } = "";
    public string LastValidatedUtc { get; set; } = "";
    /// <summary>
    /// Maps a string to an issued key id and starts as an empty dictionary, not null.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, int> IssuedPortableKeyIds { get; set; } = new();
}
