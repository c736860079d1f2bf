using System;
using System.Collections.Generic;

namespace drarenix.Tools.Licensing;

/// <summary>
/// Snapshot of one device's seat and subscription. The key and device id are fixed at creation,
/// while the other fields are refreshed on each validation.
/// </summary>
public sealed class LicenseState
{
    public required string LicenseKey { get; init; }

    /// <summary>
    /// Bearer token used to call pm-db-pool's key-manager.
    /// </summary>
    public string? PoolToken { get; set; }

    public bool PoolEmailVerified { get; set; }
    public required string DeviceId { get; init; }

    /// <summary>
    /// Seat inactivity limit. Not related to license term length.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }

    public string LicenseType { get; set; } = "one_time";

    /// <summary>
    /// Next subscription renewal. Distinct from <see cref="ExpiresAtUtc"/>.
    /// Empty for one-time licenses.
    /// </summary>
    public DateTime? BillingNextAtUtc { get; set; }

    public int SlotsTotal { get; set; }
    public int SlotsUsed { get; set; }

    /// <summary>
    /// Empty string means the value is unknown or not yet received.
    /// </summary>
    public string PlanId { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string Status { get; set; } = "";

    /// <summary>
    /// Marketing add-on ids from the seat snapshot.
    /// </summary>
    public string[] AddonIds { get; set; } = [];

    /// <summary>
    /// Empty when there is no subscription. It is checked together with PaddleManagementAvailable.
    /// </summary>
    public string PaddleSubscriptionId { get; set; } = "";

    /// <summary>
    /// Whether the Paddle customer portal is available. Pair with <see cref="PaddleSubscriptionId"/>.
    /// </summary>
    public bool PaddleManagementAvailable { get; set; }

    /// <summary>pm-db-pool key ids issued for cleanup — {database_id}->{key_id}.</summary>
    public Dictionary<string, int> IssuedPortableKeyIds { get; set; } = new();

    public DateTime LastValidatedUtc { get; set; }
}
