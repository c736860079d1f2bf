/*
 * Keeps one installation's portable license state in static memory, loading it once from the
 * optional store and saving it back after changes. Two flows share that state. Key activation and
 * revalidation go through CallValidateAsync and the license client. The pool calls go through
 * SendJsonAsync with the pool token header: creating a pool, verifying its email, reissuing its
 * token, syncing entitlements, reading status, and generating or revoking keys. Every public
 * method first awaits EnsureLoadedAsync, so fields are read only after the store has been read.
 * Most network and parse failures are caught, logged and turned into result tuples or records with
 * user-facing messages.
 */
using System.Diagnostics.CodeAnalysis;
using System.Management;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace drarenix.Tools.Licensing;

/// <summary>
/// Handles portable client licenses. Activation/refresh proxies to the shared
/// release server using <see cref="LicenseClient"/>; the persisted <see cref="PortableLicenseState"/>
/// stores the local cache, batch pool token, and issued key ids on top.
/// </summary>
public static class PortableLicenseService
{
    /// <summary>
    /// With a zero TTL, IsCacheValid is only true when the stored validation time lies ahead of the
    /// current clock, so startup normally waits for the online check.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.Zero;    // always contact server
    /// <summary>
    /// One shared client serves every pool request. A request that runs past 20 seconds is
    /// cancelled with an exception, which the callers' catch blocks report as a network error.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// ValidateOnlineAsync erases the stored key only for these reasons, matched case-sensitively.
    /// Any other reason, such as network_error or server_error, leaves the key and the current
    /// IsActive value untouched.
    /// </summary>
    private static readonly HashSet<string> HardRejectionReasons = new()
        { "revoked", "machine_mismatch", "expired", "invalid_key", "license_revoked", "license_expired", "license_not_found" };
    /// <summary>
    /// In-memory copy of the persisted state. EnsureLoadedAsync replaces it once; after that it is
    /// changed in place, with SaveAsync called after the changes.
    /// </summary>
    private static PortableLicenseState _state = new();
    /// <summary>
    /// Set after the first load, so the store is read at most once per process.
    /// HasPortableLicensePool and HasPortableLicensePoolToken report false until some async method
    /// has run.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Cache for GetWindowsMachineId, so the WMI queries run once per process.
    /// </summary>
    private static string _machineId;

    /// <summary>
    /// Optional persistence. When null, state lives only in memory and SaveAsync does nothing.
    /// </summary>
    public static IPortableLicenseStore Store { get; set; }

    /// <summary>
    /// Product-specific prefix appended to the generated publisher user id
    /// (e.g. "app_" → "app_&lt;guid&gt;"). Set by the host product at startup.
    /// </summary>
    public static string PublisherUserIdPrefix { get; set; } = "app_";

    /// <summary>
    /// Product hook returning the portable-relevant entitlements (add-on ids,
    /// extra slots, unlimited flag). Used when reading pool status /
    /// syncing add-ons.
    /// </summary>
    public static Func<Task<PortableLicenseEntitlements>> EntitlementsProvider { get; set; }

    /// <summary>
    /// Product-specific device id. When null or returning null, the service falls
    /// back to a WMI-derived machine id on Windows and a hash of the machine name elsewhere.
    /// </summary>
    public static Func<string> DeviceIdProvider { get; set; }

    /// <summary>True when a portable license key is cached and in force.</summary>
    public static bool IsActive { get; private set; }

    /// <summary>
    /// Holds the add-on ids from the last successful validation or from the cache, and is empty
    /// when no key is active. ValidateOnlineAsync compares against it before replacing it, to
    /// decide whether to raise AddOnsChanged.
    /// </summary>
    public static IReadOnlyList<string> GrantedAddOnIds { get; private set; } = Array.Empty<string>();

    /// <summary>True when a batch pool is registered and email-verified.</summary>
    public static bool HasPortableLicensePool =>
        _loaded && !string.IsNullOrWhiteSpace(_state.PoolToken) && _state.PoolEmailVerified;

    /// <summary>True when a pool token is stored, even if email verification is incomplete.</summary>
    public static bool HasPortableLicensePoolToken => _loaded && !string.IsNullOrWhiteSpace(_state.PoolToken);

    /// <summary>Raised when the portable client's add-on set changes after a revalidation.</summary>
    public static event EventHandler AddOnsChanged;

    /// <summary>
    /// Initializes the portable license service (typically at app startup).
    /// Attempts online validation immediately, with fallback to cache if
    /// the server is unreachable.
    /// </summary>
    public static async Task InitializeAsync()
    {
        // Loads state before reading the key, so a stored activation is picked up on the first
        // call.
        await EnsureLoadedAsync();
        // Without a stored key there is nothing to validate, so the flags are reset and no network
        // call is made.
        if (string.IsNullOrEmpty(_state.LicenseKey)) { IsActive = false; GrantedAddOnIds = Array.Empty<string>(); return; }

        // When the cache counts as fresh, the cached add-ons are used at once and validation
        // continues in the background. Its task is discarded, so its outcome only shows through
        // IsActive, GrantedAddOnIds and AddOnsChanged.
        if (IsCacheValid(_state)) { LoadFromCache(_state); _ = ValidateOnlineAsync(_state.LicenseKey); return; }

        // Otherwise the caller waits for the server. On a network failure IsActive keeps its
        // current value (false in a fresh process), because ValidateOnlineAsync only changes state
        // on success or a hard rejection.
        await ValidateOnlineAsync(_state.LicenseKey);
    }

    /// <summary>
    /// Re-validates the portable client license on demand (e.g. after the user regains connectivity).
    /// </summary>
    public static async Task RevalidateAsync()
    {
        await EnsureLoadedAsync();
        // Does nothing when no key is stored. The outcome is reported only through the static
        // properties and the event, not a return value.
        if (!string.IsNullOrEmpty(_state.LicenseKey))
            await ValidateOnlineAsync(_state.LicenseKey);
    }

    /// <summary>
    /// Activates a portable license key.
    /// </summary>
    /// <returns>(success, message) where message is a friendly explanation.</returns>
    public static async Task<(bool success, string message)> ActivateAsync(string key)
    {
        await EnsureLoadedAsync();
        // Null is treated as empty and surrounding whitespace is removed, so a pasted key with a
        // trailing newline is still sent clean.
        key = (key ?? "").Trim();
        if (key.Length == 0) return (false, "No key entered.");

        // The key is validated against the server before any state is touched, so a rejected key
        // never replaces a working one.
        var (ok, addOns, reason) = await CallValidateAsync(key);
        // The reason code becomes a friendly message. Unknown codes such as network_error are
        // shown after an "Activation failed:" prefix.
        if (!ok) return (false, MapActivationFailure(reason));

        // The key is stored only after the server accepted it; PersistCache then stamps the
        // validation time that IsCacheValid reads.
        _state.LicenseKey = key;
        PersistCache(_state, addOns);
        IsActive = true;
        GrantedAddOnIds = addOns;
        await SaveAsync();
        // The success message lists the granted add-ons: for example ["a","b"] gives "a, b", and
        // an empty list gives "no add-ons".
        return (true, string.Join(", ", addOns.DefaultIfEmpty("no add-ons")));
    }

    /// <summary>
    /// Ensures the local pool row exists on the server for this
    /// installation, minting a persistent publisher user id if needed and creating the
    /// pool using the install's current slot quota.
    /// </summary>
    public static async Task<PortableLicensePoolRegistrationResult> EnsurePoolCreatedAsync(string email)
    {
        await EnsureLoadedAsync();
        // An existing token short-circuits registration. The email argument is ignored and the
        // current pool status decides the outcome.
        if (!string.IsNullOrEmpty(_state.PoolToken))
        {
            // GetPoolStatusAsync returns null after clearing the token on a 404, on 401/403, on
            // other errors or on network failures; all of these are reported here as Failed.
            var existing = await GetPoolStatusAsync();
            return existing is not null
                ? new PortableLicensePoolRegistrationResult(PortableLicensePoolRegistrationOutcome.Registered, "Already registered.", existing)
                : new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed,
                    "Pool status could not be retrieved.",
                    null);
        }

        email = (email ?? "").Trim();
        // The email is required for create-pool; whitespace-only input counts as empty.
        if (email.Length == 0)
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Failed, "Please enter an email address.", null);

        try
        {
            // The publisher user id is created and saved before the request. A retry after a
            // failure therefore reuses the same id, and a 409 then leads into the reissue path for
            // it.
            var publisherUserId = await GetOrCreatePublisherUserIdAsync();
            // With no EntitlementsProvider set, the body falls back to one extra slot, not
            // unlimited, with no add-ons.
            var ents = await GetEntitlementsAsync();
            // publisher_user_id and store_user_id carry the same value. The dictionary serializes
            // to a JSON object with exactly these keys.
            var body = new Dictionary<string, object>
            {
                ["addon_ids"] = ents.AddonIds,
                ["extra_slots"] = ents.ExtraSlots,
                ["unlimited"] = ents.Unlimited,
                ["publisher_user_id"] = publisherUserId,
                ["store_user_id"] = publisherUserId,
                ["email"] = email
            };

            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/create-pool", body);
            // A 409 turns registration into a token reissue for the same publisher user id instead
            // of a failure.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return await ReissuePoolTokenAsync(publisherUserId);
            }
            // A 400 is shown as a likely invalid email; any other non-success status is reported
            // by its numeric code.
            if (response.StatusCode == HttpStatusCode.BadRequest)
                return new PortableLicensePoolRegistrationResult(PortableLicensePoolRegistrationOutcome.Failed,
                    "The server rejected the registration (invalid email?).", null);
            if (!response.IsSuccessStatusCode)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed, $"Server error: {(int)response.StatusCode}", null);

            // A body that is not valid JSON throws here and ends in the catch block below as
            // "Network error."
            var json = await ReadJsonAsync(response);
            var poolToken = GetString(json, "pool_token");
            if (string.IsNullOrEmpty(poolToken))
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed, "Invalid server response.", null);

            // Verification counts as required unless the server sends an explicit false. A missing
            // field, a null or a string value all still ask for the emailed code.
            var verificationRequired = !json.TryGetProperty("email_verification_required", out var verProp)
                                       || verProp.ValueKind != JsonValueKind.False;

            // The token is saved even when verification is pending, so VerifyPoolEmailAsync and
            // ResendPoolEmailAsync can authenticate with it. HasPortableLicensePool stays false
            // until PoolEmailVerified is set.
            _state.PoolToken = poolToken;
            _state.PoolEmailVerified = !verificationRequired;
            await SaveAsync();

            // With verification pending, no status is fetched and the result carries none.
            if (verificationRequired)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.EmailVerificationRequired,
                    "Registered. Enter the code we emailed you to finish.", null);

            // Status is fetched only for a pool that is verified at once. It can be null if this
            // second request fails, while the outcome still reads Registered.
            var created = await GetPoolStatusAsync();
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Registered, "Successfully registered.", created);
        }
        catch (Exception ex)
        {
            // Any exception here, including a timeout, a JSON parse error or a failing store save,
            // is logged and reported to the user as a network error.
            Logger.Log($"[PortableLicense] Pool registration failed: {ex.Message}", LogLevel.Normal);
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Failed, "Network error.", null);
        }
    }

    /// <summary>Verifies the 6-digit code emailed to the pool's registered owner.</summary>
    public static async Task<(bool ok, string message)> VerifyPoolEmailAsync(string code)
    {
        await EnsureLoadedAsync();
        // The code is sent with the pool token, so verification needs a prior create-pool or
        // reissue.
        if (string.IsNullOrEmpty(_state.PoolToken))
            return (false, "Not registered with the license server.");

        code = (code ?? "").Trim();
        if (code.Length == 0) return (false, "Please enter the code from the email.");

        try
        {
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/verify-email",
                new { code }, poolToken: _state.PoolToken);
            // Status codes become messages through MapVerificationError; for example 410 gives the
            // expired-code text. PoolEmailVerified keeps its previous value.
            if (!response.IsSuccessStatusCode)
                return (false, MapVerificationError((int)response.StatusCode));

            // Marks the pool as verified locally without refetching status. The next successful
            // GetPoolStatusAsync overwrites this flag from the server's answer.
            _state.PoolEmailVerified = true;
            await SaveAsync();
            return (true, "Email verified.");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Pool email verification failed: {ex.Message}", LogLevel.Normal);
            return (false, "Network error.");
        }
    }

    /// <summary>Requests a fresh verification code.</summary>
    public static async Task<(bool ok, string message)> ResendPoolEmailAsync()
    {
        await EnsureLoadedAsync();
        if (string.IsNullOrEmpty(_state.PoolToken))
            return (false, "Not registered with the license server.");

        try
        {
            // The empty anonymous object serializes to {}, so the request still carries a JSON
            // body along with the pool token header.
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/resend-email",
                new { }, poolToken: _state.PoolToken);
            if (response.IsSuccessStatusCode)
                return (true, "A new code has been sent.");
            // A 429 gets its own wait message; other failures show the raw status code.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return (false, "Please wait a moment before requesting another code.");
            return (false, $"Server error: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Resend pool email failed: {ex.Message}", LogLevel.Normal);
            return (false, "Network error.");
        }
    }

    /// <summary>
    /// Syncs current slot/add-on entitlements to the pool.
    /// </summary>
    public static async Task<(bool success, string message)> SyncAddOnsAsync()
    {
        await EnsureLoadedAsync();
        // With no pool token there is nothing to sync, and this path returns success, not failure.
        if (string.IsNullOrEmpty(_state.PoolToken)) return (true, "Not registered.");

        try
        {
            // Sends the same entitlement fields as create-pool, without the email, and adds the
            // pool token header.
            var publisherUserId = await GetOrCreatePublisherUserIdAsync();
            var ents = await GetEntitlementsAsync();
            var body = new Dictionary<string, object>
            {
                ["addon_ids"] = ents.AddonIds,
                ["extra_slots"] = ents.ExtraSlots,
                ["unlimited"] = ents.Unlimited,
                ["publisher_user_id"] = publisherUserId,
                ["store_user_id"] = publisherUserId
            };
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/sync-addons", body, poolToken: _state.PoolToken);
            // The success message echoes exactly what was sent, for example "unlimited=False,
            // extra_slots=2, addons=[x,y]".
            return response.IsSuccessStatusCode ? (true, $"Slots synced (sent unlimited={ents.Unlimited}, extra_slots={ents.ExtraSlots}, addons=[{string.Join(",", ents.AddonIds)}]).") : (false, $"Server error: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Sync add-ons failed: {ex.Message}", LogLevel.Normal);
            return (false, "Network error.");
        }
    }

    /// <summary>Fetches pool status (slots, child keys, unlimited, add-on ids).</summary>
    public static async Task<PortableLicensePoolStatus> GetPoolStatusAsync()
    {
        await EnsureLoadedAsync();
        if (string.IsNullOrEmpty(_state.PoolToken)) return null;

        try
        {
            // The tick count appended as a query value makes each URL distinct, so a cached
            // response for an earlier URL is not reused.
            var response = await SendJsonAsync(HttpMethod.Get,
                "/licenses/pool-status?_=" + DateTimeOffset.UtcNow.Ticks,
                poolToken: _state.PoolToken);
            // On a 404 the local token is erased and saved. HasPortableLicensePoolToken then turns
            // false, and the next EnsurePoolCreatedAsync registers again.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _state.PoolToken = "";
                await SaveAsync();
                return null;
            }
            // Unlike a 404, a 401 or 403 leaves the stored token in place; the call is only logged
            // and returns null.
            if (response.StatusCode == HttpStatusCode.Unauthorized
                || response.StatusCode == HttpStatusCode.Forbidden)
            {
                Logger.Log($"[PortableLicense] Pool status returned {(int)response.StatusCode}; keeping local token.", LogLevel.Normal);
                return null;
            }
            // Other error statuses return null without logging and without touching state.
            if (!response.IsSuccessStatusCode) return null;

            var json = await ReadJsonAsync(response);
            var keys = new List<PortableLicenseKeyInfo>();
            if (json.TryGetProperty("keys", out var keysArr) && keysArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var k in keysArr.EnumerateArray())
                {
                    // Missing fields become 0 or empty strings via GetInt and GetString. The last
                    // two arguments are always null and an empty string on this path.
                    keys.Add(new PortableLicenseKeyInfo(
                        GetInt(k, "id"),
                        GetString(k, "machine_id"),
                        GetString(k, "status"),
                        GetString(k, "created_at"),
                        GetString(k, "last_validated"),
                        null,
                        ""));
                }
            }

            // Every successful status read refreshes the verification flag. Here a missing field
            // counts as verified, unlike create-pool, where a missing field means verification is
            // required.
            var emailVerificationRequired = IsTrue(json, "email_verification_required");
            _state.PoolEmailVerified = !emailVerificationRequired;
            await SaveAsync();

            // total_slots and used_slots default to 0 when absent or not a 32-bit integer.
            return new PortableLicensePoolStatus(
                GetInt(json, "total_slots"),
                GetInt(json, "used_slots"),
                IsTrue(json, "unlimited_slots"),
                GetStringArray(json, "addon_ids"),
                keys,
                emailVerificationRequired);
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Pool status failed: {ex.Message}", LogLevel.Normal);
            return null;
        }
    }

    /// <summary>
    /// Completes a registration-change (re-issue) by submitting the 6-digit
    /// code the server emailed to the pool's original owner, proving they
    /// still control that inbox.
    /// </summary>
    public static async Task<PortableLicensePoolRegistrationResult> CompleteReissueAsync(string code)
    {
        await EnsureLoadedAsync();
        // Reissue is keyed by the publisher user id, not the pool token, so it works when no token
        // is stored.
        if (string.IsNullOrEmpty(_state.PublisherUserId))
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Failed, "No registration found on this device.", null);

        code = (code ?? "").Trim();
        // An empty code returns ReissueVerificationRequired rather than Failed, which leaves the
        // flow at the code step.
        if (code.Length == 0)
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.ReissueVerificationRequired,
                "Please enter the code from the email.", null);

        try
        {
            // Uses the same endpoint as ReissuePoolTokenAsync, but includes the code and sends no
            // pool token header.
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/reissue-pool-token",
                new { publisher_user_id = _state.PublisherUserId, store_user_id = _state.PublisherUserId, code });
            // These statuses keep the outcome at ReissueVerificationRequired, so another code can
            // be entered. The message comes from MapVerificationError: 410 yields the expired-code
            // text, while 403 falls to the generic text with its number.
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized
                or HttpStatusCode.Gone or HttpStatusCode.TooManyRequests)
            {
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.ReissueVerificationRequired,
                    MapVerificationError((int)response.StatusCode), null);
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed, "No existing pool found for this account.", null);
            if (!response.IsSuccessStatusCode)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed, $"Server error: {(int)response.StatusCode}", null);

            // On success the new token is saved as verified and the pool status is fetched.
            return await StorePoolTokenFromResponseAsync(response, "Access restored.");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Complete reissue failed: {ex.Message}", LogLevel.Normal);
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Failed, "Network error.", null);
        }
    }

    /// <summary>
    /// Requests a fresh verification code for a pending re-issue.
    /// </summary>
    public static async Task<(bool ok, string message)> ResendReissueCodeAsync()
    {
        await EnsureLoadedAsync();
        if (string.IsNullOrEmpty(_state.PublisherUserId))
            return (false, "No registration found on this device.");

        try
        {
            // The request omits the code field, unlike CompleteReissueAsync. Any 2xx also counts
            // as success, and every other status, including 404, is reported by number.
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/reissue-pool-token",
                new { publisher_user_id = _state.PublisherUserId, store_user_id = _state.PublisherUserId });
            // 403 means a verification code has been (re)sent, expected flow here.
            return response.StatusCode == HttpStatusCode.Forbidden || response.IsSuccessStatusCode
                ? (true, "A new code has been sent.")
                : (false, $"Server error: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Resend reissue code failed: {ex.Message}", LogLevel.Normal);
            return (false, "Network error.");
        }
    }

    /// <summary>
    /// Asks the server to generate a new portable client license key tied to this pool.
    /// </summary>
    public static async Task<PortableLicenseKeyGenerationResult> GeneratePortableKeyAsync()
    {
        await EnsureLoadedAsync();
        // Only the presence of a pool token is checked here, not PoolEmailVerified.
        if (string.IsNullOrEmpty(_state.PoolToken))
            return new PortableLicenseKeyGenerationResult(false, "",0,"Not registered with the license server.");

        try
        {
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/generate-key", new { }, poolToken: _state.PoolToken);
            // A 409 is treated as a full pool.
            if (response.StatusCode == HttpStatusCode.Conflict)
                return new PortableLicenseKeyGenerationResult(false, "",0,"All slots are in use. Revoke an existing key to free up a slot.");
            if (!response.IsSuccessStatusCode)
                return new PortableLicenseKeyGenerationResult(false, "",0,$"Server error: {(int)response.StatusCode}");

            var json = await ReadJsonAsync(response);
            // The key is accepted under any of five field names; the first non-blank one wins and
            // is trimmed by FirstNonEmpty.
            var key = FirstNonEmpty(GetString(json, "key"), GetString(json, "license_key"), GetString(json, "generated_license_key"), GetString(json, "portable_license_key"), GetString(json, "child_license_key"));
            // A missing or non-integer id yields 0.
            var keyId = GetInt(json, "id");
            if (string.IsNullOrEmpty(key)) return new PortableLicenseKeyGenerationResult(false, "",0,"Invalid server response.");
            key = key.Trim();
            // Only a positive id is remembered. Without one the key is still returned, but
            // RevokeKeyAsync(string) will later report that no id is stored for it.
            if (keyId > 0)
            {
                // Indexer assignment overwrites any earlier id stored for the same key text
                // instead of throwing on a duplicate.
                _state.IssuedPortableKeyIds[key] = keyId;
                await SaveAsync();
            }
            return new PortableLicenseKeyGenerationResult(true, key, keyId, "");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Generate key failed: {ex.Message}", LogLevel.Normal);
            return new PortableLicenseKeyGenerationResult(false, "",0,"Network error.");
        }
    }

    /// <summary>Revokes a portable child license key by its generated license key.</summary>
    public static async Task<(bool success, string message)> RevokeKeyAsync(string licenseKey)
    {
        await EnsureLoadedAsync();
        licenseKey = (licenseKey ?? "").Trim();
        // An empty key is treated as nothing to revoke and reported as success.
        if (licenseKey.Length == 0) return (true, "No key.");
        // Only keys generated on this installation with a positive id can be revoked by text; any
        // other key needs RevokeKeyAsync(int).
        if (!_state.IssuedPortableKeyIds.TryGetValue(licenseKey, out var keyId))
            return (false, "No key id stored for this portable license.");

        // Delegates to the id overload. The local mapping is removed only after the server
        // confirms the revoke, so a failed call can be retried with the same key.
        var result = await RevokeKeyAsync(keyId);
        if (result.success)
        {
            _state.IssuedPortableKeyIds.Remove(licenseKey);
            await SaveAsync();
        }
        return result;
    }

    /// <summary>Revokes a portable child license key by id.</summary>
    public static async Task<(bool success, string message)> RevokeKeyAsync(int keyId)
    {
        await EnsureLoadedAsync();
        // Revocation is authorised by the pool token; without one, no request is sent.
        if (string.IsNullOrEmpty(_state.PoolToken)) return (false, "Not registered with the license server.");

        try
        {
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/revoke-key", new { key_id = keyId }, poolToken: _state.PoolToken);
            return response.IsSuccessStatusCode ? (true, "Key revoked.") : (false, $"Server error: {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Revoke key failed: {ex.Message}", LogLevel.Normal);
            return (false, "Network error.");
        }
    }

    /// <summary>
    /// Clears local portable activation state so the device can activate again
    /// and request a replacement key.
    /// </summary>
    public static async Task<bool> ForgetCurrentPortableLicenseAsync()
    {
        await EnsureLoadedAsync();
        // Returns true on every path, including when there is no key to forget. The pool token,
        // publisher id and issued key ids are left in place.
        if (string.IsNullOrEmpty(_state.LicenseKey)) return true;

        ClearPortableActivationState();
        await SaveAsync();
        return true;
    }

    /// <summary>
    /// Refreshes the activation from the server. Success replaces the cache and add-ons, a hard
    /// rejection clears the activation, and any other failure changes nothing. InitializeAsync
    /// calls it both awaited and fire-and-forget.
    /// </summary>
    private static async Task ValidateOnlineAsync(string key)
    {
        // The snapshot is taken before the call with case-insensitive comparison, so a change only
        // in letter case, such as "Pro" to "pro", does not raise AddOnsChanged.
        var oldAddOns = GrantedAddOnIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var (ok, addOns, reason) = await CallValidateAsync(key);
        if (ok)
        {
            PersistCache(_state, addOns);
            IsActive = true;
            GrantedAddOnIds = addOns;
            await SaveAsync();
            // Raised with a null sender, because the class is static, and only after the new state
            // has been saved.
            if (!oldAddOns.SetEquals(addOns)) AddOnsChanged?.Invoke(null, EventArgs.Empty);
        }
        else if (HardRejectionReasons.Contains(reason))
        {
            ClearPortableActivationState();
            await SaveAsync();
        }
    }

    /// <summary>
    /// Wraps the portable activation call into a uniform tuple. Exceptions become reason
    /// network_error, and a null result becomes server_error.
    /// </summary>
    private static async Task<(bool ok, List<string> addOns, string reason)> CallValidateAsync(string key)
    {
        try
        {
            // The install token is ensured before the client is created, as SendJsonAsync also
            // does.
            await InstallTokenProvider.EnsureAsync();
            var client = new LicenseClient(AppControlCenterConfiguration.BaseUrl, AppControlCenterConfiguration.ApiKey);
            // GetDeviceId supplies the machine identifier sent together with the key.
            var result = await client.ActivatePortableAsync(key, GetDeviceId());
            // The property pattern also rejects a null result. A valid response keeps its reason,
            // or an empty string.
            if (result is { Valid: true })
                return (true, result.AddonIds.ToList(), result.Reason ?? "");
            return (false, new List<string>(), result?.Reason ?? "server_error");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Validate failed: {ex.Message}", LogLevel.Normal);
            return (false, new List<string>(), "network_error");
        }
    }

    /// <summary>
    /// Called when <c>create-pool</c> returns 409: this account already owns a pool,
    /// so ask the server to reissue its own token for that pool. When the server
    /// answers 403, the owner has to confirm with an emailed code
    /// (see <see cref="CompleteReissueAsync"/>).
    /// </summary>
    private static async Task<PortableLicensePoolRegistrationResult> ReissuePoolTokenAsync(string publisherUserId)
    {
        try
        {
            var response = await SendJsonAsync(HttpMethod.Post, "/licenses/reissue-pool-token",
                new { publisher_user_id = publisherUserId, store_user_id = publisherUserId });
            // A 404 means no pool exists for this id, so there is nothing to restore.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed, "No existing pool found for this account.", null);
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.ReissueVerificationRequired,
                    "This account already has a license. Enter the code we emailed you to restore access.", null);
            if (!response.IsSuccessStatusCode)
                return new PortableLicensePoolRegistrationResult(
                    PortableLicensePoolRegistrationOutcome.Failed, $"Server error: {(int)response.StatusCode}", null);

            // A success status without the 403 step hands out the token directly, and
            // StorePoolTokenFromResponseAsync stores it.
            return await StorePoolTokenFromResponseAsync(response, "Registration restored.");
        }
        catch (Exception ex)
        {
            Logger.Log($"[PortableLicense] Reissue pool token failed: {ex.Message}", LogLevel.Normal);
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Failed, "Network error.", null);
        }
    }

    /// <summary>Stores a newly issued pool token from a reissue response and returns the refreshed pool status.</summary>
    private static async Task<PortableLicensePoolRegistrationResult> StorePoolTokenFromResponseAsync(
        HttpResponseMessage response, string successMessage)
    {
        var json = await ReadJsonAsync(response);
        // The token is accepted under pool_token or token; blank values are skipped.
        var token = FirstNonEmpty(GetString(json, "pool_token"), GetString(json, "token"));
        if (string.IsNullOrEmpty(token))
            return new PortableLicensePoolRegistrationResult(
                PortableLicensePoolRegistrationOutcome.Failed, "Invalid server response.", null);

        _state.PoolToken = token;
        // A reissued token belongs to the account's own pool.
        _state.PoolEmailVerified = true;
        await SaveAsync();
        // Status is fetched right after saving; a null status still yields Registered.
        var status = await GetPoolStatusAsync();
        return new PortableLicensePoolRegistrationResult(
            PortableLicensePoolRegistrationOutcome.Registered, successMessage, status);
    }

    /// <summary>
    /// Creates the id lazily and persists it at once, so it is reused across runs for as long as
    /// the store keeps it. For example, prefix "app_" gives "app_" followed by 32 hex digits
    /// without dashes.
    /// </summary>
    private static async Task<string> GetOrCreatePublisherUserIdAsync()
    {
        if (!string.IsNullOrWhiteSpace(_state.PublisherUserId)) return _state.PublisherUserId;
        _state.PublisherUserId = PublisherUserIdPrefix + Guid.NewGuid().ToString("N");
        await SaveAsync();
        return _state.PublisherUserId;
    }

    /// <summary>
    /// A null provider and a provider that returns a null task both fall back to the default
    /// entitlements.
    /// </summary>
    private static Task<PortableLicenseEntitlements> GetEntitlementsAsync() =>
        EntitlementsProvider?.Invoke()
        ?? Task.FromResult(new PortableLicenseEntitlements(1, false, Array.Empty<string>()));

    /// <summary>
    /// A null Store and a null loaded value both produce a fresh, empty state.
    /// </summary>
    private static async Task EnsureLoadedAsync()
    {
        if (_loaded) return;
        _state = Store is null ? new PortableLicenseState() : await Store.LoadAsync() ?? new PortableLicenseState();
        _loaded = true;
    }

    /// <summary>
    /// Saves the whole state object; does nothing when no store is set.
    /// </summary>
    private static Task SaveAsync() => Store?.SaveAsync(_state) ?? Task.CompletedTask;

    /// <summary>
    /// Builds a request under the /wp-json/appcontrolcenter/v1 route of the configured base URL. A
    /// trailing slash on the base is trimmed first, so a base ending in "/" does not produce a
    /// double slash before "wp-json".
    /// </summary>
    private static async Task<HttpResponseMessage> SendJsonAsync(
        HttpMethod method, string path, object body = null, string poolToken = null)
    {
        // The install token is ensured before the headers are built, so Current is read
        // afterwards.
        await InstallTokenProvider.EnsureAsync();
        var req = new HttpRequestMessage(method,
            AppControlCenterConfiguration.BaseUrl.TrimEnd('/') + "/wp-json/appcontrolcenter/v1" + path);
        // GET calls pass no body and therefore send no content.
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // TryAddWithoutValidation adds header values without format checks.
        req.Headers.TryAddWithoutValidation("X-ACC-Key", AppControlCenterConfiguration.ApiKey);
        if (!string.IsNullOrEmpty(InstallTokenProvider.Current))
            req.Headers.TryAddWithoutValidation("X-ACC-Install-Token", InstallTokenProvider.Current);
        // The pool token header is attached only when a token is passed; create-pool and the
        // reissue calls go without it.
        if (!string.IsNullOrEmpty(poolToken))
            req.Headers.TryAddWithoutValidation("X-PCList-Pool-Token", poolToken);
        // Non-success statuses do not throw here; callers inspect StatusCode.
        return await HttpClient.SendAsync(req);
    }

    /// <summary>
    /// Reads the whole body as text. An empty or non-JSON body throws a JsonException, which every
    /// caller's catch block reports as a network error.
    /// </summary>
    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response)
    {
        var raw = await response.Content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<JsonElement>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    /// <summary>
    /// An empty or unparseable timestamp counts as stale.
    /// </summary>
    private static bool IsCacheValid(PortableLicenseState state)
    {
        if (!DateTimeOffset.TryParse(state.LastValidatedUtc, out var lastValidated)) return false;
        // For example, a validation 5 minutes ago gives a 5-minute difference, which is not below
        // the zero TTL, so the cache is not used.
        return DateTimeOffset.UtcNow - lastValidated < CacheTtl;
    }

    /// <summary>
    /// Marks the license active from cached data alone. Corrupt JSON results in no add-ons rather
    /// than an exception.
    /// </summary>
    private static void LoadFromCache(PortableLicenseState state)
    {
        IsActive = true;
        if (string.IsNullOrEmpty(state.CachedAddOnsJson)) { GrantedAddOnIds = Array.Empty<string>(); return; }
        try { GrantedAddOnIds = JsonSerializer.Deserialize<List<string>>(state.CachedAddOnsJson) ?? new List<string>(); }
        catch { GrantedAddOnIds = Array.Empty<string>(); }
    }

    /// <summary>
    /// Stores the add-ons as JSON and the time in round-trip "O" format, so IsCacheValid can parse
    /// it back.
    /// </summary>
    private static void PersistCache(PortableLicenseState state, List<string> addOns)
    {
        state.CachedAddOnsJson = JsonSerializer.Serialize(addOns);
        state.LastValidatedUtc = DateTimeOffset.UtcNow.ToString("O");
    }

    /// <summary>
    /// Resets only the activation part of the state; callers must call SaveAsync to persist the
    /// change.
    /// </summary>
    private static void ClearPortableActivationState()
    {
        _state.LicenseKey = "";
        _state.CachedAddOnsJson = "";
        _state.LastValidatedUtc = "";
        IsActive = false;
        GrantedAddOnIds = Array.Empty<string>();
    }

    /// <summary>
    /// An empty string from the provider is used as it is; only null triggers the fallback.
    /// </summary>
    private static string GetDeviceId()
    {
        var deviceId = DeviceIdProvider?.Invoke();
        if (deviceId is not null) return deviceId;
        // Off Windows the id is the SHA-256 of the machine name, so renaming the machine changes
        // it.
        return OperatingSystem.IsWindows() ? GetWindowsMachineId() : Hash(Environment.MachineName);
    }

    [SupportedOSPlatform("windows")]
    private static string GetWindowsMachineId()
    {
        // Computed once; later calls return the cached hash.
        if (_machineId is not null) return _machineId;
        try
        {
            var sb = new StringBuilder();
            using var biosSearcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");
            // Values from every BIOS row and every processor row are concatenated in query order.
            // The hash of that text, not the raw values, becomes the device id.
            foreach (var obj in biosSearcher.Get()) sb.Append(obj["SerialNumber"]);
            using var cpuSearcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var obj in cpuSearcher.Get()) sb.Append(obj["ProcessorId"]);
            // If WMI returned no data, the machine name is hashed instead.
            if (sb.Length == 0) sb.Append(Environment.MachineName);
            _machineId = Hash(sb.ToString());
        }
        catch { _machineId = Hash(Environment.MachineName); }
        return _machineId;
    }

    /// <summary>
    /// Produces lower-case hex of the SHA-256 of the UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string Hash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    /// <summary>
    /// Known reason codes get friendly texts, and paired codes such as revoked and license_revoked
    /// share one message.
    /// </summary>
    private static string MapActivationFailure(string reason) => reason switch
    {
        "revoked" or "license_revoked" => "This key has been revoked.",
        "machine_mismatch" => "This key is already activated on another device.",
        "expired" or "license_expired" => "This license has expired.",
        "invalid_key" or "license_not_found" => "Invalid key.",
        _ => "Activation failed: " + reason
    };

    /// <summary>
    /// Maps verification HTTP statuses to messages; 403 and any other unlisted code fall to the
    /// generic text with the number.
    /// </summary>
    private static string MapVerificationError(int statusCode) => statusCode switch
    {
        401 => "Invalid code.",
        409 => "Nothing to verify.",
        410 => "The code has expired. Request a new one.",
        429 => "Too many attempts. Request a new code and try again.",
        _ => $"Verification failed (server error {statusCode})."
    };

    /// <summary>
    /// Only a JSON true counts; a string "true" or a number yields false.
    /// </summary>
    private static bool IsTrue(JsonElement json, string name) => json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Missing, non-numeric or out-of-range values yield 0.
    /// </summary>
    private static int GetInt(JsonElement json, string name) => json.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// A JSON null yields an empty string, but a present non-string value such as a number makes
    /// GetString throw an InvalidOperationException.
    /// </summary>
    private static string GetString(JsonElement json, string name) => json.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
    private static List<string> GetStringArray(JsonElement json, string name)
    {
        var outList = new List<string>();
        if (!json.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return outList;
        // Null entries are skipped; a non-string entry throws, as in GetString.
        foreach (var e in arr.EnumerateArray()) { var s = e.GetString(); if (s is not null) outList.Add(s); }
        return outList;
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed. For example ("", "
    /// k1 ", "k2") gives "k1", and all-blank input gives "".
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
