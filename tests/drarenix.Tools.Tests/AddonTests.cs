/*
 * Exercises AddonService, which is static, through its public calls against the add-on billing of
 * StandIn.Server, with an in-memory store and a manual clock so cache age can be set exactly. Each
 * test resets the service in the constructor and again in Dispose. Accounts start with nothing
 * owned until a test calls Grant or GrantBalance on the server. The last tests call AddonPolicy's
 * cache and grace rules directly and replace the hub's spend call through SpendOverride to check
 * how its replies map to outcomes.
 */
using System.Net;
using drarenix.Tools.Addons;

namespace drarenix.Tools.Tests;

/// <summary>The add-on jobs from their public calls against the billing stand-in, which answers unpaid until a test grants.</summary>
public sealed class AddonTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets an empty store and a clock
    /// that has not been advanced.
    /// </summary>
    private readonly MemoryAddonStore _store = new();
    private readonly ManualClock _clock = new();

    public AddonTests()
    {
        // Reads StandIn.Server only so that its getter runs before AddonService is reset and wired
        // to this test's store and clock.
        _ = StandIn.Server;
        // AddonService keeps its state in static members, so it is reset here and given this
        // instance's store and clock, and Dispose resets it again so nothing carries into later
        // tests.
        AddonService.ResetForTests();
        AddonService.Store = _store;
        AddonService.Clock = _clock;
    }

    public void Dispose()
    {
        AddonService.ResetForTests();
        AddonService.Store = null;
    }

    /// <summary>
    /// Each account offers a consumable "credits" add-on, which has a balance, and a fixed "pro"
    /// add-on, which is owned or not. The recovery test passes its own email so that only its
    /// accounts share that address.
    /// </summary>
    private static string NewAccount(string email = "buyer@example.com") =>
        StandIn.Server.Addons.CreateAccount(StandIn.AppId, "Tools tests", email, ("credits", "consumable"), ("pro", "fixed"));

    [Fact]
    public async Task Activate_UnknownKeyFails_KnownKeyOwnsOnlyWhatATestGranted()
    {
        // An unknown key fails activation and saves nothing to the store.
        Assert.False(await AddonService.ActivateAsync("acc_unknown"));
        Assert.Null(_store.State);

        string key = NewAccount();
        // A real account activates and is saved, but owns nothing yet. A consumable with no grant
        // reads as balance 0.
        Assert.True(await AddonService.ActivateAsync(key));
        Assert.False(AddonService.HasAddon("pro"));
        Assert.Equal(0, AddonService.GetBalance("credits"));
        Assert.Equal(key, _store.State!.AccountKey);

        // Grants made on the server are seen only after the next online check, so the test
        // activates again.
        StandIn.Server.Addons.Grant(key, "pro");
        StandIn.Server.Addons.GrantBalance(key, "credits", 5);
        Assert.True(await AddonService.ActivateAsync(key));
        Assert.True(AddonService.HasAddon("pro"));
        // A fixed add-on has no balance, so GetBalance returns null for "pro" and a number only
        // for the consumable.
        Assert.Null(AddonService.GetBalance("pro"));
        Assert.Equal(5, AddonService.GetBalance("credits"));
        Assert.Equal(AddonCheckState.Valid, AddonService.CurrentState);
    }

    [Fact]
    public async Task EnsureValid_UsesCacheFor3Days_ThenChecksOnline_RefreshAlwaysChecks()
    {
        string key = NewAccount();
        Assert.True(await AddonService.ActivateAsync(key));
        StandIn.Server.Addons.Grant(key, "pro");

        // At 3 days less 1 second the cached result is still used, so EnsureValidAsync makes no
        // online check and the grant made after activation stays unseen.
        _clock.Advance(TimeSpan.FromDays(3) - TimeSpan.FromSeconds(1));
        Assert.Equal(AddonCheckState.Valid, await AddonService.EnsureValidAsync());
        Assert.False(AddonService.HasAddon("pro"));

        // At exactly 3 days the cache has expired, so the online check picks up the grant and
        // stores the clock's current time as the new refresh time.
        _clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(AddonCheckState.Valid, await AddonService.EnsureValidAsync());
        Assert.True(AddonService.HasAddon("pro"));
        Assert.Equal(_clock.GetUtcNow().UtcDateTime, _store.State!.LastRefreshedUtc);

        StandIn.Server.Addons.GrantBalance(key, "credits", 2);
        // RefreshAsync checks online whatever the cache age, so a balance granted moments earlier
        // shows up at once.
        Assert.Equal(AddonCheckState.Valid, await AddonService.RefreshAsync());
        Assert.Equal(2, AddonService.GetBalance("credits"));
    }

    [Fact]
    public async Task EnsureValid_HubUnreachableOrApiKeyRefused_KeepsAccount_GraceFor14DaysThenStale()
    {
        string key = NewAccount();
        StandIn.Server.Addons.Grant(key, "pro");
        Assert.True(await AddonService.ActivateAsync(key));

        // A refused API key counts as offline rather than as a bad account. The state is
        // OfflineGrace and the stored account key is kept. The finally block puts the right key
        // back even if the assertion fails.
        AppControlCenterConfiguration.ApiKey = "wrong-key";
        try { Assert.Equal(AddonCheckState.OfflineGrace, await AddonService.RefreshAsync()); }
        finally { AppControlCenterConfiguration.ApiKey = StandIn.ApiKey; }
        Assert.Equal(key, _store.State!.AccountKey);
        // With the key restored, the check succeeds and resets the last refresh time to the
        // clock's current value.
        Assert.Equal(AddonCheckState.Valid, await AddonService.RefreshAsync());
        Assert.True(AddonService.HasAddon("pro"));

        // From here on every status call throws, so every online check fails as if the hub could
        // not be reached.
        AddonService.StatusOverride = _ => throw new HttpRequestException("hub unreachable");

        // At exactly 14 days after the last refresh the grace still holds, and the cached "pro"
        // stays owned. One second later the state becomes Stale.
        _clock.Advance(TimeSpan.FromDays(14));
        Assert.Equal(AddonCheckState.OfflineGrace, await AddonService.EnsureValidAsync());
        Assert.True(AddonService.HasAddon("pro"));

        _clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(AddonCheckState.Stale, await AddonService.EnsureValidAsync());
    }

    [Fact]
    public async Task EnsureValid_NothingStored_IsUnactivated()
    {
        // With nothing saved, the state is Unactivated and not an error.
        Assert.Equal(AddonCheckState.Unactivated, await AddonService.EnsureValidAsync());
        Assert.False(AddonService.IsActivated);
    }

    [Fact]
    public async Task Spend_SubtractsBalance_RefusesWhenShort_OrNotConsumable()
    {
        string key = NewAccount();
        StandIn.Server.Addons.Grant(key, "pro");
        StandIn.Server.Addons.GrantBalance(key, "credits", 5);
        Assert.True(await AddonService.ActivateAsync(key));

        // Spending 3 of 5 leaves 2. A second spend of 3 is refused and leaves the balance at 2. A
        // fixed add-on cannot be spent, and an amount of 0 gives Failed.
        Assert.Equal(AddonSpendOutcome.Spent, await AddonService.SpendAsync("credits", 3, "export"));
        Assert.Equal(2, AddonService.GetBalance("credits"));
        Assert.Equal(AddonSpendOutcome.InsufficientBalance, await AddonService.SpendAsync("credits", 3, "export"));
        Assert.Equal(2, AddonService.GetBalance("credits"));
        Assert.Equal(AddonSpendOutcome.NotConsumable, await AddonService.SpendAsync("pro", 1, "export"));
        Assert.Equal(AddonSpendOutcome.Failed, await AddonService.SpendAsync("credits", 0, "export"));

        // Spending down to 0 also makes HasAddon false, so a consumable counts as owned only while
        // its balance is above 0. The refresh confirms the hub reports 0 too.
        Assert.Equal(AddonSpendOutcome.Spent, await AddonService.SpendAsync("credits", 2, "export"));
        Assert.Equal(0, AddonService.GetBalance("credits"));
        Assert.False(AddonService.HasAddon("credits"));
        Assert.Equal(AddonCheckState.Valid, await AddonService.RefreshAsync());
        Assert.Equal(0, AddonService.GetBalance("credits"));
    }

    [Fact]
    public async Task Recovery_MailedCodeReturnsTheAccountsOfTheEmail_Once()
    {
        // A fresh email per run keeps earlier recoveries on the shared server out of this one.
        string email = $"recover-{Guid.NewGuid():N}@example.com";
        string first = NewAccount(email), second = NewAccount(email);
        StandIn.Server.Addons.Grant(second, "pro");

        Assert.True(await AddonService.RequestRecoveryAsync(email));
        string code = StandIn.Server.Outbox.LastCode(email)!;
        // The wrong code is chosen so that it always differs from the mailed one.
        Assert.Null(await AddonService.ConfirmRecoveryAsync(email, code == "000000" ? "000001" : "000000"));

        var accounts = await AddonService.ConfirmRecoveryAsync(email, code);
        // Both accounts under the email come back. Both lists are sorted before comparing, because
        // the order of the reply is not fixed.
        Assert.Equal(new[] { first, second }.Order(), accounts!.Select(a => a.AccountKey).Order());
        Assert.True(accounts.Single(a => a.AccountKey == second).Addons.Single(a => a.AddonKey == "pro").Active);
        // The same code does not work twice.
        Assert.Null(await AddonService.ConfirmRecoveryAsync(email, code));
    }

    // The rules the jobs rest on.

    [Theory]
    [InlineData(null, "NoState")]
    [InlineData(-71.0, "UseCachedValid")]
    [InlineData(-72.0, "NeedsOnlineCheck")]
    [InlineData(24.0, "UseCachedValid")]
    [InlineData(30.0, "NeedsOnlineCheck")]
    public void Policy_CacheFor3Days_ClockBackBeyondSkewForcesCheck(double? refreshedHoursFromNow, string expected)
    {
        // With refresh at -71 hours the cache holds, and at -72 hours (exactly 3 days) it does
        // not. A refresh 24 hours in the future is within the 24-hour skew and still counts as
        // cached, while 30 hours in the future forces a check. The enum is compared as text
        // because InlineData carries strings.
        var now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var state = refreshedHoursFromNow is double h
            ? new AddonAccountState { AccountKey = "k", LastRefreshedUtc = now.AddHours(h) }
            : null;
        Assert.Equal(expected, AddonPolicy.EvaluateCache(state, now, TimeSpan.FromDays(3), TimeSpan.FromHours(24)).ToString());
    }

    [Fact]
    public void Policy_GraceIncludes14thDay()
    {
        // Unlike the cache limit, the grace limit is inclusive: exactly 14 days is inside it, and
        // one tick more is outside.
        var now = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        var state = new AddonAccountState { AccountKey = "k", LastRefreshedUtc = now.AddDays(-14) };
        Assert.True(AddonPolicy.IsWithinGrace(state, now, TimeSpan.FromDays(14)));
        Assert.False(AddonPolicy.IsWithinGrace(state, now.AddTicks(1), TimeSpan.FromDays(14)));
    }

    [Fact]
    public async Task Spend_MapsErrorCodes_AndKeepsTheBalanceTheHubReports()
    {
        string key = NewAccount();
        StandIn.Server.Addons.GrantBalance(key, "credits", 5);
        Assert.True(await AddonService.ActivateAsync(key));
        var sent = new List<string>();

        // The override stands in for the hub's spend call and records the value passed as idem on
        // each call.
        AddonService.SpendOverride = (_, _, _, idem, _) =>
        {
            sent.Add(idem);
            // A 402 reply with insufficient_balance carries the balance the hub reports (1), and
            // the service takes that over the locally cached 5.
            throw new AddonApiException(HttpStatusCode.PaymentRequired, "insufficient_balance", 1, "short");
        };
        Assert.Equal(AddonSpendOutcome.InsufficientBalance, await AddonService.SpendAsync("credits", 2));
        Assert.Equal(1, AddonService.GetBalance("credits"));

        AddonService.SpendOverride = (_, _, _, idem, _) => { sent.Add(idem); return Task.FromResult<AddonSpendResult?>(new() { Success = false, Error = "not_consumable" }); };
        Assert.Equal(AddonSpendOutcome.NotConsumable, await AddonService.SpendAsync("credits", 1));

        // A 404 with account_not_found and a null result both map to Failed and leave the cached
        // balance at 1.
        AddonService.SpendOverride = (_, _, _, idem, _) => { sent.Add(idem); throw new AddonApiException(HttpStatusCode.NotFound, "account_not_found", null, "gone"); };
        Assert.Equal(AddonSpendOutcome.Failed, await AddonService.SpendAsync("credits", 1));

        AddonService.SpendOverride = (_, _, _, idem, _) => { sent.Add(idem); return Task.FromResult<AddonSpendResult?>(null); };
        Assert.Equal(AddonSpendOutcome.Failed, await AddonService.SpendAsync("credits", 1));
        Assert.Equal(1, AddonService.GetBalance("credits"));
        // Four calls sent four different idem values, so every SpendAsync call creates its own
        // value.
        Assert.Equal(4, sent.Distinct().Count());
    }

    [Fact]
    public async Task Spend_NotActivated_Fails()
    {
        // With no activated account a spend fails without needing the server.
        Assert.Equal(AddonSpendOutcome.Failed, await AddonService.SpendAsync("credits", 1));
    }

    /// <summary>
    /// Load returns the very object last saved, so the service and the test see the same instance.
    /// Clear removes it.
    /// </summary>
    private sealed class MemoryAddonStore : IAddonStore
    {
        public AddonAccountState? State { get; private set; }
        public Task<AddonAccountState?> LoadAsync() => Task.FromResult(State);
        public Task SaveAsync(AddonAccountState state) { State = state; return Task.CompletedTask; }
        public Task ClearAsync() { State = null; return Task.CompletedTask; }
    }
}
