using drarenix.jalreLia;

namespace jalreLia.Tests;

/// <summary>
/// Plays the game as a person does: the pages' buttons, taps on bubbles, waiting for the pages.
/// Boards are written as rows top to bottom, 'a' the first colour, '.' an empty cell.
/// </summary>
static class Player
{
    public static async Task<MainPage> MainPageAsync()
    {
        await Game.Shell.GoToAsync("//MainPage");
        return (MainPage)Game.Shell.CurrentPage;
    }

    public static void Click(Page page, string button) => page.FindByName<Button>(button).SendClicked();

    /// <summary>Chooses the board in the settings, presses Start and waits for the new board.</summary>
    public static async Task<BubbleGrid> StartAsync(int size, int colors)
    {
        Settings.CurrentSettings.Size = size;
        Settings.CurrentSettings.NumColors = colors;
        var main = await MainPageAsync();
        var previous = GamePage.MyGrid;
        Click(main, "button_Copy2");
        await Until(() => Game.Shell.CurrentPage is GamePage && GamePage.MyGrid != previous);
        return GamePage.MyGrid;
    }

    /// <summary>Starts a game and colours its bubbles as the rows say.</summary>
    public static async Task<BubbleGrid> StartAsync(int colors, params string[] rows)
    {
        var grid = await StartAsync(rows.Length, colors);
        foreach (var bubble in grid.Bubbles)
            bubble.Color = (BubbleColors)(rows[bubble.Row][bubble.Column] - 'a');
        return grid;
    }

    public static void Tap(BubbleContent bubble) =>
        ((View)bubble.Content).GestureRecognizers.OfType<TapGestureRecognizer>().Single().Command.Execute(null);

    public static void Tap(BubbleGrid grid, int column, int row) => Tap(grid.GetBubbleAt(column, row));

    /// <summary>Taps a group twice and waits until the page shows the score without the group's.</summary>
    public static async Task RemoveAsync(BubbleGrid grid, int column, int row)
    {
        Tap(grid, column, row);
        Tap(grid, column, row);
        await SettledAsync();
    }

    public static Task SettledAsync() => Until(() => !Text(GamePage.Current, "myScoreText").Contains('+'));

    public static string[] Board(BubbleGrid grid) => Enumerable.Range(0, grid.Height)
        .Select(row => string.Concat(Enumerable.Range(0, grid.Width)
            .Select(column => grid.GetBubbleAt(column, row) is { } b ? (char)('a' + (int)b.Color) : '.')))
        .ToArray();

    public static string Text(Page page, string name) => page.FindByName(name) is Button button ? button.Text : ((Label)page.FindByName(name)).Text;

    /// <summary>The high-score rows the main page shows.</summary>
    public static List<string> ScoreRows(MainPage page) => HeadlessHost.HeadlessPlatform.ScreenLines(page)
        .SkipWhile(line => line != "Highscores").Skip(1).TakeWhile(line => !line.StartsWith('[')).ToList();

    public static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var waited = 0; !done() && waited < seconds * 1000; waited += 20)
            await Task.Delay(20);
        Assert.True(done());
    }
}

/// <summary>
/// The game starts before a test sets its settings (the start loads the stored ones), and a test
/// leaves it on the main page.
/// </summary>
public abstract class GameTest : IAsyncLifetime
{
    public Task InitializeAsync()
    {
        _ = Game.Window;
        return Task.CompletedTask;
    }

    public Task DisposeAsync() => Game.Shell.GoToAsync("//MainPage");
}

public class PlayTests : GameTest
{
    [Fact]
    public async Task Start_gives_a_board_where_taps_remove_groups_and_undo_restart_and_quit_work()
    {
        var grid = await Player.StartAsync(size: 9, colors: 5);
        var page = GamePage.Current;
        Assert.Equal(81, grid.BubblesLeft);
        Assert.Equal(5, grid.Bubbles.Select(b => b.Color).Distinct().Count());
        Assert.Equal("Score: 0", Player.Text(page, "myScoreText"));
        Assert.Equal("Restart", Player.Text(page, "myNewButton"));

        var first = grid.Bubbles.First(b => b.GetNeighbours().Any(n => n.Color == b.Color));
        Player.Tap(first);
        var n = grid.Bubbles.Count(b => b.Highlight);
        Assert.True(n >= 2 && grid.Bubbles.Where(b => b.Highlight).All(b => b.Color == first.Color));
        Assert.Equal($"Score: 0 + {n * (n + 1) / 2}", Player.Text(page, "myScoreText"));
        Player.Tap(first);
        await Player.SettledAsync();
        Assert.Equal(81 - n, grid.BubblesLeft);
        Assert.Equal($"Score: {n * (n + 1) / 2}", Player.Text(page, "myScoreText"));
        Assert.Equal("Undo", Player.Text(page, "myNewButton"));

        var second = grid.Bubbles.First(b => b.GetNeighbours().Any(x => x.Color == b.Color));
        await Player.RemoveAsync(grid, second.Column, second.Row);
        Player.Click(page, "myNewButton");
        Assert.Equal(81 - n, grid.BubblesLeft);
        Assert.Equal($"Score: {n * (n + 1) / 2}", Player.Text(page, "myScoreText"));
        Assert.Equal("Restart", Player.Text(page, "myNewButton"));

        var old = grid.Bubbles.ToList();
        Player.Click(page, "myNewButton");
        Assert.Equal(81, grid.BubblesLeft);
        Assert.Empty(grid.Bubbles.Intersect(old));
        Assert.Equal("Score: 0", Player.Text(page, "myScoreText"));

        // Quit is ignored for a moment after the page appears.
        await Player.Until(() =>
        {
            Player.Click(page, "button");
            return Game.Shell.CurrentPage is MainPage;
        });
    }

    static readonly string[] ColumnBoard =
    [
        "acababab",
        "bcbababa",
        "acababab",
        "bcbababa",
        "acababab",
        "bcbababa",
        "accbabab",
        "bccababa",
    ];

    [Fact]
    public async Task A_removed_group_lets_the_bubbles_above_fall_and_empty_columns_close_to_the_left()
    {
        var grid = await Player.StartAsync(3, ColumnBoard);
        var page = GamePage.Current;

        // A lone bubble is not highlighted, and tapping it again removes nothing.
        Player.Tap(grid, 0, 0);
        Assert.Equal("Score: 0", Player.Text(page, "myScoreText"));
        Player.Tap(grid, 0, 0);
        Assert.Equal(64, grid.BubblesLeft);

        Player.Tap(grid, 1, 3);
        Assert.Equal(10, grid.Bubbles.Count(b => b.Highlight));
        Assert.Equal("Score: 0 + 55", Player.Text(page, "myScoreText"));
        Player.Tap(grid, 1, 3);
        await Player.SettledAsync();

        Assert.Equal(
            ["a.babab.", "b.ababa.", "aababab.", "bbababa.", "aababab.", "bbababa.", "aababab.", "bbababa."],
            Player.Board(grid));
        Assert.Equal("Score: 55", Player.Text(page, "myScoreText"));
        Assert.DoesNotContain(grid.Bubbles, b => b.Highlight);
    }

    [Fact]
    public async Task Undo_takes_back_only_the_last_removal_with_its_places_and_score()
    {
        var grid = await Player.StartAsync(3, ColumnBoard);
        var page = GamePage.Current;
        await Player.RemoveAsync(grid, 1, 0);
        var afterFirst = Player.Board(grid);

        await Player.RemoveAsync(grid, 0, 2);
        Assert.Equal("Score: 58", Player.Text(page, "myScoreText"));
        Assert.Equal(["..babab.", "a.ababa.", "b.babab."], Player.Board(grid)[..3]);

        Player.Click(page, "myNewButton");
        Assert.Equal(afterFirst, Player.Board(grid));
        Assert.Equal("Score: 55", Player.Text(page, "myScoreText"));
        Assert.False(grid.IsUndoPossible);

        // A new board leaves nothing of the old one to undo.
        await Player.RemoveAsync(grid, 0, 2);
        grid.Clear();
        Assert.False(grid.IsUndoPossible);
    }
}
