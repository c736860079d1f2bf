/*
 * Exercises the static LicenseService and LicensePolicy against StandIn.Server, which refuses
 * every licence request, with an in-memory store and a manual clock injected through static
 * properties. Because the service is static, the constructor resets it and wires the store and
 * clock before each test, and Dispose resets it again, so no state carries over between tests.
 * Stored seeds a licence validated one day earlier. WhileServerDownAsync marks the server
 * unreachable for a single call so the offline paths can be reached. The pure policy methods are
 * checked directly with fixed times, and override delegates replace the validate and activate
 * calls so each server reason can be mapped.
 */
using System.Net;
using drarenix.Tools.Licensing;

namespace drarenix.Tools.Tests;

/// <summary>The seat licence jobs against the licence stand-in, which always refuses, and the offline rules.</summary>
public sealed class LicenseServiceTests : IDisposable
{
    private readonly MemoryLicenseStore _store = new();
    private readonly ManualClock _clock = new();

    public LicenseServiceTests()
    {
        // Evaluating StandIn.Server brings its static instance up before the service is reset and
        // pointed at this test's store and clock.
        _ = StandIn.Server;
        LicenseService.ResetForTests();
        LicenseService.Store = _store;
        LicenseService.Clock = _clock;
    }

    public void Dispose()
    {
        LicenseService.ResetForTests();
        LicenseService.Store = null;
    }

    /// <summary>
    /// Writes the state straight into the store and returns that same object, so a test can still
    /// change fields such as PoolToken afterwards; LastValidatedUtc is one day before the manual
    /// clock's now.
    /// </summary>
    private LicenseState Stored(string licenseType = "one_time") =>
        _store.State = new LicenseState
        {
            LicenseKey = "KEY-STORED",
            DeviceId = "device-1",
            LicenseType = licenseType,
            LastValidatedUtc = _clock.GetUtcNow().UtcDateTime.AddDays(-1),
        };

    /// <summary>
    /// The finally puts the server back up even if the call throws, so one test can't leave later
    /// calls failing as unreachable.
    /// </summary>
    private static async Task<T> WhileServerDownAsync<T>(Func<Task<T>> call)
    {
        StandIn.Server.Down = true;
        try { return await call(); }
        finally { StandIn.Server.Down = false; }
    }

    [Fact]
    public async Task Activate_RefusedByActivateAndPortableFallback_IsInvalidKey_NothingStored()
    {
        // The key is passed with spaces around it; with both the primary activation and the
        // portable fallback refused, the outcome is InvalidKey and the store stays empty.
        Assert.Equal(LicenseActivationOutcome.InvalidKey, await LicenseService.ActivateAsync(" KEY-1 "));

        Assert.Null(_store.State);
        Assert.Equal(LicenseCheckState.Unlicensed, LicenseService.State);
        Assert.False(LicenseService.IsLicensed);
    }

    [Fact]
    public async Task EnsureValid_NothingStoredIsUnlicensed_StoredLicenceTheServerRefusesIsRevokedAndCleared()
    {
        // With an empty store the check gives Unlicensed.
        Assert.Equal(LicenseCheckState.Unlicensed, await LicenseService.EnsureValidAsync());

        // The clock is set again after the reset, while the store set in the constructor is still
        // the one in use, as the Cleared check below shows.
        LicenseService.ResetForTests();
        LicenseService.Clock = _clock;
        Stored();
        // A refusal from a reachable server revokes the licence: the store is cleared, and both
        // CurrentLicense and IsLicensed drop.
        Assert.Equal(LicenseCheckState.Revoked, await LicenseService.EnsureValidAsync());
        Assert.True(_store.Cleared);
        Assert.Null(_store.State);
        Assert.Null(LicenseService.CurrentLicense);
        Assert.False(LicenseService.IsLicensed);
    }

    [Fact]
    public async Task EnsureValid_Unreachable_OfflineGraceFor14Days_ThenExpired()
    {
        Stored();

        // Unreachable with a one-day-old validation gives OfflineGrace and keeps the licence in
        // memory.
        Assert.Equal(LicenseCheckState.OfflineGrace, await WhileServerDownAsync(() => LicenseService.EnsureValidAsync()));
        Assert.NotNull(LicenseService.CurrentLicense);

        // Worked: the licence was validated one day before the start, so after 13 days and 1
        // second it is 14 days and 1 second old, just past the 14-day grace.
        _clock.Advance(TimeSpan.FromDays(13) + TimeSpan.FromSeconds(1));
        // Expired only stops the licence counting; the store is kept, unlike after a server
        // refusal.
        Assert.Equal(LicenseCheckState.Expired, await WhileServerDownAsync(() => LicenseService.EnsureValidAsync()));
        Assert.False(LicenseService.IsLicensed);
        Assert.NotNull(_store.State);
    }

    [Fact]
    public async Task Deactivate_OfflineKeepsTheLicence_ServerKnowsNoSuchLicence_ClearsLocally()
    {
        // With no licence stored, deactivation reports success and the store is not cleared.
        Assert.True(await LicenseService.DeactivateAsync());
        Assert.False(_store.Cleared);

        Stored();
        await WhileServerDownAsync(() => LicenseService.EnsureValidAsync());
        // Offline deactivation fails and keeps the licence so it can be freed later; online, a
        // server that knows no such licence leads to a local clear and Unlicensed.
        Assert.False(await WhileServerDownAsync(() => LicenseService.DeactivateAsync()));
        Assert.False(_store.Cleared);
        Assert.True(await LicenseService.DeactivateAsync());
        Assert.True(_store.Cleared);
        Assert.Equal(LicenseCheckState.Unlicensed, LicenseService.State);
    }

    [Fact]
    public async Task DisableForSession_OverridesGrace_BlocksActivation_LeavesStoreAlone()
    {
        Stored();
        Assert.Equal(LicenseCheckState.OfflineGrace, await WhileServerDownAsync(() => LicenseService.EnsureValidAsync()));
        var raised = new List<LicenseCheckState>();
        // The handler is attached only around the disable call, so the list holds exactly the
        // events that call raises.
        LicenseService.StateChanged += raised.Add;
        LicenseService.DisableAllLicensesForSession();
        LicenseService.StateChanged -= raised.Add;

        // A single StateChanged event with Unlicensed, even though the licence was in offline
        // grace.
        Assert.Equal(new[] { LicenseCheckState.Unlicensed }, raised);
        Assert.False(LicenseService.IsLicensed);
        Assert.Null(LicenseService.CurrentLicense);
        // The session flag outweighs the stored licence: the check reports Unlicensed, activation
        // is Failed rather than InvalidKey, and deactivation succeeds without clearing the store,
        // whose key is untouched.
        Assert.Equal(LicenseCheckState.Unlicensed, await LicenseService.EnsureValidAsync());
        Assert.Equal(LicenseActivationOutcome.Failed, await LicenseService.ActivateAsync("KEY-2"));
        Assert.True(await LicenseService.DeactivateAsync());
        Assert.False(_store.Cleared);
        Assert.Equal("KEY-STORED", _store.State!.LicenseKey);
    }

    [Fact]
    public async Task PortalPurchaseCheckout_AllUnavailable()
    {
        // No licence gives no portal URL, and a stored subscription licence doesn't either while
        // the server refuses.
        Assert.Null(await LicenseService.CreatePaddlePortalSessionUrlAsync());
        LicenseService.ResetForTests();
        Stored("subscription");
        Assert.Null(await LicenseService.CreatePaddlePortalSessionUrlAsync());

        // Purchase options come back as an object marked unavailable with no entries, not as null,
        // and a checkout URL for any price is null.
        var options = await LicenseService.GetPurchaseOptionsAsync();
        Assert.False(options!.Available);
        Assert.Empty(options.Options);
        Assert.Null(await LicenseService.CreateStripeCheckoutSessionUrlAsync(new PurchaseOption { ProviderPriceId = "price_1" }));
    }

    [Fact]
    public async Task StoreClaimAndRecovery_Refused()
    {
        // Claim, claim confirmation, recovery request and recovery confirmation each report
        // refusal in their own shape: a Failed outcome, false, or null.
        Assert.Equal(StoreClaimOutcome.Failed, (await LicenseService.ClaimFromStoreAsync("buyer@example.com")).Outcome);
        Assert.False(await LicenseService.ConfirmStoreClaimAsync("buyer@example.com", "123456"));
        Assert.False(await LicenseService.RequestRecoveryAsync("buyer@example.com"));
        Assert.Null(await LicenseService.ConfirmRecoveryAsync("buyer@example.com", "123456"));
    }

    [Fact]
    public async Task PoolCalls_WithoutPool_AllFail_NoTokenNoKey()
    {
        // Without a pool token every pool call fails and no key is issued, yet forgetting the
        // portable licence still returns true and leaves no pool token behind.
        Assert.False(await LicenseService.RequestStorePoolClaimAsync("buyer@example.com"));
        Assert.False(await LicenseService.EnsureStoreLicensePoolAsync("buyer@example.com"));
        Assert.False(await LicenseService.VerifyStorePoolClaimAsync("buyer@example.com", "123456"));
        Assert.False(await LicenseService.VerifyStorePoolEmailAsync("123456"));
        Assert.False(await LicenseService.ResendStorePoolEmailAsync());
        Assert.Null(await LicenseService.TryIssuePortableLicenseKeyAsync(null, "laptop"));
        Assert.True(await LicenseService.ForgetCurrentPortableLicenseAsync());

        Assert.False(LicenseService.HasPortableLicensePoolToken);
        Assert.Null(_store.State?.PoolToken);
    }

    [Fact]
    public async Task PoolCalls_StoredPoolTokenIsRejected_ReissueAndReplacementRefused()
    {
        // Stored returns the state object held in the store, so setting PoolToken and
        // PoolEmailVerified here changes the stored licence itself.
        var state = Stored("portable");
        state.PoolToken = "pool-stored";
        state.PoolEmailVerified = true;

        // The server rejects the stored pool token: no key is issued or recorded in
        // IssuedPortableKeyIds, and afterwards HasPortableLicensePoolToken is false.
        Assert.Null(await LicenseService.TryIssuePortableLicenseKeyAsync("paired", "laptop"));
        Assert.Empty(state.IssuedPortableKeyIds);
        Assert.False(await LicenseService.VerifyStorePoolEmailAsync("123456"));
        Assert.False(await LicenseService.ResendStorePoolEmailAsync("buyer@example.com"));
        Assert.False(LicenseService.HasPortableLicensePoolToken);

        // Forgetting clears the whole stored licence, not just the pool token.
        Assert.True(await LicenseService.ForgetCurrentPortableLicenseAsync());
        Assert.True(_store.Cleared);
    }

    [Fact]
    public void Policy_EvaluateCache_WindowSkewAndExpiry()
    {
        // A fixed UTC now makes the relative times below exact; the cache window is one day and
        // the skew 24 hours.
        var now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var window = TimeSpan.FromDays(1);
        var skew = TimeSpan.FromHours(24);
        LicenseState At(double hoursAgo, double? expiresInHours = null) => new()
        {
            LicenseKey = "K", DeviceId = "D", LastValidatedUtc = now.AddHours(-hoursAgo),
            ExpiresAtUtc = expiresInHours is { } h ? now.AddHours(h) : null,
        };

        // A null state gives NoState before any time is compared.
        Assert.Equal(CacheDecision.NoState, LicensePolicy.EvaluateCache(null, now, window, skew));
        // Worked: 23 hours since the last check is inside the one-day window, so the cache serves;
        // at exactly 24 hours it no longer does and an online check is needed.
        Assert.Equal(CacheDecision.UseCachedValid, LicensePolicy.EvaluateCache(At(23), now, window, skew));
        Assert.Equal(CacheDecision.NeedsOnlineCheck, LicensePolicy.EvaluateCache(At(24), now, window, skew));
        // A clock up to the skew behind the last check still serves the cache; further back it checks online.
        Assert.Equal(CacheDecision.UseCachedValid, LicensePolicy.EvaluateCache(At(-23), now, window, skew));
        // Worked: -25 puts the last check 25 hours ahead of now, one hour beyond the 24-hour skew.
        Assert.Equal(CacheDecision.NeedsOnlineCheck, LicensePolicy.EvaluateCache(At(-25), now, window, skew));
        // Expiry beats a fresh cache once past the skew.
        Assert.Equal(CacheDecision.ExpiredSubscription, LicensePolicy.EvaluateCache(At(1, -25), now, window, skew));
        // Expiry 23 hours ago is still within the 24-hour skew, so the one-hour-old cache is used;
        // at 25 hours ago the result was ExpiredSubscription.
        Assert.Equal(CacheDecision.UseCachedValid, LicensePolicy.EvaluateCache(At(1, -23), now, window, skew));
    }

    [Fact]
    public void Policy_AfterNetworkFailure_GraceInclusive_ExpiryFirst()
    {
        var now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var grace = TimeSpan.FromDays(7);
        var skew = TimeSpan.FromHours(24);
        LicenseState At(TimeSpan ago, DateTime? expires = null) => new()
        {
            LicenseKey = "K", DeviceId = "D", LastValidatedUtc = now - ago, ExpiresAtUtc = expires,
        };

        // The seven-day grace is inclusive: a last check exactly seven days ago is still
        // OfflineGrace, and one second more is Expired.
        Assert.Equal(LicenseCheckState.OfflineGrace, LicensePolicy.AfterNetworkFailure(At(grace), now, grace, skew));
        Assert.Equal(LicenseCheckState.Expired, LicensePolicy.AfterNetworkFailure(At(grace + TimeSpan.FromSeconds(1)), now, grace, skew));
        // ExpiresAtUtc is checked before grace: a check made right now still gives Expired when
        // expiry is 25 hours past, beyond the skew, while 23 hours past stays in grace.
        Assert.Equal(LicenseCheckState.Expired, LicensePolicy.AfterNetworkFailure(At(TimeSpan.Zero, now.AddHours(-25)), now, grace, skew));
        Assert.Equal(LicenseCheckState.OfflineGrace, LicensePolicy.AfterNetworkFailure(At(TimeSpan.Zero, now.AddHours(-23)), now, grace, skew));
    }

    [Fact]
    public async Task ValidationReasons_MapToStates_OnlyExpiredKeepsTheStore()
    {
        // Each case starts from a fresh service, a reset Cleared flag and a stored licence; the
        // override makes the server answer invalid with the given reason.
        foreach (var (reason, state, cleared) in new[]
                 {
                     ("license_expired", LicenseCheckState.Expired, false),
                     ("not_activated", LicenseCheckState.Revoked, true),
                     ("revoked", LicenseCheckState.Revoked, true),
                     ("something_new", LicenseCheckState.Revoked, true),
                 })
        {
            LicenseService.ResetForTests();
            LicenseService.Clock = _clock;
            _store.Cleared = false;
            Stored();
            LicenseService.ValidateOverride = (_, _) => Task.FromResult(new LicenseStatusResult { Valid = false, Reason = reason });

            // Only license_expired keeps the store and CurrentLicense; not_activated, revoked and
            // any reason not listed, such as something_new, are treated as revoked and clear both.
            Assert.Equal(state, await LicenseService.EnsureValidAsync());
            Assert.Equal(cleared, _store.Cleared);
            Assert.Equal(cleared, LicenseService.CurrentLicense is null);
        }
    }

    [Fact]
    public async Task ActivationRejections_MapToOutcomes()
    {
        // The portable fallback fails in transport here, so inside the loop the primary error code
        // alone picks the outcome; rate_limited has no mapping of its own and becomes Failed.
        LicenseService.ActivatePortableOverride = (_, _) => throw new HttpRequestException("unreachable");
        foreach (var (code, outcome) in new[]
                 {
                     ("license_not_found", LicenseActivationOutcome.InvalidKey),
                     ("no_free_device_slots", LicenseActivationOutcome.NoSlotsAvailable),
                     ("license_expired", LicenseActivationOutcome.Expired),
                     ("license_revoked", LicenseActivationOutcome.Revoked),
                     ("rate_limited", LicenseActivationOutcome.Failed),
                 })
        {
            LicenseService.ActivateOverride = (_, _, _) => throw new LicenseApiException(HttpStatusCode.Forbidden, code, code);
            Assert.Equal(outcome, await LicenseService.ActivateAsync("KEY-1"));
        }

        // The portable fallback's reason wins over the primary error; a transport failure is Failed.
        LicenseService.ActivatePortableOverride = (_, _) => Task.FromResult(new LicenseStatusResult { Reason = "license_expired" });
        // Trace: the primary override still throws rate_limited, yet the fallback's
        // license_expired turns the result into Expired; once the primary fails in transport, the
        // result is Failed even though the fallback would still say expired.
        Assert.Equal(LicenseActivationOutcome.Expired, await LicenseService.ActivateAsync("KEY-1"));
        LicenseService.ActivateOverride = (_, _, _) => throw new HttpRequestException("unreachable");
        Assert.Equal(LicenseActivationOutcome.Failed, await LicenseService.ActivateAsync("KEY-1"));
        // None of these rejections saved anything.
        Assert.Null(_store.State);
    }
}

/// <summary>The caller's licence store, in memory.</summary>
internal sealed class MemoryLicenseStore : ILicenseStore
{
    /// <summary>
    /// Cleared is set only by ClearAsync and never reset here, so tests that check it after several
    /// steps reset it themselves.
    /// </summary>
    public LicenseState? State { get; set; }
    public bool Cleared { get; set; }
    public Task<LicenseState?> LoadAsync() => Task.FromResult(State);
    public Task SaveAsync(LicenseState state) { State = state; return Task.CompletedTask; }
    public Task ClearAsync() { State = null; Cleared = true; return Task.CompletedTask; }
}
