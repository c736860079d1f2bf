using AppControlCenter.StandIn;
using drarenix.jalreLia;

namespace jalreLia.Tests;

public class TelemetryTests : GameTest
{
    static async Task<TelemetryPart.Received> ArrivedAsync(int after, string name)
    {
        TelemetryPart.Received? found = null;
        await Player.Until(() => (found = Game.Server.Telemetry.Events.Skip(after).FirstOrDefault(e => e.Event == name)) != null);
        return found!;
    }

    /// <summary>Starts a 10x10 board with 6 colours, paints it one colour and clears it with one removal.</summary>
    static async Task PlayToTheEndAsync()
    {
        var grid = await Player.StartAsync(size: 10, colors: 6);
        foreach (var bubble in grid.Bubbles)
            bubble.Color = BubbleColors.Red;
        Player.Tap(grid, 0, 0);
        Player.Tap(grid, 0, 0);
        await Player.Until(() => Game.Shell.CurrentPage is MainPage);
    }

    [Fact]
    public async Task New_game_new_highscore_and_global_score_arrive_at_the_stand_in()
    {
        Identity.Reset();
        Settings.CurrentSettings.PlayerName = "Tele";
        var before = Game.Server.Telemetry.Events.Count;
        try
        {
            await PlayToTheEndAsync();
            // An earlier test's "New game" is sent in the background and may arrive after "before".
            await Player.Until(() => Game.Server.Telemetry.Events.Skip(before)
                .Any(e => e.Event == "New game" && (e.Properties["Size"], e.Properties["Colors"]) == ("10", "6")));
            // 1+2+...+100 and the bonus of 620 for the cleared board.
            Assert.Equal("620/5670", (await ArrivedAsync(before, "New Highscore")).Properties["Score"]);

            // Behind ten better local scores the next one is none, but the global leaderboard takes it.
            for (var i = 0; i < 10; i++)
                ScoreEntry.HighScores.Add(new ScoreEntry { Name = "Best", Score = 99999, Difficult = 620 });
            ScoreEntry.Sort();
            Settings.CurrentSettings.EnableHighscoreRoaming = true;
            before = Game.Server.Telemetry.Events.Count;
            await PlayToTheEndAsync();
            Assert.Equal("620/5670", (await ArrivedAsync(before, "Global score")).Properties["Score"]);
            Assert.DoesNotContain(Game.Server.Telemetry.Events.Skip(before), e => e.Event == "New Highscore");
            // The main page refreshes a while for the submitted score.
            await Player.Until(() => !GameManager.GlobalScoreRefreshPending);
        }
        finally
        {
            ScoreEntry.HighScores.RemoveAll(entry => entry.Name is "Best" or "Tele");
            ScoreEntry.SaveScores();
            Identity.Reset();
        }
    }
}
