/*
 * Runs PortableLicenseService's licence and pool calls against StandIn.Server, which refuses every
 * licence key and every pool token. It checks what the service reports and what it keeps in its
 * saved state. The service is static, so all tests share one static in-memory store, and
 * LiveStateAsync returns the state object the service works on. Tests edit that object directly to
 * set up a stored key or pool token, and every test that sets a pool token clears it again in
 * finally, so later tests find no pool.
 */
using drarenix.Tools.Licensing;

namespace drarenix.Tools.Tests;

/// <summary>The portable licence jobs against the licence stand-in, which always refuses.</summary>
public sealed class LicensePortableTests
{
    // The service loads its state once per process, so every test shares this caller's store.
    private static readonly MemoryPortableLicenseStore Store = new();

    public LicensePortableTests()
    {
        _ = StandIn.Server;
        PortableLicenseService.Store = Store;
    }

    /// <summary>The state the service works on: once it has saved, the caller's store holds that object.</summary>
    private static async Task<PortableLicenseState> LiveStateAsync()
    {
        // If nothing has been saved yet, a pool creation attempt, which fails, still makes the
        // service save its state, and that object is returned.
        if (Store.State is null) await PortableLicenseService.EnsurePoolCreatedAsync("owner@example.com");
        return Store.State!;
    }

    [Fact]
    public async Task Initialize_EmptyStoreStaysInactive_StoredKeyIsRefusedAndCleared()
    {
        // With nothing stored, initialization stays inactive.
        await PortableLicenseService.InitializeAsync();
        Assert.False(PortableLicenseService.IsActive);

        var state = await LiveStateAsync();
        // A key put into the live state is checked on the next initialization. It is refused there
        // and cleared to an empty string.
        state.LicenseKey = "PORT-STORED";
        await PortableLicenseService.InitializeAsync();

        Assert.False(PortableLicenseService.IsActive);
        Assert.Empty(PortableLicenseService.GrantedAddOnIds);
        Assert.Equal("", state.LicenseKey);
    }

    [Fact]
    public async Task Activate_RefusedAsInvalidKey_NothingStored()
    {
        // A blank entry gets its own message and is not sent as a key. Any real key is refused as
        // invalid and not stored.
        Assert.Equal((false, "No key entered."), await PortableLicenseService.ActivateAsync("  "));
        Assert.Equal((false, "Invalid key."), await PortableLicenseService.ActivateAsync(" PORT-1 "));

        Assert.False(PortableLicenseService.IsActive);
        Assert.Equal("", (await LiveStateAsync()).LicenseKey);
    }

    [Fact]
    public async Task Revalidate_ServerDownKeepsKeyInactive_HardRejectionClearsIt()
    {
        var state = await LiveStateAsync();
        state.LicenseKey = "PORT-STORED";

        // With the server down the stored key is kept but not active. Once the server answers, the
        // hard rejection clears it. The finally block brings the server back even if revalidation
        // throws.
        StandIn.Server.Down = true;
        try { await PortableLicenseService.RevalidateAsync(); }
        finally { StandIn.Server.Down = false; }
        Assert.Equal("PORT-STORED", state.LicenseKey);
        Assert.False(PortableLicenseService.IsActive);

        await PortableLicenseService.RevalidateAsync();
        Assert.Equal("", state.LicenseKey);
        Assert.False(PortableLicenseService.IsActive);
    }

    [Fact]
    public async Task PoolCalls_WithoutPool_CreationRefused()
    {
        var state = await LiveStateAsync();
        // An empty PoolToken means no pool.
        state.PoolToken = "";

        var created = await PortableLicenseService.EnsurePoolCreatedAsync("owner@example.com");
        Assert.Equal(PortableLicensePoolRegistrationOutcome.Failed, created.Outcome);
        Assert.Equal("Server error: 403", created.Message);
        // Even though creation is refused, a publisher id starting with "app_" has been recorded.
        Assert.StartsWith("app_", state.PublisherUserId);
        Assert.False(PortableLicenseService.HasPortableLicensePoolToken);

        Assert.Equal((false, "Not registered with the license server."), await PortableLicenseService.VerifyPoolEmailAsync("123456"));
        // Without a pool, sync reports success with "Not registered." while the other pool calls
        // fail or return null. Forgetting the current portable licence still succeeds.
        Assert.Equal((true, "Not registered."), await PortableLicenseService.SyncAddOnsAsync());
        Assert.Null(await PortableLicenseService.GetPoolStatusAsync());
        Assert.False((await PortableLicenseService.GeneratePortableKeyAsync()).Success);

        var reissue = await PortableLicenseService.CompleteReissueAsync("123456");
        Assert.Equal(PortableLicensePoolRegistrationOutcome.Failed, reissue.Outcome);
        Assert.Equal((false, "Server error: 404"), await PortableLicenseService.ResendReissueCodeAsync());
        Assert.True(await PortableLicenseService.ForgetCurrentPortableLicenseAsync());
    }

    [Fact]
    public async Task PoolCalls_StoredTokenRejected_TokenAndKeyIdsKept()
    {
        var state = await LiveStateAsync();
        // A stored token plus a verified email and an issued key id look like a live pool, which
        // the server then rejects.
        state.PoolToken = "pool-stored";
        state.PoolEmailVerified = true;
        state.IssuedPortableKeyIds["PORT-CHILD"] = 7;
        try
        {
            Assert.Equal(PortableLicensePoolRegistrationOutcome.Failed,
                (await PortableLicenseService.EnsurePoolCreatedAsync("owner@example.com")).Outcome);
            Assert.Equal((false, "Invalid code."), await PortableLicenseService.VerifyPoolEmailAsync("123456"));
            Assert.Equal((false, "Server error: 401"), await PortableLicenseService.ResendPoolEmailAsync());
            Assert.Equal((false, "Server error: 401"), await PortableLicenseService.SyncAddOnsAsync());
            Assert.Null(await PortableLicenseService.GetPoolStatusAsync());

            var generated = await PortableLicenseService.GeneratePortableKeyAsync();
            Assert.Equal((false, "", "Server error: 403"), (generated.Success, generated.Key, generated.Message));
            Assert.Equal((false, "Server error: 401"), await PortableLicenseService.RevokeKeyAsync("PORT-CHILD"));

            // After all these refusals the pool token and the issued key id are still kept.
            Assert.True(PortableLicenseService.HasPortableLicensePool);
            Assert.Equal(7, state.IssuedPortableKeyIds["PORT-CHILD"]);
        }
        finally
        {
            // Clears the pool again so tests that share the static store start without one.
            state.PoolToken = "";
            state.IssuedPortableKeyIds.Clear();
        }
    }

    /// <summary>
    /// Keeps the last saved object so LiveStateAsync can hand the test the same instance the
    /// service uses.
    /// </summary>
    private sealed class MemoryPortableLicenseStore : IPortableLicenseStore
    {
        public PortableLicenseState? State { get; private set; }
        public Task<PortableLicenseState?> LoadAsync() => Task.FromResult(State);
        public Task SaveAsync(PortableLicenseState state) { State = state; return Task.CompletedTask; }
    }
}
