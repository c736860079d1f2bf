using drarenix.jalreLia;

namespace jalreLia.Tests;

public class HintTests : GameTest
{
    // Groups: the top right three (6 points), and in the left column two pairs of one colour with
    // a pair of another between them; everything else is a pattern without pairs.
    static readonly string[] Board =
    [
        "ababaeee",
        "babababa",
        "cbababab",
        "cabababa",
        "dbababab",
        "dabababa",
        "cbababab",
        "cabababa",
    ];

    static async Task<List<(int, int)>> HintAsync(GamePage page, BubbleGrid grid, int depth)
    {
        page.FindByName<Slider>("hintDepthSlider").Value = depth;
        Assert.Equal($"Depth: {depth}", Player.Text(page, "hintDepthLabel"));
        var hint = page.FindByName<Button>("hintButton");
        hint.SendClicked();
        await Player.Until(() => hint.IsEnabled);
        return grid.Bubbles.Where(b => b.Highlight).Select(b => (b.Column, b.Row)).Order().ToList();
    }

    [Fact]
    public async Task The_hint_highlights_the_group_that_the_search_to_the_sliders_depth_scores_best()
    {
        Settings.CurrentSettings.EnableHighscoreRoaming = false;
        Settings.CurrentSettings.EnableHints = true;
        var grid = await Player.StartAsync(5, Board);
        var page = GamePage.Current;
        Assert.True(page.FindByName<Button>("hintButton").IsVisible);

        // One move ahead the biggest group is best.
        Assert.Equal([(5, 0), (6, 0), (7, 0)], await HintAsync(page, grid, 1));
        Assert.Equal("Score: 0 + 6", Player.Text(page, "myScoreText"));

        // Two moves ahead the middle pair is best: the two pairs above and below it then make a
        // group of four (3 + 10 points against 6 + 3).
        Assert.Equal([(0, 4), (0, 5)], await HintAsync(page, grid, 2));
        Assert.Equal("Score: 0 + 3", Player.Text(page, "myScoreText"));
    }
}
