/*
 * Keeps one buyer account's add-on entitlements in static memory, loads them lazily from
 * IAddonStore and revalidates them against the hub. EnsureValidAsync merges concurrent callers
 * into one task. RunEnsureAsync loads the state once, asks AddonPolicy whether the cached result
 * is still fresh, and otherwise calls RefreshOnlineAsync; on failure it falls back through
 * FinishOffline to OfflineGrace or Stale. ActivateAsync, SpendAsync and the check all run under
 * the _gate semaphore, while HasAddon, GetBalance and GetEntitlement read the cached state without
 * taking it. AppControlCenterConfiguration must be configured first, and Store must be set for
 * activation and checks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace drarenix.Tools.Addons;

// Pure cache and grace decisions kept apart from AddonService's I/O so they
// can be tested without touching any storage.
internal enum AddonCacheDecision
{
    NoState,
    UseCachedValid,
    NeedsOnlineCheck
}

internal static class AddonPolicy
{
    // A hub result is reused while younger than the revalidation interval; a
    // last refresh further in the future than the skew tolerance forces an
    // online check.
    internal static AddonCacheDecision EvaluateCache(AddonAccountState? state, DateTime nowUtc,
        TimeSpan revalidationInterval, TimeSpan clockSkew)
    {
        // With the defaults (3 days, 24 hours), a last refresh 2 days ago gives UseCachedValid,
        // and one 4 days ago gives NeedsOnlineCheck.
        if (state is null) return AddonCacheDecision.NoState;
        // A refresh stamped 30 hours ahead of now forces a check. One stamped 12 hours ahead
        // passes this test, gives a negative age below, and is reused as valid.
        if (nowUtc < state.LastRefreshedUtc - clockSkew)
            return AddonCacheDecision.NeedsOnlineCheck;
        if (nowUtc - state.LastRefreshedUtc < revalidationInterval)
            return AddonCacheDecision.UseCachedValid;
        return AddonCacheDecision.NeedsOnlineCheck;
    }

    internal static bool IsWithinGrace(AddonAccountState state, DateTime nowUtc, TimeSpan gracePeriod)
        => nowUtc - state.LastRefreshedUtc <= gracePeriod;
}

public static partial class AddonService
{
    public static TimeSpan RevalidationInterval { get; set; } = TimeSpan.FromDays(3);
    public static TimeSpan OfflineGracePeriod { get; set; } = TimeSpan.FromDays(14);
    public static TimeSpan ClockSkewTolerance { get; set; } = TimeSpan.FromHours(24);
    public static TimeProvider Clock { get; set; } = TimeProvider.System;

    // Serialises state access; concurrent EnsureValidAsync callers share one
    // in-flight check.
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only the reading, setting and clearing of _inFlight; state access itself is
    /// serialised by _gate.
    /// </summary>
    private static readonly object _inFlightLock = new();
    private static AddonAccountState? _state;
    /// <summary>
    /// Separates "not loaded yet" from "loaded and no account", so a missing or failed load is not
    /// retried on every call.
    /// </summary>
    private static bool _stateLoaded;
    /// <summary>
    /// The shared task of the running check; null when no check is running.
    /// </summary>
    private static Task<AddonCheckState>? _inFlight;

    // Test seams: production wiring leaves both null — a real HTTP call.
    internal static Func<string, Task<AddonStatusResult?>>? StatusOverride;
    /// <summary>
    /// Arguments follow CallSpendAsync's order: account key, add-on key, amount, idempotency key,
    /// reason.
    /// </summary>
    internal static Func<string, string, int, string, string, Task<AddonSpendResult?>>? SpendOverride;

    /// <summary>
    /// Read on every use, so each new AddonClient picks up the current configuration.
    /// </summary>
    private static string BaseUrl => AppControlCenterConfiguration.BaseUrl;
    private static string ApiKey => AppControlCenterConfiguration.ApiKey;

    /// <summary>
    /// ActivateAsync, EnsureValidAsync and RefreshAsync throw while this is null; the balance save
    /// after a spend is silently skipped instead.
    /// </summary>
    public static IAddonStore? Store { get; set; }

    /// <summary>
    /// Changed only through SetState, except in ResetForTests, which sets it without raising
    /// StateChanged.
    /// </summary>
    public static AddonCheckState CurrentState { get; private set; } = AddonCheckState.Unactivated;
    /// <summary>
    /// Reflects in-memory state only, so it stays false until an activation, check or spend has
    /// loaded the stored account.
    /// </summary>
    public static bool IsActivated => _state != null;
    /// <summary>
    /// Every raise happens inside SetState while _gate is held, so a handler must not block on
    /// ActivateAsync, SpendAsync or EnsureValidAsync.
    /// </summary>
    public static event Action<AddonCheckState>? StateChanged;

    /// <summary>Test hook: reset all cross-test state back to factory defaults.</summary>
    internal static void ResetForTests()
    {
        // Store and the StateChanged subscribers are left as they are.
        _state = null;
        _stateLoaded = false;
        _inFlight = null;
        CurrentState = AddonCheckState.Unactivated;
        StatusOverride = null;
        SpendOverride = null;
        Clock = TimeProvider.System;
        RevalidationInterval = TimeSpan.FromDays(3);
        OfflineGracePeriod = TimeSpan.FromDays(14);
        ClockSkewTolerance = TimeSpan.FromHours(24);
    }

    /// <summary>
    /// Verifies an account key against the hub and stores it. Only a
    /// hub-confirmed result is persisted.
    /// </summary>
    public static async Task<bool> ActivateAsync(string accountKey)
    {
        RequireConfigured();
        var store = RequireStore();
        // The token must be in place before the request is built, because CreateRequest reads
        // InstallTokenProvider.Current at that moment.
        await InstallTokenProvider.EnsureAsync();

        // A null key becomes empty, and surrounding whitespace is dropped before both the empty
        // check and the hub call.
        accountKey = (accountKey ?? "").Trim();
        if (accountKey.Length == 0)
        {
            PmTelemetry.Track("norraria.addons.activate_result",
                PmTelemetry.Props(("outcome", "empty_key")),
                "warning");
            return false;
        }

        // The gate is taken only after validation, so an empty key returns without waiting on a
        // running check or spend.
        await _gate.WaitAsync();
        try
        {
            AddonStatusResult? result;
            try
            {
                // Any failure, including a 404 for an unknown key, returns false and leaves the
                // previously held account untouched in memory and in the store.
                result = await CallStatusAsync(accountKey);
            }
            catch (Exception ex)
            {
                PmTelemetry.TrackException("norraria.addons.activate_exception", ex);
                Logger.Log($"[Addons] ActivateAsync failed: {ex.Message}", LogLevel.Normal);
                return false;
            }
            if (result == null)
            {
                PmTelemetry.Track("norraria.addons.activate_result",
                    PmTelemetry.Props(("outcome", "empty_response")),
                    "warning");
                Logger.Log($"[Addons] ActivateAsync failed: server returned no data.", LogLevel.Normal);
                return false;
            }

            // Replaces whatever account was held before, even one with a different key.
            var state = new AddonAccountState { AccountKey = accountKey };
            ApplyStatus(state, result);
            _state = state;
            _stateLoaded = true;
            // This save is not caught: a store failure propagates to the caller after _state has
            // already been replaced, and SetState and the telemetry below are skipped.
            await store.SaveAsync(state);

            SetState(AddonCheckState.Valid);
            PmTelemetry.Track("norraria.addons.activate_result",
                PmTelemetry.Props(
                    ("outcome", "success"),
                    ("addon_count", state.Addons.Count.ToString())),
                "info");

            Logger.Log("[Addons] Activated.", LogLevel.Normal);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public static bool HasAddon(string addonKey)
        => FindEntitlement(addonKey)?.Active == true;

    /// <summary>Remaining balance for a consumable add-on; null when the add-on is
    /// fixed or unknown.</summary>
    public static int? GetBalance(string addonKey)
    {
        var e = FindEntitlement(addonKey);
        // For example, Kind "Consumable" with Balance 5 gives 5, and Kind "fixed" gives null even
        // though Balance holds 0.
        return e != null && string.Equals(e.Kind, "consumable", StringComparison.OrdinalIgnoreCase)
            ? e.Balance
            : null;
    }

    public static AddonEntitlement? GetEntitlement(string addonKey)
        => FindEntitlement(addonKey);

    /// <summary>Spends from a consumable add-on's balance with a new idempotency key per call and
    /// keeps the balance the hub reports in the state.</summary>
    public static async Task<AddonSpendOutcome> SpendAsync(string addonKey, int amount, string reason = "")
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        await _gate.WaitAsync();
        try
        {
            // Loads the stored account lazily, so a spend works even before the first
            // EnsureValidAsync.
            await EnsureLoadedAsync();
            // With no account the spend fails without any network call.
            if (_state == null) return AddonSpendOutcome.Failed;
            try
            {
                // Every call gets a new 32-hex-digit key, so calling SpendAsync again after a
                // failure counts as a separate spend at the hub.
                var result = await CallSpendAsync(_state.AccountKey, addonKey, amount, Guid.NewGuid().ToString("N"), reason);
                if (result == null) return AddonSpendOutcome.Failed;
                // Both a success and an insufficient-balance result report the current balance,
                // which is cached; with balance 10, spending 3 stores 7, while spending 3 from 2
                // stores 2 and returns InsufficientBalance.
                if (result.Success || result.Error == "insufficient_balance") UpdateSingleBalance(addonKey, result.Balance);
                return result.Success ? AddonSpendOutcome.Spent : SpendOutcomeFor(result.Error);
            }
            catch (AddonApiException ex) when (ex.ErrorCode != null)
            {
                // The cache changes only when the error body included a balance.
                if (ex.Balance is int balance) UpdateSingleBalance(addonKey, balance);
                return SpendOutcomeFor(ex.ErrorCode);
            }
            catch (Exception ex)
            {
                Logger.Log($"[Addons] SpendAsync failed: {ex.Message}", LogLevel.Normal);
                return AddonSpendOutcome.Failed;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A null or unrecognised code maps to Failed.
    /// </summary>
    private static AddonSpendOutcome SpendOutcomeFor(string? errorCode) => errorCode switch
    {
        "insufficient_balance" => AddonSpendOutcome.InsufficientBalance,
        "not_consumable" => AddonSpendOutcome.NotConsumable,
        _ => AddonSpendOutcome.Failed
    };

    public static Task<AddonCheckState> EnsureValidAsync(bool forceOnline = false)
    {
        // The configuration and store checks throw synchronously to the caller, before any task
        // exists.
        RequireConfigured();
        RequireStore();
        lock (_inFlightLock)
        {
            // A caller that arrives while a check is running gets that check's task, so its own
            // forceOnline is ignored; a RefreshAsync during a cached check therefore does not
            // reach the hub.
            if (_inFlight == null)
            {
                _inFlight = RunEnsureAsync(forceOnline)
                    .ContinueWith(t =>
                    {
                        // _inFlight is cleared under the lock before the result is returned, so
                        // the next call starts a new check instead of reusing a finished one.
                        lock (_inFlightLock) { _inFlight = null; }
                        // GetResult rethrows the check's original exception rather than an
                        // AggregateException.
                        return t.GetAwaiter().GetResult();
                    });
            }
            return _inFlight;
        }
    }

    /// <summary>Always checks online, ignoring cache age.</summary>
    public static Task<AddonCheckState> RefreshAsync() => EnsureValidAsync(forceOnline: true);

    private static async Task<AddonCheckState> RunEnsureAsync(bool forceOnline)
    {
        var store = RequireStore();

        await _gate.WaitAsync();
        try
        {
            // A load failure is logged and treated as "no account", and because _stateLoaded is
            // then set, it is not retried during this process.
            if (!_stateLoaded)
            {
                try { _state = await store.LoadAsync(); }
                catch (Exception ex)
                {
                    Logger.Log($"[Addons] Failed to load persisted state: {ex.Message}", LogLevel.Normal);
                    _state = null;
                }
                _stateLoaded = true;
            }

            if (_state == null)
            {
                SetState(AddonCheckState.Unactivated);
                PmTelemetry.Track("norraria.addons.ensure_result",
                    PmTelemetry.Props(
                        ("outcome", "unactivated"),
                        ("force_online", forceOnline.ToString())),
                    "info");
                return CurrentState;
            }

            // Reading the time through Clock lets tests move time; this value is also the one
            // later measured against the offline grace.
            var nowUtc = Clock.GetUtcNow().UtcDateTime;
            var cache = AddonPolicy.EvaluateCache(_state, nowUtc, RevalidationInterval,
                ClockSkewTolerance);
            // forceOnline skips a fresh cache but not the NoState path above.
            if (cache == AddonCacheDecision.UseCachedValid && !forceOnline)
            {
                SetState(AddonCheckState.Valid);
                PmTelemetry.Track("norraria.addons.ensure_result",
                    PmTelemetry.Props(
                        ("outcome", "cached_valid"),
                        ("addon_count", _state.Addons.Count.ToString())),
                    "info");
                return CurrentState;
            }

            // Runs under the gate that is still held here; _gate is released in the finally block
            // only after the online call completes.
            return await RefreshOnlineAsync(store, _state, nowUtc);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The online half of the check, run inside _gate. A 401 gets one retry with a newly issued
    /// install token; an accepted key is saved as Valid; only a 404 (the hub does not know the
    /// account key) clears the stored account; any other failure falls back to the offline grace,
    /// then stale.
    /// </summary>
    private static async Task<AddonCheckState> RefreshOnlineAsync(IAddonStore store, AddonAccountState state, DateTime nowUtc)
    {
        // Ensures that a token exists before the first status call; the 401 path below replaces
        // it.
        await InstallTokenProvider.EnsureAsync();

        AddonStatusResult? result;
        try
        {
            try
            {
                result = await CallStatusAsync(state.AccountKey);
            }
            catch (AddonApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The token is dropped and reissued once; a second 401 is not retried and reaches
                // the generic catch below, which takes the offline path.
                InstallTokenProvider.Invalidate();
                await InstallTokenProvider.EnsureAsync();
                result = await CallStatusAsync(state.AccountKey);
            }
        }
        catch (AddonApiException ex) when (ex.StatusCode is { } status && status == System.Net.HttpStatusCode.NotFound)
        {
            Logger.Log($"[Addons] Hub refused the account key ({ex.ErrorCode ?? ((int)status).ToString()}) — clearing stored state.", LogLevel.Normal);
            // Clears both the memory and the store, so HasAddon returns false from here on.
            await ClearQuietAsync(store);
            SetState(AddonCheckState.Unactivated);
            PmTelemetry.Track("norraria.addons.ensure_result",
                PmTelemetry.Props(("outcome", "refused")),
                "warning");
            return CurrentState;
        }
        catch (Exception ex)
        {
            // Timeouts, network errors, unparsable bodies and non-404 API errors all land here;
            // the cached entitlements stay available.
            Logger.Log($"[Addons] Online check failed (network): {ex.Message}", LogLevel.Normal);
            return FinishOffline(state, nowUtc);
        }

        if (result == null)
        {
            Logger.Log("[Addons] Online check returned no data.", LogLevel.Normal);
            return FinishOffline(state, nowUtc);
        }

        // Replaces the entitlements and stamps LastRefreshedUtc, restarting both the revalidation
        // interval and the grace.
        ApplyStatus(state, result);
        // A failed save is only logged: memory holds the new result and the state is Valid, but
        // the store keeps the older snapshot.
        await SaveQuietAsync(store, state);
        SetState(AddonCheckState.Valid);
        PmTelemetry.Track("norraria.addons.ensure_result",
            PmTelemetry.Props(
                ("outcome", "online_valid"),
                ("addon_count", state.Addons.Count.ToString())),
            "info");
        return CurrentState;
    }

    private static AddonCheckState FinishOffline(AddonAccountState state, DateTime nowUtc)
    {
        // For example, with a last refresh 10 days ago this gives OfflineGrace, and with one 15
        // days ago it gives Stale; the entitlements stay loaded in both cases.
        if (AddonPolicy.IsWithinGrace(state, nowUtc, OfflineGracePeriod))
        {
            SetState(AddonCheckState.OfflineGrace);
            PmTelemetry.Track("norraria.addons.ensure_result",
                PmTelemetry.Props(
                    ("outcome", "offline_grace"),
                    ("addon_count", state.Addons.Count.ToString())),
                "warning");
        }
        else
        {
            SetState(AddonCheckState.Stale);
            PmTelemetry.Track("norraria.addons.ensure_result",
                PmTelemetry.Props(
                    ("outcome", "stale"),
                    ("addon_count", state.Addons.Count.ToString())),
                "error");
        }
        return CurrentState;
    }

    /// <summary>Asks the hub to email a one-time recovery code to the buyer's
    /// account email. Returns false when the request failed.</summary>
    public static async Task<bool> RequestRecoveryAsync(string email)
    {
        // Needs neither Store nor the gate, since no local state is read or changed.
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        try
        {
            // Recovery calls always go to the real hub, because StatusOverride and SpendOverride
            // do not cover them.
            var client = new AddonClient(BaseUrl, ApiKey);
            await client.RequestRecoveryAsync(email);
            PmTelemetry.Track("norraria.addons.recovery_request_result",
                PmTelemetry.Props(("outcome", "success")),
                "info");
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.addons.recovery_request_exception", ex);
            Logger.Log($"[Addons] RequestRecoveryAsync failed: {ex.Message}", LogLevel.Normal);
            return false;
        }
    }

    /// <summary>
    /// Redeems the emailed code. Returns the recovered account rows, or null
    /// on an invalid/expired code or transport failure.
    /// </summary>
    public static async Task<RecoveredAddonAccount[]?> ConfirmRecoveryAsync(string email, string code)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        try
        {
            // A success with zero accounts returns an empty array, while any failure returns null.
            // Recovered keys are not stored here; ActivateAsync is the path that persists one.
            var client = new AddonClient(BaseUrl, ApiKey);
            var accounts = await client.ConfirmRecoveryAsync(email, code);
            PmTelemetry.Track("norraria.addons.recovery_confirm_result",
                PmTelemetry.Props(
                    ("outcome", "success"),
                    ("account_count", accounts.Length.ToString())),
                "info");
            return accounts;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.addons.recovery_confirm_exception", ex);
            Logger.Log($"[Addons] ConfirmRecoveryAsync failed: {ex.Message}", LogLevel.Normal);
            return null;
        }
    }

    private static async Task EnsureLoadedAsync()
    {
        // Callers must hold _gate; this repeats RunEnsureAsync's one-time load, including its
        // handling of a failed load.
        if (_stateLoaded) return;
        var store = RequireStore();
        try { _state = await store.LoadAsync(); }
        catch (Exception ex)
        {
            Logger.Log($"[Addons] Failed to load persisted state: {ex.Message}", LogLevel.Normal);
            _state = null;
        }
        _stateLoaded = true;
    }

    private static AddonEntitlement? FindEntitlement(string addonKey)
    {
        if (_state == null) return null;
        // Matches ignoring case, so "Credits" finds an entry stored under "credits"; with no
        // account loaded it returns null.
        return System.Linq.Enumerable.FirstOrDefault(_state.Addons.Values,
            a => string.Equals(a.AddonKey, addonKey, StringComparison.OrdinalIgnoreCase));
    }

    private static Task<AddonStatusResult?> CallStatusAsync(string accountKey)
    {
        // When set, a test override replaces the HTTP call entirely.
        if (StatusOverride != null) return StatusOverride(accountKey);
        var client = new AddonClient(BaseUrl, ApiKey);
        return client.GetStatusAsync(accountKey);
    }

    private static Task<AddonSpendResult?> CallSpendAsync(string accountKey, string addonKey,
        int amount, string idempotencyKey, string reason)
    {
        if (SpendOverride != null) return SpendOverride(accountKey, addonKey, amount, idempotencyKey, reason);
        var client = new AddonClient(BaseUrl, ApiKey);
        return client.SpendAsync(accountKey, addonKey, amount, idempotencyKey, reason);
    }

    private static void ApplyStatus(AddonAccountState state, AddonStatusResult result)
    {
        // Clearing first drops add-ons the hub no longer lists; if the hub lists the same key
        // twice, the later entry wins.
        state.Addons.Clear();
        foreach (var addon in result.Addons)
            state.Addons[addon.AddonKey] = addon;
        // Stamped after the response arrives, not with the nowUtc captured before the call.
        state.LastRefreshedUtc = Clock.GetUtcNow().UtcDateTime;
    }

    // A confirmed spend changes only one add-on's balance; the refresh clock
    // is left untouched.
    private static void UpdateSingleBalance(string addonKey, int balance)
    {
        if (_state == null) return;
        // Uses the case-insensitive lookup, so an existing entry is updated in place even if the
        // caller's casing differs.
        var existing = FindEntitlement(addonKey);
        if (existing != null)
        {
            existing.Balance = balance;
            // The active flag follows the balance, so a balance of 0 marks the add-on inactive.
            existing.Active = balance > 0;
        }
        else
        {
            // An add-on missing from the cache is added as a consumable under the caller's key,
            // with empty display name and unit label.
            _state.Addons[addonKey] = new AddonEntitlement { AddonKey = addonKey, Kind = "consumable", Active = balance > 0, Balance = balance };
        }
        // The save is not awaited, so SpendAsync can return and release the gate before it
        // finishes; SaveQuietAsync logs its failures.
        _ = SaveQuietAsync(_state);
    }

    private static void SetState(AddonCheckState next)
    {
        // An unchanged state raises no event, so repeated cached Valid checks stay silent.
        if (CurrentState == next) return;
        CurrentState = next;
        // A throwing handler is logged and does not fail the check or spend that changed the
        // state.
        try { StateChanged?.Invoke(next); }
        catch (Exception ex) { Logger.Log($"[Addons] StateChanged handler threw: {ex.Message}", LogLevel.Normal); }
    }

    private static async Task SaveQuietAsync(AddonAccountState state)
    {
        // Reads the Store property and quietly does nothing when it is unset, unlike the overload
        // below, which uses the store passed in.
        if (Store == null) return;
        try { await Store.SaveAsync(state); }
        catch (Exception ex) { Logger.Log($"[Addons] Failed to persist state: {ex.Message}", LogLevel.Normal); }
    }

    private static async Task SaveQuietAsync(IAddonStore store, AddonAccountState state)
    {
        try { await store.SaveAsync(state); }
        catch (Exception ex) { Logger.Log($"[Addons] Failed to persist state: {ex.Message}", LogLevel.Normal); }
    }

    private static async Task ClearQuietAsync(IAddonStore store)
    {
        // Memory is cleared before the store, so this process treats the account as gone even if
        // ClearAsync fails; a later process may still load the old account.
        _state = null;
        // Marking the state as loaded stops a later check from reloading the account from a store
        // that failed to clear.
        _stateLoaded = true;
        try { await store.ClearAsync(); }
        catch (Exception ex) { Logger.Log($"[Addons] Failed to clear persisted state: {ex.Message}", LogLevel.Normal); }
    }

    private static IAddonStore RequireStore()
        => Store ?? throw new InvalidOperationException("AddonService.Store must be set before use (see norraRia.WinUI/WPF/MAUI AddonStore).");

    private static void RequireConfigured()
    {
        if (!AppControlCenterConfiguration.IsConfigured)
            throw new InvalidOperationException("AddonService is not configured — call AppControlCenterConfiguration.Configure first.");
    }
}
