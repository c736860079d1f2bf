/*
 * Keeps one in-memory LicenseState, loaded lazily from the ILicenseStore in Store, and changes it
 * through activation, pool, validation and deactivation calls to LicenseClient. Changed state is
 * written back to the store and published through State, CurrentLicense and StateChanged. The
 * public methods that load or change _state run under the single-permit _gate, so only one of them
 * reads or replaces it at a time; EnsureValidAsync also lets concurrent callers share one running
 * check. Callers must configure AppControlCenterConfiguration and assign Store first, or the entry
 * points throw InvalidOperationException. Validation asks LicensePolicy whether the cache can be
 * used, then asks the server, and on network failure falls back to an offline grace decision.
 */
using System.Net;
using System.Text.Json;
using drarenix.Tools.Sync;

namespace drarenix.Tools.Licensing
{
    /// <summary>
    /// Entry point for license handling. Activates and validates the licence against the server,
    /// keeps a cached licence usable offline for a grace period, sets <see cref="State"/> and
    /// raises <see cref="StateChanged"/> whenever it changes.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// These three read through to AppControlCenterConfiguration on every access instead of
        /// capturing values, so each new LicenseClient uses whatever configuration is current at
        /// that moment.
        /// </summary>
        static string BaseUrl => AppControlCenterConfiguration.BaseUrl;
        static string ApiKey => AppControlCenterConfiguration.ApiKey;
        static int AppId => AppControlCenterConfiguration.AppId;

        /// <summary>Human-readable device label sent on activation; defaults to the machine name.</summary>
        public static string DeviceName { get; set; } = Environment.MachineName;

        /// <summary>Minimum age of server confirmation before startup validation runs again.</summary>
        public static TimeSpan RevalidationInterval { get; set; } = TimeSpan.Zero;

        /// <summary>Initial grace period for keeping a licence usable when the server is unreachable.</summary>
        public static TimeSpan OfflineGracePeriod { get; set; } = TimeSpan.FromDays(14);

        /// <summary>Tolerated backwards jump of the system clock before it is treated as tampering.</summary>
        public static TimeSpan ClockSkewTolerance { get; set; } = TimeSpan.FromHours(24);

        /// <summary>Time source — real UTC in production, a fake clock in tests.</summary>
        public static TimeProvider Clock { get; set; } = TimeProvider.System;

        /// <summary>Persistence backend; apps must assign one before using the service.</summary>
        public static ILicenseStore? Store { get; set; }

        /// <summary>Current state of the licence check.</summary>
        public static LicenseCheckState State { get; private set; } = LicenseCheckState.Unlicensed;

        /// <summary>
        /// OfflineGrace counts as licensed just like Valid, while Expired, Revoked and Unlicensed
        /// do not. The session flag is checked first, so it wins even if State were somehow left at
        /// Valid.
        /// </summary>
        public static bool IsLicensed => !LicensesDisabledForSession && State is LicenseCheckState.Valid or LicenseCheckState.OfflineGrace;

        /// <summary>
        /// <c>true</c> once licences have been disabled for this app run.
        /// In-memory only — never persisted, so it resets to <c>false</c> at the
        /// start of every new app run.
        /// </summary>
        public static bool LicensesDisabledForSession { get; private set; } = false;

        /// <summary>Feature details of the current valid licence, if any.</summary>
        public static LicenseInfo? CurrentLicense { get; private set; }

        /// <summary>Raised whenever <see cref="State"/> changes.</summary>
        public static event Action<LicenseCheckState>? StateChanged;

        /// <summary>
        /// Sets <see cref="IsLicensed"/> to <c>false</c> and raises
        /// <see cref="StateChanged"/> for the rest of this app run. Does not touch persisted
        /// license data — purely an in-memory, per-session override that is reset
        /// only by restarting the app.
        /// </summary>
        public static void DisableAllLicensesForSession()
        {
            // The flag must be set before SetState: SetState coerces any state to Unlicensed while
            // the flag is true and clears CurrentLicense, and StateChanged fires only if State was
            // not already Unlicensed.
            LicensesDisabledForSession = true;
            SetState(LicenseCheckState.Unlicensed);
            Logger.Log("[License] Licenses disabled for this session only.");
        }

        /// <summary>
        /// <c>true</c> when the current licence bundles the add-on <paramref name="addonId"/>.
        /// Always <c>false</c> while unlicensed.
        /// </summary>
        public static bool HasAddon(string addonId) =>
            !LicensesDisabledForSession &&
            CurrentLicense is { } license &&
            license.AddonIds.Contains(addonId, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Single-permit async lock that guards _state, _stateLoaded and the store. SemaphoreSlim
        /// is not reentrant, so code holding it must not await another method that waits on it, or
        /// it would wait forever.
        /// </summary>
        static readonly SemaphoreSlim _gate = new(1, 1);

        // Serialises validation so concurrent callers share one network round-trip.
        static readonly object _inFlightLock = new();
        /// <summary>
        /// The shared validation task. It is non-null only while a RunEnsureAsync is running and is
        /// reset to null by its continuation in EnsureValidAsync.
        /// </summary>
        static Task<LicenseCheckState>? _inFlight;

        // Only consulted in tests: lets the suite replace the network calls deterministically.
        internal static Func<string, string, Task<LicenseStatusResult>>? ValidateOverride;
        /// <summary>
        /// When these stay null, CallActivateAsync and TryActivatePortableAsync build a real
        /// LicenseClient instead.
        /// </summary>
        internal static Func<string, string, string, Task<LicenseStatusResult>>? ActivateOverride;
        internal static Func<string, string, Task<LicenseStatusResult>>? ActivatePortableOverride;

        /// <summary>
        /// _state null has two meanings: not loaded yet, or no licence. _stateLoaded tells them
        /// apart; once it is true, the store is not read again until ResetForTests, even after a
        /// clear leaves _state null.
        /// </summary>
        static LicenseState? _state;
        static bool _stateLoaded;

        /// <summary>True when a pool token is available and the pool's email is verified.</summary>
        public static bool HasPortableLicensePool =>
            _stateLoaded && !string.IsNullOrWhiteSpace(_state?.PoolToken) && _state.PoolEmailVerified;

        /// <summary>
        /// Unlike HasPortableLicensePool this ignores verification, so it is already true while a
        /// pool email code is still pending.
        /// </summary>
        public static bool HasPortableLicensePoolToken =>
            _stateLoaded && !string.IsNullOrWhiteSpace(_state?.PoolToken);

        /// <summary>Clears all in-memory state; tests only.</summary>
        internal static void ResetForTests()
        {
            // Restores the same defaults as the field initialisers. State is assigned directly, so
            // StateChanged does not fire. Store, DeviceName and event subscribers are left as they
            // are.
            _state = null;
            _stateLoaded = false;
            _inFlight = null;
            State = LicenseCheckState.Unlicensed;
            CurrentLicense = null;
            LicensesDisabledForSession = false;
            ValidateOverride = null;
            ActivateOverride = null;
            ActivatePortableOverride = null;
            Clock = TimeProvider.System;
            RevalidationInterval = TimeSpan.Zero;
            OfflineGracePeriod = TimeSpan.FromDays(14);
            ClockSkewTolerance = TimeSpan.FromHours(24);
        }

        /// <summary>
        /// Activates this device against a licence key and stores the device binding locally.
        /// </summary>
        public static async Task<LicenseActivationOutcome> ActivateAsync(string licenseKey)
        {
            // Configuration and store checks throw rather than return an outcome, so a
            // misconfigured app fails loudly before any network call.
            RequireConfigured();
            var store = RequireStore();
            // While licences are disabled for the session, activation is refused without any
            // network traffic.
            if (LicensesDisabledForSession) return LicenseActivationOutcome.Failed;
            await InstallTokenProvider.EnsureAsync();

            // Null is treated as empty, and the trimmed key is what gets sent and stored.
            licenseKey = (licenseKey ?? "").Trim();
            if (licenseKey.Length == 0) return LicenseActivationOutcome.InvalidKey;

            // The gate is taken only after the cheap argument checks, so bad input never waits
            // behind another licence operation.
            await _gate.WaitAsync();
            try
            {
                // Reusing the existing device id keeps the same device identity on re-activation.
                // ActivateAsync does not load the store itself, so when _state has not been loaded
                // a fresh id is generated.
                var deviceId = _state?.DeviceId ?? SyncCryptography.GenerateDeviceId();

                LicenseStatusResult result;
                try
                {
                    // Primary activation. A LicenseApiException means the server rejected the key;
                    // any other exception is treated as a transport failure below.
                    result = await CallActivateAsync(licenseKey, deviceId, DeviceName);
                }
                catch (LicenseApiException ex)
                {
                    // On an API rejection the same key and device id are tried as a portable
                    // licence. TryActivatePortableAsync turns its own exceptions into null, so
                    // this line does not throw.
                    var portableResult = await TryActivatePortableAsync(licenseKey, deviceId);
                    TrackPoolEvent("license_portable_activation_fallback_result", portableResult?.Valid == true ? "info" : "warning", new Dictionary<string, string>
                    {
                        ["activated"] = portableResult?.Valid == true ? "true" : "false",
                        ["primary_error"] = ex.ErrorCode ?? "unknown",
                        ["reason"] = portableResult?.Reason ?? "no-result"
                    });
                    // A valid portable answer is handled exactly like a successful primary
                    // activation from here on.
                    if (portableResult?.Valid == true)
                    {
                        result = portableResult;
                    }
                    else
                    {
                        Logger.Log("[License] ActivateAsync rejected: " + ex.Message);
                        // The portable reason takes precedence over the primary error code.
                        // Example: primary error "no_free_device_slots" with a null portable
                        // result maps to NoSlotsAvailable; a portable reason of
                        // "license_not_found" maps to InvalidKey whatever the primary said.
                        return MapActivationFailure(portableResult?.Reason ?? ex.ErrorCode);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("[License] ActivateAsync failed: " + ex.Message);
                    return LicenseActivationOutcome.Failed;
                }

                // Covers both a null response and Valid == false from either route.
                if (result is not { Valid: true })
                {
                    Logger.Log("[License] ActivateAsync failed: server did not confirm the activation.");
                    return LicenseActivationOutcome.Failed;
                }

                // A new LicenseState replaces _state instead of mutating it, so fields of any
                // earlier state, such as a pool token, are not carried over.
                var state = new LicenseState
                {
                    LicenseKey = licenseKey,
                    DeviceId = deviceId,
                };
                // Fills plan, expiry, add-ons and slots from the response, stamps LastValidatedUtc
                // from Clock and publishes CurrentLicense.
                ApplyServerStatus(state, result);
                _state = state;
                _stateLoaded = true;
                // This save is awaited directly, not through SaveQuietAsync. A store exception
                // leaves ActivateAsync after _state was replaced but before State becomes Valid;
                // the finally block still releases the gate.
                await store.SaveAsync(state);
                SetState(LicenseCheckState.Valid);
                Logger.Log("[License] Activated.");
                return LicenseActivationOutcome.Activated;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Maps API rejection codes to a <see cref="LicenseActivationOutcome"/>.</summary>
        static LicenseActivationOutcome MapActivationFailure(string? reason) => reason switch
        {
            "license_not_found" => LicenseActivationOutcome.InvalidKey,
            "no_free_device_slots" => LicenseActivationOutcome.NoSlotsAvailable,
            "license_expired" => LicenseActivationOutcome.Expired,
            "license_revoked" or "revoked" => LicenseActivationOutcome.Revoked,
            _ => LicenseActivationOutcome.Failed,
        };

        /// <summary>Requests a store pool claim for this device.</summary>
        /// <param name="email">Buyer email used to request a store pool claim/create pool.</param>
        /// <returns><c>true</c> when the server answered the claim request.</returns>
        public static async Task<bool> RequestStorePoolClaimAsync(string email)
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            // A null or blank email returns false before any gate or network work.
            email = (email ?? "").Trim();
            if (email.Length == 0) return false;

            await _gate.WaitAsync();
            try
            {
                // Always yields a non-null state; with nothing stored it is a new in-memory state
                // with an empty licence key.
                var state = await LoadStateForMutationAsync(store);
                // May replace _state with a copy that has a fresh device id, which is why the
                // following lines use _state ?? state.
                var deviceId = EnsureDeviceId(state);
                var client = new LicenseClient(BaseUrl, ApiKey);
                var result = await client.RequestStorePoolClaimAsync(email, deviceId, DeviceName, AppId);
                // Adopts a returned pool token, key and slot counts into _state.
                ApplyPoolClaimResult(state, result);
                // Saves whichever object is current in _state, since EnsureDeviceId or
                // ApplyPoolClaimResult may have replaced the one loaded above.
                await SaveQuietAsync(store, _state ?? state);
                // True only means the server returned a body; whether a token arrived has to be
                // read from HasPortableLicensePoolToken.
                return result != null;
            }
            catch (Exception ex)
            {
                Logger.Log("[License] Store pool claim request failed: " + ex.Message);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Creates a licence pool for this device on the server unless a pool token is
        /// already stored, and keeps the returned pool token.
        /// </summary>
        /// <returns><c>true</c> when the pool's email is verified.</returns>
        public static async Task<bool> EnsureStoreLicensePoolAsync(string email = "")
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            await _gate.WaitAsync();
            try
            {
                var state = await LoadStateForMutationAsync(store);
                // With a stored token no network call is made; the result is just the stored
                // verification flag.
                if (!string.IsNullOrWhiteSpace(state.PoolToken))
                    return state.PoolEmailVerified;
                var deviceId = EnsureDeviceId(state);
                // Only presence flags are tracked, never the key, email or token values.
                TrackPoolEvent("license_pool_create_call", "info", new Dictionary<string, string>
                {
                    ["license_key_present"] = string.IsNullOrWhiteSpace(state.LicenseKey) ? "false" : "true",
                    ["email_present"] = string.IsNullOrWhiteSpace(email) ? "false" : "true",
                    ["pool_token_before"] = string.IsNullOrWhiteSpace(state.PoolToken) ? "false" : "true"
                });
                var client = new LicenseClient(BaseUrl, ApiKey);
                // The licence key may be an empty string when this device has no licence yet.
                var result = await client.CreatePoolAsync(deviceId, DeviceName, AppId, email, state.LicenseKey);
                ApplyPoolClaimResult(state, result);
                await SaveQuietAsync(store, _state ?? state);
                // The event level drops to warning when the new pool still needs email
                // verification.
                TrackPoolEvent("license_pool_create_result", (_state ?? state).PoolEmailVerified ? "info" : "warning", new Dictionary<string, string>
                {
                    ["result_null"] = result == null ? "true" : "false",
                    ["pool_token_after"] = string.IsNullOrWhiteSpace((_state ?? state).PoolToken) ? "false" : "true",
                    ["pool_email_verified"] = (_state ?? state).PoolEmailVerified ? "true" : "false",
                    ["email_verification_required"] = result?.EmailVerificationRequired == true ? "true" : "false",
                    ["total_slots"] = (result?.TotalSlots ?? 0).ToString(),
                    ["used_slots"] = (result?.UsedSlots ?? 0).ToString()
                });
                // True only when a token arrived with EmailVerificationRequired false, because
                // ApplyPoolClaimResult derives PoolEmailVerified from that flag.
                return (_state ?? state).PoolEmailVerified;
            }
            catch (Exception ex)
            {
                // Any failure, including a store load or save exception, logs the message and
                // returns false.
                Logger.Log("[License] Store license pool creation failed: " + ex.Message);
                TrackPoolEvent("license_pool_create_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Completes a claim when the server required email verification. Uses the stored pool token.
        /// </summary>
        public static async Task<bool> VerifyStorePoolEmailAsync(string code)
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            code = (code ?? "").Trim();
            if (code.Length == 0) return false;

            // Declared outside the try so the catch block can reuse the loaded state for the token
            // reissue.
            LicenseState? state = null;
            await _gate.WaitAsync();
            try
            {
                state = await LoadStateForMutationAsync(store);
                // Without a stored pool token there is nothing to verify against, so the call
                // stops before contacting the server.
                if (string.IsNullOrWhiteSpace(state.PoolToken))
                {
                    TrackPoolEvent("license_pool_verify_blocked", "warning", new Dictionary<string, string>
                    {
                        ["reason"] = "missing-pool-token",
                        ["code_length"] = code.Length.ToString()
                    });
                    return false;
                }
                // Only the code's length is recorded, not the code itself.
                TrackPoolEvent("license_pool_verify_call", "info", new Dictionary<string, string>
                {
                    ["code_length"] = code.Length.ToString()
                });
                var client = new LicenseClient(BaseUrl, ApiKey);
                // Success means no exception was thrown; the response body is not inspected.
                await client.VerifyPoolEmailAsync(state.PoolToken, code);
                // The verified flag is set locally and saved quietly, so a store failure does not
                // turn this into a false result.
                state.PoolEmailVerified = true;
                await SaveQuietAsync(store, state);
                TrackPoolEvent("license_pool_verify_result", "info", new Dictionary<string, string>
                {
                    ["verified"] = "true"
                });
                return true;
            }
            catch (Exception ex)
            {
                // A 401 here means the server no longer accepts the stored pool token; the same
                // code is then used to request a new token.
                if (ex is LicenseApiException { StatusCode: HttpStatusCode.Unauthorized })
                {
                    // Normally already set; the null-coalescing load covers a failure raised
                    // before the assignment above.
                    state ??= await LoadStateForMutationAsync(store);
                    TrackPoolEvent("license_pool_verify_reissue_attempt", "warning", new Dictionary<string, string>
                    {
                        ["reason"] = "pool-token-rejected",
                        ["code_length"] = code.Length.ToString()
                    }, ex);
                    // Succeeds only if a new token arrives, which is then marked verified and
                    // saved.
                    var reissued = await TryReissuePoolTokenAsync(state, code, store);
                    TrackPoolEvent("license_pool_verify_reissue_result", reissued ? "info" : "error", new Dictionary<string, string>
                    {
                        ["reissued"] = reissued ? "true" : "false"
                    });
                    return reissued;
                }

                // Any other failure, such as a wrong code or no network, is logged and tracked
                // with the exception.
                Logger.Log("[License] Pool email verification failed: " + ex.Message);
                TrackPoolEvent("license_pool_verify_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Re-sends the pool email verification mail to the email on file at the server.
        /// </summary>
        public static async Task<bool> ResendStorePoolEmailAsync(string email = "")
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            LicenseState? state = null;
            await _gate.WaitAsync();
            try
            {
                state = await LoadStateForMutationAsync(store);
                // Resending needs the stored token; the email parameter is used only by the 401
                // fallback below.
                if (string.IsNullOrWhiteSpace(state.PoolToken))
                {
                    TrackPoolEvent("license_pool_resend_blocked", "warning", new Dictionary<string, string>
                    {
                        ["reason"] = "missing-pool-token"
                    });
                    return false;
                }
                TrackPoolEvent("license_pool_resend_call", "info");
                var client = new LicenseClient(BaseUrl, ApiKey);
                // Success means no exception; nothing in the state changes on this path.
                await client.ResendPoolEmailAsync(state.PoolToken);
                TrackPoolEvent("license_pool_resend_result", "info", new Dictionary<string, string>
                {
                    ["sent"] = "true"
                });
                return true;
            }
            catch (Exception ex)
            {
                // On a rejected token, a reissue email is requested instead; with a non-blank
                // email this can go as far as creating a replacement pool.
                if (ex is LicenseApiException { StatusCode: HttpStatusCode.Unauthorized })
                {
                    state ??= await LoadStateForMutationAsync(store);
                    TrackPoolEvent("license_pool_resend_reissue_attempt", "warning", new Dictionary<string, string>
                    {
                        ["reason"] = "pool-token-rejected"
                    }, ex);
                    var reissued = await TryRequestPoolTokenReissueEmailAsync(state, store, email);
                    TrackPoolEvent("license_pool_resend_reissue_result", reissued ? "info" : "error", new Dictionary<string, string>
                    {
                        ["sent"] = reissued ? "true" : "false"
                    });
                    return reissued;
                }

                Logger.Log("[License] Resending pool verification code failed: " + ex.Message);
                TrackPoolEvent("license_pool_resend_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Verifies a requested store pool claim/create pool and stores the returned pool token.
        /// </summary>
        public static async Task<bool> VerifyStorePoolClaimAsync(string email, string code)
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            email = (email ?? "").Trim();
            code = (code ?? "").Trim();
            // Both values are required; whitespace-only input counts as missing.
            if (email.Length == 0 || code.Length == 0) return false;

            await _gate.WaitAsync();
            try
            {
                var state = await LoadStateForMutationAsync(store);
                var deviceId = EnsureDeviceId(state);
                var client = new LicenseClient(BaseUrl, ApiKey);
                // The returned token and key are applied just as for a claim request.
                var result = await client.VerifyStorePoolClaimAsync(email, code, deviceId, DeviceName, AppId);
                ApplyPoolClaimResult(state, result);
                await SaveQuietAsync(store, _state ?? state);
                // Returns true whenever a token is present afterwards, which includes a token that
                // was already stored if the response carried none.
                return !string.IsNullOrWhiteSpace((_state ?? state).PoolToken);
            }
            catch (Exception ex)
            {
                Logger.Log("[License] Store pool claim verify failed: " + ex.Message);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Ensures the licence is in a valid, known-good state.
        /// Concurrent callers share a single in-flight check; paths that change the
        /// persisted state (activate/deactivate) serialise against it through the gate.
        /// </summary>
        /// <param name="forceOnline">
        /// Skip the fresh-cache fast path and always confirm with the server.
        /// </param>
        public static Task<LicenseCheckState> EnsureValidAsync(bool forceOnline = false)
        {
            // EnsureValidAsync is not async, so these checks throw synchronously to the caller
            // instead of returning a faulted task.
            RequireConfigured();
            RequireStore();
            // With the session disabled, no store or server access happens and the result is
            // always Unlicensed.
            if (LicensesDisabledForSession)
            {
                SetState(LicenseCheckState.Unlicensed);
                return Task.FromResult(State);
            }

            // The lock makes the check-and-assign atomic, so two callers cannot both start
            // RunEnsureAsync.
            lock (_inFlightLock)
            {
                // A caller arriving while a check runs joins the existing task, and its own
                // forceOnline is ignored. The continuation takes the same lock, so its reset to
                // null waits until this assignment is done, and it hands on the result or
                // exception of RunEnsureAsync.
                _inFlight ??= RunEnsureAsync(forceOnline).ContinueWith(t =>
                {
                    lock (_inFlightLock) { _inFlight = null; }
                    return t.GetAwaiter().GetResult();
                });
                return _inFlight;
            }
        }

        /// <summary>
        /// Holds _gate for the whole check, including the network call in ValidateOnlineAsync, so
        /// activation, deactivation and pool changes wait for it.
        /// </summary>
        static async Task<LicenseCheckState> RunEnsureAsync(bool forceOnline)
        {
            var store = RequireStore();
            await _gate.WaitAsync();
            try
            {
                // A failed load is treated as no stored licence. _stateLoaded still becomes true,
                // so the load is not retried on the next call.
                if (!_stateLoaded)
                {
                    try { _state = await store.LoadAsync(); }
                    catch (Exception ex)
                    {
                        Logger.Log("[License] Failed to load persisted state: " + ex.Message);
                        _state = null;
                    }
                    _stateLoaded = true;
                }

                var now = Clock.GetUtcNow().UtcDateTime;
                // Decisions handled below: NoState, UseCachedValid and ExpiredSubscription; any
                // other decision goes to the server.
                var decision = LicensePolicy.EvaluateCache(_state, now, RevalidationInterval, ClockSkewTolerance);

                // Without stored state there is nothing to validate and no network call is made.
                if (decision == CacheDecision.NoState)
                {
                    SetState(LicenseCheckState.Unlicensed);
                    return State;
            }

                // Pool operations can create a state with an empty licence key through
                // LoadStateForMutationAsync; such a state is Unlicensed and is never sent for
                // validation.
                if (string.IsNullOrWhiteSpace(_state!.LicenseKey))
            {
                SetState(LicenseCheckState.Unlicensed);
                return State;
            }

                // Cached success publishes the stored details without a network call unless the
                // caller forced an online check.
                if (decision == CacheDecision.UseCachedValid && !forceOnline)
                {
                    PublishInfo(_state);
                    SetState(LicenseCheckState.Valid);
                    return State;
                }

                // The expired-subscription flag travels along so that a network failure reports
                // Expired instead of granting offline grace.
                return await ValidateOnlineAsync(store, _state, now, expiredSubscription: decision == CacheDecision.ExpiredSubscription);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Called only from RunEnsureAsync, while _gate is held.
        /// </summary>
        static async Task<LicenseCheckState> ValidateOnlineAsync(
            ILicenseStore store, LicenseState state, DateTime nowUtc, bool expiredSubscription)
        {
            await InstallTokenProvider.EnsureAsync();

            LicenseStatusResult result;
            try
            {
                // A 401 is handled by the first catch below; any other exception goes to the
                // generic catch.
                result = await CallValidateAsync(state.LicenseKey, state.DeviceId);
            }
            catch (LicenseApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The install token may no longer be accepted: drop the cached one and retry once
                // with a freshly issued token before falling back to the offline policy.
                InstallTokenProvider.Invalidate();
                // Invalidate followed by EnsureAsync should give the retry a freshly issued
                // install token.
                await InstallTokenProvider.EnsureAsync();
                try
                {
                    result = await CallValidateAsync(state.LicenseKey, state.DeviceId);
                }
                catch (Exception retryEx)
                {
                    Logger.Log("[License] Validation retry after install-token refresh failed: " + retryEx.Message);
                    // A second failure of any kind is not retried again and falls back to the
                    // offline policy.
                    return FinishOffline(state, nowUtc, expiredSubscription);
                }
            }
            catch (Exception ex)
            {
                // This also catches non-401 API errors, such as a 500 response, so they are
                // treated like a network outage rather than as a rejection.
                Logger.Log("[License] Validation failed (network): " + ex.Message);
                return FinishOffline(state, nowUtc, expiredSubscription);
            }

            // A null body carries no verdict and is treated like a network failure.
            if (result == null)
            {
                Logger.Log("[License] Validation returned an empty response.");
                return FinishOffline(state, nowUtc, expiredSubscription);
            }

            // Store save failures are only logged, so State becomes Valid even if persisting
            // fails.
            if (result.Valid)
            {
                ApplyServerStatus(state, result);
                await SaveQuietAsync(store, state);
                SetState(LicenseCheckState.Valid);
                return State;
            }

            switch (result.Reason)
            {
                case "not_activated":
                    // The server's record of this device was wiped (deactivated remotely) —
                    // the stored activation is useless, so it is cleared.
                    Logger.Log("[License] Device slot is no longer activated — clearing stored state.");
                    // The store and memory are cleared together. _stateLoaded stays true, so the
                    // next check sees NoState instead of reloading.
                    await ClearQuietAsync(store);
                    _state = null;
                    SetState(LicenseCheckState.Revoked);
                    return State;

                // The stored state is kept, so a later renewal can validate the same key again.
                case "license_expired":
                    PublishInfo(state); // refresh the expiry/billing date shown in the manager
                    SetState(LicenseCheckState.Expired);
                    return State;

                default:
                    // revoked, license_not_found, unknown status → unlicensed
                    Logger.Log("[License] Server rejected the license (" + (result.Reason ?? "unknown") + ") — clearing stored state.");
                    // The stored key is discarded and Revoked is reported, the same as for
                    // "not_activated".
                    await ClearQuietAsync(store);
                    _state = null;
                    SetState(LicenseCheckState.Revoked);
                    return State;
            }
        }

        /// <summary>
        /// Runs only after the server could not give a verdict: an exception, a failed retry or a
        /// null response.
        /// </summary>
        static LicenseCheckState FinishOffline(LicenseState state, DateTime nowUtc, bool expiredSubscription)
        {
            // An expired subscription gets no offline grace; it stays Expired until the server
            // confirms otherwise.
            if (expiredSubscription)
            {
                PublishInfo(state);
                SetState(LicenseCheckState.Expired);
                return State;
            }

            // LicensePolicy picks the resulting state from the last validation time,
            // OfflineGracePeriod and ClockSkewTolerance.
            var grace = LicensePolicy.AfterNetworkFailure(state, nowUtc, OfflineGracePeriod, ClockSkewTolerance);
            // The cached licence data stays available while offline.
            PublishInfo(state);
            // If the policy returns Unlicensed or Revoked, SetState clears the CurrentLicense
            // published just above.
            SetState(grace);
            return State;
        }

        /// <summary>
        /// Frees this device's activation slot again and clears local state.
        /// </summary>
        /// <returns><c>true</c> when the device is unlicensed afterwards.</returns>
        public static async Task<bool> DeactivateAsync()
        {
            RequireConfigured();
            var store = RequireStore();
            // With the session disabled, it reports success without contacting the server and
            // without touching stored data.
            if (LicensesDisabledForSession) return true;
            await InstallTokenProvider.EnsureAsync();

            await _gate.WaitAsync();
            try
            {
                // Only the in-memory state is consulted; when none is held there is no slot to
                // release, so the call reports success.
                if (_state == null) return true;

                try
                {
                    var client = new LicenseClient(BaseUrl, ApiKey);
                    // The server slot is freed first; local data is wiped only after that succeeds
                    // or the server answers 404.
                    await client.DeactivateAsync(_state.LicenseKey, _state.DeviceId);
                }
                catch (LicenseApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    // Already gone server-side — fine, wipe locally as well.
                }
                catch (Exception ex)
                {
                    // Offline or server hiccup: keep the licence untouched rather than claim
                    // a slot free while this device still appears licensed server-side.
                    Logger.Log("[License] DeactivateAsync failed: " + ex.Message);
                    return false;
                }

                // Clearing is quiet, so a store failure still leaves memory and State unlicensed
                // and returns true.
                await ClearQuietAsync(store);
                _state = null;
                SetState(LicenseCheckState.Unlicensed);
                Logger.Log("[License] Device deactivated.");
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Creates a management session for a paid subscription. Returns
        /// <c>null</c> for unlicensed/non-subscription states and on transport failures.
        /// </summary>
        public static async Task<string?> CreatePaddlePortalSessionUrlAsync()
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            await _gate.WaitAsync();
            try
            {
                // Lazy load, the same pattern as in RunEnsureAsync; a load failure means no state.
                if (!_stateLoaded)
                {
                    try { _state = await store.LoadAsync(); }
                    catch (Exception ex)
                    {
                        Logger.Log("[License] Failed to load persisted state before portal session: " + ex.Message);
                        _state = null;
                    }
                    _stateLoaded = true;
                }

                // A portal session is only requested for subscription licences with both key and
                // device id present; the type comparison ignores case.
                if (_state == null ||
                    string.IsNullOrWhiteSpace(_state.LicenseKey) ||
                    string.IsNullOrWhiteSpace(_state.DeviceId) ||
                    !string.Equals(_state.LicenseType, "subscription", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var client = new LicenseClient(BaseUrl, ApiKey);
                var result = await client.CreatePortalSessionAsync(_state.LicenseKey, _state.DeviceId);
                // A missing or blank URL becomes null; otherwise the URL is returned trimmed.
                return string.IsNullOrWhiteSpace(result?.Url) ? null : result!.Url!.Trim();
            }
            catch (Exception ex)
            {
                Logger.Log("[License] CreatePaddlePortalSessionUrlAsync failed: " + ex.Message);
                return null;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Fetches the server-configured purchase options for the given payment provider.
        /// Returns <c>null</c> on transport failures so callers can show a friendly retry
        /// message instead of an exception.
        /// </summary>
        public static async Task<PurchaseOptionsResult?> GetPurchaseOptionsAsync(
            string provider = "stripe",
            string environment = "live",
            string language = "de")
        {
            // No store and no gate are needed: this only reads server configuration, and the
            // arguments are passed through unchanged.
            RequireConfigured();
            await InstallTokenProvider.EnsureAsync();

            try
            {
                var client = new LicenseClient(BaseUrl, ApiKey);
                return await client.GetPurchaseOptionsAsync(provider, environment, language);
            }
            catch (Exception ex)
            {
                Logger.Log("[License] GetPurchaseOptionsAsync failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates a hosted Stripe Checkout URL for a purchase option. Returns <c>null</c> on failure.
        /// </summary>
        public static async Task<string?> CreateStripeCheckoutSessionUrlAsync(
            PurchaseOption option,
            string? successUrl = null,
            string? cancelUrl = null)
        {
            // Like purchase options, this uses neither state nor gate; any exception becomes null.
            RequireConfigured();
            await InstallTokenProvider.EnsureAsync();

            try
            {
                var client = new LicenseClient(BaseUrl, ApiKey);
                return await client.CreateStripeCheckoutSessionAsync(option, successUrl, cancelUrl);
            }
            catch (Exception ex)
            {
                Logger.Log("[License] CreateStripeCheckoutSessionUrlAsync failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Requests a licence claim from the store for the buyer's email. Returns the claimed
        /// licence key with <see cref="StoreClaimOutcome.VerificationRequired"/>; transport failures
        /// return <see cref="StoreClaimOutcome.Failed"/>.
        /// </summary>
        public static async Task<StoreClaimResult> ClaimFromStoreAsync(string email)
        {
            RequireConfigured();
            // The email is checked before the install token is fetched, so blank input costs no
            // network traffic.
            email = (email ?? "").Trim();
            if (email.Length == 0) return new StoreClaimResult(StoreClaimOutcome.Failed);
            await InstallTokenProvider.EnsureAsync();

            try
            {
                var client = new LicenseClient(BaseUrl, ApiKey);
                var result = await client.ClaimFromStoreAsync(email);
                // A response without a licence key counts as a failed claim; otherwise the key is
                // returned along with the verification requirement.
                return result == null || string.IsNullOrWhiteSpace(result.LicenseKey)
                    ? new StoreClaimResult(StoreClaimOutcome.Failed)
                    : new StoreClaimResult(StoreClaimOutcome.VerificationRequired, result.LicenseKey);
            }
            catch (LicenseApiException ex) when (ex.ErrorCode == "already_claimed")
            {
                // The server reports that the licence for this email has already been claimed.
                return new StoreClaimResult(StoreClaimOutcome.AlreadyClaimed);
            }
            catch (Exception ex)
            {
                Logger.Log("[License] ClaimFromStoreAsync failed: " + ex.Message);
                return new StoreClaimResult(StoreClaimOutcome.Failed);
            }
        }

        /// <summary>Confirms a store claim with the email verification code.</summary>
        public static async Task<bool> ConfirmStoreClaimAsync(string email, string code)
        {
            // The email and code are passed through without trimming or empty checks; true means
            // the server raised no error.
            RequireConfigured();
            await InstallTokenProvider.EnsureAsync();

            try
            {
                var client = new LicenseClient(BaseUrl, ApiKey);
                await client.ConfirmClaimFromStoreAsync(email, code);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[License] ConfirmStoreClaimAsync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Issues a portable license key from this device's verified licence pool.
        /// Returns <c>null</c> on failure.
        /// </summary>
        public static async Task<string?> TryIssuePortableLicenseKeyAsync(string? pairedDeviceId, string? deviceName)
        {
            RequireConfigured();
            var store = RequireStore();
            await InstallTokenProvider.EnsureAsync();

            await _gate.WaitAsync();
            try
            {
                // Lazy load, as elsewhere; a load failure leaves no state and the method returns
                // null.
                if (!_stateLoaded)
                {
                    try { _state = await store.LoadAsync(); }
                    catch (Exception ex)
                    {
                        Logger.Log("[License] Failed to load persisted state before portable issue: " + ex.Message);
                        _state = null;
                    }
                    _stateLoaded = true;
                }

                var client = new LicenseClient(BaseUrl, ApiKey);
                // Keys are issued only from a pool whose token is stored and whose email is
                // verified; every other path ends with null.
                if (!string.IsNullOrWhiteSpace(_state?.PoolToken))
                {
                    if (!_state.PoolEmailVerified)
                    {
                        Logger.Log("[License] Portable license issue from pool skipped: pool email not yet verified.");
                    }
                    else
                    {
                        try
                        {
                            var direct = await client.GeneratePortableKeyFromPoolAsync(_state.PoolToken);
                            // Servers may return the key under several field names or nested
                            // objects; the extraction helpers search them in a fixed order.
                            var directKey = ExtractGeneratedLicenseKey(direct);
                            if (string.IsNullOrWhiteSpace(directKey))
                            {
                                Logger.Log($"[License] Portable license issue from pool returned no key. Success={direct?.Success}, Error={direct?.Error ?? ""}");
                            }
                            else
                            {
                                directKey = directKey.Trim();
                                // The server id is stored under the trimmed key only when it is
                                // positive; issuing the same key again overwrites its entry. The
                                // save is quiet, so the key is returned even if persisting fails.
                                if (direct!.Id > 0)
                                {
                                    _state.IssuedPortableKeyIds[directKey] = direct.Id;
                                    await SaveQuietAsync(store, _state);
                                }
                                return directKey;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged and end in the shared null return below, so
                            // callers never see an exception from the pool call.
                            Logger.Log("[License] Portable license issue from pool failed: " + ex.Message);
                        }
                    }
                }

                return null;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Typed fields win over extension data, in the order listed. FirstNonEmpty trims the
        /// winner, so LicenseKey blank and Key " ABC " give "ABC"; if nothing matches, the result
        /// is "" rather than null.
        /// </summary>
        private static string? ExtractGeneratedLicenseKey(GeneratedLicenseKeyResult? result)
        {
            if (result == null) return null;
            return FirstNonEmpty(
                result.LicenseKey,
                result.Key,
                result.GeneratedLicenseKey,
                result.PortableLicenseKey,
                result.ChildLicenseKey,
                ExtractGeneratedLicenseKey(result.ExtensionData));
        }

        /// <summary>
        /// Looks in the containers "license", "data", "result" and "portable_license" in that
        /// order; the first one holding a usable key wins, and "" means none was found.
        /// </summary>
        private static string ExtractGeneratedLicenseKey(Dictionary<string, JsonElement>? extensionData)
        {
            if (extensionData == null) return "";

            foreach (var container in GeneratedLicenseContainers)
            {
                if (!extensionData.TryGetValue(container, out var element)) continue;
                var key = ExtractGeneratedLicenseKey(element);
                if (!string.IsNullOrWhiteSpace(key)) return key;
            }

            return "";
        }

        /// <summary>
        /// Only object elements are searched, and only string-valued fields count. Example:
        /// {"license_key": "", "key": 5} yields "", since the blank string and the number are both
        /// skipped.
        /// </summary>
        private static string ExtractGeneratedLicenseKey(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object) return "";

            foreach (var field in GeneratedLicenseKeyFields)
            {
                if (element.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    var key = value.GetString();
                    if (!string.IsNullOrWhiteSpace(key)) return key.Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Clears the local device binding after a successful manager-controlled revoke so a
        /// fresh management device can activate the same portable license again.
        /// </summary>
        public static async Task<bool> ForgetCurrentPortableLicenseAsync()
        {
            // Purely local: no configuration check and no server call, because the revoke already
            // happened elsewhere.
            var store = RequireStore();

            await _gate.WaitAsync();
            try
            {
                if (!_stateLoaded)
                {
                    try { _state = await store.LoadAsync(); }
                    catch (Exception ex)
                    {
                        Logger.Log("[License] Failed to load persisted state before portable clear: " + ex.Message);
                        _state = null;
                    }
                    _stateLoaded = true;
                }

                // Nothing stored, or a non-portable licence, is left untouched and still reported
                // as success.
                if (_state == null || !IsPortable(_state))
                {
                    return true;
                }

                // Clears the store and memory and switches to Unlicensed, which also drops
                // CurrentLicense.
                await ClearQuietAsync(store);
                _state = null;
                SetState(LicenseCheckState.Unlicensed);
                Logger.Log("[License] Portable license cleared locally after manager revoke.");
                return true;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Asks the license service to send a recovery code to <paramref name="email"/>.</summary>
        public static async Task<bool> RequestRecoveryAsync(string email)
        {
            // Stateless server call outside the gate; true only means the request raised no
            // exception.
            RequireConfigured();
            await InstallTokenProvider.EnsureAsync();

            try
            {
                var client = new LicenseClient(BaseUrl, ApiKey);
                await client.RequestRecoveryAsync(email);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("[License] RequestRecoveryAsync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Confirms the recovery code and returns the licences found for the email, or <c>null</c>
        /// when the service rejected it.
        /// </summary>
        public static async Task<RecoveredLicense[]?> ConfirmRecoveryAsync(string email, string code)
        {
            RequireConfigured();
            await InstallTokenProvider.EnsureAsync();

            try
            {
                var client = new LicenseClient(BaseUrl, ApiKey);
                // The client's result is returned as is, so null can also come from the server
                // response, not only from the catch below.
                return await client.ConfirmRecoveryAsync(email, code);
            }
            catch (Exception ex)
            {
                Logger.Log("[License] ConfirmRecoveryAsync failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A new client is created per call; a test override, when set, replaces the network call.
        /// </summary>
        static Task<LicenseStatusResult> CallValidateAsync(string licenseKey, string deviceId)
        {
            if (ValidateOverride != null) return ValidateOverride(licenseKey, deviceId);
            var client = new LicenseClient(BaseUrl, ApiKey);
            return client.ValidateAsync(licenseKey, deviceId);
        }

        static Task<LicenseStatusResult> CallActivateAsync(string licenseKey, string deviceId, string deviceName)
        {
            return ActivateOverride != null
                ? ActivateOverride(licenseKey, deviceId, deviceName)
                : new LicenseClient(BaseUrl, ApiKey).ActivateAsync(licenseKey, deviceId, deviceName);
        }

        /// <summary>
        /// Any exception becomes null after being tracked, so ActivateAsync can fall back to the
        /// primary error code.
        /// </summary>
        static async Task<LicenseStatusResult?> TryActivatePortableAsync(string licenseKey, string deviceId)
        {
            try
            {
                return ActivatePortableOverride != null
                    ? await ActivatePortableOverride(licenseKey, deviceId)
                    : await new LicenseClient(BaseUrl, ApiKey).ActivatePortableAsync(licenseKey, deviceId);
            }
            catch (Exception ex)
            {
                TrackPoolEvent("license_portable_activation_fallback_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
                return null;
            }
        }

        /// <summary>
        /// The caller must hold _gate. This always returns non-null: with nothing stored it creates
        /// an in-memory state with an empty key and a new device id, which callers save later.
        /// </summary>
        static async Task<LicenseState> LoadStateForMutationAsync(ILicenseStore store)
        {
            if (!_stateLoaded)
            {
                try { _state = await store.LoadAsync(); }
                catch (Exception ex)
                {
                    Logger.Log("[License] Failed to load persisted state: " + ex.Message);
                    _state = null;
                }
                _stateLoaded = true;
            }

            if (_state != null) return _state;
            _state = new LicenseState
            {
                LicenseKey = "",
                DeviceId = SyncCryptography.GenerateDeviceId(),
            };
            return _state;
        }

        /// <summary>
        /// When the id is blank, a copy with a fresh id replaces _state; the object passed in is
        /// not changed, so callers must continue with _state.
        /// </summary>
        static string EnsureDeviceId(LicenseState state)
        {
            if (!string.IsNullOrWhiteSpace(state.DeviceId)) return state.DeviceId;
            var next = new LicenseState
            {
                LicenseKey = state.LicenseKey,
                DeviceId = SyncCryptography.GenerateDeviceId(),
                PoolToken = state.PoolToken,
                PoolEmailVerified = state.PoolEmailVerified,
                IssuedPortableKeyIds = state.IssuedPortableKeyIds,
                LicenseType = state.LicenseType,
                PlanId = state.PlanId,
                PlanName = state.PlanName,
                ExpiresAtUtc = state.ExpiresAtUtc,
                BillingNextAtUtc = state.BillingNextAtUtc,
                Status = state.Status,
                AddonIds = state.AddonIds,
                SlotsTotal = state.SlotsTotal,
                SlotsUsed = state.SlotsUsed,
                PaddleSubscriptionId = state.PaddleSubscriptionId,
                PaddleManagementAvailable = state.PaddleManagementAvailable,
                LastValidatedUtc = state.LastValidatedUtc,
            };
            _state = next;
            return next.DeviceId;
        }

        /// <summary>
        /// Worked example: a response with Token "t", no key, TotalSlots 3, UsedSlots 0 and
        /// EmailVerificationRequired true, applied to a state that has a key, sets PoolToken "t",
        /// keeps the key, sets SlotsTotal 3, leaves SlotsUsed alone and sets PoolEmailVerified
        /// false.
        /// </summary>
        static void ApplyPoolClaimResult(LicenseState state, LicensePoolClaimResult? result)
        {
            if (result == null) return;
            // Writes go to _state when it exists, so changes land on the object the caller will
            // save.
            var target = _state ?? state;

            var pendingToken = FirstNonEmpty(result.PoolToken, result.Token);
            // A response without a token never erases the token already stored.
            if (!string.IsNullOrWhiteSpace(pendingToken))
                target.PoolToken = pendingToken;

            var returnedKey = FirstNonEmpty(result.LicenseKey, result.Key);
            // A returned key is adopted only when the state passed in has none; an existing
            // licence key is never overwritten.
            if (!string.IsNullOrWhiteSpace(returnedKey) && string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                // Adopting a key builds a new object that replaces _state, taking slot counts from
                // the response and stamping LastValidatedUtc from Clock.
                _state = new LicenseState
                {
                    LicenseKey = returnedKey,
                    DeviceId = state.DeviceId,
                    PoolToken = target.PoolToken,
                    PoolEmailVerified = target.PoolEmailVerified,
                    IssuedPortableKeyIds = state.IssuedPortableKeyIds,
                    LicenseType = state.LicenseType,
                    PlanId = state.PlanId,
                    PlanName = state.PlanName,
                    ExpiresAtUtc = state.ExpiresAtUtc,
                    BillingNextAtUtc = state.BillingNextAtUtc,
                    Status = state.Status,
                    AddonIds = state.AddonIds,
                    SlotsTotal = result.TotalSlots,
                    SlotsUsed = result.UsedSlots,
                    PaddleSubscriptionId = state.PaddleSubscriptionId,
                    PaddleManagementAvailable = state.PaddleManagementAvailable,
                    LastValidatedUtc = Clock.GetUtcNow().UtcDateTime,
                };
            }

            // Read again because _state may have been replaced just above.
            target = _state ?? state;
            // Zero counts are treated as "not reported" and leave the stored values unchanged.
            if (result.TotalSlots > 0) target.SlotsTotal = result.TotalSlots;
            if (result.UsedSlots > 0) target.SlotsUsed = result.UsedSlots;

            // The verification flag follows the response only when the response delivered a token.
            if (!string.IsNullOrWhiteSpace(pendingToken))
                target.PoolEmailVerified = !result.EmailVerificationRequired;
        }

        /// <summary>
        /// Sends the reissue request with an empty code and ignores the response body; reaching the
        /// next line without an exception counts as success.
        /// </summary>
        static async Task<bool> TryRequestPoolTokenReissueEmailAsync(LicenseState state, ILicenseStore store, string email = "")
        {
            try
            {
                var deviceId = EnsureDeviceId(state);
                var client = new LicenseClient(BaseUrl, ApiKey);
                await client.ReissuePoolTokenAsync(deviceId, "");
                return true;
            }
            catch (LicenseApiException ex) when (ex.StatusCode == HttpStatusCode.Forbidden && string.Equals(ex.ErrorCode, "verification_required", StringComparison.OrdinalIgnoreCase))
            {
                // The pool exists but its email has not been verified yet.
                state.PoolEmailVerified = false;
                // A 403 verification_required counts as success because the pool still exists;
                // only the local flag is reset to unverified.
                await SaveQuietAsync(store, state);
                return true;
            }
            catch (LicenseApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound && string.Equals(ex.ErrorCode, "no_pool_found", StringComparison.OrdinalIgnoreCase))
            {
                // The server has no pool for this device any more; a new pool can only be
                // created with an email address the confirmation code is sent to.
                TrackPoolEvent("license_pool_reissue_missing_pool", "warning", new Dictionary<string, string>
                {
                    ["fallback"] = string.IsNullOrWhiteSpace(email) ? "none-missing-email" : "create-new-pool"
                }, ex);
                // The tracked fallback was computed before trimming; both test IsNullOrWhiteSpace,
                // so they agree.
                email = (email ?? "").Trim();
                if (email.Length == 0)
                    return false;
                // Without an email no replacement pool can be created, so the result is false.
                return await TryCreateReplacementPoolAsync(state, store, email);
            }
            catch (Exception ex)
            {
                TrackPoolEvent("license_pool_reissue_email_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces a pool token the server no longer recognizes with a fresh pool.
        /// Returns <c>true</c> when a new pool token was received; the new pool's email
        /// still has to be verified.
        /// </summary>
        static async Task<bool> TryCreateReplacementPoolAsync(LicenseState state, ILicenseStore store, string email)
        {
            try
            {
                var deviceId = EnsureDeviceId(state);
                TrackPoolEvent("license_pool_replacement_create_call", "warning", new Dictionary<string, string>
                {
                    ["reason"] = "server-has-no-pool-for-current-device",
                    ["email_present"] = string.IsNullOrWhiteSpace(email) ? "false" : "true"
                });
                // Clear the dead token first, so no stale token remains if the
                // response carries no token of its own.
                state.PoolToken = null;
                // These are set on the object passed in; ApplyPoolClaimResult then writes any new
                // token to _state.
                state.PoolEmailVerified = false;
                var client = new LicenseClient(BaseUrl, ApiKey);
                var result = await client.CreatePoolAsync(deviceId, DeviceName, AppId, email, state.LicenseKey);
                ApplyPoolClaimResult(state, result);
                await SaveQuietAsync(store, _state ?? state);
                var target = _state ?? state;
                // Success means only that a token now exists; the new pool's email usually still
                // needs verifying.
                var created = !string.IsNullOrWhiteSpace(target.PoolToken);
                TrackPoolEvent("license_pool_replacement_create_result", created ? "info" : "error", new Dictionary<string, string>
                {
                    ["created"] = created ? "true" : "false",
                    ["pool_email_verified"] = target.PoolEmailVerified ? "true" : "false",
                    ["email_verification_required"] = result?.EmailVerificationRequired == true ? "true" : "false"
                });
                return created;
            }
            catch (Exception ex)
            {
                TrackPoolEvent("license_pool_replacement_create_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
                return false;
            }
        }

        /// <summary>
        /// The reissue carries the verification code. A returned token is therefore marked verified
        /// and saved; without a token nothing is saved and the result is false.
        /// </summary>
        static async Task<bool> TryReissuePoolTokenAsync(LicenseState state, string code, ILicenseStore store)
        {
            try
            {
                var deviceId = EnsureDeviceId(state);
                var client = new LicenseClient(BaseUrl, ApiKey);
                var result = await client.ReissuePoolTokenAsync(deviceId, code);
                ApplyPoolClaimResult(state, result);
                var target = _state ?? state;
                if (!string.IsNullOrWhiteSpace(target.PoolToken))
                {
                    target.PoolEmailVerified = true;
                    await SaveQuietAsync(store, target);
                    return true;
                }
            }
            catch (Exception ex)
            {
                TrackPoolEvent("license_pool_reissue_verify_exception", "error", new Dictionary<string, string>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["message"] = ex.Message
                }, ex);
            }

            return false;
        }

        static void TrackPoolEvent(
            string eventName,
            string level,
            IDictionary<string, string>? properties = null,
            Exception? exception = null)
        {
            // The caller's dictionary is copied so it is not changed by the status keys added
            // below.
            var value = properties == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(properties);
            // These four keys overwrite any caller keys with the same names, so every event
            // carries the global state snapshot.
            value["license_state"] = State.ToString();
            value["is_licensed"] = IsLicensed ? "true" : "false";
            value["pool_token_present"] = _stateLoaded && !string.IsNullOrWhiteSpace(_state?.PoolToken) ? "true" : "false";
            value["pool_email_verified"] = _stateLoaded && _state?.PoolEmailVerified == true ? "true" : "false";
            // Produces text such as "reason=missing-pool-token, license_state=Unlicensed".
            var message = string.Join(", ", value.Select(pair => $"{pair.Key}={pair.Value}"));
            // Only the level "error" logs as an error; "warning" and "info" both log at the normal
            // level.
            Logger.Log($"[License.PoolEmail] {eventName}: {message}", level == "error" ? LogLevel.Error : LogLevel.Normal);
            AppControlCenterService.TrackEvent(eventName, value, level);
            // With an exception the event is tracked twice: once as an event and once as an
            // exception with the same properties.
            if (exception != null) AppControlCenterService.TrackException(exception, eventName, value);
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or "" when all are blank, never null.
        /// Example: (null, "  ", " a ") gives "a".
        /// </summary>
        static string FirstNonEmpty(params string?[] values)
            => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

        /// <summary>
        /// Every listed field is overwritten from the response, including with null values, so
        /// stale plan data does not survive a successful validation.
        /// </summary>
        static void ApplyServerStatus(LicenseState state, LicenseStatusResult result)
        {
            state.LicenseType = result.LicenseType;
            state.PlanId = result.PlanId;
            state.PlanName = result.PlanName;
            state.Status = result.Status;
            state.ExpiresAtUtc = result.ExpiresAt?.ToUniversalTime();
            state.BillingNextAtUtc = result.BillingNextAt?.ToUniversalTime();
            state.AddonIds = result.AddonIds;
            state.SlotsTotal = result.TotalSlots;
            state.SlotsUsed = result.UsedSlots;
            state.PaddleSubscriptionId = result.PaddleSubscriptionId;
            state.PaddleManagementAvailable = result.PaddleManagementAvailable;
            // Taken from Clock so tests with a fake clock control the timestamp LicensePolicy
            // later checks.
            state.LastValidatedUtc = Clock.GetUtcNow().UtcDateTime;
            PublishInfo(state);
        }

        static void PublishInfo(LicenseState state)
        {
            // A new LicenseInfo snapshot replaces CurrentLicense, so readers holding an earlier
            // snapshot do not see it change.
            CurrentLicense = new LicenseInfo(
                state.LicenseType, state.PlanId, state.PlanName, state.ExpiresAtUtc, state.BillingNextAtUtc, state.Status,
                state.AddonIds, state.SlotsTotal, state.SlotsUsed,
                state.PaddleSubscriptionId, state.PaddleManagementAvailable, state.LastValidatedUtc);
        }

        static bool IsPortable(LicenseState state)
        {
            // Portable means either the licence type is "portable" or any add-on id contains
            // "portable", ignoring case; for example, an add-on "Portable-Pro" qualifies.
            if (string.Equals(state.LicenseType, "portable", StringComparison.OrdinalIgnoreCase)) return true;
            return state.AddonIds.Any(addon => addon.Contains("portable", StringComparison.OrdinalIgnoreCase));
        }

        static void SetState(LicenseCheckState next)
        {
            // While the session is disabled, every requested state becomes Unlicensed.
            if (LicensesDisabledForSession)
            {
                next = LicenseCheckState.Unlicensed;
            }
            if (next is LicenseCheckState.Unlicensed or LicenseCheckState.Revoked)
            {
                // CurrentLicense is cleared even when State does not change, so stale details are
                // dropped on every unlicensed or revoked result.
                CurrentLicense = null;
            }
            // The event fires only on real changes, so repeated Valid results raise nothing.
            if (State == next) return;
            State = next;
            // Handlers run synchronously and often while _gate is held, so a handler that blocks
            // on another gated method would wait forever. Exceptions from handlers are logged and
            // do not reach the licence logic.
            try { StateChanged?.Invoke(next); }
            catch (Exception ex)
            {
                Logger.Log("[License] StateChanged handler threw: " + ex.Message);
            }
        }

        static async Task SaveQuietAsync(ILicenseStore store, LicenseState state)
        {
            // Failures are only logged; the in-memory state stays as it is and callers carry on.
            try { await store.SaveAsync(state); }
            catch (Exception ex)
            {
                Logger.Log("[License] Failed to persist state: " + ex.Message);
            }
        }

        static async Task ClearQuietAsync(ILicenseStore store)
        {
            // Failures are only logged; callers still set _state to null.
            try { await store.ClearAsync(); }
            catch (Exception ex)
            {
                Logger.Log("[License] Failed to clear persisted state: " + ex.Message);
            }
        }

        static ILicenseStore RequireStore()
            => Store ?? throw new InvalidOperationException(
                "LicenseService.Store must be set before use (see norraRia.WinUI/WPF/MAUI LicenseStore).");

        /// <summary>
        /// Every network-facing entry point calls this first, so nothing runs before Configure.
        /// </summary>
        static void RequireConfigured()
        {
            if (!AppControlCenterConfiguration.IsConfigured)
                throw new InvalidOperationException(
                    "LicenseService is not configured — call AppControlCenterConfiguration.Configure first.");
        }

        /// <summary>
        /// Array order sets the search precedence for the extraction helpers above.
        /// </summary>
        static readonly string[] GeneratedLicenseContainers = ["license", "data", "result", "portable_license"];
        static readonly string[] GeneratedLicenseKeyFields = ["license_key", "key", "generated_license_key", "portable_license_key", "child_license_key"];
    }
}
