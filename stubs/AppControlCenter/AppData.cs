// Stand-in for the backend server: see StandInServer.
// App data (apps, versions with changelogs, notifications, message of the day) read from appdata.json beside the server.
using System.Text.Json.Nodes;

namespace AppControlCenter.StandIn;

public sealed class AppDataPart
{
    private readonly JsonObject _data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appdata.json")))!.AsObject();

    /// <summary>The message of the day ({message, url}); null answers with an empty body.</summary>
    public JsonNode? Motd
    {
        get => _data["motd"];
        set => _data["motd"] = value;
    }

    public void Map(RouteGroupBuilder api)
    {
        api.MapGet("/apps/{appId:int}", (int appId) =>
            App(appId) is { } app ? Results.Json(app) : Json.Error(404, "app_not_found"));

        api.MapGet("/changelogs/{appId:int}", (int appId, string? version) =>
        {
            if (App(appId) is null)
                return Json.Error(404, "app_not_found");
            Version? current = null;
            if (version is not null && !Version.TryParse(version, out current))
                return Json.Error(400, "invalid_version");
            var versions = Of("versions", appId)
                .Select(v => (Version: Version.Parse(v["version"]!.GetValue<string>()), Item: v))
                .Where(v => current is null || v.Version > current)
                .OrderByDescending(v => v.Version)
                .Select(v => new { version = v.Item["version"]!.GetValue<string>(), changelog = v.Item["changelog"]?.GetValue<string>() ?? "" });
            return Results.Json(new { versions });
        });

        api.MapGet("/notifications/{appId:int}", (int appId) =>
        {
            if (App(appId) is not { } app)
                return Json.Error(404, "app_not_found");
            var notifications = Of("notifications", appId).Select(n => new
            {
                id = n["id"]!.GetValue<int>(),
                text = n["text"]!.GetValue<string>(),
                notification_date = n["notification_date"]!.GetValue<string>(),
            });
            return Results.Json(new { app, notifications });
        });

        api.MapGet("/motd", () => Motd is { } motd ? Results.Json(motd) : Results.NoContent());
    }

    private JsonNode? App(int appId) => Of("apps", null).FirstOrDefault(a => a["id"]!.GetValue<int>() == appId);

    private IEnumerable<JsonNode> Of(string list, int? appId) => _data[list]!.AsArray().OfType<JsonNode>()
        .Where(n => appId is null || n["app_id"]!.GetValue<int>() == appId);
}
