/*
 * Plays boards to their end and checks the scoring, the stored high-score table and the main page
 * shown afterwards. Boards are given as rows of letters, one letter per colour. PlayToTheEndAsync
 * taps one cell twice and waits for the shell to return to the main page. Prepare sets the shared
 * settings and empties the table before each game, so tests do not see each other's scores.
 */
using drarenix.jalreLia;
using drarenix.Tools;

namespace jalreLia.Tests;

public class GameEndTests : GameTest
{
    /// <summary>
    /// An 8x8 board of one colour, which is cleared as a single group.
    /// </summary>
    static readonly string[] OneColour = Enumerable.Repeat("aaaaaaaa", 8).ToArray();

    // The top row is one group; below it no two neighbours share a colour.
    static readonly string[] TopRowOnly = ["cccccccc", .. Enumerable.Range(1, 7).Select(row => row % 2 == 0 ? "abababab" : "babababa")];

    static void Prepare(bool roaming, string name)
    {
        Settings.CurrentSettings.EnableHighscoreRoaming = roaming;
        Settings.CurrentSettings.EnableHints = false;
        Settings.CurrentSettings.PlayerName = name;
        ScoreEntry.HighScores = [];
        GameManager.LastScoreEntry = "";
    }

    static async Task<MainPage> PlayToTheEndAsync(BubbleGrid grid, int column, int row)
    {
        Player.Tap(grid, column, row);
        Player.Tap(grid, column, row);
        await Player.Until(() => Game.Shell.CurrentPage is MainPage);
        return (MainPage)Game.Shell.CurrentPage;
    }

    [Fact]
    public async Task A_cleared_board_gets_the_bonus_and_the_new_high_score_is_stored_and_shown_highlighted()
    {
        Prepare(roaming: false, name: "Tester");
        var grid = await Player.StartAsync(4, OneColour);

        var page = await PlayToTheEndAsync(grid, 3, 3);

        // 1+2+..+64 and the bonus of the board, 4*100 + 8 + 8.
        Assert.Equal("416 2496|Tester~", CompressionLib.DecompressString(AppDataStore.GetString("HIGHSCORES", "")));
        // The name label of the entry just made is drawn in the LastScoreBrush colour.
        await Player.Until(() => Player.ScoreRows(page).SequenceEqual(["1.  Tester  2496"]));
        var name = page.GetVisualTreeDescendants().OfType<Label>().Single(label => label.Text == "Tester");
        Assert.Equal((Color)Application.Current!.Resources["LastScoreBrush"], name.TextColor);

        // The next start reads the stored table back.
        AppDataStore.FilePath = AppDataStore.FilePath;
        ScoreEntry.HighScores = [];
        ScoreEntry.ReadScores();
        Assert.Equal(["416 2496|Tester"], ScoreEntry.HighScores.Select(entry => entry.GetString()));
    }

    [Fact]
    public async Task With_the_global_leaderboard_on_the_score_is_submitted_and_the_main_page_shows_it()
    {
        Prepare(roaming: true, name: "Globetrotter");
        var grid = await Player.StartAsync(5, Enumerable.Repeat("aaaaaaaaaa", 10).ToArray());

        var page = await PlayToTheEndAsync(grid, 0, 0);

        // Global entries carry a globe mark. The score is 1+2+..+100 plus the bonus of 520 for a
        // 10x10 board with five colours.
        await Player.Until(() => Player.ScoreRows(page).Contains("1.  Globetrotter  🌐  5570"));
        // The local table is checked only after the global refresh has finished.
        await Player.Until(() => !GameManager.GlobalScoreRefreshPending);
        Assert.Equal(["520 5570|Globetrotter"], ScoreEntry.HighScores.Select(entry => entry.GetString()));
    }

    [Fact]
    public async Task A_game_ending_with_bubbles_left_gets_no_bonus_and_is_kept_only_when_it_makes_the_top_ten()
    {
        Prepare(roaming: false, name: "Tester");
        // Ten entries scoring 40 to 130, so a game worth 36 is below all of them and the table
        // still holds ten afterwards.
        ScoreEntry.HighScores = Enumerable.Range(4, 10).Select(s => new ScoreEntry { Name = "Top", Difficult = 416, Score = s * 10 }).ToList();
        await PlayToTheEndAsync(await Player.StartAsync(4, TopRowOnly), 0, 0);
        Assert.Equal(10, ScoreEntry.HighScores.Count);

        // Index 0 holds the 40 entry, and replacing it with 30 lets the next 36 take place ten.
        // The stored table then keeps eleven entries sorted by score, while the page lists Tester
        // last, as place ten.
        ScoreEntry.HighScores.RemoveAt(0);
        ScoreEntry.HighScores.Add(new ScoreEntry { Name = "Low", Difficult = 416, Score = 30 });
        var page = await PlayToTheEndAsync(await Player.StartAsync(4, TopRowOnly), 0, 0);

        // 1+2+..+8 with 56 bubbles left, placed by score.
        Assert.Equal(
            ["416 130|Top", "416 120|Top", "416 110|Top", "416 100|Top", "416 90|Top", "416 80|Top", "416 70|Top", "416 60|Top", "416 50|Top", "416 36|Tester", "416 30|Low"],
            ScoreEntry.HighScores.Select(entry => entry.GetString()));
        await Player.Until(() => Player.ScoreRows(page).LastOrDefault() == "10.  Tester  36");
    }

    [Fact]
    public void Entries_are_written_as_difficulty_score_and_name_and_sorted_by_board_then_score()
    {
        Assert.True(ScoreEntry.TryParse("616 300|Ann|B", out var entry));
        Assert.Equal((616, 300, "Ann|B"), (entry.Difficult, entry.Score, entry.Name));
        Assert.Equal("616 300|Ann|B", entry.GetString());
        // Parsing fails without a bar after the score, without a space between difficulty and
        // score, and when the score is not a number. A name may itself contain bars.
        Assert.False(ScoreEntry.TryParse("616 300 Ann", out _));
        Assert.False(ScoreEntry.TryParse("616|Ann", out _));
        Assert.False(ScoreEntry.TryParse("616 x|Ann", out _));

        ScoreEntry.HighScores = new[] { "416 90|A", "616 10|B", "416 120|C", "616 40|D" }
            .Select(s => ScoreEntry.TryParse(s, out var e) ? e : throw new FormatException(s)).ToList();
        // Sort orders entries by difficulty, highest first, then by score, highest first.
        ScoreEntry.Sort();
        ScoreEntry.SaveScores();
        ScoreEntry.HighScores = [];
        ScoreEntry.ReadScores();
        Assert.Equal(["616 40|D", "616 10|B", "416 120|C", "416 90|A"], ScoreEntry.HighScores.Select(e => e.GetString()));

        // A stored table that cannot be read gives an empty list.
        AppDataStore.Set("HIGHSCORES", "not a compressed table");
        ScoreEntry.HighScores = [];
        ScoreEntry.ReadScores();
        Assert.Empty(ScoreEntry.HighScores);
    }
}
