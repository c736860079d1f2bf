/*
 * Checks that calls to Monitoring and AppControlCenterService reach StandIn.Server's telemetry log
 * with the expected app, level, session and properties. It also checks that refused consent blocks
 * every send, and that the Transmitted event and TelemetryMonitorBuffer record both successes and
 * failures. Sends are fire-and-forget, so each test notes the event count before acting, and
 * ArrivedAsync searches only events added after that point. UserId, tags and consent are static
 * and shared, so finally blocks put them back.
 */
using AppControlCenter.StandIn;
using drarenix.Tools.BackendUi;

namespace drarenix.Tools.Tests;

/// <summary>Events and exceptions through Monitoring and AppControlCenterService.</summary>
public class TelemetryTests
{
    /// <summary>Waits for a fire-and-forget send: the first arrival named so after index from.</summary>
    internal static async Task<TelemetryPart.Received> ArrivedAsync(int from, string name)
    {
        // Tries up to 100 times, 50 ms apart, which is about five seconds, before giving up.
        for (int i = 0; i < 100; i++)
        {
            // Skip(from) ignores events that other tests sent earlier, and the first match after
            // that point is returned.
            var hit = StandIn.Server.Telemetry.Events.Skip(from).FirstOrDefault(e => e.Event == name);
            if (hit is not null)
                return hit;
            await Task.Delay(50);
        }
        throw new TimeoutException(name + " did not arrive");
    }

    [Fact]
    public async Task MonitoringCalls_ArriveWithPropertiesAndTags()
    {
        int from = StandIn.Server.Telemetry.Events.Count;
        Monitoring.UserId = "user-7";
        // The provider's tags are added to every event and exception, as the board value below
        // shows.
        Monitoring.AdditionalTagsProvider = () => new Dictionary<string, string> { ["board"] = "10x4" };
        try
        {
            Assert.True(Monitoring.SendAppEvent("Telemetry dict", new Dictionary<string, string> { ["a"] = "1" }));
            Assert.True(Monitoring.SendAppEvent("Telemetry params", "first"));
            Monitoring.SendAppException(new InvalidOperationException("boom"), "while testing");
            Monitoring.TrackFeatureUsed("Export");
            Monitoring.TrackWindow("Settings");
            Assert.True(Monitoring.SendBenchmarkMetrics("cpu", "grid", 10, 2, 8, false, 1.5, 0.25, 1, 2, 60, 0, 0, 0, 0, 0, 0, 0, 0.5, "1.0.0", 7));
            AppControlCenterService.TrackEvent("Telemetry service", new Dictionary<string, string> { ["b"] = "2" }, "warn");
            AppControlCenterService.TrackException(new ArgumentException("bad"), "direct", new Dictionary<string, string> { ["c"] = "3" });

            var dict = await ArrivedAsync(from, "Telemetry dict");
            // An event sent without a level arrives as info, under this app's name and the current
            // session.
            Assert.Equal((StandIn.EventAppName, "info", AppControlCenterService.SessionId), (dict.App, dict.Level, dict.SessionId));
            Assert.Equal("1", dict.Properties["a"]);
            Assert.Equal(("10x4", "user-7", Environment.Is64BitProcess.ToString()),
                (dict.Properties["board"], dict.Properties["user_id"], dict.Properties["Is64Bit"]));

            var p = await ArrivedAsync(from, "Telemetry params");
            // Positional parameters arrive as eventp1, eventp2 and so on, and only the ones given
            // appear.
            Assert.Equal("first", p.Properties["eventp1"]);
            Assert.False(p.Properties.ContainsKey("eventp2"));

            // An exception arrives named by its full type name, at level error, with the extra
            // text in Info.
            var exception = await ArrivedAsync(from, typeof(InvalidOperationException).FullName);
            Assert.Equal(("error", "boom", "while testing", "10x4"),
                (exception.Level, exception.Message, exception.Properties["Info"], exception.Properties["board"]));

            Assert.Equal("Export", (await ArrivedAsync(from, "Feature.Used")).Properties["feature"]);
            Assert.Equal("Settings", (await ArrivedAsync(from, "Window.View")).Properties["window"]);
            var benchmark = await ArrivedAsync(from, "SimBenchmark");
            // Values map by position: SpeedFactor is the 1.5, Theta the 0.5, IsGalaxyMode the
            // false and SimScore the final 7, each sent as text.
            Assert.Equal(("1.5", "0.5", "False", "7"), (benchmark.Properties["SpeedFactor"], benchmark.Properties["Theta"],
                benchmark.Properties["IsGalaxyMode"], benchmark.Properties["SimScore"]));

            var service = await ArrivedAsync(from, "Telemetry service");
            // A level passed to TrackEvent replaces the default info.
            Assert.Equal(("warn", "2"), (service.Level, service.Properties["b"]));
            var direct = await ArrivedAsync(from, typeof(ArgumentException).FullName);
            Assert.Equal(("bad", "direct", "3"), (direct.Message, direct.Properties["Info"], direct.Properties["c"]));
        }
        finally
        {
            // These Monitoring settings are static, so they are cleared for the other tests.
            Monitoring.UserId = null;
            Monitoring.AdditionalTagsProvider = null;
        }
    }

    [Fact]
    public async Task WithoutConsent_NothingIsSent()
    {
        int from = StandIn.Server.Telemetry.Events.Count;
        // A provider that says no and a provider that throws are both treated as refusal.
        foreach (Func<bool> refused in new Func<bool>[] { () => false, () => throw new InvalidOperationException() })
        {
            Monitoring.ConsentProvider = refused;
            try
            {
                // A refused send returns false straight away.
                Assert.False(Monitoring.SendAppEvent("Telemetry refused"));
                Monitoring.SendAppException(new TimeoutException("refused"));
                Assert.False(await AppControlCenterService.TrackEventAsync("Telemetry refused"));
                Assert.False(await AppControlCenterService.TrackExceptionAsync(new TimeoutException("refused"), null));
            }
            finally
            {
                // Consent is restored after each pass, so each provider is tried alone and later
                // tests can send again.
                Monitoring.ConsentProvider = () => true;
            }
        }

        // A consented send follows the refused ones, and the wait gives any wrongly sent event
        // time to arrive before the check.
        Assert.True(await AppControlCenterService.TrackEventAsync("Telemetry consent back"));
        await Task.Delay(200);
        Assert.DoesNotContain(StandIn.Server.Telemetry.Events.Skip(from), e => e.Event is "Telemetry refused" || e.Message == "refused");
    }

    [Fact]
    public async Task Transmitted_ReportsSuccessAndFailure_AndBufferKeepsThem()
    {
        var seen = new List<TelemetryTransmission>();
        // The lock guards the list in case Transmitted is raised on another thread.
        Action<TelemetryTransmission> handler = t => { lock (seen) seen.Add(t); };
        AppControlCenterService.Transmitted += handler;
        try
        {
            Assert.True(await AppControlCenterService.TrackEventAsync("Telemetry sent", new Dictionary<string, string> { ["k"] = "v" }));
            // While the server is down, sends fail and return false but are still reported through
            // Transmitted.
            StandIn.Server.Down = true;
            try
            {
                Assert.False(await AppControlCenterService.TrackEventAsync("Telemetry lost"));
                Assert.False(await AppControlCenterService.TrackExceptionAsync(new FormatException("lost"), null));
            }
            finally
            {
                StandIn.Server.Down = false;
            }
        }
        finally
        {
            // The handler is removed in finally so later tests do not add to this list.
            AppControlCenterService.Transmitted -= handler;
        }

        TelemetryTransmission sent, lost, lostException;
        lock (seen)
        {
            sent = seen.Single(t => t.EventName == "Telemetry sent");
            lost = seen.Single(t => t.EventName == "Telemetry lost");
            // A transmitted exception is named by its short type name, unlike the full name used
            // in the server log.
            lostException = seen.Single(t => t.EventName == nameof(FormatException));
        }
        Assert.True(sent.Success);
        Assert.Equal("v", sent.Properties["k"]);
        Assert.False(lost.Success);
        // A failed transmission carries an error message.
        Assert.False(string.IsNullOrEmpty(lost.ErrorMessage));
        Assert.Equal((false, "error"), (lostException.Success, lostException.Level));

        // The buffer holds failed transmissions as well as successful ones.
        var buffer = TelemetryMonitorBuffer.Snapshot();
        Assert.Contains(sent, buffer);
        Assert.Contains(lost, buffer);
        Assert.Contains(lostException, buffer);
    }
}
