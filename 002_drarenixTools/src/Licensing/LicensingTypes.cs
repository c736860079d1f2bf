/*
 * Shared licensing vocabulary: store contracts for license and portable-license state, an internal
 * cache decision, and outcome enums for activation, check state, portable pool registration and
 * store claims.
 */
using System.Threading.Tasks;

namespace drarenix.Tools.Licensing;

internal enum CacheDecision
{
    NoState,
    UseCachedValid,
    NeedsOnlineCheck,
    /// <summary>
    /// Adds to the add-on decision set a case in which a cached subscription has expired instead of
    /// needing a check.
    /// </summary>
    ExpiredSubscription
}

public interface ILicenseStore
{
    Task<LicenseState?> LoadAsync();
    Task SaveAsync(LicenseState state);
    Task ClearAsync();
}

public interface IPortableLicenseStore
{
    Task<PortableLicenseState?> LoadAsync();
    /// <summary>
    /// Unlike ILicenseStore, this contract has no ClearAsync.
    /// </summary>
    Task SaveAsync(PortableLicenseState state);
}

public enum LicenseActivationOutcome
{
    Activated,
    InvalidKey,
    NoSlotsAvailable,
    Expired,
    Revoked,
    Failed
}

public enum LicenseCheckState
{
    Unlicensed,
    Valid,
    OfflineGrace,
    Expired,
    Revoked
}

public enum PortableLicensePoolRegistrationOutcome
{
    Registered,
    EmailVerificationRequired,
    ReissueVerificationRequired,
    Failed,
    SlotFull,
    EmailRequired,
    AdminHashMismatch,
    AdminInviteSent,
    AdminInviteRateLimited,
    AdminEmailChangedVerificationRequired,
}

public enum StoreClaimOutcome
{
    VerificationRequired,
    AlreadyClaimed,
    Failed
}
