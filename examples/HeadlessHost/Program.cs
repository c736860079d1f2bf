// Starts the game headless and prints its main screen:
//   dotnet run --project examples/HeadlessHost
// ACC_BASE_URL and ACC_API_KEY, when set, point the game at a backend (the stand-in server on this machine).
using drarenix.jalreLia;
using HeadlessHost;

if (Environment.GetEnvironmentVariable("ACC_BASE_URL") is { Length: > 0 } baseUrl)
    LeaderboardService.AppControlCenterBaseUrl = baseUrl;
if (Environment.GetEnvironmentVariable("ACC_API_KEY") is { Length: > 0 } apiKey)
    LeaderboardService.AppControlCenterApiKey = apiKey;

var window = HeadlessPlatform.Start();
var page = (MainPage)((Shell)window.Page!).CurrentPage;
// Appearing already started the refresh; this waits until the list (global rows too) is current.
await page.UpdateHighScoresAsync();
foreach (var line in HeadlessPlatform.ScreenLines(page))
    Console.WriteLine(line);
