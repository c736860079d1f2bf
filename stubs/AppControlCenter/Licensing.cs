// Stand-in for the backend's licence server (see StandInServer). The licence server can't be had, so this stand-in
// always refuses: it never answers valid:true, a licence key, a pool token or a checkout URL.
namespace AppControlCenter.StandIn;

public sealed class LicensingPart
{
    public void Map(RouteGroupBuilder api)
    {
        // Seat and portable validation: no licence is known.
        var notValid = () => Results.Json(new { valid = false, reason = "license_not_found" });
        api.MapPost("/licenses/paddle/validate", notValid);
        api.MapPost("/licenses/validate", notValid);

        // Everything that needs a known licence or e-mail finds none.
        foreach (var path in new[]
                 {
                     "/licenses/paddle/activate", "/licenses/paddle/deactivate", "/licenses/paddle/portal-session",
                     "/licenses/paddle/claim-from-store", "/licenses/paddle/claim-from-store/verify",
                     "/licenses/paddle/recover/request", "/licenses/paddle/recover/confirm", "/licenses/self-revoke",
                 })
            api.MapPost(path, () => Json.Error(404, "license_not_found"));

        // No pool is ever created, so no key comes from one and no pool token is known.
        api.MapPost("/licenses/create-pool", () => Json.Error(403, "pool_creation_refused"));
        api.MapPost("/licenses/generate-key", () => Json.Error(403, "key_generation_refused"));
        api.MapPost("/licenses/reissue-pool-token", () => Json.Error(404, "no_pool_found"));
        foreach (var path in new[] { "/licenses/verify-email", "/licenses/resend-email", "/licenses/sync-addons", "/licenses/revoke-key" })
            api.MapPost(path, () => Json.Error(401, "invalid_pool_token"));
        api.MapGet("/licenses/pool-status", () => Json.Error(401, "invalid_pool_token"));

        // Nothing is for sale here.
        api.MapGet("/purchase-options", () => Results.Json(new { available = false }));
        api.MapPost("/stripe/checkout-session", () => Json.Error(404, "checkout_unavailable"));
    }
}
