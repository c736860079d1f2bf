/*
 * Buys the "adFree" add-on through the Windows Store API. It reports the result as a bool and as a
 * readable message in LastAdFreePurchaseMessage, which is cleared at the start of each attempt.
 * Any exception becomes a false result with its message. The ownership check only reads
 * GameManager.AdFree.
 */
using Microsoft.Maui.Controls;
using drarenix.jalreLia;
using WinRT.Interop;
using Windows.Services.Store;

namespace drarenix.jalreLia
{
    public static class StoreTools
    {
        public static string LastAdFreePurchaseMessage { get; private set; } = "";

        public static async Task<bool> PurchaseAdFreeAsync()
        {
            try
            {
                LastAdFreePurchaseMessage = "";
                var context = StoreContext.GetDefault();
                var window = Application.Current?
                    .Windows
                    .FirstOrDefault()?
                    .Handler?
                    .PlatformView as MauiWinUIWindow;

                if (window is null)
                {
                    LastAdFreePurchaseMessage = "Could not open the Microsoft Store purchase dialog.";
                    return false;
                }

                // In a WinUI desktop app, the StoreContext must be tied to a native window handle
                // before it can show the purchase dialog. That is why the first window's platform
                // view is fetched above.
                InitializeWithWindow.Initialize(context, window.WindowHandle);
                StorePurchaseResult result = await context.RequestPurchaseAsync("adFree");
                // AlreadyPurchased counts as success, so buying again still reports the add-on as
                // active.
                var ok = result.Status == StorePurchaseStatus.Succeeded
                    || result.Status == StorePurchaseStatus.AlreadyPurchased;

                LastAdFreePurchaseMessage = ok
                    ? "Ad-free version is now active."
                    : $"Purchase was not completed: {result.Status}.";
                return ok;
            }
            catch (Exception ex)
            {
                LastAdFreePurchaseMessage = $"Purchase failed: {ex.Message}";
                return false;
            }
        }

        public static Task<bool> IsAdFreePurchasedAsync()
        {
            return Task.FromResult(GameManager.AdFree);
        }
    }
}
