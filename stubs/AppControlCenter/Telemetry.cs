// Stand-in for the backend server: see StandInServer.
// Telemetry: every event and exception is kept in the order it arrived, with the install token it carried.
using System.Text.Json.Nodes;

namespace AppControlCenter.StandIn;

public sealed class TelemetryPart
{
    /// <summary>One arrival; for an exception Event is its type, Level "error" and Message its message.</summary>
    public sealed record Received(string App, string Event, string Level, IReadOnlyDictionary<string, string> Properties,
        string SessionId, string? InstallToken, string? Message = null);

    private readonly List<Received> _events = new();

    /// <summary>Everything received so far, oldest first.</summary>
    public IReadOnlyList<Received> Events
    {
        get { lock (_events) return _events.ToList(); }
    }

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/telemetry/event", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            return Keep(request, body, body.Str("event"), body.Str("level") ?? "info", null);
        });

        api.MapPost("/telemetry/exception", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            return Keep(request, body, body.Str("exception_type"), "error", body.Str("message"));
        });
    }

    private IResult Keep(HttpRequest request, JsonObject body, string? name, string level, string? message)
    {
        string? app = body.Str("app");
        if (string.IsNullOrWhiteSpace(app) || string.IsNullOrWhiteSpace(name))
            return Json.Error(400, "invalid_request");
        var properties = new Dictionary<string, string>();
        if (body["properties"] is JsonObject props)
        {
            foreach (var (key, value) in props)
                properties[key] = value is JsonValue v && v.TryGetValue(out string? s) ? s : value?.ToJsonString() ?? "";
        }
        string? token = request.Headers["X-ACC-Install-Token"];
        lock (_events)
            _events.Add(new Received(app, name, level, properties, body.Str("session_id") ?? "", token, message));
        Console.WriteLine($"telemetry from {app}: [{level}] {name}");
        return Results.Json(new { received = true });
    }
}
