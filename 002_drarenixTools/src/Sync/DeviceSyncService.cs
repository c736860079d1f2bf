using System.Collections.Concurrent;
using System.Net;

namespace drarenix.Tools.Sync;

/// <summary>
/// App-facing orchestration for device sync: group creation, QR-code pairing, encrypted publish/poll,
/// acknowledgement, and leaving a group.
/// <para>
/// Configure <see cref="AppControlCenterConfiguration"/> (base URL / API key / app id), assign a
/// platform <see cref="ISyncKeyStore"/> to <see cref="KeyStore"/> and, for joining via QR code, an
/// <see cref="IQrScanner"/> to <see cref="QrScanner"/> once at startup. Consumers only ever need the
/// <c>logicalGroupKey</c> — the service holds the device token and group key internally.
/// </para>
/// </summary>
public static class DeviceSyncService
{
    /// <summary>
    /// How long one side of a two-sided pairing waits between status polls while waiting for the
    /// other device to show up.
    /// </summary>
    private static readonly TimeSpan PairingPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Active pairings this device initiated (keyed by session token), holding the in-memory
    /// ECDH private key + group key the initiator needs to complete the handshake. Never persisted —
    /// if the app restarts before the other device scans, the session simply expires.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PendingPairing> _pendingPairings = new();

    private static string BaseUrl => AppControlCenterConfiguration.BaseUrl;
    private static string ApiKey => AppControlCenterConfiguration.ApiKey;
    private static int AppId => AppControlCenterConfiguration.AppId;

    /// <summary>
    /// The persistence backend for per-logical-group secrets on the current platform. Must be
    /// assigned before any other member is used.
    /// </summary>
    public static ISyncKeyStore? KeyStore { get; set; }

    /// <summary>
    /// The platform QR scanner used by <see cref="JoinViaQrAsync"/>. Must be assigned before joining.
    /// </summary>
    public static IQrScanner? QrScanner { get; set; }

    /// <summary>
    /// Whether the signed-in user has already joined or created a sync group (i.e. a local secret
    /// exists) for <paramref name="logicalGroupKey"/>.
    /// </summary>
    public static async Task<bool> IsInGroupAsync(string logicalGroupKey)
    {
        // Returns false rather than throwing when no key store is assigned, unlike the other
        // members, so this check is usable before platform setup finishes.
        if (KeyStore is null) return false;
        return await KeyStore.LoadGroupSecretAsync(logicalGroupKey) is not null;
    }

    /// <summary>
    /// Creates a brand-new sync group containing only this device (auto-generating its own random
    /// device ID and a new group key) and stores the credentials locally. Used when the user has no
    /// other device to pair with yet but still wants cross-device sync configured for later.
    /// Returns <c>false</c> if a group already exists locally for this key (use pairing instead) or
    /// the server call fails.
    /// </summary>
    /// <param name="ownerEmail">
    /// Optional. The group's single designated recipient for destructive-operation confirmation
    /// emails. When non-empty a verification code is emailed to it — the group is only emailable
    /// after <see cref="VerifySyncGroupEmailAsync"/> confirms the code.
    /// </param>
    public static async Task<bool> CreateSoloGroupAsync(string logicalGroupKey, string deviceLabel, string ownerEmail = "")
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        var store = RequireKeyStore();

        // An existing local secret blocks creation so a second group key never overwrites the one
        // this device already shares with its other members.
        if (await store.LoadGroupSecretAsync(logicalGroupKey) is not null)
        {
            PmTelemetry.Track("norraria.sync.create_solo_group_result",
                PmTelemetry.Props(("outcome", "already_exists")), type: "warning");
            return false;
        }

        try
        {
            // The device ID is generated locally, but the stored DeviceId comes from the server
            // response, so the server's value wins if they ever differ.
            var deviceId = SyncCryptography.GenerateDeviceId();
            var client = new DeviceSyncClient(BaseUrl, ApiKey);
            // A blank or whitespace-only email is sent as an empty string, and any other value is
            // trimmed, so the server never receives padding.
            var registered = await client.CreateGroupAsync(deviceId, deviceLabel,
                string.IsNullOrWhiteSpace(ownerEmail) ? "" : ownerEmail.Trim());
            if (registered is null)
            {
                PmTelemetry.Track("norraria.sync.create_solo_group_result",
                    PmTelemetry.Props(("outcome", "empty_response")), type: "warning");
                return false;
            }

            // The group key is generated only here on the client and stored locally. It is never
            // passed to CreateGroupAsync, so the server holds the token but not the key.
            await store.StoreGroupSecretAsync(logicalGroupKey, new SyncGroupSecret
            {
                DeviceToken = registered.DeviceToken,
                GroupKey = SyncCryptography.GenerateGroupKey(),
                DeviceId = registered.DeviceId,
                AppId = AppId,
            });
            PmTelemetry.Track("norraria.sync.create_solo_group_result",
                PmTelemetry.Props(("outcome", "success"),
                    ("email_verification_requested", (!string.IsNullOrWhiteSpace(ownerEmail)).ToString())));
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.create_solo_group_exception", ex);
            Logger.Log($"[Sync] CreateSoloGroupAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Confirms the code emailed to the group's owner email (see
    /// <see cref="CreateSoloGroupAsync"/>), enabling destructive-operation confirmation emails for
    /// this group. Returns <c>true</c> on success; <c>false</c> on an invalid/expired code, no
    /// local group, or a network/server error.
    /// </summary>
    public static async Task<bool> VerifySyncGroupEmailAsync(string logicalGroupKey, string code)
    {
        RequireConfigured();
        var secret = await RequireSecretAsync(logicalGroupKey);
        // An empty or whitespace code is rejected before any network call. The code is trimmed
        // before sending, so pasted padding still verifies.
        if (secret is null || string.IsNullOrWhiteSpace(code)) return false;
        try
        {
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = secret.DeviceToken };
            await client.VerifyGroupEmailAsync(code.Trim());
            PmTelemetry.Track("norraria.sync.verify_group_email_result",
                PmTelemetry.Props(("outcome", "success")));
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.verify_group_email_exception", ex);
            Logger.Log($"[Sync] VerifySyncGroupEmailAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Requests a fresh verification code emailed to the group's owner email (see
    /// <see cref="CreateSoloGroupAsync"/>). Returns <c>false</c> on failure.
    /// </summary>
    public static async Task<bool> ResendSyncGroupEmailAsync(string logicalGroupKey)
    {
        RequireConfigured();
        var secret = await RequireSecretAsync(logicalGroupKey);
        if (secret is null) return false;
        try
        {
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = secret.DeviceToken };
            await client.ResendGroupEmailAsync();
            PmTelemetry.Track("norraria.sync.resend_group_email_result",
                PmTelemetry.Props(("outcome", "success")));
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.resend_group_email_exception", ex);
            Logger.Log($"[Sync] ResendSyncGroupEmailAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts adding a new device to the user's sync group: registers (or reuses) this device,
    /// generates an ephemeral ECDH keypair, creates a pairing session on the server, and returns the
    /// pairing URI that the new device must scan. After calling this, use
    /// <see cref="WaitForPairingCompletionAsync"/> to verify the SAS code and hand over the group key.
    /// Returns <c>null</c> on failure.
    /// </summary>
    /// <param name="ownerEmail">
    /// Optional owner-email verification recipient, passed on to the server with the pairing request
    /// (see <see cref="CreateSoloGroupAsync"/>).
    /// </param>
    public static async Task<PairingQrPayload?> BeginAddDeviceAsync(
        string logicalGroupKey, string deviceLabel, string ownerEmail = "")
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        var store = RequireKeyStore();

        // Whether a local secret exists decides the whole flow: with one, this device invites into
        // its current group; without one, the server creates a group for it.
        var existing = await store.LoadGroupSecretAsync(logicalGroupKey);
        try
        {
            // A device token is only sent when this device already belongs to a group; without one
            // the server creates a new group for this device.
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = existing?.DeviceToken };
            var ephemeral = SyncCryptography.GenerateEphemeralKeyPair();

            var createNewGroup = existing is null;
            // A device ID and label are sent only when a new group is created. For an existing
            // group the server already knows this device through its token.
            var deviceId = createNewGroup ? SyncCryptography.GenerateDeviceId() : null;
            // Use the locally-known group key (if any), otherwise generate a fresh one to hand to
            // whichever device joins first. Parked in-memory until that join happens.
            var groupKey = existing?.GroupKey ?? SyncCryptography.GenerateGroupKey();

            var started = await client.StartPairingAsync(
                ephemeral.PublicKeyBase64, createNewGroup, deviceId,
                createNewGroup ? deviceLabel : null,
                ownerEmail?.Trim() ?? "");
            if (started is null)
            {
                // Each early return disposes the ephemeral key itself, because it has not yet been
                // handed to a PendingPairing that a later completion would dispose.
                ephemeral.Dispose();
                PmTelemetry.Track("norraria.sync.begin_add_device_result",
                    PmTelemetry.Props(("outcome", "empty_response"), ("create_new_group", createNewGroup.ToString())),
                    type: "warning");
                return null;
            }

            if (createNewGroup)
            {
                // A newly created group must come back with both a token and an ID. Storing a
                // secret without them would leave a local group that can never authenticate.
                if (string.IsNullOrWhiteSpace(started.DeviceToken) || string.IsNullOrWhiteSpace(started.DeviceId))
                {
                    ephemeral.Dispose();
                    PmTelemetry.Track("norraria.sync.begin_add_device_result",
                        PmTelemetry.Props(("outcome", "missing_credentials"), ("create_new_group", createNewGroup.ToString())),
                        type: "error");
                    return null;
                }

                existing = new SyncGroupSecret
                {
                    DeviceToken = started.DeviceToken,
                    GroupKey = groupKey,
                    DeviceId = started.DeviceId,
                    AppId = AppId,
                };
                // The secret is persisted before the pairing finishes. If the other device never
                // joins, this device is left as the sole member of the new group, as with
                // CreateSoloGroupAsync.
                await store.StoreGroupSecretAsync(logicalGroupKey, existing);
                // Later calls on this same client, such as status polling and key delivery, must
                // authenticate as the newly registered device.
                client.DeviceToken = existing.DeviceToken;
            }

            // Parked in memory only, keyed by session token. WaitForPairingCompletionAsync takes
            // it out, and the ephemeral key is disposed there.
            _pendingPairings[started.SessionToken] = new PendingPairing(client, ephemeral, groupKey);

            var pairingUri = SyncPairingUri.Encode(
                AppId, BaseUrl, started.SessionToken, Convert.FromBase64String(ephemeral.PublicKeyBase64));
            PmTelemetry.Track("norraria.sync.begin_add_device_result",
                PmTelemetry.Props(("outcome", "success"), ("create_new_group", createNewGroup.ToString()),
                    ("email_verification_required", started.EmailVerificationRequired.ToString())));
            return new PairingQrPayload(pairingUri, started.SessionToken, started.ExpiresAt,
                started.EmailVerificationRequired);
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.begin_add_device_exception", ex);
            Logger.Log($"[Sync] BeginAddDeviceAsync failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Waits for the other device (see <see cref="JoinViaQrAsync"/>) to join a pairing session this
    /// device started, verifies it, and hands it the group key. Polls with
    /// <see cref="PairingPollInterval"/> intervals until the other device has joined or the passed
    /// <paramref name="cancellationToken"/> fires (which also cancels the server poll).
    /// </summary>
    /// <param name="confirmSasAsync">
    /// Prompts the user to verify the security code visually compared on both devices. The
    /// delivery of the encrypted group key to the newly-joined device is blocked on this callback
    /// resolving <c>true</c> — pairing fails (and the server is never handed a ciphertext) if it
    /// resolves <c>false</c>. This callback is mandatory: ECDH key agreement transports the key but
    /// provides no caller authentication, so without explicit user confirmation of this code the
    /// pairing would be vulnerable to a man-in-the-middle.
    /// </param>
    public static async Task<PairingCompletionResult> WaitForPairingCompletionAsync(
        string sessionToken,
        Func<string, CancellationToken, Task<bool>> confirmSasAsync,
        CancellationToken cancellationToken = default)
    {
        if (confirmSasAsync is null)
            throw new ArgumentNullException(nameof(confirmSasAsync),
                "A SAS confirmation callback is required — pairing must not proceed without user verification of the security code.");

        // TryRemove makes each session completable once only. A second concurrent or repeated call
        // gets "unknown session" instead of delivering the key twice.
        if (!_pendingPairings.TryRemove(sessionToken, out var pending))
        {
            PmTelemetry.Track("norraria.sync.wait_pairing_result",
                PmTelemetry.Props(("outcome", "unknown_session")), type: "warning");
            return new PairingCompletionResult(false, ErrorMessage: "Unknown or already-completed pairing session.");
        }

        try
        {
            PairingStatusResult status;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The loop exits only on "joined" with a joiner public key present. Any other
                // status, including a null result, keeps it polling until cancellation, since no
                // expiry check is made here.
                status = await pending.Client.GetPairingStatusAsync(sessionToken);
                if (status is not null && status.Status == "joined" && status.JoinerPubKey is not null)
                    break;
                await Task.Delay(PairingPollInterval, cancellationToken);
            }

            // Mandatory SAS gate (matches joiner order): show the code and require positive user
            // confirmation BEFORE any encrypted group key is wrapped and sent to the joiner.
            var wrapKeyForSas = SyncCryptography.DeriveWrapKey(
                pending.Ephemeral.Ecdh, Convert.FromBase64String(status.JoinerPubKey!),
                System.Text.Encoding.UTF8.GetBytes(sessionToken));
            // Both sides compute the SAS from the same derived wrap key. A mismatch seen by the
            // users means the two sides did not agree on a key.
            var sas = SyncCryptography.ComputeSas(wrapKeyForSas);
            var confirmed = await confirmSasAsync(sas, cancellationToken);
            if (!confirmed)
            {
                PmTelemetry.Track("norraria.sync.wait_pairing_result",
                    PmTelemetry.Props(("outcome", "sas_rejected")), type: "warning");
                return new PairingCompletionResult(false,
                    ErrorMessage: "Pairing cancelled: the security code was not confirmed.");
            }

            // The group key is sent only wrapped under the ECDH-derived key, so the server relays
            // ciphertext it cannot open.
            var wrapped = SyncCryptography.Encrypt(wrapKeyForSas, pending.GroupKey);
            await pending.Client.DeliverWrappedKeyAsync(sessionToken, Convert.ToBase64String(wrapped));

            PmTelemetry.Track("norraria.sync.wait_pairing_result", PmTelemetry.Props(("outcome", "success")));
            return new PairingCompletionResult(true);
        }
        catch (OperationCanceledException)
        {
            PmTelemetry.Track("norraria.sync.wait_pairing_result", PmTelemetry.Props(("outcome", "cancelled")), type: "warning");
            return new PairingCompletionResult(false, ErrorMessage: "Pairing was cancelled or timed out.");
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.wait_pairing_exception", ex);
            Logger.Log($"[Sync] WaitForPairingCompletionAsync failed: {ex.Message}");
            return new PairingCompletionResult(false, ErrorMessage: ex.Message);
        }
        finally
        {
            // This runs on every path, including cancel and a rejected SAS, so the private key
            // from the removed pending entry never outlives this call.
            pending.Ephemeral.Dispose();
        }
    }

    /// <summary>
    /// The device-adding side of pairing: opens a scanner prompt (via <see cref="QrScanner"/>),
    /// joins the pairing session encoded in the scanned pairing URI, derives the shared
    /// key via ECDH, shows the SAS code (via <paramref name="confirmSasAsync"/>) and only
    /// continues once the user confirms both codes match on-screen, polls for the
    /// first device's encrypted group-key handoff, and stores the group locally under
    /// <paramref name="logicalGroupKey"/>.
    /// </summary>
    /// <param name="confirmSasAsync">
    /// Prompts the user to verify the security code visually compared on both devices. The
    /// joiner is blocked (it will not finalize pairing and store the key) until this callback
    /// resolves <c>true</c>. This callback is mandatory: ECDH key agreement transports the key but
    /// provides no caller authentication, so without explicit user confirmation of this code the
    /// pairing would be vulnerable to a man-in-the-middle.
    /// </param>
    public static async Task<PairingCompletionResult> JoinViaQrAsync(
        string logicalGroupKey,
        string deviceLabel,
        Func<string, CancellationToken, Task<bool>> confirmSasAsync,
        CancellationToken cancellationToken = default)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        var store = RequireKeyStore();
        if (QrScanner is null)
            throw new InvalidOperationException(
                $"{nameof(DeviceSyncService)}.{nameof(QrScanner)} must be set before calling {nameof(JoinViaQrAsync)}.");
        if (confirmSasAsync is null)
            throw new ArgumentNullException(nameof(confirmSasAsync),
                "A SAS confirmation callback is required — pairing must not proceed without user verification of the security code.");

        // Declared outside the try so the finally can dispose it. It stays null if the scan or
        // parse fails first.
        EphemeralKeyPair? ephemeral = null;
        try
        {
            var scannedText = await QrScanner.ScanAsync(cancellationToken);
            // A null or empty scan result is taken to mean the user cancelled, and is reported
            // separately from an unparsable code.
            if (string.IsNullOrEmpty(scannedText))
            {
                PmTelemetry.Track("norraria.sync.join_via_qr_result", PmTelemetry.Props(("outcome", "scan_cancelled")), type: "warning");
                return new PairingCompletionResult(false, ErrorMessage: "Scan was cancelled.");
            }
            if (!SyncPairingUri.TryParse(scannedText, out var payload) || payload is null)
            {
                PmTelemetry.Track("norraria.sync.join_via_qr_result", PmTelemetry.Props(("outcome", "invalid_qr")), type: "warning");
                return new PairingCompletionResult(false, ErrorMessage: "Invalid or unrecognized QR code.");
            }

            ephemeral = SyncCryptography.GenerateEphemeralKeyPair();
            // The server address comes from the scanned payload, not the local configuration,
            // while the API key stays local.
            var client = new DeviceSyncClient(payload.BaseUrl, ApiKey);

            var joined = await client.JoinPairingAsync(payload.SessionToken, ephemeral.PublicKeyBase64);
            if (joined is null)
            {
                PmTelemetry.Track("norraria.sync.join_via_qr_result",
                    PmTelemetry.Props(("outcome", "join_failed")), type: "warning");
                return new PairingCompletionResult(false, ErrorMessage: "Failed to join pairing session.");
            }

            // MANDATORY: derive the SAS code and resolve the caller's confirmation callback BEFORE
            // any encrypted group-key handoff is fetched or decrypted.
            var wrapKeyForSas = SyncCryptography.DeriveWrapKey(
                ephemeral.Ecdh, Convert.FromBase64String(joined.InitiatorPubKey),
                System.Text.Encoding.UTF8.GetBytes(payload.SessionToken));
            var sas = SyncCryptography.ComputeSas(wrapKeyForSas);
            // The wrapped key is not fetched until the user confirms the SAS, so a rejected code
            // leaves nothing to decrypt.
            var confirmed = await confirmSasAsync(sas, cancellationToken);
            if (!confirmed)
            {
                PmTelemetry.Track("norraria.sync.join_via_qr_result", PmTelemetry.Props(("outcome", "sas_rejected")), type: "warning");
                return new PairingCompletionResult(false, ErrorMessage: "Pairing cancelled: the security code was not confirmed.");
            }

            CollectKeyResult collected;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                collected = await client.CollectWrappedKeyAsync(payload.SessionToken);
                // Polls until the initiator has confirmed on its side and delivered the key. The
                // wait depends on the other user's confirmation as well.
                if (collected is not null && collected.Status == "completed" && collected.WrappedGroupKey is not null)
                    break;
                await Task.Delay(PairingPollInterval, cancellationToken);
            }
            // This is decrypted before finalizing, so a key that fails to decrypt throws and the
            // device is never registered with the server.
            var groupKey = SyncCryptography.Decrypt(wrapKeyForSas, Convert.FromBase64String(collected.WrappedGroupKey!));

            var newDeviceId = SyncCryptography.GenerateDeviceId();
            var finalized = await client.FinalizePairingAsync(payload.SessionToken, newDeviceId, deviceLabel);
            if (finalized is null)
            {
                PmTelemetry.Track("norraria.sync.join_via_qr_result", PmTelemetry.Props(("outcome", "finalize_failed")), type: "error");
                return new PairingCompletionResult(false, ErrorMessage: "Failed to finalize pairing.");
            }

            await store.StoreGroupSecretAsync(logicalGroupKey, new SyncGroupSecret
            {
                DeviceToken = finalized.DeviceToken,
                GroupKey = groupKey,
                DeviceId = finalized.DeviceId,
                AppId = payload.AppId,
            });

            PmTelemetry.Track("norraria.sync.join_via_qr_result", PmTelemetry.Props(("outcome", "success")));
            return new PairingCompletionResult(true, finalized.DeviceId);
        }
        catch (OperationCanceledException)
        {
            PmTelemetry.Track("norraria.sync.join_via_qr_result", PmTelemetry.Props(("outcome", "cancelled")), type: "warning");
            return new PairingCompletionResult(false, ErrorMessage: "Pairing was cancelled or timed out.");
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.join_via_qr_exception", ex);
            Logger.Log($"[Sync] JoinViaQrAsync failed: {ex.Message}");
            return new PairingCompletionResult(false, ErrorMessage: ex.Message);
        }
        finally
        {
            ephemeral?.Dispose();
        }
    }

    /// <summary>
    /// Encrypts <paramref name="plaintextPayload"/> with this logical group's key and publishes it
    /// as a single change-log entry. Returns <c>false</c> if the group is unknown locally or the
    /// server call fails — in that case nothing has been seen by other devices and the caller can
    /// safely retry later.
    /// </summary>
    public static async Task<bool> PublishChangeAsync(
        string logicalGroupKey, byte[] plaintextPayload, string contentType = "app-data")
    {
        RequireConfigured();
        var secret = await RequireSecretAsync(logicalGroupKey);
        if (secret is null) return false;

        try
        {
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = secret.DeviceToken };
            // The payload is encrypted on the client with the group key, so the server only ever
            // stores ciphertext.
            var ciphertext = SyncCryptography.Encrypt(secret.GroupKey, plaintextPayload);
            var published = await client.PublishMessageAsync(ciphertext, contentType);
            var ok = published is not null;
            PmTelemetry.Track("norraria.sync.publish_change_result",
                PmTelemetry.Props(("outcome", ok ? "success" : "empty_response"),
                    ("content_type", contentType), ("payload_bytes", (plaintextPayload?.Length ?? 0).ToString())),
                type: ok ? "info" : "warning");
            return ok;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.publish_change_exception", ex,
                PmTelemetry.Props(("content_type", contentType), ("payload_bytes", (plaintextPayload?.Length ?? 0).ToString())));
            Logger.Log($"[Sync] PublishChangeAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Pulls every change-log entry newer than this group's last acknowledged sequence number, up
    /// to <paramref name="limit"/> at a time. If the server reports that changes older than the
    /// retention window are unavailable (<see cref="SyncPollResult.ResyncRequired"/>), this also
    /// resets the locally-recorded sequence number to zero so the very next call retries from the
    /// beginning — the caller should then pull its own full authoritative state.
    /// </summary>
    public static async Task<SyncPollResult> PollChangesAsync(string logicalGroupKey, int limit = 200)
    {
        RequireConfigured();
        var secret = await RequireSecretAsync(logicalGroupKey);
        if (secret is null)
            return new SyncPollResult(Array.Empty<SyncChange>(), ResyncRequired: false);

        try
        {
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = secret.DeviceToken };
            // The server returns entries after LastSeenSeq. Zero means start from the earliest
            // entry still retained.
            var result = await client.PollMessagesAsync(secret.LastSeenSeq, limit);

            if (result.ResyncRequired)
            {
                // Move on: forget the stale baseline so the next call can safely take a fresh
                // genesis pull instead of being stuck behind a seq the server no longer retains.
                if (secret.LastSeenSeq != 0)
                {
                    secret.LastSeenSeq = 0;
                    await RequireKeyStore().StoreGroupSecretAsync(logicalGroupKey, secret);
                }
                PmTelemetry.Track("norraria.sync.poll_changes_result",
                    PmTelemetry.Props(("outcome", "resync_required"), ("limit", limit.ToString())), type: "warning");
                return new SyncPollResult(Array.Empty<SyncChange>(), ResyncRequired: true);
            }

            var changes = new List<SyncChange>(result.Messages.Length);
            foreach (var message in result.Messages)
            {
                var ciphertext = Convert.FromBase64String(message.Ciphertext);
                // One entry that fails to decrypt throws out of the loop, and the whole batch is
                // dropped in the catch below rather than returned in part.
                var plaintext = SyncCryptography.Decrypt(secret.GroupKey, ciphertext);
                changes.Add(new SyncChange(message.Seq, plaintext, message.ContentType, message.CreatedAt));
            }

            PmTelemetry.Track("norraria.sync.poll_changes_result",
                PmTelemetry.Props(("outcome", "success"), ("change_count", changes.Count.ToString()), ("limit", limit.ToString())));
            return new SyncPollResult(changes, ResyncRequired: false);
        }
        catch (Exception ex)
        {
            // Distinguish a credential failure (server rejected this device's token) from an
            // ordinary network/transport failure, so callers can surface a clearer diagnostic
            // instead of silently treating both the same.
            var credentialsInvalid = ex is DeviceSyncApiException api
                && api.StatusCode == HttpStatusCode.Unauthorized
                && ex.Message.Contains("device token", StringComparison.OrdinalIgnoreCase);

            PmTelemetry.TrackException("norraria.sync.poll_changes_exception", ex,
                PmTelemetry.Props(("credentials_invalid", credentialsInvalid.ToString()), ("limit", limit.ToString())));
            Logger.Log($"[Sync] PollChangesAsync failed: {ex.Message}");
            // Failures return an empty batch with no resync flag, so callers cannot tell a failure
            // from "no new changes" unless CredentialsInvalid is set.
            return new SyncPollResult(Array.Empty<SyncChange>(), ResyncRequired: false)
                { CredentialsInvalid = credentialsInvalid };
        }
    }

    /// <summary>
    /// Acknowledges every change-log entry through <paramref name="throughSeq"/> at the server and
    /// advances this group's locally-recorded last-seen sequence number to it. The local value
    /// never moves backwards. Returns <c>false</c> if the group is unknown locally or the call fails.
    /// </summary>
    public static async Task<bool> AcknowledgeChangesAsync(string logicalGroupKey, long throughSeq)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        var store = RequireKeyStore();
        var secret = await RequireSecretAsync(logicalGroupKey);
        if (secret is null) return false;

        try
        {
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = secret.DeviceToken };
            // The server acknowledgement happens first. If it throws, the local sequence number is
            // left as it was.
            await client.AckMessagesAsync(throughSeq);

            // Prevents an out-of-order or stale acknowledgement from rewinding the local baseline
            // and causing entries to be polled again.
            if (throughSeq > secret.LastSeenSeq)
            {
                secret.LastSeenSeq = throughSeq;
                await store.StoreGroupSecretAsync(logicalGroupKey, secret);
            }

            PmTelemetry.Track("norraria.sync.ack_changes_result",
                PmTelemetry.Props(("outcome", "success"), ("through_seq", throughSeq.ToString())));
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.ack_changes_exception", ex,
                PmTelemetry.Props(("through_seq", throughSeq.ToString())));
            Logger.Log($"[Sync] AcknowledgeChangesAsync failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Removes this device from its sync group via the existing device token, then clears the
    /// locally-stored secret. A missing local secret is treated as "already not in the group" and
    /// reported as success. If the server reports this device's credentials are no longer valid
    /// (401), the local secret is cleared anyway so the app returns to a clean, un-grouped state.
    /// </summary>
    public static async Task<bool> LeaveGroupAsync(string logicalGroupKey)
    {
        RequireConfigured();
        await InstallTokenProvider.EnsureAsync();
        var store = RequireKeyStore();
        var secret = await store.LoadGroupSecretAsync(logicalGroupKey);
        if (secret is null)
        {
            PmTelemetry.Track("norraria.sync.leave_group_result",
                PmTelemetry.Props(("outcome", "already_left")), type: "info");
            return true;
        }

        try
        {
            var client = new DeviceSyncClient(BaseUrl, ApiKey) { DeviceToken = secret.DeviceToken };
            await client.LeaveCurrentDeviceAsync();
            // The local secret is deleted only after the server accepts the leave. Any other
            // failure keeps it, so the leave can be retried.
            await store.DeleteGroupSecretAsync(logicalGroupKey);
            PmTelemetry.Track("norraria.sync.leave_group_result", PmTelemetry.Props(("outcome", "success")));
            return true;
        }
        catch (Exception ex) when (ex is DeviceSyncApiException api && api.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Whether this device stayed a member or not is no longer determinable for certain —
            // drop the local credentials so the UI reliably shows the "no group joined" state.
            await store.DeleteGroupSecretAsync(logicalGroupKey);
            PmTelemetry.Track("norraria.sync.leave_group_result",
                PmTelemetry.Props(("outcome", "credentials_invalid_cleared")), type: "warning");
            return true;
        }
        catch (Exception ex)
        {
            PmTelemetry.TrackException("norraria.sync.leave_group_exception", ex);
            Logger.Log($"[Sync] LeaveGroupAsync failed: {ex.Message}");
            return false;
        }
    }

    private static async Task<SyncGroupSecret?> RequireSecretAsync(string logicalGroupKey)
    {
        var secret = await RequireKeyStore().LoadGroupSecretAsync(logicalGroupKey);
        if (secret is null) Logger.Log($"[Sync] No local sync group found for '{logicalGroupKey}'.");
        return secret;
    }

    /// <summary>
    /// Throws instead of returning null, so every caller past this point can rely on a key store.
    /// </summary>
    private static ISyncKeyStore RequireKeyStore() => KeyStore
        ?? throw new InvalidOperationException(
            $"{nameof(DeviceSyncService)}.{nameof(KeyStore)} must be set before use (see norraRia.WinUI/MAUI SyncKeyStore).");

    private static void RequireConfigured()
    {
        if (!AppControlCenterConfiguration.IsConfigured)
            throw new InvalidOperationException(
                "DeviceSyncService is not configured — call AppControlCenterConfiguration.Configure first.");
    }

    /// <param name="Ephemeral">Must be disposed by whoever completes or abandons the pairing.</param>
    private sealed record PendingPairing(DeviceSyncClient Client, EphemeralKeyPair Ephemeral, byte[] GroupKey);
}
