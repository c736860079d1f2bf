using System;
using System.Security.Cryptography;
using System.Text;

namespace drarenix.Tools.Sync;

/// <summary>
/// Cryptographic primitives for device-to-device sync.
///
/// Everything here is zero-knowledge by design: the key used to encrypt
/// synced data is negotiated between the two devices and never sent to the
/// pm tools backend. Both pairing paths (the explicit QR handshake and the
/// opportunistic no-QR path via the signed-in sync group) feed their
/// result into <see cref="ComputeSas"/>, so the user-visible six-digit
/// short-auth-string looks and behaves identically either way.
/// </summary>
public static class SyncCryptography
{
    /// <summary>
    /// Sized for AES-256 and also used as the HKDF output length for the pairing wrap key, so both
    /// sides must agree on it.
    /// </summary>
    private const int AesKeySizeBytes = 32;   // AES-256
    private const int GcmNonceSizeBytes = 12; // AesGcm.NonceByteSizes.MaxSize
    private const int GcmTagSizeBytes = 16;   // AesGcm.TagByteSizes.MaxSize

    /// <summary>
    /// The info strings separate the pairing key and the check-code value; changing either text on
    /// one side only makes the devices derive different keys or digits.
    /// </summary>
    private static readonly byte[] PairingInfoBytes = Encoding.UTF8.GetBytes("pmtools-sync-pairing-v1");
    private static readonly byte[] SasInfoBytes = Encoding.UTF8.GetBytes("pmtools-sync-sas-v1");

    // -------------------------------------------------------------------
    //  Key agreement (both pairing paths)
    // -------------------------------------------------------------------

    /// <summary>
    /// Generates an ephemeral ECDH (P-256) keypair. The caller must keep the
    /// <see cref="EphemeralKeyPair.Ecdh"/> private and dispose it once pairing
    /// completes (or fails).
    /// </summary>
    public static EphemeralKeyPair GenerateEphemeralKeyPair()
    {
        // The public half is exported as SubjectPublicKeyInfo DER, which is the form DeriveWrapKey
        // expects back from the peer.
        var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        var publicKeyBase64 = Convert.ToBase64String(publicKey);

        // Ownership of the ECDH object passes to the returned holder, whose Dispose releases it.
        return new EphemeralKeyPair(ecdh, publicKeyBase64);
    }

    /// <summary>
    /// Derives a 256-bit AES wrap key from an ECDH exchange plus a per-paring salt.
    /// Both QR pairing (where the new device generates the salt) and the
    /// opportunistic no-QR pairing (where the server mints the salt) call
    /// this with their respective salts.
    /// </summary>
    public static byte[] DeriveWrapKey(
        ECDiffieHellman localPrivate,
        byte[] remotePublicKeySpki,
        byte[] salt,
        byte[]? info = null)
    {
        // The curve comes from the imported SPKI, so a peer key on another curve fails at
        // DeriveKeyMaterial rather than here.
        using var remote = ECDiffieHellman.Create();
        remote.ImportSubjectPublicKeyInfo(remotePublicKeySpki, out _);

        // Both devices reach the same shared secret only if each passes its own private key and
        // the other's public key; the salt and info must also match byte for byte.
        var sharedSecret = localPrivate.DeriveKeyMaterial(remote.PublicKey);
        // A null info falls back to the pairing label, so callers wanting a distinct key must pass
        // their own info.
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            sharedSecret,
            outputLength: AesKeySizeBytes,
            salt: salt,
            info: info ?? PairingInfoBytes);
    }

    /// <summary>
    /// Short authentication string derived from the wrap key. Two honest
    /// devices that just finished a handshake will display the same six
    /// digits, formatted as a 3+3 group separated by a single space.
    /// </summary>
    public static string ComputeSas(byte[] wrapKey)
    {
        // Four bytes are enough for a six-digit code; no salt is used because the wrap key is
        // already uniformly random.
        var sas = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            wrapKey,
            outputLength: 4,
            salt: null,
            info: SasInfoBytes);

        // Big-endian read into a 32-bit value, reduced mod one million; for example 0x00 0x0F 0x42
        // 0x41 gives 1000001, which becomes 1.
        uint value = ((uint)(sas[0] << 24 | sas[1] << 16 | sas[2] << 8 | sas[3])) % 1_000_000;
        // D6 keeps leading zeros, so 1 prints as 000001 and the split below always sees six
        // characters.
        string digits = value.ToString("D6");
        // 000001 is shown as "000 001".
        return digits.Substring(0, 3) + " " + digits.Substring(3);
    }

    // -------------------------------------------------------------------
    //  Group key + device id (no-QR pairing)
    // -------------------------------------------------------------------

    /// <summary>
    /// 32 bytes of CSPRNG entropy used as the AES-256 group key. Generated on
    /// the first device of a sync group and never sent to the server in the
    /// clear; only AES-GCM-wrapped copies live on the wire.
    /// </summary>
    public static byte[] GenerateGroupKey() => RandomNumberGenerator.GetBytes(AesKeySizeBytes);

    /// <summary>
    /// 16 random bytes encoded as a base64url string. Local-only identifier
    /// for the device inside the sync group. Stable across reboots and
    /// resists accidental reuse so per-device PUTs never collide with
    /// another device's row.
    /// </summary>
    public static string GenerateDeviceId()
    {
        // 16 bytes encode to 22 base64url characters once the two padding characters are trimmed.
        return ToBase64Url(RandomNumberGenerator.GetBytes(16));
    }

    // -------------------------------------------------------------------
    //  AES-GCM envelope encryption
    // -------------------------------------------------------------------

    /// <summary>
    /// Encrypts plaintext with AES-256-GCM and returns {nonce(12) || ct || tag(16)}.
    /// A fresh 12-byte nonce is CSPRNG-generated for every call, which keeps
    /// the (key, nonce) pair unique across the millions of PUTs an installation
    /// might make over its lifetime.
    /// </summary>
    public static byte[] Encrypt(byte[] key, byte[] plaintext, byte[]? associatedData = null)
    {
        // The nonce is generated per call and stored in the blob, so Decrypt needs no other state.
        var nonce = RandomNumberGenerator.GetBytes(GcmNonceSizeBytes);
        // GCM ciphertext has exactly the plaintext length; an empty plaintext yields a 28-byte
        // blob of nonce and tag only.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[GcmTagSizeBytes];

        // Associated data is authenticated but not stored, so Decrypt must receive the same bytes
        // or the tag check fails.
        using (var aesGcm = new AesGcm(key, GcmTagSizeBytes)) aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);

        // The layout is nonce, then ciphertext, then tag; Decrypt slices using the same fixed
        // sizes.
        var blob = new byte[GcmNonceSizeBytes + ciphertext.Length + GcmTagSizeBytes];
        Buffer.BlockCopy(nonce, 0, blob, 0, GcmNonceSizeBytes);
        Buffer.BlockCopy(ciphertext, 0, blob, GcmNonceSizeBytes, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, blob, GcmNonceSizeBytes + ciphertext.Length, GcmTagSizeBytes);
        return blob;
    }

    /// <summary>
    /// Decrypts an envelope blob produced by <see cref="Encrypt"/>. Throws
    /// <see cref="CryptographicException"/> when the tag does not verify --
    /// callers should treat that as "do not import this snapshot" (wrong key,
    /// tampered ciphertext, or partial upload).
    /// </summary>
    public static byte[] Decrypt(byte[] key, byte[] blob, byte[]? associatedData = null)
    {
        // 28 bytes is the smallest valid blob, an empty plaintext, so shorter input is rejected
        // before slicing.
        if (blob.Length < GcmNonceSizeBytes + GcmTagSizeBytes)
        {
            throw new ArgumentException("Ciphertext blob is too short.", nameof(blob));
        }

        var nonce = blob.AsSpan(0, GcmNonceSizeBytes).ToArray();
        var ctEnd = blob.Length - GcmTagSizeBytes;
        var tag = blob.AsSpan(ctEnd, GcmTagSizeBytes).ToArray();
        var ciphertext = blob.AsSpan(GcmNonceSizeBytes, ctEnd - GcmNonceSizeBytes).ToArray();
        var plaintext = new byte[ciphertext.Length];

        // Decrypt throws CryptographicException on a wrong key, altered bytes or mismatched
        // associated data, leaving the plaintext buffer unused.
        using (var aesGcm = new AesGcm(key, GcmTagSizeBytes)) aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        return plaintext;
    }

    // -------------------------------------------------------------------
    //  Base64url helpers (URL/cookie-safe, no padding)
    // -------------------------------------------------------------------

    internal static string ToBase64Url(byte[] bytes)
    {
        // The '=' padding is removed, so FromBase64Url must restore it before decoding.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    internal static byte[] FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 cannot come from ToBase64Url; it gets no padding and
        // Convert.FromBase64String throws FormatException.
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
        }

        return Convert.FromBase64String(base64);
    }
}

/// <summary>
/// Disposable holder for an ephemeral ECDH key pair used during pairing.
/// </summary>
public sealed class EphemeralKeyPair : IDisposable
{
    /// <summary>
    /// ECDH key pair -- the private half must never leave this process.
    /// </summary>
    public ECDiffieHellman Ecdh { get; }

    /// <summary>
    /// Base64-encoded P-256 public key (X.509 SubjectPublicKeyInfo DER).
    /// Safe to ship over the network.
    /// </summary>
    public string PublicKeyBase64 { get; }

    internal EphemeralKeyPair(ECDiffieHellman ecdh, string publicKeyBase64)
    {
        Ecdh = ecdh;
        PublicKeyBase64 = publicKeyBase64;
    }

    public void Dispose() => Ecdh.Dispose();
}
