using AppControlCenter.StandIn;
using drarenix.Tools;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace drarenix.Tools.Tests;

/// <summary>
/// One stand-in server for the whole test run, started in-process on a free port; the library's
/// static configuration (and its client singletons) point at it once.
/// </summary>
public static class StandIn
{
    public const string ApiKey = "test-key";
    public const int AppId = 1;
    public const string EventAppName = "drarenix.Tools.Tests";

    public static MemoryInstallTokenStore TokenStore { get; } = new();

    private static readonly Lazy<StandInServer> LazyServer = new(() =>
    {
        var server = StandInServer.StartAsync(ApiKey).GetAwaiter().GetResult();
        AppControlCenterConfiguration.ConfigureAsync(new AppControlCenterOptions
        {
            ApiKey = ApiKey,
            AppId = AppId,
            EventAppName = EventAppName,
            BaseUrl = server.BaseUrl,
            Platform = "linux",
            VersionOverride = "1.0.0",
            InstallTokenStore = TokenStore,
            TelemetryConsentProvider = () => true,
            EnsureInstallToken = true,
        }).GetAwaiter().GetResult();
        return server;
    });

    public static StandInServer Server => LazyServer.Value;
}

public sealed class MemoryInstallTokenStore : IInstallTokenStore
{
    public string? Token { get; private set; }
    public Task<string?> LoadAsync() => Task.FromResult(Token);
    public Task SaveAsync(string token) { Token = token; return Task.CompletedTask; }
    public Task ClearAsync() { Token = null; return Task.CompletedTask; }
}

/// <summary>A clock the grace and cache tests move by hand.</summary>
internal sealed class ManualClock : TimeProvider
{
    private DateTimeOffset _now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => _now;
    public void Advance(TimeSpan by) => _now += by;
}
