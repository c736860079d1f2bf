/*
 * Runs DeviceSyncService against StandIn.Server end to end: solo groups with an owner email, QR
 * pairing between two devices, publishing and polling changes, pruning, revocation and leaving. It
 * also tests SyncPairingUri and SyncCryptography, which need no server. The service reads one
 * static KeyStore, so every device action comes after a Use call with that device's store.
 * PairAsync drives both sides of a pairing at once. All tests share the one server, so each uses
 * its own group name and puts back any server setting it changes.
 */
using System.Security.Cryptography;
using System.Text;
using drarenix.Tools.Sync;

namespace drarenix.Tools.Tests;

/// <summary>
/// Device sync jobs against the stand-in. DeviceSyncService keeps one static key store, so each of
/// the two devices has its own store and the test points the service at it before that device acts.
/// </summary>
public class SyncTests
{
    /// <summary>
    /// In-memory ISyncKeyStore, one for each simulated device. The indexer lets assertions read a
    /// stored secret directly instead of going through the async interface.
    /// </summary>
    private sealed class KeyStore : ISyncKeyStore
    {
        private readonly Dictionary<string, SyncGroupSecret> _secrets = new();
        /// <summary>
        /// Storing under an existing group key overwrites it, so a device holds at most one secret
        /// per group.
        /// </summary>
        public Task StoreGroupSecretAsync(string logicalGroupKey, SyncGroupSecret secret) { _secrets[logicalGroupKey] = secret; return Task.CompletedTask; }
        /// <summary>
        /// GetValueOrDefault gives null for a group this store never saw.
        /// </summary>
        public Task<SyncGroupSecret?> LoadGroupSecretAsync(string logicalGroupKey) => Task.FromResult(_secrets.GetValueOrDefault(logicalGroupKey));
        public Task DeleteGroupSecretAsync(string logicalGroupKey) { _secrets.Remove(logicalGroupKey); return Task.CompletedTask; }
        public Task<IReadOnlyList<string>> ListKnownGroupIdsAsync() => Task.FromResult<IReadOnlyList<string>>(_secrets.Keys.ToList());
        public SyncGroupSecret? this[string logicalGroupKey] => _secrets.GetValueOrDefault(logicalGroupKey);
    }

    /// <summary>
    /// Hands the service a fixed QR text, or null, in place of a real scan.
    /// </summary>
    private sealed class Scanner(string? text) : IQrScanner
    {
        public Task<string?> ScanAsync(CancellationToken cancellationToken = default) => Task.FromResult(text);
    }

    /// <summary>Points the service at this device's key store.</summary>
    private static KeyStore Use(KeyStore store)
    {
        // Reading StandIn.Server here runs its initialization before the service makes any call.
        _ = StandIn.Server;
        // Later service calls use this store until Use is called again, so the order of Use calls
        // decides which device is acting.
        DeviceSyncService.KeyStore = store;
        return store;
    }

    /// <summary>
    /// Waited is the initiator's result and Joined is the joiner's. SasA and SasB are the codes
    /// each side's confirm callback was shown.
    /// </summary>
    private sealed record Paired(KeyStore A, KeyStore B, PairingQrPayload Qr, string SasA, string SasB,
        PairingCompletionResult Waited, PairingCompletionResult Joined);

    /// <summary>Device A (a fresh one unless given) starts pairing, device B joins through the QR text; both confirm the code they see.</summary>
    private static async Task<Paired> PairAsync(string group, KeyStore? existing = null)
    {
        // Device A gets an existing store when it already owns the group, and an empty one
        // otherwise.
        var a = Use(existing ?? new KeyStore());
        var qr = await DeviceSyncService.BeginAddDeviceAsync(group, "device A");
        Assert.NotNull(qr);

        // Switching to B's store before joining makes the joiner's secret land in B, not A.
        var b = Use(new KeyStore());
        DeviceSyncService.QrScanner = new Scanner(qr.QrText);
        string sasA = "", sasB = "";
        // This task is not awaited yet, because the initiator must already be waiting while
        // JoinViaQrAsync runs. Both callbacks record the code and accept it.
        var waiting = DeviceSyncService.WaitForPairingCompletionAsync(qr.SessionToken, (sas, _) => { sasA = sas; return Task.FromResult(true); });
        var joined = await DeviceSyncService.JoinViaQrAsync(group, "device B", (sas, _) => { sasB = sas; return Task.FromResult(true); });
        // The initiator's task is awaited only after the join, so both halves can finish.
        return new Paired(a, b, qr, sasA, sasB, await waiting, joined);
    }

    [Fact]
    public async Task SoloGroup_CreatesVerifiesAndResendsOwnerEmail()
    {
        var store = Use(new KeyStore());
        const string email = "sync-owner@example.test";
        // A fresh store has no secret for "solo", so the device starts outside the group.
        Assert.False(await DeviceSyncService.IsInGroupAsync("solo"));

        Assert.True(await DeviceSyncService.CreateSoloGroupAsync("solo", "device A", email));
        Assert.True(await DeviceSyncService.IsInGroupAsync("solo"));
        // A second create for a group the store already holds returns false.
        Assert.False(await DeviceSyncService.CreateSoloGroupAsync("solo", "device A", email));
        // The code from the creation mail is kept to show that the resend issues a different one.
        var firstCode = StandIn.Server.Outbox.LastCode(email);

        Assert.True(await DeviceSyncService.ResendSyncGroupEmailAsync("solo"));
        var code = StandIn.Server.Outbox.LastCode(email);
        Assert.NotNull(code);
        Assert.NotEqual(firstCode, code);
        // A code with an extra character in front is rejected.
        Assert.False(await DeviceSyncService.VerifySyncGroupEmailAsync("solo", "x" + code));
        // Surrounding spaces are accepted, so the entered code is trimmed before it is compared.
        Assert.True(await DeviceSyncService.VerifySyncGroupEmailAsync("solo", $" {code} "));
        // The same code does not verify a second time.
        Assert.False(await DeviceSyncService.VerifySyncGroupEmailAsync("solo", code!));
        Assert.NotNull(store["solo"]);
    }

    [Fact]
    public async Task Pairing_HandsTheGroupKeyToTheSecondDevice()
    {
        // Device A already has a group (and key) of its own, which pairing hands on; the other tests pair fresh devices.
        var solo = Use(new KeyStore());
        Assert.True(await DeviceSyncService.CreateSoloGroupAsync("paired", "device A"));
        var key = solo["paired"]!.GroupKey;
        var (a, b, qr, sasA, sasB, waited, joined) = await PairAsync("paired", solo);

        // The PNG rendered from the QR text starts with the PNG file signature: byte 0x89, then
        // "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, QrCodeRenderer.ToPngBytes(qr.QrText)[..4]);
        Assert.True(waited.Success, waited.ErrorMessage);
        Assert.True(joined.Success, joined.ErrorMessage);
        // The short authentication string is six digits in two groups of three, such as "123 456".
        Assert.Matches(@"^\d{3} \d{3}$", sasA);
        // Equal codes on both sides show that both derived the same key during pairing.
        Assert.Equal(sasA, sasB);
        // B received the key A already had for the group, not a new one.
        Assert.Equal(key, b["paired"]!.GroupKey);
        Assert.Equal(b["paired"]!.DeviceId, joined.DeviceId);
        // Each device gets its own token even though both share the group key.
        Assert.NotEqual(a["paired"]!.DeviceToken, b["paired"]!.DeviceToken);
    }

    [Fact]
    public async Task Pairing_StopsWithoutConfirmedCodeOrReadableQr()
    {
        var a = Use(new KeyStore());
        var payload = await DeviceSyncService.BeginAddDeviceAsync("refused", "device A");
        var b = Use(new KeyStore());
        DeviceSyncService.QrScanner = new Scanner(payload!.QrText);

        // The initiator rejects the code, so it delivers no key and the joiner waits until cancelled.
        using var cancel = new CancellationTokenSource();
        var waiting = DeviceSyncService.WaitForPairingCompletionAsync(payload.SessionToken, (_, _) => Task.FromResult(false));
        // Once the initiator finishes after refusing, cancelling the token ends the joiner's wait,
        // which would otherwise stay open.
        _ = waiting.ContinueWith(_ => cancel.Cancel());
        var joined = await DeviceSyncService.JoinViaQrAsync("refused", "device B", (_, _) => Task.FromResult(true), cancel.Token);

        Assert.False((await waiting).Success);
        Assert.False(joined.Success);
        // The refused joiner stored nothing, while A keeps the secret it created when pairing
        // began.
        Assert.Null(b["refused"]);
        Assert.NotNull(a["refused"]);

        // A readable QR text that is not a pairing URI makes the join fail.
        DeviceSyncService.QrScanner = new Scanner("https://example.test/not-a-pairing-code");
        Assert.False((await DeviceSyncService.JoinViaQrAsync("refused", "device B", (_, _) => Task.FromResult(true))).Success);
    }

    [Fact]
    public async Task Changes_PublishedOnOneDevice_ArePolledInOrderOnTheOther()
    {
        // Only the two stores are needed here.
        var (a, b, _, _, _, _, _) = await PairAsync("changes");

        Use(a);
        Assert.True(await DeviceSyncService.PublishChangeAsync("changes", Encoding.UTF8.GetBytes("one")));
        Assert.True(await DeviceSyncService.PublishChangeAsync("changes", Encoding.UTF8.GetBytes("two"), "notes"));

        Use(b);
        var polled = await DeviceSyncService.PollChangesAsync("changes");
        // Changes come back in the order they were published, with their payloads intact.
        Assert.Equal(new[] { "one", "two" }, polled.Changes.Select(c => Encoding.UTF8.GetString(c.Payload)));
        // The optional third argument of PublishChangeAsync arrives as ContentType.
        Assert.Equal("notes", polled.Changes[1].ContentType);
        Assert.True(polled.Changes[0].Seq < polled.Changes[1].Seq);

        // Acknowledging the later sequence number stores it as LastSeenSeq. The next poll returns
        // only changes after it, and here there are none.
        Assert.True(await DeviceSyncService.AcknowledgeChangesAsync("changes", polled.Changes[1].Seq));
        Assert.Equal(polled.Changes[1].Seq, b["changes"]!.LastSeenSeq);
        Assert.Empty((await DeviceSyncService.PollChangesAsync("changes")).Changes);
    }

    [Fact]
    public async Task Poll_AfterPrunedSeq_RequiresResync_AndRevokedDevice_HasInvalidCredentials()
    {
        var (a, b, _, _, _, _, _) = await PairAsync("pruned");
        Use(a);
        await DeviceSyncService.PublishChangeAsync("pruned", [1]);
        Use(b);
        var first = await DeviceSyncService.PollChangesAsync("pruned");
        // B has now seen the first change, so its LastSeenSeq points at that change.
        await DeviceSyncService.AcknowledgeChangesAsync("pruned", first.Changes[0].Seq);

        // With one message retained, publishing [2] and then [3] leaves only [3]. The change right
        // after B's last seen one is therefore gone.
        StandIn.Server.Sync.RetainedMessages = 1;
        try
        {
            Use(a);
            await DeviceSyncService.PublishChangeAsync("pruned", [2]);
            await DeviceSyncService.PublishChangeAsync("pruned", [3]);
        }
        finally
        {
            // The server is shared by all tests, so the retention limit is restored even if
            // publishing fails.
            StandIn.Server.Sync.RetainedMessages = 1000;
        }

        Use(b);
        var gone = await DeviceSyncService.PollChangesAsync("pruned");
        // The gap is reported as ResyncRequired, and LastSeenSeq drops to 0. The next poll then
        // starts from the oldest retained change, which is [3].
        Assert.True(gone.ResyncRequired);
        Assert.Equal(0, b["pruned"]!.LastSeenSeq);
        Assert.Equal(new byte[] { 3 }, Assert.Single((await DeviceSyncService.PollChangesAsync("pruned")).Changes).Payload);

        // A client holding A's token revokes B on the server directly, while KeyStore still points
        // at B.
        var client = new DeviceSyncClient(StandIn.Server.BaseUrl, StandIn.ApiKey) { DeviceToken = a["pruned"]!.DeviceToken };
        await client.RevokeDeviceAsync(b["pruned"]!.DeviceId);
        var revoked = await DeviceSyncService.PollChangesAsync("pruned");
        // The revoked device's poll reports invalid credentials rather than asking for a resync.
        Assert.True(revoked.CredentialsInvalid);
        Assert.False(revoked.ResyncRequired);
    }

    [Fact]
    public async Task LeaveGroup_RemovesTheDeviceOnTheServerAndLocally()
    {
        var store = Use(new KeyStore());
        Assert.True(await DeviceSyncService.CreateSoloGroupAsync("leave", "device A"));
        // The token is kept to show that the server no longer accepts it once the device has left.
        var token = store["leave"]!.DeviceToken;

        Assert.True(await DeviceSyncService.LeaveGroupAsync("leave"));

        Assert.False(await DeviceSyncService.IsInGroupAsync("leave"));
        var client = new DeviceSyncClient(StandIn.Server.BaseUrl, StandIn.ApiKey) { DeviceToken = token };
        // Polling with the old token is refused with 401.
        var error = await Assert.ThrowsAsync<DeviceSyncApiException>(() => client.PollMessagesAsync(0));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
        // Leaving a group the device is no longer in still returns true.
        Assert.True(await DeviceSyncService.LeaveGroupAsync("leave"));
    }

    [Fact]
    public void PairingUri_RoundTripsAndRejectsForeignText()
    {
        // Random bytes, not a real key, show that the pk field carries any bytes through
        // unchanged.
        var key = RandomNumberGenerator.GetBytes(91);
        // The host contains ?, & and =, which must survive being put into a query string and
        // parsed back.
        var text = SyncPairingUri.Encode(7, "http://127.0.0.1:5080/a?b=c&d", "session123", key);

        Assert.True(SyncPairingUri.TryParse(text, out var payload));
        // The record check covers app, host and session. The key array is passed in from the
        // parsed payload and compared on its own, because record equality compares arrays by
        // reference.
        Assert.Equal(new SyncPairingPayload(7, "http://127.0.0.1:5080/a?b=c&d", "session123", payload!.InitiatorPublicKeySpki), payload);
        Assert.Equal(key, payload.InitiatorPublicKeySpki);

        // Each bad text breaks the expected shape in one way: null or empty, another scheme, an
        // empty query, a non-numeric app, an empty session, no pk, or a one-character host.
        foreach (var bad in new[] { null, "", "other:v1?app=1&host=aA&s=x&pk=aA", "pmtools-sync:v1?",
            "pmtools-sync:v1?app=x&host=aA&s=x&pk=aA", "pmtools-sync:v1?app=1&host=aA&s=&pk=aA",
            "pmtools-sync:v1?app=1&host=aA&s=x", "pmtools-sync:v1?app=1&host=a&s=x&pk=aA" })
            Assert.False(SyncPairingUri.TryParse(bad, out _), bad);
    }

    [Fact]
    public void KeyAgreement_GivesBothSidesTheSameKeyAndCode()
    {
        using var a = SyncCryptography.GenerateEphemeralKeyPair();
        using var b = SyncCryptography.GenerateEphemeralKeyPair();
        var salt = Encoding.UTF8.GetBytes("session");

        // Each side combines its own private key with the other side's public key. With ECDH this
        // gives the same shared secret, and with the same salt the same wrap key.
        var keyA = SyncCryptography.DeriveWrapKey(a.Ecdh, Convert.FromBase64String(b.PublicKeyBase64), salt);
        var keyB = SyncCryptography.DeriveWrapKey(b.Ecdh, Convert.FromBase64String(a.PublicKeyBase64), salt);

        Assert.Equal(32, keyA.Length);
        Assert.Equal(keyA, keyB);
        Assert.Equal(SyncCryptography.ComputeSas(keyA), SyncCryptography.ComputeSas(keyB));
        // Changing the salt, or using a different private key, gives a different key, so the
        // result depends on both.
        Assert.NotEqual(keyA, SyncCryptography.DeriveWrapKey(a.Ecdh, Convert.FromBase64String(b.PublicKeyBase64), [1]));
        using var c = SyncCryptography.GenerateEphemeralKeyPair();
        Assert.NotEqual(keyA, SyncCryptography.DeriveWrapKey(c.Ecdh, Convert.FromBase64String(b.PublicKeyBase64), salt));
    }

    [Fact]
    public void AesGcm_RoundTripsAndDetectsTampering()
    {
        var key = SyncCryptography.GenerateGroupKey();
        var plaintext = Encoding.UTF8.GetBytes("synced state");
        // The third argument is bound into the authentication, so decryption must pass the same
        // bytes.
        var blob = SyncCryptography.Encrypt(key, plaintext, [9]);

        // The blob is a 12-byte nonce, the ciphertext and a 16-byte tag. "synced state" is 12
        // bytes, so the blob is 12 + 12 + 16 = 40 bytes.
        Assert.Equal(12 + plaintext.Length + 16, blob.Length);
        Assert.Equal(plaintext, SyncCryptography.Decrypt(key, blob, [9]));
        // Encrypting the same input again gives a different blob, so each call uses a fresh nonce.
        Assert.NotEqual(blob, SyncCryptography.Encrypt(key, plaintext, [9]));
        // An empty plaintext round-trips when no associated data is given.
        Assert.Empty(SyncCryptography.Decrypt(key, SyncCryptography.Encrypt(key, [])));

        var tampered = (byte[])blob.Clone();
        // Flipping one bit inside the blob makes authentication fail.
        tampered[14] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => SyncCryptography.Decrypt(key, tampered, [9]));
        Assert.ThrowsAny<CryptographicException>(() => SyncCryptography.Decrypt(key, blob, [8]));
        Assert.ThrowsAny<CryptographicException>(() => SyncCryptography.Decrypt(SyncCryptography.GenerateGroupKey(), blob, [9]));
        // A 27-byte blob is one byte short of the 28-byte nonce-plus-tag minimum. It is rejected
        // as an argument error instead of failing authentication.
        Assert.Throws<ArgumentException>(() => SyncCryptography.Decrypt(key, new byte[27]));
    }
}
