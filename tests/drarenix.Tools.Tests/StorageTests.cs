/*
 * Exercises the static StorageService end to end against StandIn.Server's storage and mail outbox:
 * registering and verifying by emailed code, unlocking, resuming from a saved owner state,
 * encrypted save, load, list and delete, and a silent relogin after the server ends a session. The
 * owner state goes to an in-memory credential store set on the service, and each test starts and
 * ends locked. Fresh owner ids keep tests apart on the shared server, and Code reads the latest
 * code sent to an owner. StorageCryptography and SyncCryptography are also checked directly for
 * key derivation and round trips.
 */
using System.Security.Cryptography;
using System.Text;
using drarenix.Tools.Storage;
using drarenix.Tools.Sync;

namespace drarenix.Tools.Tests;

/// <summary>The encrypted storage jobs of StorageService against the stand-in's storage part.</summary>
public sealed class StorageTests : IDisposable
{
    private const string Passphrase = "correct horse battery staple";
    private readonly MemoryStorageCredentialStore _store = new();

    public StorageTests()
    {
        _ = StandIn.Server;
        // The credential store is the caller's; the shared configuration leaves it unset.
        StorageService.CredentialStore = _store;
        // Locking first means no test starts with an owner left unlocked by another.
        StorageService.Lock();
    }

    public void Dispose() => StorageService.Lock();

    /// <summary>
    /// A new GUID per owner keeps server-side accounts and mails apart between tests.
    /// </summary>
    private static string NewOwner() => $"owner-{Guid.NewGuid():N}@example.test";

    /// <summary>
    /// Reads the most recent code mailed to the owner; the ! relies on one having been sent.
    /// </summary>
    private static string Code(string ownerId) => StandIn.Server.Outbox.LastCode(ownerId)!;

    /// <summary>
    /// Registers a new owner and confirms it with the mailed code, leaving the service unlocked for
    /// that owner.
    /// </summary>
    private static async Task<string> RegisterVerifiedAsync()
    {
        string ownerId = NewOwner();
        Assert.Equal(StorageAuthOutcome.VerificationRequired, await StorageService.RegisterAsync(ownerId, Passphrase));
        Assert.True(await StorageService.VerifyEmailAsync(Code(ownerId)));
        return ownerId;
    }

    [Fact]
    public async Task Register_then_verify_email_unlocks_and_saves_the_owner_state()
    {
        string ownerId = NewOwner();

        // Registration alone only waits for the code: the service isn't unlocked and nothing is
        // stored yet.
        Assert.Equal(StorageAuthOutcome.VerificationRequired, await StorageService.RegisterAsync(ownerId, Passphrase));
        Assert.True(StorageService.IsPendingEmailVerification);
        Assert.False(StorageService.IsUnlocked);
        Assert.Empty(_store.States);

        // Resending mails a second message to the same owner, and a wrong code keeps the
        // verification pending.
        Assert.True(await StorageService.ResendVerificationEmailAsync());
        Assert.Equal(2, StandIn.Server.Outbox.All.Count(m => m.To == ownerId));
        Assert.False(await StorageService.VerifyEmailAsync("000000x"));
        Assert.True(StorageService.IsPendingEmailVerification);

        // Only a correct code unlocks and stores the owner state, with 300000 KDF iterations, a
        // 16-byte salt and a session token that expires in the future.
        Assert.True(await StorageService.VerifyEmailAsync(Code(ownerId)));
        Assert.True(StorageService.IsUnlocked);
        Assert.False(StorageService.IsPendingEmailVerification);
        var state = _store.States[ownerId];
        Assert.Equal(300_000, state.KdfIterations);
        Assert.Equal(16, state.KdfSalt.Length);
        Assert.False(string.IsNullOrEmpty(state.StorageToken));
        Assert.True(state.StorageTokenExpiresAt > DateTime.UtcNow);
    }

    [Fact]
    public async Task Cancel_pending_verification_drops_the_flow()
    {
        string ownerId = NewOwner();
        Assert.Equal(StorageAuthOutcome.VerificationRequired, await StorageService.RegisterAsync(ownerId, Passphrase));

        // After cancelling, the code already mailed no longer verifies, and no resend is possible.
        StorageService.CancelPendingVerification();

        Assert.False(StorageService.IsPendingEmailVerification);
        Assert.False(await StorageService.VerifyEmailAsync(Code(ownerId)));
        Assert.False(await StorageService.ResendVerificationEmailAsync());
        Assert.False(StorageService.IsUnlocked);
        Assert.Empty(_store.States);
    }

    [Fact]
    public async Task Unlock_asks_for_verification_with_the_right_passphrase_and_refuses_a_wrong_one()
    {
        string ownerId = await RegisterVerifiedAsync();
        // LockAsync, unlike Lock, also deletes the stored owner state.
        await StorageService.LockAsync();
        Assert.Empty(_store.States);

        // Without a cached state the salt comes from the server.
        Assert.Equal(StorageAuthOutcome.InvalidCredentials, await StorageService.UnlockAsync(ownerId, "wrong passphrase"));
        // A wrong passphrase is refused outright and starts no verification.
        Assert.False(StorageService.IsPendingEmailVerification);

        // The right passphrase still needs an emailed code before the service unlocks and stores
        // the state.
        Assert.Equal(StorageAuthOutcome.VerificationRequired, await StorageService.UnlockAsync(ownerId, Passphrase));
        Assert.False(StorageService.IsUnlocked);
        Assert.True(await StorageService.VerifyEmailAsync(Code(ownerId)));
        Assert.True(StorageService.IsUnlocked);
        Assert.True(_store.States.ContainsKey(ownerId));

        // An owner never registered gives Failed rather than InvalidCredentials.
        Assert.Equal(StorageAuthOutcome.Failed, await StorageService.UnlockAsync(NewOwner(), Passphrase));
    }

    [Fact]
    public async Task Resume_from_the_saved_state_and_lock()
    {
        string ownerId = await RegisterVerifiedAsync();
        Assert.True(await StorageService.SaveDataAsync("notes", "kept"u8.ToArray()));

        // Lock keeps the stored owner state but makes loads return null until the service is
        // resumed.
        StorageService.Lock();
        Assert.False(StorageService.IsUnlocked);
        Assert.Null(await StorageService.LoadDataAsync("notes"));
        Assert.True(_store.States.ContainsKey(ownerId));

        // Resuming with the passphrase uses the stored state and reads back the earlier data.
        Assert.True(await StorageService.TryResumeAsync(ownerId, Passphrase));
        Assert.Equal("kept"u8.ToArray(), await StorageService.LoadDataAsync("notes"));

        // After LockAsync the state is gone, so there is nothing left to resume.
        await StorageService.LockAsync();
        Assert.False(StorageService.IsUnlocked);
        Assert.Empty(_store.States);
        Assert.False(await StorageService.TryResumeAsync(ownerId, Passphrase));
    }

    [Fact]
    public async Task Save_load_list_and_delete_several_keys()
    {
        string ownerId = await RegisterVerifiedAsync();
        byte[] settings = Encoding.UTF8.GetBytes("{\"volume\":7}");
        byte[] save = Encoding.UTF8.GetBytes("level 3, 120 gold");

        // The third argument sets the content type; without it the item is listed as app-data.
        Assert.True(await StorageService.SaveDataAsync("settings", settings, "settings"));
        Assert.True(await StorageService.SaveDataAsync("save", save));
        // Saving the same key again raises its version, so save ends at version 2 and settings at
        // 1.
        Assert.True(await StorageService.SaveDataAsync("save", save));
        Assert.Equal(settings, await StorageService.LoadDataAsync("settings"));
        Assert.Equal(save, await StorageService.LoadDataAsync("save"));
        // A key that was never saved loads as null.
        Assert.Null(await StorageService.LoadDataAsync("missing"));

        var items = await StorageService.ListDataAsync();
        Assert.Equal(["save", "settings"], items.Select(i => i.DataKey));
        Assert.Equal([2L, 1L], items.Select(i => i.Version));
        Assert.Equal(["app-data", "settings"], items.Select(i => i.ContentType));

        // The server holds ciphertext only: nonce, AES-GCM output and tag, decryptable only with the key.
        var client = new StorageClient(StandIn.Server.BaseUrl, StandIn.ApiKey) { StorageToken = _store.States[ownerId].StorageToken };
        var stored = await client.GetItemAsync("save");
        byte[] ciphertext = Convert.FromBase64String(stored!.Ciphertext);
        // Worked: the save text is 17 bytes, so the stored ciphertext is 45, and the listed size
        // is that ciphertext length, not the plaintext's.
        Assert.Equal(save.Length + 28, ciphertext.Length);
        Assert.DoesNotContain("gold", Encoding.UTF8.GetString(ciphertext));
        Assert.Equal(items[0].SizeBytes, ciphertext.Length);

        Assert.True(await StorageService.DeleteDataAsync("save"));
        // A second delete of the same key returns false.
        Assert.False(await StorageService.DeleteDataAsync("save"));
        Assert.Null(await StorageService.LoadDataAsync("save"));
        Assert.Equal(["settings"], (await StorageService.ListDataAsync()).Select(i => i.DataKey));
    }

    [Fact]
    public async Task A_call_after_the_server_ended_the_session_logs_in_again_and_is_retried()
    {
        string ownerId = await RegisterVerifiedAsync();
        Assert.True(await StorageService.SaveDataAsync("save", [1, 2, 3]));
        string? oldToken = _store.States[ownerId].StorageToken;
        // Counting mails first shows that the relogin below sends none.
        int mails = StandIn.Server.Outbox.All.Count;

        // The server drops the owner's sessions, so the stored token is now stale.
        StandIn.Server.Storage.ExpireSessions(ownerId);

        // The save is retried after a login that needs no email; a new token replaces the stored
        // one, and the retried save becomes version 2.
        Assert.True(await StorageService.SaveDataAsync("save", [4, 5]));
        Assert.Equal(mails, StandIn.Server.Outbox.All.Count);
        string? newToken = _store.States[ownerId].StorageToken;
        Assert.NotEqual(oldToken, newToken);
        Assert.Equal([4, 5], await StorageService.LoadDataAsync("save"));
        Assert.Equal(2, (await StorageService.ListDataAsync()).Single().Version);
    }

    [Fact]
    public void Keys_derive_deterministically_and_encryption_round_trips()
    {
        byte[] salt = StorageCryptography.GenerateSalt();
        // 1000 iterations keep the test fast; the same passphrase, salt and count give the same
        // two 32-byte keys, and changing the salt, or the count by one, changes the encryption
        // key.
        var (encKey, authKey) = StorageCryptography.DeriveKeys(Passphrase, salt, 1000);
        var again = StorageCryptography.DeriveKeys(Passphrase, salt, 1000);

        Assert.Equal(32, encKey.Length);
        Assert.Equal(32, authKey.Length);
        Assert.NotEqual(encKey, authKey);
        Assert.Equal(encKey, again.EncKey);
        Assert.Equal(authKey, again.AuthKey);
        Assert.NotEqual(encKey, StorageCryptography.DeriveKeys(Passphrase, StorageCryptography.GenerateSalt(), 1000).EncKey);
        Assert.NotEqual(encKey, StorageCryptography.DeriveKeys(Passphrase, salt, 1001).EncKey);

        byte[] plaintext = "secret"u8.ToArray();
        // Encrypt's output decrypts back with the same key, while a key from another passphrase
        // throws a CryptographicException instead of giving wrong plaintext.
        byte[] blob = SyncCryptography.Encrypt(encKey, plaintext);
        Assert.Equal(plaintext, SyncCryptography.Decrypt(encKey, blob));
        var wrongKey = StorageCryptography.DeriveKeys("other passphrase", salt, 1000).EncKey;
        Assert.ThrowsAny<CryptographicException>(() => SyncCryptography.Decrypt(wrongKey, blob));
    }

    [Fact]
    public async Task A_wrong_passphrase_on_resume_is_refused()
    {
        string ownerId = await RegisterVerifiedAsync();
        Assert.True(await StorageService.SaveDataAsync("save", [9]));
        StorageService.Lock();

        // Resume refuses a wrong passphrase against the stored state and leaves the service
        // locked; the right one still reads the data.
        Assert.False(await StorageService.TryResumeAsync(ownerId, "wrong passphrase"));
        Assert.False(StorageService.IsUnlocked);
        Assert.True(await StorageService.TryResumeAsync(ownerId, Passphrase));
        Assert.Equal([9], await StorageService.LoadDataAsync("save"));
    }

    [Fact]
    public async Task An_expired_token_is_not_resumed_and_not_renewed_with_a_wrong_key()
    {
        string ownerId = await RegisterVerifiedAsync();
        StorageService.Lock();
        var state = _store.States[ownerId];
        var expiresAt = state.StorageTokenExpiresAt;
        string? token = state.StorageToken;

        // A token whose expiry is past, or that has no expiry at all, is not resumed.
        state.StorageTokenExpiresAt = DateTime.UtcNow.AddSeconds(-1);
        Assert.False(await StorageService.TryResumeAsync(ownerId, Passphrase));
        state.StorageTokenExpiresAt = null;
        Assert.False(await StorageService.TryResumeAsync(ownerId, Passphrase));
        Assert.False(StorageService.IsUnlocked);

        // Expired on the server only: a state stored without the auth key hash resumes unchecked, and
        // the relogin with keys from a wrong passphrase is refused.
        _store.States[ownerId] = new StorageOwnerState
        {
            OwnerId = ownerId, KdfSalt = state.KdfSalt, KdfIterations = state.KdfIterations,
            StorageToken = token, StorageTokenExpiresAt = expiresAt,
        };
        StandIn.Server.Storage.ExpireSessions(ownerId);
        // The resume itself succeeds, and only the first server call, the save, shows the failure;
        // the stored token is left unchanged.
        Assert.True(await StorageService.TryResumeAsync(ownerId, "wrong passphrase"));
        Assert.False(await StorageService.SaveDataAsync("save", [1]));
        Assert.Equal(token, _store.States[ownerId].StorageToken);
    }

    private sealed class MemoryStorageCredentialStore : IStorageCredentialStore
    {
        /// <summary>
        /// Owner states keyed by owner id; storing replaces any earlier state, and loading a
        /// missing id gives null.
        /// </summary>
        public Dictionary<string, StorageOwnerState> States { get; } = new();

        public Task StoreOwnerStateAsync(string ownerId, StorageOwnerState state)
        {
            States[ownerId] = state;
            return Task.CompletedTask;
        }

        public Task<StorageOwnerState?> LoadOwnerStateAsync(string ownerId) =>
            Task.FromResult(States.GetValueOrDefault(ownerId));

        public Task DeleteOwnerStateAsync(string ownerId)
        {
            States.Remove(ownerId);
            return Task.CompletedTask;
        }
    }
}
