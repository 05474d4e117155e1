/*
 * Drives the app end to end through a Phone, which copies the sample data, starts a local media
 * server over it and launches the app on a new device. Each test sends text commands such as
 * "wait", "tap", "search" and "allow", then checks the returned screen dump, the device log and
 * the server's request queue. Most tests first reach a state with Search or Open, and Phone's
 * config JSON or a path like "/gone" selects a failure case. MediaServer.Requests is one static
 * queue for every Phone, and Phone sets process-wide environment variables, so the tests run one
 * at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Widget;
using Xunit;

namespace Mp3_Fusion.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Regex.Escape makes the text match literally, so this counts non-overlapping plain
        /// occurrences, for example each "ad: interstitial" line in the log.
        /// </summary>
        static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

        [Fact]
        public void Launch_ShowsPreloadingForASecond_ThenTheMainScreen()
        {
            var phone = new Phone();
            var watch = Stopwatch.StartNew();
            Assert.StartsWith("== Preloading", phone.Do("screen"));
            string main = phone.Do("wait toolbar");
            // The clock starts before the first dump, so the main screen arriving after at least
            // 950 ms shows the preloading screen stayed up for about a second.
            Assert.True(watch.ElapsedMilliseconds >= 950);
            Assert.Contains("Toolbar toolbar \"Mp3 Fusion\" \"Search, listen and download music\"", main);
            Assert.Contains("SearchView searchview", main);
            Assert.Contains("TextView search_hint \"Search for a song above\"", main);
            Assert.Contains("ad: banner", phone.Log.ToString());

            // Only "/c" serves the config, so "/gone" makes the server answer 401 or 404, and the
            // app must still reach the home screen after its toast.
            var failed = new Phone(configPath: "/gone");
            Assert.True(failed.Printed("toast: Connection failed"));
            Assert.StartsWith("== home screen", failed.Do("screen"));
        }

        [Fact]
        public void UpdateScreen_OnlyShowsTheButton_ThatOpensTheConfigUrl()
        {
            // With "de" true, the app shows only the update button and no toolbar, and tapping
            // that button opens the "rd" address.
            var phone = new Phone("{\"ac\": true, \"de\": true, \"rd\": \"https://example.org/v2\"}");
            string screen = phone.Do("wait Updatebutton");
            Assert.Contains("Button Updatebutton \"Update\"", screen);
            Assert.DoesNotContain("toolbar", screen);
            phone.Do("tap Updatebutton");
            Assert.Contains("intent: android.intent.action.VIEW data=https://example.org/v2", phone.Log.ToString());
        }

        [Fact]
        public void StoragePermission_IsAskedAgainAfterADenial_UntilAllowed()
        {
            var phone = new Phone();
            Assert.Contains("permission prompt: android.permission.WRITE_EXTERNAL_STORAGE", phone.Do("wait toolbar"));
            Assert.Contains("permission prompt", phone.Do("deny"));
            Assert.DoesNotContain("permission prompt", phone.Do("allow"));

            // The restart keeps the same data folder. The prompt appears again here, and a
            // permanent denial stops any further prompt.
            phone.Start();
            phone.Do("wait toolbar");
            Assert.DoesNotContain("permission prompt", phone.Do("deny forever"));
            Assert.DoesNotContain("refused at once", phone.Log.ToString());
        }

        [Fact]
        public void Search_ShowsProgressThenTitleAndTimeRows_WithTheQueryEscaped()
        {
            var phone = new Phone();
            phone.Do("wait toolbar");
            string submitted = phone.Do("search love");
            // Submitting a search replaces the hint with the spinner before any rows arrive.
            Assert.Contains("ProgressBar search_progress", submitted);
            Assert.DoesNotContain("search_hint", submitted);
            string rows = phone.Do("wait song_name");
            Assert.Contains("row 0: LinearLayout", rows);
            Assert.Contains("TextView song_name \"Love Me Do\"", rows);
            // The server's time field is shown in parentheses after a leading space.
            Assert.Contains("TextView tiempo \" (0:01)\"", rows);
            Assert.Contains("row 1: LinearLayout", rows);
            Assert.Contains("TextView song_name \"Love/Hate\"", rows);
            Assert.DoesNotContain("row 2", rows);
            // The app must percent-encode the query: the space becomes %20 and "&" becomes %26. An
            // unescaped "&" would split the query string, and the server would search only for
            // "Rock ".
            Assert.Contains("song_name \"Rock & Roll\"", phone.Search("Rock & Roll"));
            Assert.Contains(MediaServer.Requests, r => r.EndsWith("query=Rock%20%26%20Roll"));

            // Every media request goes under "/gone", which the server never routes, so the search
            // fails and the spinner must be removed.
            var failed = new Phone(serverPath: "/gone");
            failed.Do("wait toolbar");
            failed.Do("search love");
            Assert.True(failed.Printed("toast: Search failed"));
            Assert.DoesNotContain("search_progress", failed.Do("screen"));
        }

        [Fact]
        public void Search_WithSearchesOff_ShowsNoProgressAndSendsNothing()
        {
            var phone = new Phone("{\"ac\": false, \"de\": false, \"rd\": \"https://example.org/v2\"}");
            phone.Do("wait toolbar");
            string screen = phone.Do("search love");
            // Waits 500 ms so that a request sent late would still be in Requests, which the Phone
            // constructor cleared, before the check.
            Thread.Sleep(500);
            Assert.Contains("search_hint", screen);
            Assert.DoesNotContain("search_progress", screen);
            Assert.DoesNotContain(MediaServer.Requests, r => r.Contains("/search"));
        }

        [Fact]
        public void Interstitial_ShowsOnTheFirstFourthAndSeventhSearch()
        {
            var phone = new Phone();
            // The query is lazy: each search runs only while ToArray enumerates, in order from 1
            // to 7. Enumerating it a second time would search seven more times. The expected
            // result is search 1, then every third search after it.
            var shown = Enumerable.Range(1, 7).Where(i =>
            {
                int before = Count(phone.Log.ToString(), "ad: interstitial");
                phone.Search("love");
                return Count(phone.Log.ToString(), "ad: interstitial") > before;
            });
            Assert.Equal(new[] { 1, 4, 7 }, shown.ToArray());
        }

        [Fact]
        public void TappingAResult_OpensPlayForThatSong()
        {
            var phone = new Phone();
            Assert.StartsWith("== Play", phone.Open(1));
            Assert.Equal("s2", phone.Device.Top.Intent.GetStringExtra("code"));
            Assert.Equal("Love/Hate", phone.Device.Top.Intent.GetStringExtra("title"));
        }

        [Fact]
        public void RatingPrompt_AfterTwoDownloads_LowStarsThank_HighStarsOpenTheStore_ForGood()
        {
            var phone = new Phone();
            // At exactly 2 downloads, with "rtd" unset, a tap shows the rating dialog instead of
            // Play. Later, "dw" 3 opens Play directly, and "rtd" set to true keeps the dialog away
            // even after a restart.
            phone.Prefs.Edit().PutInt("dw", 2).Commit();
            string dialog = phone.Open(0);
            Assert.StartsWith("== MainActivity", dialog);
            Assert.Contains("== dialog \"Please rate our app :D\"", dialog);
            Assert.Contains("RelativeLayout star5", dialog);
            Assert.DoesNotContain("dialog", phone.Do("tap star2"));
            Assert.Contains("toast: Thank you for the rating!", phone.Log.ToString());
            Assert.True(phone.Prefs.GetBoolean("rtd", false));
            Assert.StartsWith("== Play", phone.Do("tap search_results 0"));
            phone.Start();
            Assert.StartsWith("== Play", phone.Open(0));

            var fresh = new Phone();
            fresh.Prefs.Edit().PutInt("dw", 3).Commit();
            // With 3 downloads there is no prompt, so the prompt depends on the count being 2, not
            // on it being at least 2.
            Assert.StartsWith("== Play", fresh.Open(0));
            fresh.Do("nav");
            fresh.Prefs.Edit().PutInt("dw", 2).Commit();
            Assert.Contains("== dialog", fresh.Do("tap search_results 0"));
            Assert.DoesNotContain("dialog", fresh.Do("tap star5"));
            Assert.Contains("intent: android.intent.action.VIEW data=https://play.google.com/store/apps/details?id=com.mp3fusion", fresh.Log.ToString());
            Assert.True(fresh.Prefs.GetBoolean("rtd", false));
        }

        [Fact]
        public async Task Listen_LoadsThePlayerWithTheStreamUrl_Once()
        {
            var phone = new Phone();
            phone.Open(0);
            string screen = phone.Do("tap dw_container");
            Assert.DoesNotContain("velo", screen);
            // Captures the src attribute of the audio tag in the loaded page. The server accepts
            // the authorization query parameter in place of a header, so HttpClient can fetch that
            // src directly.
            string src = Regex.Match(screen, "WebView webview loaded: .*<audio .*src=\"([^\"]+)\"").Groups[1].Value;
            Assert.StartsWith(phone.Server + "/stream?source=0&code=s1&authorization=", src);
            Assert.Equal(File.ReadAllBytes(Phone.Data("s1.mp3")), await new HttpClient().GetByteArrayAsync(src));
            // After a second tap, the dump still shows the same stream source.
            Assert.Contains(src, phone.Do("tap dw_container"));
        }

        /// <summary>Opens "Love/Hate" and downloads it, waiting until the file is written.</summary>
        static Phone Download()
        {
            var phone = new Phone();
            phone.Open(1);
            phone.Do("tap pl_container");
            phone.Do("wait open_wrapper");
            // The file can still be growing when open_wrapper appears. The loop polls every 20 ms,
            // up to 100 times (2 s), until the file is as long as the server's copy.
            // FileInfo.Length throws if the file does not exist yet.
            for (int i = 0; i < 100 && new FileInfo(phone.Downloads("LoveHate.mp3")).Length < new FileInfo(Phone.Data("s2.mp3")).Length; i++)
            {
                Thread.Sleep(20);
            }
            return phone;
        }

        [Fact]
        public void Download_SavesTheServersBytesUnderTheTitleWithoutSlashes()
        {
            var phone = Download();
            string file = phone.Downloads("LoveHate.mp3");
            Assert.Equal(File.ReadAllBytes(Phone.Data("s2.mp3")), File.ReadAllBytes(file));
            string log = phone.Log.ToString();
            Assert.Contains("toast: Converting...\n", log);
            Assert.Contains("toast: Downloading...\n", log);
            Assert.Contains("broadcast: android.intent.action.MEDIA_SCANNER_SCAN_FILE data=file://" + file, log);
            // One interstitial comes from the first search and one comes from the download.
            Assert.Equal(2, Count(log, "ad: interstitial"));
            Assert.Contains("LinearLayout open_wrapper", phone.Do("screen"));
            Assert.Equal(100, phone.Device.Top.FindViewById<ProgressBar>(Resource.Id.prog).Progress);
            // One completed download raises "dw" from 0 to 1.
            Assert.Equal(1, phone.Prefs.GetInt("dw", 0));

            var failed = new Phone();
            failed.Open(1);
            // The server rereads songs.tsv on every request, so emptying it after the row is shown
            // makes /download return 404 for s2.
            File.WriteAllText(Path.Combine(failed.Folder, "server", "songs.tsv"), "");
            failed.Do("tap pl_container");
            Assert.True(failed.Printed("toast: Download failed"));
            Assert.DoesNotContain("prog", failed.Do("screen"));
            Assert.False(File.Exists(failed.Downloads("LoveHate.mp3")));
        }

        [Fact]
        public void OpenSavedFile_SendsAViewIntentForTheContentUri()
        {
            var phone = Download();
            // After the download, tapping opens the saved file through a content URI that grants
            // read permission, rather than through the raw file path.
            phone.Do("tap dw_container");
            Assert.Contains("intent: android.intent.action.VIEW data=content://com.mp3fusion.LocalFileProvider/external_files/Download/LoveHate.mp3 type=audio/mpeg flags=GrantReadUriPermission", phone.Log.ToString());
        }

        [Fact]
        public void Close_FinishesPlayAndDestroysItsWebView()
        {
            var phone = new Phone();
            phone.Open(0);
            // Closing Play must destroy its WebView and return to the results list, which still
            // shows the earlier search.
            string screen = phone.Do("nav");
            Assert.Contains("webview destroyed", phone.Log.ToString());
            Assert.StartsWith("== MainActivity", screen);
            Assert.Contains("song_name \"Love Me Do\"", screen);
        }
    }
}
