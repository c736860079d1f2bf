/*
 * Checks that AppControlCenterService reads its update list, notifications, app info and message
 * of the day from the app data of StandIn.Server, and that missing configuration, a refused
 * request or a downed server give an outcome or an empty result instead of an exception. These
 * settings are static and shared by all tests, so every test that changes VersionOverride, AppId,
 * the server's Down flag or its Motd restores them in a finally block.
 */
using System.Text.Json.Nodes;

namespace drarenix.Tools.Tests;

/// <summary>Update check, notifications, app info and message of the day from the stand-in's appdata.json.</summary>
public class AppInfoTests
{
    [Fact]
    public async Task CheckForUpdates_ReturnsNewerVersionsNewestFirst()
    {
        // Reads the server only to make sure it exists before the service is called.
        _ = StandIn.Server;
        var update = await AppControlCenterService.CheckForUpdatesAsync();

        Assert.Equal(new[] { "1.2.0", "1.1.0" }, update.NewVersions.Select(v => v.Version));
        Assert.Equal("1.2.0", update.LatestVersion.Version);
        Assert.Contains("e-mail verification", update.LatestVersion.Changelog);
    }

    [Fact]
    public async Task CheckForUpdatesDetailed_UpToDate_NotConfigured_AndFailed()
    {
        var server = StandIn.Server;
        try
        {
            // When the running version equals the newest one the detailed check gives UpToDate,
            // and the simple check returns null.
            AppControlCenterService.VersionOverride = "1.2.0";
            Assert.Equal(AppControlCenterService.UpdateCheckOutcome.UpToDate, (await AppControlCenterService.CheckForUpdatesDetailedAsync()).Outcome);
            Assert.Null(await AppControlCenterService.CheckForUpdatesAsync());

            // A version string that cannot be parsed reaches the server. Its 400 reply gives
            // Failed, and the error code appears in the message.
            AppControlCenterService.VersionOverride = "one.two";
            var refused = await AppControlCenterService.CheckForUpdatesDetailedAsync();
            Assert.Equal(AppControlCenterService.UpdateCheckOutcome.Failed, refused.Outcome);
            Assert.Equal("API Error 400: invalid_version", refused.ErrorMessage);
            AppControlCenterService.VersionOverride = "1.0.0";

            // An AppId of 0 counts as not configured.
            AppControlCenterConfiguration.AppId = 0;
            Assert.Equal(AppControlCenterService.UpdateCheckOutcome.NotConfigured, (await AppControlCenterService.CheckForUpdatesDetailedAsync()).Outcome);
            AppControlCenterConfiguration.AppId = StandIn.AppId;

            // With the server down the detailed check gives Failed with a message instead of
            // throwing.
            server.Down = true;
            var down = await AppControlCenterService.CheckForUpdatesDetailedAsync();
            Assert.Equal(AppControlCenterService.UpdateCheckOutcome.Failed, down.Outcome);
            Assert.False(string.IsNullOrEmpty(down.ErrorMessage));
        }
        finally
        {
            server.Down = false;
            AppControlCenterService.VersionOverride = "1.0.0";
            AppControlCenterConfiguration.AppId = StandIn.AppId;
        }
    }

    [Fact]
    public async Task NotificationsAppInfoAndMotd_ComeFromTheAppData()
    {
        _ = StandIn.Server;
        var notifications = await AppControlCenterService.GetNotificationsAsync();
        // Notifications come back ordered by Id, as pairs of Id and Date.
        Assert.Equal(new[] { (1, "2025-03-01"), (2, "2025-03-05") }, notifications.Select(n => (n.Id, n.Date)));
        Assert.Equal("Server maintenance on Sunday night.", notifications[1].Text);

        var app = await AppControlCenterService.GetAppInfoAsync();
        Assert.Equal((1, "drarenix.Tools.Tests", "https://tools.drarenix.example"), (app.Id, app.Name, app.PreferredWebsiteUrl));
        Assert.Equal("ms-windows-store://pdp/?ProductId=9TOOLS000001", app.MicrosoftStoreUrl);

        var motd = await AppControlCenterService.GetMotdAsync();
        Assert.Equal(("Welcome to the stand-in server.", "https://tools.drarenix.example/news"), (motd.Text, motd.Url));
    }

    [Fact]
    public async Task EmptyBodyAndServerDown_GiveNeutralResults()
    {
        var server = StandIn.Server;
        // Keeps the original node so the finally block can put it back.
        JsonNode motd = server.AppData.Motd;
        try
        {
            // With no motd in the app data the call returns null.
            server.AppData.Motd = null;
            Assert.Null(await AppControlCenterService.GetMotdAsync());

            server.AppData.Motd = motd;
            // With the server down every call gives a neutral result: an empty list for
            // notifications and null for the rest.
            server.Down = true;
            Assert.Empty(await AppControlCenterService.GetNotificationsAsync());
            Assert.Null(await AppControlCenterService.GetAppInfoAsync());
            Assert.Null(await AppControlCenterService.GetMotdAsync());
        }
        finally
        {
            server.Down = false;
            server.AppData.Motd = motd;
        }
    }
}
