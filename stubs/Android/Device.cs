// Host stand-in: the device that runs the app in place of an Android phone. One UI thread with a
// queue, the activity stack, layouts and menus inflated from the app's XML, toasts, intents and
// prompts printed, and the screen printed after each command read from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    public class Device
    {
        public static Device Current;
        public static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static readonly XNamespace Auto = "http://schemas.android.com/apk/res-auto";
        public readonly string AppDir, DataDir;
        public readonly TextWriter Out;
        public readonly Context App = new Context();
        public readonly XElement Manifest;
        public readonly List<Activity> Stack = new List<Activity>();
        public readonly HashSet<string> Granted = new HashSet<string>(), Denied = new HashSet<string>(), Refused = new HashSet<string>();
        public AlertDialog Dialog;
        Activity asking;
        string[] asked;
        int askCode;
        Assembly app;
        Dictionary<string, string> strings;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread ui;

        public Device(string appDir, string dataDir, TextWriter output)
        {
            AppDir = appDir;
            DataDir = Path.GetFullPath(dataDir);
            Out = TextWriter.Synchronized(output);
            Current = this;
            Manifest = XElement.Load(Path.Combine(appDir, "Properties", "AndroidManifest.xml"));
            ui = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try { action(); } catch (Exception e) { Out.WriteLine("crash: " + e); }
                }
            }) { IsBackground = true };
            ui.Start();
        }

        public Activity Top => Stack.LastOrDefault();
        public string External => Path.Combine(DataDir, "storage");
        public bool OnUiThread => Thread.CurrentThread == ui;
        public void Post(Action action) => queue.Add(action);

        public void Invoke(Action action)
        {
            var done = new ManualResetEventSlim();
            Post(() => { try { action(); } finally { done.Set(); } });
            done.Wait();
        }

        /// <summary>Loads the app as its own process would and launches its MainLauncher activity.</summary>
        public void Launch(string appPath)
        {
            app = new AssemblyLoadContext(appPath).LoadFromAssemblyPath(Path.GetFullPath(appPath));
            strings = XElement.Load(Resource("values/strings.xml")).Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            StartActivity(new Intent(App, app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)));
        }

        public string Resource(string path) => Path.Combine(AppDir, "Resources", path);
        Type Kind(string kind) => app.GetTypes().First(t => t.FullName.EndsWith("Resource+" + kind));
        public int Id(string kind, string name) => (int)Kind(kind).GetField(name).GetValue(null);
        public string Name(string kind, int id) => Kind(kind).GetFields().First(f => (int)f.GetValue(null) == id).Name;
        public string GetString(int id) => strings[Name("String", id)];
        static string Named(string reference) => reference.Substring(reference.IndexOf('/') + 1);
        string Text(string value) => value != null && value.StartsWith("@string/") ? strings[value.Substring(8)] : value;

        public View Inflate(int layout) => Build(XElement.Load(Resource("layout/" + Name("Layout", layout) + ".xml")));

        View Build(XElement e)
        {
            var view = Create(e.Name.LocalName, (string)e.Attribute(A + "id"));
            view.Visibility = Enum.Parse<ViewStates>((string)e.Attribute(A + "visibility") ?? "visible", true);
            if (view is TextView text)
            {
                text.Text = Text((string)e.Attribute(A + "text"));
            }
            if (view is ProgressBar bar)
            {
                bar.Indeterminate = (bool?)e.Attribute(A + "indeterminate") ?? false;
            }
            foreach (var child in e.Elements())
            {
                ((ViewGroup)view).AddView(Build(child));
            }
            return view;
        }

        /// <summary>Makes a view from its element or class name, as the layout inflater does.</summary>
        View Create(string name, string id)
        {
            var type = typeof(View).Assembly.GetTypes().First(t => typeof(View).IsAssignableFrom(t)
                && (name.Contains('.') ? t.FullName.Equals(name, StringComparison.OrdinalIgnoreCase) : t.Name == name));
            var view = (View)Activator.CreateInstance(type);
            if (id != null)
            {
                view.IdName = Named(id);
                view.Id = Id("Id", view.IdName);
            }
            return view;
        }

        /// <summary>Fills the toolbar's menu; an item's action view gets the item's id and sits in the toolbar.</summary>
        public void InflateMenu(int menu, Toolbar toolbar)
        {
            foreach (var item in XElement.Load(Resource("menu/" + Name("Menu", menu) + ".xml")).Elements("item"))
            {
                string id = (string)item.Attribute(A + "id"), actionView = (string)item.Attribute(Auto + "actionViewClass");
                var view = actionView == null ? null : Create(actionView, id);
                if (view != null)
                {
                    toolbar.AddView(view);
                }
                ((Menu)toolbar.Menu).Items.Add(new MenuItem { ItemId = Id("Id", Named(id)), ActionView = view });
            }
        }

        /// <summary>Starts an activity of the app, or hands an outside intent to the other app.</summary>
        public void StartActivity(Intent intent)
        {
            Post(() =>
            {
                var top = Top;
                if (intent.Component == null)
                {
                    Out.WriteLine("intent: " + intent);
                }
                else
                {
                    // Only OnCreate runs, with a null bundle. No OnStart, OnResume or OnPause is
                    // called on this or the covered activity, unlike Android's lifecycle.
                    var activity = (Activity)Activator.CreateInstance(intent.Component);
                    activity.Intent = intent;
                    Stack.Add(activity);
                    activity.Create();
                }
                if (top != null && top.GetType().GetCustomAttribute<ActivityAttribute>().NoHistory)
                {
                    Finish(top);
                }
            });
        }

        public void Finish(Activity activity)
        {
            if (Stack.Remove(activity))
            {
                activity.Destroy();
            }
        }

        /// <summary>Shows the prompt; permissions denied with "don't ask again" are denied at once, with no prompt.</summary>
        public void Ask(Activity activity, string[] permissions, int requestCode)
        {
            // Only when every requested permission is refused is the prompt skipped. A mix of
            // refused and new permissions shows all of them, whereas Android would deny the
            // refused ones silently and prompt only for the rest.
            if (permissions.All(Refused.Contains))
            {
                Out.WriteLine("permission refused at once: " + string.Join(", ", permissions));
                Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Denied).ToArray()));
                return;
            }
            asking = activity;
            asked = permissions;
            askCode = requestCode;
        }

        void Answer(bool allow, bool forever)
        {
            var activity = asking;
            asking = null;
            (allow ? Granted : forever ? Refused : Denied).UnionWith(asked);
            if (forever)
            {
                Denied.ExceptWith(asked);
            }
            activity.OnRequestPermissionsResult(askCode, asked, asked.Select(p => allow ? Permission.Granted : Permission.Denied).ToArray());
        }

        View Window => Dialog?.View ?? Top?.Content;

        View Visible(string idName) => Window?.Find(v => v.IdName == idName, true);
        View Find(string idName) => Visible(idName) ?? throw new ArgumentException("no visible view " + idName);

        public void Run(TextReader input)
        {
            Screen();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Do(line);
            }
        }

        /// <summary>Runs one command and returns the screen printed after it.</summary>
        public string Do(string line)
        {
            var words = line.Trim().Split(' ', 2);
            string arg = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "tap":
                    var target = arg.Split(' ');
                    Invoke(() => { var v = Find(target[0]); (target.Length > 1 ? v.Children[int.Parse(target[1])] : v).PerformClick(); });
                    break;
                case "search":
                    Invoke(() => ((SearchView)Window.Find(v => v is SearchView, true)).Listener.OnQueryTextSubmit(arg));
                    break;
                case "nav":
                    Invoke(() => { var t = (Toolbar)Window.Find(v => v is Toolbar bar && bar.Navigation != null, true); t.Navigation.OnClick(t); });
                    break;
                case "back":
                    Invoke(() => { if (Dialog != null) Dialog.Dismiss(); else Finish(Top); });
                    break;
                case "allow":
                case "deny":
                    Invoke(() => { if (asking != null) Answer(words[0] == "allow", arg == "forever"); });
                    break;
                case "wait":
                    for (int i = 0; i < 200 && !Shown(arg); i++)
                    {
                        Thread.Sleep(50);
                    }
                    break;
                case "screen":
                    break;
                default:
                    Out.WriteLine("commands: tap ID [ROW], search TEXT, nav, back, allow, deny [forever], wait ID, screen");
                    break;
            }
            return Screen();
        }

        bool Shown(string idName)
        {
            bool found = false;
            Invoke(() => found = Visible(idName) != null);
            return found;
        }

        public string Screen()
        {
            var screen = new StringWriter();
            Invoke(() =>
            {
                screen.WriteLine("== " + (Top == null ? "home screen" : Top.GetType().Name));
                Top?.Content?.Print(screen, "  ");
                if (Dialog != null)
                {
                    screen.WriteLine("== dialog \"" + Dialog.Title + "\"");
                    Dialog.View.Print(screen, "  ");
                }
                if (asking != null)
                {
                    screen.WriteLine("== permission prompt: " + string.Join(", ", asked) + " (allow, deny or deny forever)");
                }
            });
            Out.Write(screen);
            return screen.ToString();
        }
    }
}
