// Stand-in for the ad SDK's interstitial ads (the ad service is not rebuilt): no ad is shown.
namespace drarenix.jalreLia
{
    public static class AdsService
    {
        /// <summary>
        /// Where the SDK would show a full-screen interstitial; the stand-in shows nothing.
        /// </summary>
        public static void ShowInterstitial()
        {
        }
    }
}
