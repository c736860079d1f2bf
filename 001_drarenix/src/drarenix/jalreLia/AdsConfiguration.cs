/*
 * Holds constants for Android ads: the application identifier, the banner and interstitial ad unit
 * identifiers, and the ad-free product identifier.
 */
namespace drarenix.jalreLia
{
    public static class AdsConfiguration
    {
        /// <summary>
        /// Obtained by https://admob.google.com/ .
        /// </summary>
        public const string AndroidApplicationId = "ADMOB_APPLICATION_ID_PLACEHOLDER";
        public const string AndroidBannerAdUnitId = "ADMOB_BANNER_AD_UNIT_ID_PLACEHOLDER";
        public const string AndroidInterstitialAdUnitId = "ADMOB_INTERSTITIAL_AD_UNIT_ID_PLACEHOLDER";
        public const string AndroidAdFreeProductId = "adfree";
    }
}
