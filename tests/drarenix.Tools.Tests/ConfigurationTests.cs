/*
 * Checks the startup and shutdown telemetry of AppControlCenterService and the install token from
 * InstallTokenProvider, against the telemetry and token records of StandIn.Server. The token is
 * taken from the token store when present and is asked from the server only when the store is
 * empty. A failure while the server is down leaves no token and no exception. App start and
 * shutdown are each counted once per SessionId, however often configuration or shutdown is called.
 */
namespace drarenix.Tools.Tests;

/// <summary>Configuration, app-start and shutdown, install token.</summary>
public class ConfigurationTests
{
    /// <summary>
    /// Counts app-start events for this process's session only, so events from other sessions on
    /// the shared server do not count.
    /// </summary>
    private static int AppStarts() => StandIn.Server.Telemetry.Events
        .Count(e => e.Event == AppControlCenterService.AppStartEvent && e.SessionId == AppControlCenterService.SessionId);

    [Fact]
    public async Task Configure_SendsAppStartOnce_WithInstallTokenFromServer()
    {
        var server = StandIn.Server;
        // A token already exists when the test starts. It matches the one in the token store, and
        // the server recorded it as issued for this app and the "linux" platform.
        string token = InstallTokenProvider.Current;
        Assert.False(string.IsNullOrEmpty(token));
        Assert.Equal(token, StandIn.TokenStore.Token);
        var issued = Assert.Single(server.InstallTokens.All, t => t.Token == token);
        Assert.Equal((StandIn.EventAppName, "linux"), (issued.App, issued.Platform));

        // Configuring again and starting the lifecycle once more must not add a second app start.
        // The later assertion that the count is 1 checks this.
        AppControlCenterConfiguration.Configure(new AppControlCenterOptions
        {
            ApiKey = StandIn.ApiKey,
            AppId = StandIn.AppId,
            EventAppName = StandIn.EventAppName,
            BaseUrl = server.BaseUrl,
            Platform = "linux",
            VersionOverride = "1.0.0",
            InstallTokenStore = StandIn.TokenStore,
        });
        await AppControlCenterService.EnsureLifecycleStartedAsync();
        // A manually tracked "App-Start" event is reported as not sent.
        Assert.False(await AppControlCenterService.TrackEventAsync("App-Start"));

        Assert.Equal(1, AppStarts());
        var start = server.Telemetry.Events.First(e => e.Event == AppControlCenterService.AppStartEvent && e.SessionId == AppControlCenterService.SessionId);
        Assert.Equal((StandIn.EventAppName, token), (start.App, start.InstallToken));
    }

    [Fact]
    public async Task InstallToken_InvalidateGetsNewToken_LoadsStored_AndSurvivesServerDown()
    {
        var server = StandIn.Server;
        string old = InstallTokenProvider.Current;

        // Invalidate also clears the stored token, so the next EnsureAsync has to ask the server.
        InstallTokenProvider.Invalidate();
        Assert.Null(StandIn.TokenStore.Token);
        server.Down = true;
        try
        {
            // With the server down EnsureAsync does not throw and leaves Current null.
            await InstallTokenProvider.EnsureAsync();
            Assert.Null(InstallTokenProvider.Current);
        }
        finally
        {
            server.Down = false;
        }

        // Once the server is back a new, different token is issued, saved to the store and sent
        // with later events.
        await InstallTokenProvider.EnsureAsync();
        string fresh = InstallTokenProvider.Current;
        Assert.False(string.IsNullOrEmpty(fresh));
        Assert.NotEqual(old, fresh);
        Assert.Equal(fresh, StandIn.TokenStore.Token);
        Assert.True(await AppControlCenterService.TrackEventAsync("After new token"));
        Assert.Equal(fresh, server.Telemetry.Events.Last(e => e.Event == "After new token").InstallToken);

        // A token kept in the store is used as it is, without asking the server.
        InstallTokenProvider.Invalidate();
        await StandIn.TokenStore.SaveAsync(fresh);
        int issued = server.InstallTokens.All.Count;
        await InstallTokenProvider.EnsureAsync();
        Assert.Equal(fresh, InstallTokenProvider.Current);
        // The issued count is unchanged, which proves the stored token was loaded without a
        // request to the server.
        Assert.Equal(issued, server.InstallTokens.All.Count);
    }

    [Fact]
    public async Task Shutdown_SendsShutdownOnce()
    {
        var server = StandIn.Server;
        // Both shutdown paths report success, yet the server records just one shutdown event for
        // the session, and still one app start.
        Assert.True(await AppControlCenterService.ShutdownAsync());
        Assert.True(await Monitoring.Shutdown());

        Assert.Single(server.Telemetry.Events, e => e.Event == AppControlCenterService.ShutdownEvent && e.SessionId == AppControlCenterService.SessionId);
        Assert.Equal(1, AppStarts());
    }
}
