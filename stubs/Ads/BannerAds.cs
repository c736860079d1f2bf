// Stand-in for the ad SDK's banner view (the ad service is not rebuilt): an empty view that holds
// no ad, hidden while the game is ad-free.
namespace drarenix.jalreLia
{
    public class BannerAds : ContentView
    {
        public BannerAds()
        {
            IsVisible = !GameManager.AdFree;
            GameManager.AdFreeChanged += (sender, e) => IsVisible = !GameManager.AdFree;
        }
    }
}
