/*
 * Persistence contract for storage state kept per owner id, and the possible outcomes of a storage
 * authentication attempt.
 */
using System.Threading.Tasks;

namespace drarenix.Tools.Storage;

public interface IStorageCredentialStore
{
    Task StoreOwnerStateAsync(string ownerId, StorageOwnerState state);
    Task<StorageOwnerState?> LoadOwnerStateAsync(string ownerId);
    Task DeleteOwnerStateAsync(string ownerId);
}

public enum StorageAuthOutcome
{
    Success,
    InvalidCredentials,
    VerificationRequired,
    Failed
}
