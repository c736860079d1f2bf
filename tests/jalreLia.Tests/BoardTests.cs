/*
 * Checks that the size and colour buttons on the main page step through their values, and that the
 * high-score list is filtered to the chosen board, whose difficulty is colours times 100 plus
 * width plus height.
 */
using drarenix.jalreLia;

namespace jalreLia.Tests;

public class BoardTests : GameTest
{
    [Fact]
    public async Task Size_and_colour_buttons_cycle_and_the_list_shows_only_that_boards_scores()
    {
        Settings.CurrentSettings.EnableHighscoreRoaming = false;
        Settings.CurrentSettings.Size = 12;
        Settings.CurrentSettings.NumColors = 6;
        ScoreEntry.HighScores =
        [
            new ScoreEntry { Name = "Ann", Difficult = 316, Score = 50 },
            new ScoreEntry { Name = "Cy", Difficult = 416, Score = 90 },
            new ScoreEntry { Name = "Bob", Difficult = 316, Score = 70 },
            new ScoreEntry { Name = "Di", Difficult = 624, Score = 80 },
        ];
        var page = await Player.MainPageAsync();

        // Size 12 wraps to 8x8, which with 6 colours is difficulty 616, and no entry has that.
        // Colours then wrap from 6 to 3, giving 316 with Bob above Ann by score, and 4 gives 416.
        Player.Click(page, "mySizeButton");
        Assert.Equal("Size: 8x8", Player.Text(page, "mySizeButton"));
        Assert.Equal(["No highscores yet"], Player.ScoreRows(page));

        Player.Click(page, "myColorButton");
        Assert.Equal("Colors: 3", Player.Text(page, "myColorButton"));
        Assert.Equal(["1.  Bob  70", "2.  Ann  50"], Player.ScoreRows(page));
        Player.Click(page, "myColorButton");
        Assert.Equal("Colors: 4", Player.Text(page, "myColorButton"));
        Assert.Equal(["1.  Cy  90"], Player.ScoreRows(page));
    }
}
