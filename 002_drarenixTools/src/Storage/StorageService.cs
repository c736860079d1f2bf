/*
 * Keeps one encrypted-storage session as process-wide static state. It derives an encryption key
 * and an auth key from a passphrase, authenticates to the server through StorageClient, and
 * encrypts and decrypts item payloads on the client. RegisterAsync and UnlockAsync never unlock
 * directly: they end in a pending state when the server answers 403 verification_required, and
 * VerifyEmailAsync turns that pending state into active keys plus owner state persisted in
 * CredentialStore. TryResumeAsync rebuilds the active state from that persisted state without
 * contacting the server. The data methods need the unlocked state and route each call through
 * ExecuteWithReloginAsync, which logs in again on a 401 and retries once. Missing configuration or
 * a missing credential store throws InvalidOperationException; other failures are logged, tracked
 * and returned as Failed, false, null or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using drarenix.Tools.Sync;

namespace drarenix.Tools.Storage;

public static class StorageService
{
    /// <summary>
    /// Used only when registering a new owner, and it is stored with that owner. Unlock and resume
    /// read the iteration count from the cache or the server, so changing this affects new
    /// registrations only.
    /// </summary>
    private const int DefaultKdfIterations = 300_000;

    /// <summary>
    /// Active session state. PersistAndUnlockAsync and TryResumeAsync set these four fields
    /// together, and Lock clears them together. _encryptionKey alone decides IsUnlocked, and
    /// TryRequireUnlocked checks _client and _encryptionKey.
    /// </summary>
    private static string? _ownerId;
    private static byte[]? _encryptionKey;
    private static byte[]? _authKey;
    private static StorageClient? _client;

    // Set while an auth flow is waiting for email verification — held only in memory
    // until VerifyEmailAsync succeeds.
    private static string? _pendingOwnerId;
    /// <summary>
    /// These pending fields are written together by SetPendingVerification and reset together by
    /// ClearPendingVerification. IsPendingEmailVerification looks only at the owner id.
    /// </summary>
    private static byte[]? _pendingSalt;
    private static int _pendingIterations;
    private static byte[]? _pendingEncryptionKey;
    private static byte[]? _pendingAuthKey;

    /// <summary>
    /// Both values are read on every access, so each new StorageClient uses the current
    /// configuration.
    /// </summary>
    private static string BaseUrl => AppControlCenterConfiguration.BaseUrl;
    private static string ApiKey => AppControlCenterConfiguration.ApiKey;

    /// <summary>Platform-specific credential cache.</summary>
    public static IStorageCredentialStore? CredentialStore { get; set; }

    /// <summary>True once an encryption key is held in memory for the current owner.</summary>
    public static bool IsUnlocked => _encryptionKey != null;

    /// <summary>
    /// True once the most recent RegisterAsync/UnlockAsync got a verification_required
    /// response from the server and is waiting for the user's code.
    /// </summary>
    public static bool IsPendingEmailVerification => _pendingOwnerId != null;

    /// <summary>
    /// Register a new encrypted storage owner. Derives the salt and encryption key
    /// client-side; the plaintext Passphrase never leaves this process.
    /// On success the flow waits for email verification (see VerifyEmailAsync).
    /// </summary>
    public static async Task<StorageAuthOutcome> RegisterAsync(string ownerId, string passphrase)
    {
        // These three steps sit outside the try, so a configuration or credential-store error
        // throws to the caller instead of returning Failed.
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync().ConfigureAwait(false);
        var credStore = RequireCredentialStore();

        try
        {
            // A fresh salt is made for each registration. The salt and iteration count are sent in
            // the clear so another install can fetch them later through GetSaltAsync. Only the
            // auth key is sent as a credential; the encryption key stays in memory.
            byte[] salt = StorageCryptography.GenerateSalt();
            var (encryptionKey, authKey) = StorageCryptography.DeriveKeys(passphrase, salt, DefaultKdfIterations);

            var client = new StorageClient(BaseUrl, ApiKey);
            await client.RegisterOwnerAsync(
                ownerId,
                Convert.ToBase64String(salt),
                DefaultKdfIterations,
                Convert.ToBase64String(authKey)).ConfigureAwait(false);

            // The login right after registration is expected to throw 403 verification_required.
            // Both other results count as failure: a null login (rejected) and a returned session
            // (refused).
            try
            {
                var login = await client.LoginAsync(ownerId, Convert.ToBase64String(authKey))
                    .ConfigureAwait(false);
                // Registration requires email verification before a session is issued —
                // a session returned directly is treated as a protocol failure rather than
                // silently trusted.
                Logger.Log(login == null
                    ? "[Storage] RegisterAsync failed: login after registration was rejected."
                    : "[Storage] RegisterAsync refused: storage_login() returned a session directly " +
                      "instead of requiring email verification — refusing to trust it.");
                PmTelemetry.Track("pmtools.storage.register_result",
                    PmTelemetry.Props(("outcome", "failed")), "error");
                return StorageAuthOutcome.Failed;
            }
            catch (StorageApiException loginEx)
                when (loginEx.StatusCode == HttpStatusCode.Forbidden
                      && loginEx.ErrorCode == "verification_required")
            {
                // The derived keys are kept only in the pending fields. Nothing is written to the
                // credential store until VerifyEmailAsync succeeds.
                SetPendingVerification(ownerId, salt, DefaultKdfIterations, encryptionKey, authKey);
                PmTelemetry.Track("pmtools.storage.register_result",
                    PmTelemetry.Props(("outcome", "verification_required")), "info");
                return StorageAuthOutcome.VerificationRequired;
            }
        }
        catch (Exception ex)
        {
            // Any other error ends here as Failed. This includes a RegisterOwnerAsync failure and
            // any login error other than 403 verification_required.
            PmTelemetry.TrackException("pmtools.storage.register_exception", ex);
            Logger.Log($"[Storage] RegisterAsync failed: {ex.Message}");
            return StorageAuthOutcome.Failed;
        }
    }

    /// <summary>
    /// Unlock an existing storage owner. The salt is fetched from the server when it
    /// isn't already cached locally (a fresh install re-entering their passphrase).
    /// A wrong passphrase surfaces as InvalidCredentials, never as a silent success.
    /// </summary>
    public static async Task<StorageAuthOutcome> UnlockAsync(string ownerId, string passphrase)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync().ConfigureAwait(false);
        var credStore = RequireCredentialStore();

        try
        {
            var client = new StorageClient(BaseUrl, ApiKey);
            // When a cached state exists, its salt and iterations are used and the server is not
            // asked. The server lookup happens only when nothing is cached for this owner.
            var cached = await credStore.LoadOwnerStateAsync(ownerId).ConfigureAwait(false);

            byte[] salt;
            int iterations;
            if (cached != null)
            {
                salt = cached.KdfSalt;
                iterations = cached.KdfIterations;
            }
            else
            {
                var saltResult = await client.GetSaltAsync(ownerId).ConfigureAwait(false);
                // A null salt result is treated as an unregistered owner.
                if (saltResult == null)
                {
                    Logger.Log("[Storage] UnlockAsync failed: ownerId is not registered on the server.");
                    return StorageAuthOutcome.Failed;
                }

                // A malformed base64 salt throws FormatException, which the outer catch turns into
                // Failed.
                salt = Convert.FromBase64String(saltResult.KdfSalt);
                iterations = saltResult.KdfIterations;
            }

            var (encryptionKey, authKey) = StorageCryptography.DeriveKeys(passphrase, salt, iterations);

            try
            {
                // Login results map as follows. A 403 verification_required becomes pending, and a
                // 401 becomes InvalidCredentials. A null result also becomes InvalidCredentials,
                // and a returned session becomes Failed.
                var login = await client.LoginAsync(ownerId, Convert.ToBase64String(authKey))
                    .ConfigureAwait(false);
                if (login != null)
                {
                    Logger.Log("[Storage] UnlockAsync refused: storage_login() returned a session directly " +
                               "instead of requiring email verification — refusing to trust it.");
                    PmTelemetry.Track("pmtools.storage.unlock_result",
                        PmTelemetry.Props(("outcome", "failed")), "error");
                    return StorageAuthOutcome.Failed;
                }

                // A null login, with no exception, is reported the same way as a 401.
                Logger.Log("[Storage] UnlockAsync failed: invalid passphrase.");
                PmTelemetry.Track("pmtools.storage.unlock_result",
                    PmTelemetry.Props(("outcome", "invalid_credentials")), "warning");
                return StorageAuthOutcome.InvalidCredentials;
            }
            catch (StorageApiException verificationEx)
                when (verificationEx.StatusCode == HttpStatusCode.Forbidden
                      && verificationEx.ErrorCode == "verification_required")
            {
                SetPendingVerification(ownerId, salt, iterations, encryptionKey, authKey);
                PmTelemetry.Track("pmtools.storage.unlock_result",
                    PmTelemetry.Props(("outcome", "verification_required")), "info");
                return StorageAuthOutcome.VerificationRequired;
            }
            catch (StorageApiException loginEx) when (loginEx.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only 401 maps to InvalidCredentials here. A StorageApiException with any other
                // status or code falls through to the outer catch and becomes Failed.
                Logger.Log("[Storage] UnlockAsync failed: invalid passphrase.");
                PmTelemetry.Track("pmtools.storage.unlock_result",
                    PmTelemetry.Props(("outcome", "invalid_credentials")), "warning");
                return StorageAuthOutcome.InvalidCredentials;
            }
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.unlock_exception", ex);
            Logger.Log($"[Storage] UnlockAsync failed: {ex.Message}");
            return StorageAuthOutcome.Failed;
        }
    }

    /// <summary>
    /// Resume a previously unlocked session on app start. Requires the passphrase again so the
    /// client-derived encryption key can be re-derived in memory; the server session token is
    /// taken from the platform credential store.
    /// </summary>
    public static async Task<bool> TryResumeAsync(string ownerId, string passphrase)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync().ConfigureAwait(false);
        var credStore = RequireCredentialStore();

        try
        {
            var cached = await credStore.LoadOwnerStateAsync(ownerId).ConfigureAwait(false);
            // Resume needs a cached state that holds a non-empty storage token. Otherwise the
            // caller has to go through UnlockAsync.
            if (cached == null || string.IsNullOrEmpty(cached.StorageToken))
            {
                PmTelemetry.Track("pmtools.storage.resume_result",
                    PmTelemetry.Props(("outcome", "no_session")), "info");
                return false;
            }

            // A missing expiry counts as expired. The check is against DateTime.UtcNow and uses
            // <=, so a token expiring exactly now is refused.
            if (cached.StorageTokenExpiresAt is not { } expiresAt || expiresAt <= DateTime.UtcNow)
            {
                PmTelemetry.Track("pmtools.storage.resume_result",
                    PmTelemetry.Props(("outcome", "expired")), "info");
                return false;
            }

            // The keys are re-derived from the cached salt and iterations, and the server is not
            // contacted. A wrong passphrase is told by the stored auth key hash; a state stored
            // without one still returns true, and the fault shows only when a decrypt or relogin fails.
            var (encryptionKey, authKey) = StorageCryptography.DeriveKeys(passphrase, cached.KdfSalt, cached.KdfIterations);
            // The hash check applies only when AuthKeyHash is present. FixedTimeEquals also
            // returns false when the lengths differ.
            if (cached.AuthKeyHash is { } authKeyHash
                && !CryptographicOperations.FixedTimeEquals(authKeyHash, SHA256.HashData(authKey)))
            {
                PmTelemetry.Track("pmtools.storage.resume_result",
                    PmTelemetry.Props(("outcome", "invalid_credentials")), "warning");
                return false;
            }

            // Any pending verification is left untouched here. Only the active fields are
            // replaced.
            _ownerId = ownerId;
            _encryptionKey = encryptionKey;
            _authKey = authKey;
            // The client starts with the cached token. If the server later rejects it,
            // ExecuteWithReloginAsync logs in again using the re-derived auth key.
            _client = new StorageClient(BaseUrl, ApiKey) { StorageToken = cached.StorageToken };
            PmTelemetry.Track("pmtools.storage.resume_result",
                PmTelemetry.Props(("outcome", "success")), "info");
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.resume_exception", ex);
            Logger.Log($"[Storage] TryResumeAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Complete the email-verification step after RegisterAsync/UnlockAsync returned
    /// StorageAuthOutcome.VerificationRequired — exchanges the code the user
    /// received by email for a storage session. On success the owner is unlocked and
    /// persisted.
    /// </summary>
    public static async Task<bool> VerifyEmailAsync(string code)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync().ConfigureAwait(false);
        var credStore = RequireCredentialStore();

        // All four reference fields must be present. _pendingIterations is not checked because it
        // is a value type, and it is zero only after a clear.
        if (_pendingOwnerId == null || _pendingAuthKey == null || _pendingSalt == null || _pendingEncryptionKey == null)
        {
            PmTelemetry.Track("pmtools.storage.verify_email_result",
                PmTelemetry.Props(("outcome", "no_pending_verification")), "warning");
            Logger.Log("[Storage] VerifyEmailAsync failed: no pending verification — call RegisterAsync or UnlockAsync first.");
            return false;
        }

        try
        {
            var client = new StorageClient(BaseUrl, ApiKey);
            // Only the owner id and the code go to the server. The keys that get unlocked come
            // from the pending fields, not from the response.
            var login = await client.VerifyEmailAsync(_pendingOwnerId, code).ConfigureAwait(false);
            // On an empty response or an exception, the pending state is kept so the user can
            // retry the code or ask for a resend.
            if (login == null)
            {
                PmTelemetry.Track("pmtools.storage.verify_email_result",
                    PmTelemetry.Props(("outcome", "empty_response")), "warning");
                Logger.Log("[Storage] VerifyEmailAsync failed: server did not return a session after verification.");
                return false;
            }

            // The owner state is persisted before the in-memory fields are set. If the store call
            // throws, the session stays locked and the pending state remains.
            await PersistAndUnlockAsync(
                credStore,
                client,
                _pendingOwnerId,
                _pendingSalt,
                _pendingIterations,
                _pendingEncryptionKey,
                _pendingAuthKey,
                login).ConfigureAwait(false);
            // The pending state is cleared only after persisting and unlocking have both
            // completed.
            ClearPendingVerification();
            PmTelemetry.Track("pmtools.storage.verify_email_result",
                PmTelemetry.Props(("outcome", "success")), "info");
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.verify_email_exception", ex);
            Logger.Log($"[Storage] VerifyEmailAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Asks the server to send a fresh verification email for the pending
    /// registration/unlock — e.g. the first email never arrived or the code expired.
    /// </summary>
    public static async Task<bool> ResendVerificationEmailAsync()
    {
        // Unlike the other flows, this does not call InstallTokenProvider.EnsureAsync and does not
        // require a credential store.
        RequireConfigured();

        // Only the owner id and auth key are needed to resend. The salt and encryption key are not
        // used here.
        if (_pendingOwnerId == null || _pendingAuthKey == null)
        {
            PmTelemetry.Track("pmtools.storage.resend_verification_result",
                PmTelemetry.Props(("outcome", "no_pending_verification")), "warning");
            Logger.Log("[Storage] ResendVerificationEmailAsync failed: no pending verification — call RegisterAsync or UnlockAsync first.");
            return false;
        }

        try
        {
            var client = new StorageClient(BaseUrl, ApiKey);
            // The pending auth key goes along as base64, the same form that LoginAsync receives.
            await client.ResendVerificationAsync(_pendingOwnerId, Convert.ToBase64String(_pendingAuthKey))
                .ConfigureAwait(false);
            PmTelemetry.Track("pmtools.storage.resend_verification_result",
                PmTelemetry.Props(("outcome", "success")), "info");
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.resend_verification_exception", ex);
            Logger.Log($"[Storage] ResendVerificationEmailAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// This overwrites any earlier pending flow. The arrays are kept as the same instances the
    /// caller derived, not copies.
    /// </summary>
    private static void SetPendingVerification(string ownerId, byte[] salt, int iterations, byte[] encryptionKey, byte[] authKey)
    {
        _pendingOwnerId = ownerId;
        _pendingSalt = salt;
        _pendingIterations = iterations;
        _pendingEncryptionKey = encryptionKey;
        _pendingAuthKey = authKey;
    }

    /// <summary>
    /// Resetting the iteration count to 0 keeps all pending fields consistent with "nothing
    /// pending".
    /// </summary>
    private static void ClearPendingVerification()
    {
        _pendingOwnerId = null;
        _pendingSalt = null;
        _pendingIterations = 0;
        _pendingEncryptionKey = null;
        _pendingAuthKey = null;
    }

    /// <summary>
    /// Abandons an in-progress register/unlock that is waiting on email verification
    /// (IsPendingEmailVerification == true) without completing it — e.g. the user gave
    /// up on the verification view. Clears nothing already unlocked or persisted; a
    /// pending auth flow never persisted anything yet, so this just drops it.
    /// </summary>
    public static void CancelPendingVerification() => ClearPendingVerification();

    /// <summary>Lock encrypted storage: clear in-memory keys and any pending verification.</summary>
    public static void Lock()
    {
        // Only memory is cleared. The persisted owner state and token stay in the credential
        // store, so TryResumeAsync can still resume with the passphrase.
        _ownerId = null;
        _encryptionKey = null;
        _authKey = null;
        _client = null;
        ClearPendingVerification();
    }

    /// <summary>
    /// Unlike Lock, this also deletes the persisted owner state, so a later TryResumeAsync returns
    /// false with no_session.
    /// </summary>
    public static async Task LockAsync()
    {
        // The owner id is captured before Lock nulls it; otherwise the delete below would have no
        // owner to target.
        var ownerId = _ownerId;
        Lock();

        // Nothing is deleted when no session was active or no store is set. The in-memory state
        // has already been cleared either way.
        if (ownerId == null || CredentialStore == null)
        {
            return;
        }

        try
        {
            await CredentialStore.DeleteOwnerStateAsync(ownerId).ConfigureAwait(false);
            PmTelemetry.Track("pmtools.storage.lock_result",
                PmTelemetry.Props(("outcome", "session_deleted")), "info");
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.lock_exception", ex);
            // A failed delete is only logged. Memory is already locked, but the persisted session
            // may still exist.
            Logger.Log($"[Storage] LockAsync failed to clear persisted session: {ex.Message}");
        }
    }

    public static async Task<bool> SaveDataAsync(string dataKey, byte[] plaintextPayload, string contentType = "app-data")
    {
        RequireConfigured();
        // Being locked returns false without throwing. Only a missing configuration throws from
        // this method.
        if (!TryRequireUnlocked(out var client, out var encryptionKey))
        {
            return false;
        }

        try
        {
            // Encryption happens before the upload, so the server receives only the ciphertext
            // plus the caller's data key and content type.
            var ciphertext = SyncCryptography.Encrypt(encryptionKey, plaintextPayload);
            var put = await ExecuteWithReloginAsync(client, c => c.PutItemAsync(dataKey, ciphertext, contentType))
                .ConfigureAwait(false);
            // A null response from PutItemAsync is reported as not saved, even though no exception
            // occurred.
            bool saved = put != null;
            PmTelemetry.Track("pmtools.storage.save_data_result",
                PmTelemetry.Props(
                    ("outcome", saved ? "success" : "empty_response"),
                    ("content_type", contentType),
                    ("payload_bytes", (plaintextPayload?.Length ?? 0).ToString())),
                saved ? "info" : "warning");
            return saved;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.save_data_exception", ex,
                PmTelemetry.Props(
                    ("content_type", contentType),
                    ("payload_bytes", (plaintextPayload?.Length ?? 0).ToString())));
            Logger.Log($"[Storage] SaveDataAsync failed: {ex.Message}");
            return false;
        }
    }

    public static async Task<byte[]?> LoadDataAsync(string dataKey)
    {
        RequireConfigured();
        if (!TryRequireUnlocked(out var client, out var encryptionKey))
        {
            return null;
        }

        try
        {
            // A null item is reported as not_found and returns null. A decode, decryption or
            // network error also returns null, so callers cannot tell these cases apart by the
            // return value.
            var item = await ExecuteWithReloginAsync(client, c => c.GetItemAsync(dataKey)).ConfigureAwait(false);
            if (item == null)
            {
                PmTelemetry.Track("pmtools.storage.load_data_result",
                    PmTelemetry.Props(("outcome", "not_found")), "info");
                return null;
            }

            // The server's base64 ciphertext is decoded, then decrypted with the in-memory key. If
            // the key was derived from a different passphrase, the exception lands in the catch
            // below.
            var plaintextPayload = SyncCryptography.Decrypt(encryptionKey, Convert.FromBase64String(item.Ciphertext));
            PmTelemetry.Track("pmtools.storage.load_data_result",
                PmTelemetry.Props(
                    ("outcome", "success"),
                    ("content_type", item.ContentType),
                    ("payload_bytes", plaintextPayload.Length.ToString())),
                "info");
            return plaintextPayload;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.load_data_exception", ex);
            Logger.Log($"[Storage] LoadDataAsync failed: {ex.Message}");
            return null;
        }
    }

    public static async Task<IReadOnlyList<StorageItemInfo>> ListDataAsync()
    {
        RequireConfigured();
        // Listing returns metadata only, so the encryption key is discarded and nothing is
        // decrypted.
        if (!TryRequireUnlocked(out var client, out _))
        {
            return Array.Empty<StorageItemInfo>();
        }

        try
        {
            var result = await ExecuteWithReloginAsync(client, c => c.ListItemsAsync()).ConfigureAwait(false);
            if (result == null)
            {
                PmTelemetry.Track("pmtools.storage.list_data_result",
                    PmTelemetry.Props(("outcome", "empty_response")), "warning");
                return Array.Empty<StorageItemInfo>();
            }

            // Each server item is copied into a StorageItemInfo with the same five fields, in the
            // server's order.
            var items = new List<StorageItemInfo>(result.Items.Length);
            foreach (var item in result.Items)
            {
                items.Add(new StorageItemInfo(
                    item.DataKey,
                    item.ContentType,
                    item.SizeBytes,
                    item.Version,
                    item.UpdatedAt));
            }

            PmTelemetry.Track("pmtools.storage.list_data_result",
                PmTelemetry.Props(
                    ("outcome", "success"),
                    ("item_count", items.Count.ToString())),
                "info");
            return items;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.list_data_exception", ex);
            Logger.Log($"[Storage] ListDataAsync failed: {ex.Message}");
            return Array.Empty<StorageItemInfo>();
        }
    }

    public static async Task<bool> DeleteDataAsync(string dataKey)
    {
        RequireConfigured();
        if (!TryRequireUnlocked(out var client, out _))
        {
            return false;
        }

        try
        {
            // The lambda returns a null object only to fit the generic Func shape of
            // ExecuteWithReloginAsync. Success means DeleteItemAsync did not throw.
            await ExecuteWithReloginAsync(client, async c =>
            {
                await c.DeleteItemAsync(dataKey).ConfigureAwait(false);
                return (object?)null;
            }).ConfigureAwait(false);
            PmTelemetry.Track("pmtools.storage.delete_data_result",
                PmTelemetry.Props(("outcome", "success")), "info");
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("pmtools.storage.delete_data_exception", ex);
            Logger.Log($"[Storage] DeleteDataAsync failed: {ex.Message}");
            return false;
        }
    }

    private static async Task PersistAndUnlockAsync(
        IStorageCredentialStore credStore,
        StorageClient client,
        string ownerId,
        byte[] salt,
        int iterations,
        byte[] encryptionKey,
        byte[] authKey,
        StorageLoginResult login)
    {
        // The stored state holds the SHA-256 of the auth key, never the key itself or the
        // encryption key. TryResumeAsync compares against this hash.
        await credStore.StoreOwnerStateAsync(ownerId, new StorageOwnerState
        {
            OwnerId = ownerId,
            KdfSalt = salt,
            KdfIterations = iterations,
            AuthKeyHash = SHA256.HashData(authKey),
            StorageToken = login.StorageToken,
            StorageTokenExpiresAt = login.ExpiresAt
        }).ConfigureAwait(false);

        // The verified token is installed on the same client that becomes the active _client, so
        // later data calls use that session.
        client.StorageToken = login.StorageToken;
        _ownerId = ownerId;
        _encryptionKey = encryptionKey;
        _authKey = authKey;
        _client = client;
    }

    /// <summary>
    /// This retries a call at most once, after a fresh login. Any error from the second attempt
    /// propagates to the caller's catch.
    /// </summary>
    private static async Task<T?> ExecuteWithReloginAsync<T>(
        StorageClient client,
        Func<StorageClient, Task<T?>> call)
    {
        try
        {
            return await call(client).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex.Message.Contains("API Error 401") && _ownerId != null && _authKey != null)
        {
            var login = await client.LoginAsync(_ownerId, Convert.ToBase64String(_authKey)).ConfigureAwait(false);
            if (login == null)
            {
                // When the relogin returns null, the original 401 exception is rethrown with its
                // stack intact.
                throw;
            }

            // The new token replaces the old one on the shared client instance, so subsequent
            // calls through _client use it too.
            client.StorageToken = login.StorageToken;
            if (CredentialStore != null)
            {
                // The refreshed token and expiry are persisted only into an existing cached state.
                // No state is created when none is stored.
                var cached = await CredentialStore.LoadOwnerStateAsync(_ownerId).ConfigureAwait(false);
                if (cached != null)
                {
                    cached.StorageToken = login.StorageToken;
                    cached.StorageTokenExpiresAt = login.ExpiresAt;
                    await CredentialStore.StoreOwnerStateAsync(_ownerId, cached).ConfigureAwait(false);
                }
            }

            return await call(client).ConfigureAwait(false);
        }
    }

    private static bool TryRequireUnlocked(out StorageClient client, out byte[] encryptionKey)
    {
        if (_client == null || _encryptionKey == null)
        {
            Logger.Log("[Storage] Not unlocked — call RegisterAsync or UnlockAsync first.");
            // On false, both outputs are null despite their non-nullable types. Callers must check
            // the return value before using them.
            client = null!;
            encryptionKey = null!;
            return false;
        }

        client = _client;
        encryptionKey = _encryptionKey;
        return true;
    }

    private static IStorageCredentialStore RequireCredentialStore() =>
        CredentialStore ?? throw new InvalidOperationException(
            "StorageService.CredentialStore must be set before use (see pmTools.WinUI/MAUI StorageCredentialStore).");

    /// <summary>
    /// Every public flow except the lock methods and CancelPendingVerification calls this first, so
    /// use before configuration throws instead of returning a result.
    /// </summary>
    private static void RequireConfigured()
    {
        if (!AppControlCenterConfiguration.IsConfigured)
        {
            throw new InvalidOperationException(
                "StorageService is not configured — call AppControlCenterConfiguration.Configure first.");
        }
    }
}
