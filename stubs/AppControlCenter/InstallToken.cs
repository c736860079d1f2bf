// Stand-in for the backend server: see StandInServer.
// Install tokens: each request gets a new random token, kept with the app and platform it was issued for.
namespace AppControlCenter.StandIn;

public sealed class InstallTokenPart
{
    public sealed record Issued(string Token, string App, string Platform);

    private readonly List<Issued> _issued = new();

    public IReadOnlyList<Issued> All
    {
        get { lock (_issued) return _issued.ToList(); }
    }

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/install-token", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            if (string.IsNullOrWhiteSpace(body.Str("app")))
                return Json.Error(400, "invalid_request");
            string token = Json.NewToken(32);
            lock (_issued)
                _issued.Add(new Issued(token, body.Str("app")!, body.Str("platform") ?? ""));
            return Results.Json(new { install_token = token });
        });
    }
}
