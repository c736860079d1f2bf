// Example: configures drarenix.Tools against the backend (the stand-in server), sends an event,
// submits a few scores and prints the leaderboard computed from them.
// dotnet run --project examples/ToolsExample -- [BASE_URL]   (else ACC_BASE_URL, else http://127.0.0.1:5080)
using drarenix.Tools;

string baseUrl = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("ACC_BASE_URL") ?? "http://127.0.0.1:5080";
// Without ACC_API_KEY the fixed development key is sent.
string apiKey = Environment.GetEnvironmentVariable("ACC_API_KEY") ?? "dev-key";

// With EnsureInstallToken set, a token still missing after configuration is taken as the server
// not answering, and the run stops below with exit code 1.
await AppControlCenterConfiguration.ConfigureAsync(new AppControlCenterOptions
{
    ApiKey = apiKey,
    AppId = 1,
    EventAppName = "ToolsExample",
    BaseUrl = baseUrl,
    Platform = "console",
    EnsureInstallToken = true,
});
if (InstallTokenProvider.Current is null)
{
    Console.WriteLine($"no install token from {baseUrl}: is the stand-in server running?");
    return 1;
}
Console.WriteLine($"install token: {InstallTokenProvider.Current}");

bool sent = await AppControlCenterService.TrackEventAsync("Example run", new Dictionary<string, string> { ["scores"] = "4" });
Console.WriteLine($"event sent: {sent}");

var leaderboard = new LeaderboardClient(baseUrl, apiKey, "ToolsExample/1.0");
const string scoreKey = "tools_example";
// Ben is sent twice under one player id, 3100 then 3650; a server keeping each player's best score
// ranks Cleo 5150, Ada 4200, Ben 3650.
foreach (var (playerId, name, score) in new[] { ("example-ada", "Ada", 4200L), ("example-ben", "Ben", 3100L), ("example-cleo", "Cleo", 5150L), ("example-ben", "Ben", 3650L) })
{
    await leaderboard.SubmitScoreAsync(scoreKey, playerId, name, score);
    Console.WriteLine($"submitted {name}: {score}");
}

// At most 10 entries; naming example-ben makes the response also carry that player's row in
// PlayerEntry.
var board = await leaderboard.GetLeaderboardAsync(scoreKey, 10, "example-ben");
Console.WriteLine($"leaderboard {scoreKey}:");
foreach (var entry in board.Leaderboard)
    Console.WriteLine($"{entry.Position,3}. {entry.DisplayName,-10} {entry.Score,8}");
// Skipped when PlayerEntry is null, as when that player has no score under this key.
if (board.PlayerEntry is { } own)
    Console.WriteLine($"Ben's place: {own.Position}");

await AppControlCenterService.ShutdownAsync();
return 0;
