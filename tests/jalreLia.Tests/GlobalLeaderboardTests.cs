using drarenix.jalreLia;
using drarenix.Tools;

namespace jalreLia.Tests;

/// <summary>
/// The player's identity in the settings, and the settings page as the main page opens it.
/// </summary>
static class Identity
{
    /// <summary>No name, e-mail, global leaderboard or hints, stored.</summary>
    public static void Reset()
    {
        var settings = Settings.CurrentSettings;
        settings.EnableHighscoreRoaming = false;
        settings.EnableHints = false;
        settings.PlayerName = "";
        settings.PlayerEmail = "";
        settings.StoreSettings();
    }

    public static async Task<SettingsPage> OpenSettingsAsync()
    {
        Player.Click(await Player.MainPageAsync(), "button_Copy4");
        await Player.Until(() => Game.Shell.CurrentPage is SettingsPage);
        return (SettingsPage)Game.Shell.CurrentPage;
    }

    /// <summary>
    /// Switches the global leaderboard on with the name and e-mail typed in. The page then asks for
    /// the mailed code in a dialog, which never completes here: the code is verified as the page
    /// does with the typed code, and the switch is toggled again, which now claims without a dialog.
    /// </summary>
    public static async Task ClaimAsync(SettingsPage page, string name, string email)
    {
        page.FindByName<Entry>("playerNameEntry").Text = name;
        page.FindByName<Entry>("playerEmailEntry").Text = email;
        var roaming = page.FindByName<Switch>("roamingSwitch");
        roaming.IsToggled = true;
        await Player.Until(() => Game.Server.Outbox.LastCode(email) != null);
        Assert.False(Settings.CurrentSettings.EnableHighscoreRoaming);

        Assert.True((await LeaderboardService.VerifyPlayerNameEmailAsync(name, Game.Server.Outbox.LastCode(email))).Available);
        roaming.IsToggled = false;
        roaming.IsToggled = true;
        await Player.Until(() => Settings.CurrentSettings.EnableHighscoreRoaming);
    }
}

public class GlobalLeaderboardTests : GameTest
{
    static LeaderboardClient OtherDevices => new(Game.Server.BaseUrl, Game.ApiKey);

    [Fact]
    public async Task Switch_claims_the_name_with_the_mailed_code_and_the_main_page_shows_the_score_local_and_global_in_one_row()
    {
        Identity.Reset();
        var page = await Identity.OpenSettingsAsync();
        try
        {
            await Identity.ClaimAsync(page, "Claire", "claire@example.com");
            Assert.Equal("Claire", AppDataStore.GetString("PlayerName", ""));
            Assert.True(AppDataStore.GetBoolean("EnableHighscoreRoaming", false));
            Assert.False(page.FindByName<Switch>("hintSwitch").IsEnabled);

            // A game on 12x12 with 6 colours ends: the score is stored and submitted.
            Settings.CurrentSettings.Size = 12;
            Settings.CurrentSettings.NumColors = 6;
            GameManager.Difficulty = 624;
            GameManager.PlayerScore = 4321;
            await GameManager.AddScoreAsync(submitGlobalScore: true);

            Player.Click(page, "backToMainButton");
            await Player.Until(() => Game.Shell.CurrentPage is MainPage);
            var main = (MainPage)Game.Shell.CurrentPage;
            // The main page refreshes a while for the submitted score.
            await Player.Until(() => !GameManager.GlobalScoreRefreshPending);
            Assert.EndsWith("Claire  🌐  4321", Assert.Single(Player.ScoreRows(main), row => row.Contains("Claire")));
            // The merged row keeps the local key, so it is shown as the latest own score.
            var nameLabel = main.GetVisualTreeDescendants().OfType<Label>().Single(label => label.Text == "Claire");
            Assert.Equal((Color)Application.Current!.Resources["LastScoreBrush"], nameLabel.TextColor);
        }
        finally
        {
            ScoreEntry.HighScores.RemoveAll(entry => entry.Name == "Claire");
            GameManager.LastScoreEntry = "";
            Identity.Reset();
        }
    }

    [Fact]
    public async Task A_taken_name_gets_a_suggestion_and_an_e_mail_tied_to_another_name_is_refused()
    {
        var other = OtherDevices;
        await other.ClaimPlayerNameAsync("tara-device", "Tara", "tara@example.com");
        await other.VerifyPlayerNameEmailAsync("tara-device", "Tara", Game.Server.Outbox.LastCode("tara@example.com")!);

        Identity.Reset();
        var page = await Identity.OpenSettingsAsync();
        try
        {
            // The page offers the suggestion in a dialog; the leaderboard stays off meanwhile.
            page.FindByName<Entry>("playerNameEntry").Text = "Tara";
            page.FindByName<Entry>("playerEmailEntry").Text = "tom@example.com";
            page.FindByName<Switch>("roamingSwitch").IsToggled = true;
            await Task.Delay(300);
            Assert.False(Settings.CurrentSettings.EnableHighscoreRoaming);
            Assert.Null(Game.Server.Outbox.LastCode("tom@example.com"));

            var taken = await LeaderboardService.ClaimPlayerNameAsync("Tara", "tom@example.com");
            Assert.False(taken.Available);
            Assert.StartsWith("Tara", taken.SuggestedName);
            Assert.NotEqual("Tara", taken.SuggestedName);
            // Taking the suggestion claims it anew, with a code for the new address.
            Assert.True((await LeaderboardService.ClaimPlayerNameAsync(taken.SuggestedName!, "tom@example.com")).VerificationRequired);
            Assert.NotNull(Game.Server.Outbox.LastCode("tom@example.com"));

            var tied = await LeaderboardService.ClaimPlayerNameAsync("Tom", "tara@example.com");
            Assert.Equal("email_taken", tied.Error);
            Assert.False(tied.Available || tied.VerificationRequired);
        }
        finally
        {
            await Game.Shell.GoToAsync("..");
            Identity.Reset();
        }
    }

    [Fact]
    public async Task Main_page_merges_equal_local_and_global_rows_and_puts_the_own_rank_below_a_separator_outside_the_top_ten()
    {
        const int board = 522; // 5 colours on 11x11
        for (var i = 1; i <= 11; i++)
            await OtherDevices.SubmitScoreAsync("jalrelia_522", "merge-" + i, "P" + i, 1110 - 10 * i);
        ScoreEntry[] local =
        [
            new() { Name = "P3", Score = 1080, Difficult = board },
            new() { Name = "Solo", Score = 1095, Difficult = board },
            new() { Name = "Mira", Score = 500, Difficult = board },
        ];
        ScoreEntry.HighScores.AddRange(local);
        Identity.Reset();
        try
        {
            Settings.CurrentSettings.PlayerName = "Mira";
            Settings.CurrentSettings.EnableHighscoreRoaming = true;
            GameManager.Difficulty = board;
            GameManager.PlayerScore = 500;
            await GameManager.SubmitGlobalScoreAsync();

            Settings.CurrentSettings.Size = 11;
            Settings.CurrentSettings.NumColors = 5;
            var main = await Player.MainPageAsync();
            await main.UpdateHighScoresAsync();
            Assert.Equal(
            [
                "1.  P1  🌐  1100", "2.  Solo  1095", "3.  P2  🌐  1090", "4.  P3  🌐  1080", "5.  P4  🌐  1070",
                "6.  P5  🌐  1060", "7.  P6  🌐  1050", "8.  P7  🌐  1040", "9.  P8  🌐  1030", "10.  P9  🌐  1020",
                "...", "12.  Mira  🌐  500",
            ], Player.ScoreRows(main));

            // Without the global leaderboard only the local rows are left.
            Identity.Reset();
            await main.UpdateHighScoresAsync();
            Assert.Equal(["1.  Solo  1095", "2.  P3  1080", "3.  Mira  500"], Player.ScoreRows(main));
        }
        finally
        {
            ScoreEntry.HighScores.RemoveAll(local.Contains);
            GameManager.MarkGlobalScoreRefreshCompleted();
            Identity.Reset();
        }
    }
}
