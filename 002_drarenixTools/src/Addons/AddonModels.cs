/*
 * Wire and persisted shapes for add-ons. The response classes map the hub's snake_case JSON
 * through JsonPropertyName and default missing strings and arrays to empty values.
 * AddonAccountState is the snapshot that AddonService fills from a status result, keeps in memory
 * and saves through IAddonStore, keyed by add-on key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace drarenix.Tools.Addons;

/// <summary>
/// One add-on attached to the buyer's account. Consumable add-ons carry a
/// <see cref="Balance"/> as well as <see cref="Active"/>.
/// </summary>
public sealed class AddonEntitlement
{
    [JsonPropertyName("addon_key")]
    public string AddonKey { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    /// <summary>
    /// AddonService rewrites this to balance &gt; 0 after a spend, so a consumable at zero reads as
    /// inactive until the next status refresh.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// Stays 0 when the hub omits it; AddonService.GetBalance reports it only when Kind is
    /// "consumable".
    /// </summary>
    [JsonPropertyName("balance")]
    public int Balance { get; set; }

    [JsonPropertyName("unit_label")]
    public string UnitLabel { get; set; } = "";
}

public sealed class AddonStatusResult
{
    [JsonPropertyName("app_id")]
    public int AppId { get; set; }

    [JsonPropertyName("addons")]
    public AddonEntitlement[] Addons { get; set; } = System.Array.Empty<AddonEntitlement>();
}

public sealed class AddonSpendResult
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("balance")]
    public int Balance { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

// An account returned by add-on self-serve recovery.
public sealed class RecoveredAddonAccount
{
    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = "";

    [JsonPropertyName("account_key")]
    public string AccountKey { get; set; } = "";

    [JsonPropertyName("addons")]
    public AddonEntitlement[] Addons { get; set; } = System.Array.Empty<AddonEntitlement>();
}

internal sealed class AddonRecoveryConfirmResult
{
    // ACC confirm-recovery responds {accounts:[...]} — never a bare array.
    [JsonPropertyName("accounts")]
    public RecoveredAddonAccount[] Accounts { get; set; } = System.Array.Empty<RecoveredAddonAccount>();
}

internal sealed class AddonErrorResponse
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Nullable so that an error body without a balance can be told apart from a balance of 0;
    /// SpendAsync updates the cache only when a value is present.
    /// </summary>
    [JsonPropertyName("balance")]
    public int? Balance { get; set; }
}

/// <summary>Persisted add-on state for one account key.</summary>
public sealed class AddonAccountState
{
    public required string AccountKey { get; init; }

    /// <summary>
    /// Stamped from AddonService.Clock each time a status result is applied; the cache age and the
    /// offline grace are both measured from it.
    /// </summary>
    public DateTime LastRefreshedUtc { get; set; }

    /// <summary>
    /// Keyed by AddonKey as received, but AddonService looks entries up by scanning the values
    /// ignoring case rather than by indexing the dictionary.
    /// </summary>
    public Dictionary<string, AddonEntitlement> Addons { get; set; } = new Dictionary<string, AddonEntitlement>();
}
