using System;
using System.Security.Cryptography;
using System.Text;

namespace drarenix.Tools.Storage;

/// <summary>
/// Cryptographic primitives for the generic self-service AppControlCenter Storage vault.
/// This handles generating local PBKDF2 derived keys from a passphrase,
/// which guarantees zero-knowledge storage of user plaintexts on the client side.
/// </summary>
public static class StorageCryptography
{
    private const int SaltSizeBytes = 16;
    private const int DerivedKeyBytes = 32; // Size of enc_key and auth_key

    /// <summary>
    /// Generates 16 bytes of CSPRNG entropy used as a KDF salt.
    /// </summary>
    public static byte[] GenerateSalt()
    {
        return RandomNumberGenerator.GetBytes(SaltSizeBytes);
    }

    /// <summary>
    /// Derives a 32-byte encryption key and a 32-byte auth key from a passphrase
    /// using PBKDF2 with SHA-256.
    /// </summary>
    public static (byte[] EncKey, byte[] AuthKey) DeriveKeys(string passphrase, byte[] salt, int iterations)
    {
        var passphraseBytes = Encoding.UTF8.GetBytes(passphrase);
        // One 64-byte PBKDF2 output is split in two, so both keys come from a single run; the same
        // passphrase, salt and iteration count always give the same pair.
        var derived = Rfc2898DeriveBytes.Pbkdf2(
            passphraseBytes,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            DerivedKeyBytes * 2);

        // The first 32 bytes are the encryption key and the next 32 the auth key; swapping the
        // order changes both keys on every device.
        var encKey = derived.AsSpan(0, DerivedKeyBytes).ToArray();
        var authKey = derived.AsSpan(DerivedKeyBytes, DerivedKeyBytes).ToArray();

        return (encKey, authKey);
    }
}

/// <summary>
/// Basic info about a stored generic item in the vault.
/// </summary>
public sealed record StorageItemInfo(
    string DataKey,
    string ContentType,
    long SizeBytes,
    long Version,
    DateTime UpdatedAtUtc);
