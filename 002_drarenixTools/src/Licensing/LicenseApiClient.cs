using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using drarenix.Tools.Licensing;

namespace drarenix.Tools.Licensing;

public sealed record LicenseInfo(
    string LicenseType,
    string PlanId,
    string PlanName,
    DateTime? ExpiresAtUtc,
    DateTime? BillingNextAtUtc,
    string Status,
    IReadOnlyList<string> AddonIds,
    int SlotsTotal,
    int SlotsUsed,
    string PaddleSubscriptionId,
    bool PaddleManagementAvailable,
    DateTime LastValidatedUtc);

public sealed class LicenseApiException : HttpRequestException
{
    public string ErrorCode { get; }

    /// <summary>
    /// The status code travels in the base exception; ErrorCode carries the server's own code.
    /// </summary>
    public LicenseApiException(HttpStatusCode statusCode, string errorCode, string message)
        : base(message, null, statusCode)
    {
        ErrorCode = errorCode;
    }
}

/// <summary>
/// Caching policy (pure, testable):
///   • within window           → serve cached, valid.
///   • window elapsed + online → online check decides.
///   • window elapsed + offline → grace from last successful verify.
/// </summary>
internal static class LicensePolicy
{
    internal static CacheDecision EvaluateCache(
        LicenseState? state,
        DateTime nowUtc,
        TimeSpan revalidationInterval,
        TimeSpan clockSkew)
    {
        // Without a saved state nothing can be served from cache.
        if (state is null) return CacheDecision.NoState;

        // Expiry is tested before the clock-rollback and window checks, so an expired subscription
        // is reported even when the cache window has not elapsed.
        if (state.ExpiresAtUtc is { } exp && nowUtc > exp + clockSkew)
            return CacheDecision.ExpiredSubscription;

        // Clock rolled back.
        if (nowUtc < state.LastValidatedUtc - clockSkew)
            return CacheDecision.NeedsOnlineCheck;

        // Within the window: cache is valid.
        if (nowUtc - state.LastValidatedUtc < revalidationInterval)
            return CacheDecision.UseCachedValid;

        // Window elapsed: online check needed.
        return CacheDecision.NeedsOnlineCheck;
    }

    /// <summary>No connection available while a check attempt was required.</summary>
    internal static LicenseCheckState AfterNetworkFailure(
        LicenseState state, DateTime nowUtc, TimeSpan gracePeriod, TimeSpan clockSkew)
    {
        // Expiry is checked first so an ended subscription never gets offline grace; the skew
        // tolerance lets a slightly fast clock still pass.
        if (state.ExpiresAtUtc is { } exp && nowUtc > exp + clockSkew)
            return LicenseCheckState.Expired;
        // Grace counts from the last successful verify, inclusive: with a 7-day grace, a licence
        // last verified 7 days ago is still OfflineGrace, one second more is Expired.
        if (nowUtc - state.LastValidatedUtc <= gracePeriod)
            return LicenseCheckState.OfflineGrace;
        return LicenseCheckState.Expired;
    }
}
