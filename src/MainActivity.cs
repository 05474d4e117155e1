/*
 * Runs the search screen: a submitted query goes to a worker thread, which calls the server's
 * search endpoint, turns the JSON reply into Song objects and hands them to a list adapter on the
 * UI thread. Tapping a row opens Play with the song's code and title, unless a stored download
 * count and rating flag call for a rating dialog first. Static fields on MainActivity hold the
 * state shared with its nested listeners: the config and server that Preloading sets before this
 * activity starts, the running activity, and a search counter that paces interstitial ads. When
 * the config asks for it, an update screen is shown instead.
 */
using Android.App;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Runtime;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Gms.Ads;
using System;
using Android.Content.PM;
using static Android.Widget.AdapterView;
using System.Threading;
using Square.OkHttp;
using Java.Util;
using Java.Util.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.WebSockets;
using Toolbar = Android.Support.V7.Widget.Toolbar;
using SearchView = Android.Support.V7.Widget.SearchView;
using AlertDialog = Android.Support.V7.App.AlertDialog;

/// <summary>
/// Holds one search result; code is the value later sent to the stream and download endpoints.
/// </summary>
class Song
{
    private string title;
    private string time;
    private string code;

    /// <summary>
    /// Newtonsoft fills each Song through this constructor and matches its parameter names to the
    /// reply's JSON keys, because there is no parameterless constructor and the fields are private.
    /// </summary>
    public Song(string title, string time, string code)
    {
        this.title = title;
        this.time = time;
        this.code = code;
    }
    public string GetTitle()
    {
        return title;
    }

    public string GetTime()
    {
        return time;
    }

    public string GetCode()
    {
        return code;
    }
}

namespace Mp3_Fusion
{
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme.NoActionBar", MainLauncher = false)]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Preloading assigns this before it starts MainActivity, and OnCreate reads it at once, so
        /// it must be set before this activity starts.
        /// </summary>
        public static Config config;
        /// <summary>
        /// Set in OnCreate and used by the nested listeners, which hold no activity reference of
        /// their own; it points at the most recently created instance.
        /// </summary>
        public static Activity activity;
        /// <summary>
        /// Base URL chosen in Preloading; the search, stream and download paths are appended to it.
        /// </summary>
        public static string SERVER;
        /// <summary>
        /// Counts only the submits that pass the config.ac check. An interstitial loads when the
        /// count is a multiple of three before the increment, so on the 1st, 4th, 7th such search
        /// and so on.
        /// </summary>
        public static int SEARCHES;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            activity = this;
            // When the config's de flag is set, only the update screen is shown and the rest of
            // setup is skipped; its button opens config.rd.
            if (config.de) {
                SetContentView(Resource.Layout.update);
                Button btn = FindViewById<Button>(Resource.Id.Updatebutton);
                btn.SetOnClickListener(new UpdateListener());
                return;
            }
            SetContentView(Resource.Layout.activity_main);

            // Asks for storage write access up front, which Play's download needs to write into
            // the public Downloads folder; the answer arrives in OnRequestPermissionsResult.
            if (CheckSelfPermission(Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted)
            {
                RequestPermissions(new string[] {
                Android.Manifest.Permission.WriteExternalStorage
            }, 0);
            }
            // Starts the ads SDK before the banner below requests its ad.
            global::Android.Gms.Ads.MobileAds.Initialize(this, "ca-app-pub-0000000000000000~0000000000");

            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            toolbar.SetTitle(Resource.String.app_name);
            toolbar.SetSubtitle(Resource.String.descr);
            toolbar.InflateMenu(Resource.Menu.toolbar_menu);

            toolbar.MenuItemClick += (sender, e) => {};

            // The search box is the action view of a toolbar menu item, so its listener can only
            // be attached after the menu is inflated.
            var searchItem = toolbar.Menu.FindItem(Resource.Id.searchview);
            var searchView = searchItem.ActionView.JavaCast<Android.Support.V7.Widget.SearchView>();
            searchView.SetOnQueryTextListener(new SearchListener());
            // The banner is built in code and pinned to the bottom of layout_root; its
            // RelativeLayout parameters only take effect if that root is a RelativeLayout.
            var bannerView = new AdView(this.ApplicationContext);
            bannerView.AdSize = AdSize.SmartBanner;
            bannerView.AdUnitId = "ca-app-pub-0000000000000000/0000000000";

            bannerView.LoadAd(new AdRequest.Builder().Build());
            var uiContainer = FindViewById<ViewGroup>(Resource.Id.layout_root);
            var uiParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.WrapContent, RelativeLayout.LayoutParams.WrapContent);
            uiParams.AddRule(LayoutRules.AlignParentBottom);
            uiContainer.AddView(bannerView, uiParams);
        }

        /// <summary>
        /// Submitting a query starts a search, while text changes are consumed without any action.
        /// </summary>
        private class SearchListener : Java.Lang.Object, SearchView.IOnQueryTextListener
        {
            /// <summary>
            /// Set on submit and read later by Search on the worker thread.
            /// </summary>
            private string query;
            
            public bool OnQueryTextChange(string newText)
            {
                return true;
            }

            /// <summary>
            /// Runs on the worker thread started by OnQueryTextSubmit, where Execute blocks until a
            /// reply arrives or the 10-second timeout runs out. That thread catches any exception
            /// from here, including the IOException thrown for a non-success status, and turns it
            /// into a toast.
            /// </summary>
            private void Search()
            {
                OkHttpClient client = new OkHttpClient();
                client.SetConnectTimeout(10, TimeUnit.Seconds);
                client.SetReadTimeout(10, TimeUnit.Seconds);

                Request.Builder builder = new Request.Builder();
                // The query is percent-encoded so spaces and symbols survive, for example "a b&c"
                // becomes "a%20b%26c"; a null query is sent as an empty one.
                builder.Url(SERVER + "/search?source=0" + "&query=" + System.Uri.EscapeDataString(query ?? ""));
                builder.AddHeader("Authorization", Session.Create());
                
                Request request = builder.Build();   

                Response response = client.NewCall(request).Execute();
                if (!response.IsSuccessful)
                {
                    throw new Java.IO.IOException("Search failed with " + response.Code());
                }
                string body = response.Body().String();

                // The body must be a JSON array of objects with title, time and code keys.
                List<Song> searchList = JsonConvert.DeserializeObject<List<Song>>(body);
                // Views may only change on the UI thread, so the results are swapped in there: the
                // spinner is hidden and the list is shown with a new adapter.
                activity.RunOnUiThread(()=>{
                    ProgressBar prog = activity.FindViewById<ProgressBar>(Resource.Id.search_progress);
                    prog.Visibility = ViewStates.Invisible;
                    ListView srv = activity.FindViewById<ListView>(Resource.Id.search_results);
                    srv.Visibility = ViewStates.Visible;
                    srv.Adapter = new SearchListAdapter(searchList);
                });
            }

            /// <summary>
            /// Hides the hint and old results, shows the spinner, then runs the blocking search on
            /// its own thread so the UI keeps responding. When config.ac is false, it only clears
            /// focus and stops. Returning false leaves the SearchView's default submit handling in
            /// place.
            /// </summary>
            public bool OnQueryTextSubmit(string query)
            {
                this.query = query;
                Toolbar toolbar = activity.FindViewById<Toolbar>(Resource.Id.toolbar);
                SearchView searchView = toolbar.FindViewById<SearchView>(Resource.Id.searchview);
                searchView.ClearFocus();
                if (!config.ac)
                {
                    return false;
                }

                TextView hint = activity.FindViewById<TextView>(Resource.Id.search_hint);
                hint.Visibility = ViewStates.Invisible;
                ListView srv = activity.FindViewById<ListView>(Resource.Id.search_results);
                srv.Visibility = ViewStates.Invisible;
                ProgressBar prog = activity.FindViewById<ProgressBar>(Resource.Id.search_progress);
                prog.Visibility = ViewStates.Visible;

                // A failed search hides the progress and says so, instead of ending the app.
                Thread thread = new Thread(() => {
                    try
                    {
                        Search();
                    }
                    catch (Exception)
                    {
                        activity.RunOnUiThread(()=>{
                            activity.FindViewById<ProgressBar>(Resource.Id.search_progress).Visibility = ViewStates.Invisible;
                            Toast.MakeText(activity, "Search failed", ToastLength.Short).Show();
                        });
                    }
                });
                thread.Start();

                // The ad loads while the search runs, and AdListener shows it once it has loaded.
                if (SEARCHES % 3 == 0)
                {
                    InterstitialAd ad = new InterstitialAd(activity);
                    ad.AdUnitId = "ca-app-pub-0000000000000000/0000000000";
                    ad.AdListener = new AdListener(ad);
                    ad.LoadAd(new AdRequest.Builder().Build());
                }
                SEARCHES++;
                return false;
            }

            /// <summary>
            /// Binds Song results to rows of search_sub_layout.
            /// </summary>
            public class SearchListAdapter : BaseAdapter<Song>
            {
                private List<Song> songs;
                /// <summary>
                /// The adapter keeps the list it is given; Count and the indexer read it directly.
                /// </summary>
                public SearchListAdapter(List<Song> songs)
                {
                    this.songs = songs;
                }
                public override Song this[int position] {
                    get { return songs[position]; }
                }
                public override int Count {
                    get { return songs.Count; }
                }
                /// <summary>
                /// Positions double as ids, since songs have no stable id of their own.
                /// </summary>
                public override long GetItemId(int position) {
                    return position;
                }

                /// <summary>
                /// Reuses convertView when the list offers one. A ViewHolder in the view's Tag
                /// keeps both TextViews, so FindViewById runs only when a row is first inflated.
                /// </summary>
                public override View GetView(int position, View convertView, ViewGroup parent) {
                    var view = convertView;
                    ViewHolder holder;
                    if (view == null)
                    {
                        view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.search_sub_layout, parent, false);

                        var txt = view.FindViewById<TextView>(Resource.Id.song_name);
                        var time = view.FindViewById<TextView>(Resource.Id.tiempo);

                        view.Tag = new ViewHolder()
                        {
                            Title = txt,
                            Time = time
                        };
                    }
                    holder = (ViewHolder) view.Tag;

                    holder.Title.SetTextColor(Android.Content.Res.ColorStateList.ValueOf(Android.Graphics.Color.Black));
                    holder.Title.Text = songs[position].GetTitle();
                    // The time is wrapped in parentheses, so "3:45" shows as " (3:45)".
                    holder.Time.Text = " (" + songs[position].GetTime() + ")";

                    // A new listener is set on every bind, because a recycled row may now show a
                    // different song.
                    view.SetOnClickListener(new PlayListener(songs[position].GetCode(), songs[position].GetTitle()));
                    
                    return view;
                }

                /// <summary>
                /// Click handler for one row, holding that song's code and title.
                /// </summary>
                private class PlayListener : Java.Lang.Object, View.IOnClickListener 
                {
                    private string code;
                    private string title;
                    public PlayListener(string code, string title) {
                        this.code = code;
                        this.title = title;
                    }
                    /// <summary>
                    /// Reads the mpf preferences that Play's download button and the rating
                    /// listeners write. A tap shows the rating dialog instead of opening the song
                    /// only when exactly two downloads have been counted and no rating is stored.
                    /// From the third download on, the dialog is not offered again.
                    /// </summary>
                    public void OnClick(View v) {
                        ISharedPreferences sp = MainActivity.activity.GetSharedPreferences("mpf", FileCreationMode.Private);
                        int dw = sp.GetInt("dw", 0);
                        bool rtd = sp.GetBoolean("rtd", false);

                        if (dw == 2 && !rtd)
                        {
                            AlertDialog.Builder builder = new AlertDialog.Builder(MainActivity.activity);
                            builder.SetTitle("Please rate our app :D");
                            Android.Views.View view = MainActivity.activity.LayoutInflater.Inflate(Resource.Layout.rate_us_dialog, null);
                            builder.SetView(view);

                            AlertDialog dialog = builder.Create();
                            dialog.Show();

                            // Stars one to three only thank the user and record the rating; stars
                            // four and five also open the store page.
                            view.FindViewById<RelativeLayout>(Resource.Id.star1).SetOnClickListener(new ThankYouListener(MainActivity.activity, dialog));
                            view.FindViewById<RelativeLayout>(Resource.Id.star2).SetOnClickListener(new ThankYouListener(MainActivity.activity, dialog));
                            view.FindViewById<RelativeLayout>(Resource.Id.star3).SetOnClickListener(new ThankYouListener(MainActivity.activity, dialog));
                            view.FindViewById<RelativeLayout>(Resource.Id.star4).SetOnClickListener(new RateListener(MainActivity.activity, dialog));
                            view.FindViewById<RelativeLayout>(Resource.Id.star5).SetOnClickListener(new RateListener(MainActivity.activity, dialog));
                        } else {
                            Intent p = new Intent(MainActivity.activity.ApplicationContext, typeof(Play));
                            p.PutExtra("code", code);
                            p.PutExtra("title", title);
                            MainActivity.activity.StartActivity(p);
                        }
                }
            }

            }

            /// <summary>
            /// Records that a rating was given, so the dialog is not offered again, then closes the
            /// dialog.
            /// </summary>
            public class ThankYouListener : Java.Lang.Object, View.IOnClickListener
            {
                private Android.App.Activity activity;
                private AlertDialog dialog;

                public ThankYouListener(Android.App.Activity activity, AlertDialog dialog)
                {
                    this.activity = activity;
                    this.dialog = dialog;
                }

                public void OnClick(View v)
                {
                    // OnClick already runs on the UI thread, so RunOnUiThread executes this block
                    // at once.
                    activity.RunOnUiThread(()=>{
                        Toast.MakeText(activity, "Thank you for the rating!", ToastLength.Short).Show();
                        ISharedPreferences sp = activity.GetSharedPreferences("mpf", FileCreationMode.Private);
                        ISharedPreferencesEditor editor = sp.Edit();
                        editor.PutBoolean("rtd", true);
                        // Commit writes synchronously, so the flag is stored before the dialog
                        // closes.
                        editor.Commit();
                        dialog.Dismiss();
                    });
                }
            }

            /// <summary>
            /// Opens this app's store listing by its package name, then records the rating and
            /// closes the dialog as ThankYouListener does.
            /// </summary>
            public class RateListener : Java.Lang.Object, View.IOnClickListener
            {
                private Android.App.Activity activity;
                private AlertDialog dialog;

                public RateListener(Android.App.Activity activity, AlertDialog dialog)
                {
                    this.activity = activity;
                    this.dialog = dialog;
                }

                public void OnClick(View v)
                {
                    activity.RunOnUiThread(()=>{
                        Intent intentReview = new Intent(Intent.ActionView);
                        intentReview.SetData(Android.Net.Uri.Parse("https://play.google.com/store/apps/details?id=" 
                            + activity.ApplicationContext.PackageName));
                        activity.StartActivity(intentReview);
                        ISharedPreferences sp = activity.GetSharedPreferences("mpf", FileCreationMode.Private);
                        ISharedPreferencesEditor editor = sp.Edit();
                        editor.PutBoolean("rtd", true);
                        editor.Commit();
                        dialog.Dismiss(); 
                    });
                }
            }
        }

        /// <summary>
        /// The update screen's button opens the config's rd value as a VIEW intent, so rd must
        /// parse as a URI that an installed app can open.
        /// </summary>
        private class UpdateListener : Java.Lang.Object, View.IOnClickListener
        {
            public void OnClick(View v)
            {   
                string url = MainActivity.config.rd;
                Intent i = new Intent(Intent.ActionView);
                i.SetData(global::Android.Net.Uri.Parse(url));
                MainActivity.activity.StartActivity(i);
            }
        }

        /// <summary>
        /// Shows the interstitial as soon as it has loaded; if loading fails, nothing is shown.
        /// </summary>
        private class AdListener : global::Android.Gms.Ads.AdListener {
            InterstitialAd ad;
            public AdListener (InterstitialAd ad) {
                this.ad = ad;
            }
            public override void OnAdLoaded () {
                ad.Show();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
            // Forwarded first, so Xamarin.Essentials can complete any permission request it made
            // itself.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // A denial triggers an immediate new request. This repeats until the permission is
            // granted, and base handling is skipped in that case. After "don't ask again" the
            // system would deny each request at once, so no new request is made.
            if (grantResults.Length > 0 && grantResults[0] != Permission.Granted
                && ShouldShowRequestPermissionRationale(Android.Manifest.Permission.WriteExternalStorage))
            {
                RequestPermissions(new string[] {
                Android.Manifest.Permission.WriteExternalStorage
            }, 0);
                return;
            }

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}

/// <summary>
/// Derives from Java.Lang.Object because View.Tag only holds Java objects.
/// </summary>
public class ViewHolder : Java.Lang.Object {
    public TextView Title { get; set; }
    public TextView Time { get; set; }
}
