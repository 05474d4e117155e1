// Ad-service stand-in for Android.Gms.Ads (Google Mobile Ads): no network. A banner's LoadAd and an
// interstitial's Show print a line; an interstitial's LoadAd calls its listener's OnAdLoaded on the
// UI thread.
using Android.Content;
using Android.Host;
using Android.Views;

namespace Android.Gms.Ads
{
    public static class MobileAds
    {
        public static void Initialize(Context context, string applicationCode) { }
    }

    public class AdSize
    {
        public static AdSize SmartBanner { get; } = new AdSize();
    }

    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build() => new AdRequest();
        }
    }

    public class AdListener : Java.Lang.Object
    {
        public virtual void OnAdLoaded() { }
    }

    public class AdView : View
    {
        public AdView(Context context) { }
        public AdSize AdSize { get; set; }
        public string AdUnitId { get; set; }
        public void LoadAd(AdRequest request) => Device.Current.Out.WriteLine("ad: banner " + AdUnitId);
    }

    public class InterstitialAd : Java.Lang.Object
    {
        public InterstitialAd(Context context) { }
        public string AdUnitId { get; set; }
        public AdListener AdListener { get; set; }
        public void LoadAd(AdRequest request) => Device.Current.Post(() => AdListener?.OnAdLoaded());
        public void Show() => Device.Current.Out.WriteLine("ad: interstitial " + AdUnitId);
    }
}
