/*
 * Shows one song, taken from the code and title extras, with two actions. A tap on dw_container
 * loads the bundled p.html into a WebView, with its placeholder pointed at the server's stream
 * URL. A tap on pl_container raises the stored download count and runs Download on a worker
 * thread. Download saves the reply into the public Downloads folder, reports progress to the bar
 * through RunOnUiThread and asks the media scanner to index the file. It then turns dw_container
 * into a button that opens the saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Gms.Ads;
using Android.OS;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.Util;
using Java.Util.Concurrent;
using Square.OkHttp;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace Mp3_Fusion
{
    [Activity(Theme = "@style/AppTheme.NoActionBar", MainLauncher = false, NoHistory = true)]
    public class Play : AppCompatActivity
    {
        /// <summary>
        /// The nested listeners reach code, title and the views through this reference.
        /// </summary>
        private Play activity;
        private string code;
        private string title;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            activity = this;
            SetContentView(Resource.Layout.play);

            // Both extras are put by MainActivity's PlayListener.
            code = Intent.GetStringExtra("code");
            title = Intent.GetStringExtra("title");

            Toolbar toolbar = FindViewById<Toolbar>(Resource.Id.close_toolbar);
            toolbar.SetNavigationIcon(Resource.Drawable.arrow_back);
            toolbar.SetNavigationOnClickListener(new CloseListener(activity));
            
            TextView dw = FindViewById<TextView>(Resource.Id.text_dw);
            dw.Text = "Download";

            RelativeLayout dwc = FindViewById<RelativeLayout>(Resource.Id.dw_container);
            RelativeLayout plwc = FindViewById<RelativeLayout>(Resource.Id.pl_container);

            // The listener names cross over: dw_container gets the player and pl_container gets
            // the download.
            dwc.SetOnClickListener(new PListener(activity));
            plwc.SetOnClickListener(new DListener(activity));
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The WebView is destroyed together with the activity, so the page and any playing
            // stream are released.
            WebView pl = FindViewById<WebView>(Resource.Id.webview);
            pl.Destroy();
        }

        public class PListener : Java.Lang.Object, View.IOnClickListener
        {
            private Play activity;
            public PListener(Play activity)
            {
                this.activity = activity;
            }
            public void OnClick(View v)
            {
                // Removing the listener stops a second tap from reloading the player.
                RelativeLayout dwc = activity.FindViewById<RelativeLayout>(Resource.Id.dw_container);
                dwc.SetOnClickListener(null);
                View velo = activity.FindViewById<View>(Resource.Id.velo);
                velo.Visibility = ViewStates.Invisible;
                WebView pl = activity.FindViewById<WebView>(Resource.Id.webview);
                pl.SetWebChromeClient(new WebChromeClient());
                pl.Visibility = ViewStates.Visible;
                // Script and DOM storage are turned on for the bundled page's own code.
                pl.Settings.JavaScriptEnabled = true;
                pl.Settings.DomStorageEnabled = true;
                string html;
                using (var streamReader = new StreamReader(activity.Assets.Open("p.html")))
                {
                    html = streamReader.ReadToEnd();
                }
                // Every MSC_SRC in the page becomes the stream URL. The session value goes in the
                // query string, because the WebView fetches this URL itself, without the header
                // that Search adds.
                html = html.Replace("MSC_SRC", MainActivity.SERVER + "/stream?source=0&code=" + activity.code + "&authorization=" + Session.Create());
                pl.LoadData(html, "text/html", "UTF-8");
            }
        }

        
        public class DListener : Java.Lang.Object, View.IOnClickListener
        {
            private Play activity;

            public DListener(Play activity)
            {
                this.activity = activity;
            }

            /// <summary>
            /// The dw count raised here is what MainActivity's PlayListener checks before it offers
            /// the rating dialog.
            /// </summary>
            public void OnClick(View v)
            {
                ISharedPreferences sp = activity.GetSharedPreferences("mpf", FileCreationMode.Private);
                int dw = sp.GetInt("dw", 0);
                ISharedPreferencesEditor editor = sp.Edit();
                editor.PutInt("dw", dw + 1);
                editor.Commit();
                
                View dwt = activity.FindViewById<View>(Resource.Id.text_dw);
                // The label gives way to the progress bar, and the listener is removed so one
                // screen starts one download.
                dwt.Visibility = ViewStates.Gone;
                RelativeLayout plwc = activity.FindViewById<RelativeLayout>(Resource.Id.pl_container);
                plwc.SetOnClickListener(null);
                ProgressBar prog = activity.FindViewById<ProgressBar>(Resource.Id.prog);
                prog.Visibility = ViewStates.Visible;

                // OkHttp's Execute blocks, so the network work must stay off the UI thread. Every
                // view change below is posted back with RunOnUiThread.
                // A failed download hides the bar and says so, instead of ending the app.
                System.Threading.Thread thread = new System.Threading.Thread(() => {
                    try
                    {
                        Download();
                    }
                    catch (Exception)
                    {
                        activity.RunOnUiThread(()=>{
                            activity.FindViewById<ProgressBar>(Resource.Id.prog).Visibility = ViewStates.Gone;
                            Toast.MakeText(activity.ApplicationContext, "Download failed", ToastLength.Short).Show();
                        });
                    }
                });
                thread.Start();
            }

            /// <summary>
            /// Runs on the worker thread, and any exception ends it early and is shown as a toast
            /// by OnClick's catch. It blocks on the request, then copies the body to disk in
            /// chunks.
            /// </summary>
            public void Download()
            {
                activity.RunOnUiThread(()=>{
                    Toast.MakeText(activity.ApplicationContext, "Converting...", ToastLength.Short).Show();
                });
                OkHttpClient client = new OkHttpClient();
                client.SetConnectTimeout(10, TimeUnit.Seconds);
                // Reads may stall up to 120 seconds, against 10 for Search, which covers the wait
                // announced by the Converting toast before bytes arrive.
                client.SetReadTimeout(120, TimeUnit.Seconds);
                List<Protocol> protocols = new List<Protocol>();
                protocols.Add(Square.OkHttp.Protocol.Http11);
                client.SetProtocols(protocols);

                Request.Builder builder = new Request.Builder();
                // The session value is sent both in the query and as a header, from two separate
                // Session.Create calls.
                builder.Url(MainActivity.SERVER + "/download?source=0&code=" + activity.code + "&authorization=" + Session.Create());
                builder.AddHeader("Authorization", Session.Create());

                Request request = builder.Build();
                Response response = client.NewCall(request).Execute();
                // An error status fails the download, so its body is not saved as the song.
                if (!response.IsSuccessful)
                {
                    throw new Java.IO.IOException("Download failed with " + response.Code());
                }
                long totalBytes = response.Body().ContentLength();
                Stream inputStream = response.Body().ByteStream();
                // The file is named after the title with every slash removed, so "Live/Loud" is
                // saved as "LiveLoud.mp3". FileOutputStream truncates and overwrites an existing
                // file of that name.
                string path = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath + "/" + activity.title.Replace("/", "") + ".mp3";

                Java.IO.File file = new Java.IO.File(path);
                // A failure to create the file is only printed; FileOutputStream below opens or
                // creates the file itself and throws if it cannot, which ends the download.
                if (!file.Exists()) {
                    try {
                        file.CreateNewFile();
                    } catch (Java.IO.IOException exception) {
                        exception.PrintStackTrace();
                    };
                }

                Java.IO.OutputStream outputStream = new Java.IO.FileOutputStream(file);

                activity.RunOnUiThread(()=>{
                    Toast.MakeText(activity.ApplicationContext, "Downloading...", ToastLength.Short).Show();
                    ProgressBar prog = activity.FindViewById<ProgressBar>(Resource.Id.prog);
                    // The bar switches from indeterminate to determinate only once the response is
                    // open and bytes are about to arrive, and only when the length (-1 if unknown)
                    // is known.
                    prog.Indeterminate = totalBytes < 0;
                    prog.Progress = 0;
                });

                // Each read takes up to 819200 bytes. Read returns 0 at the end of the body, which
                // ends the loop.
                byte[] buffer = new byte[819200];
                int bytesCount;
                int totalBytesRead = 0;
                while ((bytesCount = inputStream.Read(buffer)) > 0)
                {
                    outputStream.Write(buffer, 0, bytesCount);
                    totalBytesRead += bytesCount;

                    // Every chunk posts a bar update: for example, 1638400 of 8192000 bytes gives
                    // (int)(0.2 × 100) = 20. The lambda captures totalBytesRead itself, so a
                    // queued update shows the count at the time it runs.
                    activity.RunOnUiThread(()=>{
                        ProgressBar prog = activity.FindViewById<ProgressBar>(Resource.Id.prog);
                        prog.Progress = (int) (((float) totalBytesRead / totalBytes) * 100);
                    });
                }

                // Asks the media scanner to index the new file so that media apps list it.
                Intent mediaScanIntent = new Intent("android.intent.action.MEDIA_SCANNER_SCAN_FILE");
                mediaScanIntent.SetData(Android.Net.Uri.FromFile(file));
                activity.SendBroadcast(mediaScanIntent);

                // The interstitial is created on the UI thread and shows itself once it has
                // loaded.
                activity.RunOnUiThread(()=>{
                    InterstitialAd ad = new InterstitialAd(activity);
                    ad.AdUnitId = "ca-app-pub-0000000000000000/0000000000";
                    ad.AdListener = new AdListener(ad);
                    ad.LoadAd(new AdRequest.Builder().Build());
                });

                activity.RunOnUiThread (() => {
                    ProgressBar prog = activity.FindViewById<ProgressBar>(Resource.Id.prog);
                    prog.Visibility = ViewStates.Gone;
                    LinearLayout opw = activity.FindViewById<LinearLayout>(Resource.Id.open_wrapper);
                    opw.Visibility = ViewStates.Visible;
                    RelativeLayout dwc = activity.FindViewById<RelativeLayout>(Resource.Id.dw_container);
                    // dw_container now opens the saved file and replaces whatever listener it had
                    // before.
                    dwc.SetOnClickListener(new OpenListener(activity, file));
                });

                outputStream.Close();
                inputStream.Close();
                response.Body().Close();
            }
            /// <summary>
            /// Shows the interstitial as soon as it has loaded.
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
            /// <summary>
            /// Opens the saved mp3 in another app through a content URI.
            /// </summary>
            public class OpenListener : Java.Lang.Object, View.IOnClickListener
            {
                private Android.App.Activity activity;
                private Java.IO.File file;

                public OpenListener(Android.App.Activity activity, Java.IO.File file)
                {
                    this.activity = activity;
                    this.file = file;
                }

                public void OnClick(View v)
                {
                    string mimeType = Android.Webkit.MimeTypeMap.Singleton.GetMimeTypeFromExtension("mp3");

                    Intent intent = new Intent();
                    intent.SetAction(Android.Content.Intent.ActionView);
                    // The authority is the package name plus .LocalFileProvider and must match a
                    // FileProvider the app declares, or GetUriForFile throws. The flag below
                    // grants the receiving app read access.
                    intent.SetDataAndType(FileProvider.GetUriForFile(activity.ApplicationContext, activity.ApplicationContext.PackageName
                                                                        + ".LocalFileProvider", file), mimeType);
                    intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    activity.StartActivityForResult(intent, 10);
                }
            }
        }
        /// <summary>
        /// The toolbar's back arrow finishes Play and returns to the search screen.
        /// </summary>
        public class CloseListener : Java.Lang.Object, View.IOnClickListener
        {
            private Android.App.Activity activity;
            public CloseListener(Android.App.Activity activity)
            {
                this.activity = activity;
            }
            public void OnClick(View v)
            {
                activity.Finish();
            }
        }
        
    }
}
