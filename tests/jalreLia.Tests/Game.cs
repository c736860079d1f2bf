using AppControlCenter.StandIn;
using drarenix.jalreLia;
using HeadlessHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jalreLia.Tests;

/// <summary>
/// One stand-in server and one game for the whole test run, started as examples/HeadlessHost does
/// with a fresh store; the game keeps its state in statics, so it starts only once.
/// </summary>
public static class Game
{
    public const string ApiKey = "test-key";

    private static readonly Lazy<(StandInServer Server, Window Window, List<string> StartScreen)> Started = new(() =>
    {
        var server = StandInServer.StartAsync(ApiKey).GetAwaiter().GetResult();
        AppDataStore.FilePath = Path.Combine(Path.GetTempPath(), "jalreLia.Tests-" + Guid.NewGuid().ToString("N"), "appdata.json");
        LeaderboardService.AppControlCenterBaseUrl = server.BaseUrl;
        LeaderboardService.AppControlCenterApiKey = ApiKey;
        var window = HeadlessPlatform.Start();
        return (server, window, HeadlessPlatform.ScreenLines(((Shell)window.Page!).CurrentPage));
    });

    public static StandInServer Server => Started.Value.Server;
    public static Window Window => Started.Value.Window;
    public static Shell Shell => (Shell)Window.Page!;
    /// <summary>The main screen's texts right after the start.</summary>
    public static List<string> StartScreen => Started.Value.StartScreen;
}
