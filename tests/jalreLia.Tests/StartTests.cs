/*
 * Checks the app as it first starts: the window and shell, the default main screen, the app data
 * store surviving a reload, and an ad-free purchase that the store does not complete. These tests
 * use Game directly rather than deriving from GameTest.
 */
using drarenix.jalreLia;
using Windows.Services.Store;

namespace jalreLia.Tests;

public class StartTests
{
    [Fact]
    public void App_window_holds_the_shell_and_the_main_page_shows_the_default_board_and_no_scores()
    {
        Assert.IsType<AppShell>(Game.Window.Page);
        Assert.Same(Game.Window, Application.Current!.Windows.Single());
        Assert.IsType<MainPage>(Game.Shell.CurrentPage);
        Assert.Equal(
            ["jalreLia", "[Size: 8x8]  [Colors: 4]", "Highscores", "No highscores yet", "[Buy ad-free version]", "[Start]  [Settings]"],
            Game.StartScreen);
    }

    [Fact]
    public void AppDataStore_keeps_values_across_a_reload()
    {
        // Game.Window is read and discarded only so that it is evaluated before the store is used.
        _ = Game.Window;
        AppDataStore.Set("StartTests.Text", "abc");
        AppDataStore.Set("StartTests.Flag", true);
        AppDataStore.Set("StartTests.Number", 12);
        AppDataStore.Set("StartTests.Gone", 1);
        AppDataStore.Remove("StartTests.Gone");

        // Assigning the path to itself reloads the store. The checks below therefore read values
        // back from the file, and the removed key must stay gone.
        AppDataStore.FilePath = AppDataStore.FilePath;

        Assert.Equal("abc", AppDataStore.GetString("StartTests.Text", ""));
        Assert.True(AppDataStore.GetBoolean("StartTests.Flag", false));
        Assert.Equal(12, AppDataStore.GetInt("StartTests.Number", 0));
        Assert.False(AppDataStore.ContainsKey("StartTests.Gone"));
    }

    [Fact]
    public async Task Ad_free_purchase_through_the_store_stand_in_ends_unpaid_with_its_message()
    {
        _ = Game.Window;

        // A purchase that ends as NotPurchased returns false, puts that status in the message and
        // leaves the ad-free flag off.
        Assert.False(await StoreTools.PurchaseAdFreeAsync());

        Assert.Equal($"Purchase was not completed: {StorePurchaseStatus.NotPurchased}.", StoreTools.LastAdFreePurchaseMessage);
        Assert.False(GameManager.AdFree);
    }
}
