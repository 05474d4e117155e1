/*
 * Launcher screen that loads the remote config before the main screen can start. A worker thread
 * waits a second, fetches and parses the config JSON, stores it and a randomly chosen server base
 * URL in MainActivity's static fields, and then starts MainActivity. The MPF_CONFIG_URL and
 * MPF_SERVER environment variables can override the config address and the server. NoHistory keeps
 * this screen out of the back stack.
 */
using System.Threading;
using Android.App;
using Android.Content;
using Android.Support.V7.App;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Newtonsoft.Json;
using Square.OkHttp;
using Java.Util;
using Java.Util.Concurrent;

namespace Mp3_Fusion
{
    [Activity(Theme = "@style/AppTheme.NoActionBar", MainLauncher = true, NoHistory = true)]
        public class Preloading : AppCompatActivity
    {
        Activity activity;

        /// <summary>
        /// Candidate base URLs; one is picked at random on each launch, so different launches may
        /// use different servers.
        /// </summary>
        private string[] servers = { "https://s00.mediaserver.example", "https://s01.mediaserver.example", "https://s02.mediaserver.example", 
            "https://s03.mediaserver.example", "https://s04.mediaserver.example", "https://s05.mediaserver.example", "https://s06.mediaserver.example",
            "https://s07.mediaserver.example", "https://s08.mediaserver.example", "https://s09.mediaserver.example", "https://s10.mediaserver.example",
            "https://s11.mediaserver.example", "https://s12.mediaserver.example", "https://s13.mediaserver.example", "https://s14.mediaserver.example",
            "https://s15.mediaserver.example", "https://s16.mediaserver.example", "https://s17.mediaserver.example", "https://s18.mediaserver.example", 
            "https://s19.mediaserver.example", "https://s20.mediaserver.example"
        };

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            activity = this;
            SetContentView(Resource.Layout.preloading);
            GetData();
        }

        private void GetData()
        {
            // Without the config the app cannot go on, so a failed request closes it with a
            // message, instead of ending it with an error.
            Thread thread = new Thread(() => {
                try
                {
                    Request();
                }
                catch (System.Exception)
                {
                    RunOnUiThread(() => {
                        Finish();
                        Toast.MakeText(this, "Connection failed", ToastLength.Long).Show();
                    });
                }
            });
            thread.Start();
        }

        protected void Request()
        {
            // This runs on the worker thread, so the one-second pause holds the loading screen
            // without blocking the UI.
            Thread.Sleep(1000);
            OkHttpClient client = new OkHttpClient();
            client.SetConnectTimeout(10, TimeUnit.Seconds);
            client.SetReadTimeout(10, TimeUnit.Seconds);

            Request.Builder builder = new Request.Builder();
            builder.Url(System.Environment.GetEnvironmentVariable("MPF_CONFIG_URL") ?? "https://raw.githubusercontent.com/exampleuser/examplerepo/master/c");
            Request request = builder.Build();   

            Response response = client.NewCall(request).Execute();
            // A non-success status becomes an exception, so GetData's catch closes the screen with
            // a message.
            if (!response.IsSuccessful)
            {
                throw new Java.IO.IOException("Config request failed with " + response.Code());
            }
            string body = response.Body().String();

            Config config = JsonConvert.DeserializeObject<Config>(body);
            // Stored before MainActivity starts, because its OnCreate reads config at once.
            MainActivity.config = config;

            var random = new System.Random();
            // Next returns 0 through servers.Length - 1, so each entry in servers can be chosen.
            int index = random.Next(servers.Length);
            // MPF_SERVER, when set, takes the place of the random pick.
            MainActivity.SERVER = System.Environment.GetEnvironmentVariable("MPF_SERVER") ?? servers[index];

            // MainActivity is started last, so config and SERVER are both in place before it runs.
            StartActivity(typeof(MainActivity));
        }
    }
}
