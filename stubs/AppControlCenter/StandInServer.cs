// Stand-in for the backend server: an in-memory replacement that does the work from what it is sent.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AppControlCenter.StandIn;

public sealed class StandInServer : IAsyncDisposable
{
    public const string Prefix = "/wp-json/appcontrolcenter/v1";

    public WebApplication App { get; }
    /// <summary>What a client uses as its base URL (without the /wp-json prefix).</summary>
    public string BaseUrl { get; private set; } = "";
    public string ApiKey { get; }
    public Outbox Outbox { get; } = new();
    public InstallTokenPart InstallTokens { get; } = new();
    public TelemetryPart Telemetry { get; } = new();
    public AppDataPart AppData { get; } = new();
    public LeaderboardPart Leaderboard { get; }
    public StoragePart Storage { get; }
    public SyncPart Sync { get; }
    public AddonPart Addons { get; }
    public LicensingPart Licensing { get; } = new();
    /// <summary>While true every request is dropped unanswered, as by a server that is down.</summary>
    public bool Down { get; set; }

    private StandInServer(WebApplication app, string apiKey)
    {
        App = app;
        ApiKey = apiKey;
        Leaderboard = new LeaderboardPart(Outbox);
        Storage = new StoragePart(Outbox);
        Sync = new SyncPart(Outbox);
        Addons = new AddonPart(Outbox);

        var api = app.MapGroup(Prefix);
        api.AddEndpointFilter(async (context, next) =>
        {
            if (Down)
            {
                context.HttpContext.Abort();
                return Results.Empty;
            }
            string? key = context.HttpContext.Request.Headers["X-ACC-Key"];
            if (key != ApiKey)
                return Json.Error(403, "invalid_api_key");
            return await next(context);
        });
        InstallTokens.Map(api);
        Telemetry.Map(api);
        AppData.Map(api);
        Leaderboard.Map(api);
        Storage.Map(api);
        Sync.Map(api);
        Addons.Map(api);
        Licensing.Map(api);
    }

    /// <summary>Starts from command-line arguments: --urls (default http://127.0.0.1:5080) and --api-key
    /// (or the environment variable ACC_API_KEY, default "dev-key").</summary>
    public static Task<StandInServer> StartAsync(string[] args)
    {
        string apiKey = Environment.GetEnvironmentVariable("ACC_API_KEY") ?? "dev-key";
        string url = "http://127.0.0.1:5080";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--api-key") apiKey = args[i + 1];
            if (args[i] == "--urls") url = args[i + 1];
        }
        return StartAsync(apiKey, url);
    }

    /// <summary>Starts in-process; port 0 takes a free port, which BaseUrl then names.</summary>
    public static async Task<StandInServer> StartAsync(string apiKey, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var server = new StandInServer(app, apiKey);
        await app.StartAsync();
        server.BaseUrl = app.Urls.First().TrimEnd('/');
        return server;
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();
}

/// <summary>JSON and token helpers shared by the parts.</summary>
public static class Json
{
    public static IResult Error(int status, string code, object? extra = null)
    {
        var body = new JsonObject { ["error"] = code };
        if (extra is not null)
        {
            foreach (var (name, value) in JsonSerializer.SerializeToNode(extra)!.AsObject())
                body[name] = value?.DeepClone();
        }
        return Results.Json(body, statusCode: status);
    }

    /// <summary>Reads the request body as a JSON object (empty object when there is none).</summary>
    public static async Task<JsonObject> BodyAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }

    public static string? Str(this JsonObject body, string name) =>
        body[name] is JsonValue v && v.TryGetValue(out string? s) ? s : body[name]?.ToString();

    public static long? Long(this JsonObject body, string name) =>
        body[name] is JsonValue v && v.TryGetValue(out long l) ? l : long.TryParse(body.Str(name), out var p) ? p : null;

    public static bool Bool(this JsonObject body, string name) =>
        body[name] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>A new random token (tokens, keys, ids), as lower-case hex.</summary>
    public static string NewToken(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static string Iso(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
