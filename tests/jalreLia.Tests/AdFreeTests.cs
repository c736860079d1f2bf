/*
 * Drives the jalreLia game UI through Player to check the ad-free purchase. The buy button reaches
 * the store, reports an unpaid result and leaves ads on. Setting GameManager.AdFree hides the
 * banners and the buy button on pages that exist and on new ones.
 */
using drarenix.jalreLia;
using Windows.Services.Store;

namespace jalreLia.Tests;

public class AdFreeTests : GameTest
{
    [Fact]
    public async Task Buy_button_goes_to_the_store_stand_in_and_ends_unpaid_with_its_message()
    {
        var main = await Player.MainPageAsync();
        var buy = main.FindByName<Button>("button_Copy3");
        Assert.True(buy.IsVisible);

        Player.Click(main, "button_Copy3");
        // The message dialog is open (it never closes here), and the button waits for it.
        await Player.Until(() => !buy.IsEnabled);
        // The store's NotPurchased status becomes this message, AdFree stays false, and the button
        // stays visible.
        Assert.Equal($"Purchase was not completed: {StorePurchaseStatus.NotPurchased}.", StoreTools.LastAdFreePurchaseMessage);
        Assert.False(GameManager.AdFree);
        Assert.True(buy.IsVisible);
    }

    [Fact]
    public async Task Ad_free_hides_the_buy_button_and_the_banners()
    {
        var main = await Player.MainPageAsync();
        var banner = main.GetVisualTreeDescendants().OfType<BannerAds>().Single();
        Assert.True(banner.IsVisible);
        try
        {
            // The existing banner hides as soon as the flag changes, without the page being
            // reloaded.
            GameManager.AdFree = true;
            Assert.False(banner.IsVisible);
            await Player.StartAsync(size: 8, colors: 4);
            Assert.False(GamePage.Current.GetVisualTreeDescendants().OfType<BannerAds>().Single().IsVisible);
            Assert.False((await Player.MainPageAsync()).FindByName<Button>("button_Copy3").IsVisible);
        }
        finally
        {
            // AdFree is reset in finally because other tests share it. The banner then shows
            // again, and new pages show the buy button.
            GameManager.AdFree = false;
        }
        Assert.True(banner.IsVisible);
        await Player.StartAsync(size: 8, colors: 4);
        Assert.True((await Player.MainPageAsync()).FindByName<Button>("button_Copy3").IsVisible);
    }
}
