// Host stand-in for Android.Views, Android.Widget, Android.Webkit and the support library's
// Toolbar and SearchView: the called members only. Views keep their children and print themselves
// for the device's screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Host;
using Android.Views;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class View : Java.Lang.Object
    {
        internal string IdName;
        internal readonly List<View> Children = new List<View>();
        IOnClickListener click;
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public Context Context => Device.Current.App;
        public void SetOnClickListener(IOnClickListener l) => click = l;
        internal void PerformClick() => click?.OnClick(this);
        public T FindViewById<T>(int id) where T : View => (T)Find(v => v.Id == id, false);

        internal View Find(Func<View, bool> match, bool visibleOnly)
        {
            if (visibleOnly && Visibility != ViewStates.Visible)
            {
                return null;
            }
            return match(this) ? this : Children.Select(c => c.Find(match, visibleOnly)).FirstOrDefault(v => v != null);
        }

        internal virtual string Describe() => "";

        internal void Print(TextWriter w, string indent, string label = "")
        {
            if (Visibility != ViewStates.Visible)
            {
                return;
            }
            w.WriteLine(indent + label + GetType().Name + (IdName == null ? "" : " " + IdName) + Describe());
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].Print(w, indent + "  ", this is Android.Widget.ListView ? "row " + i + ": " : "");
            }
        }

        public interface IOnClickListener
        {
            void OnClick(View v);
        }
    }

    public class ViewGroup : View
    {
        public void AddView(View child) => Children.Add(child);
        public void AddView(View child, LayoutParams layoutParams) => AddView(child);

        public class LayoutParams
        {
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { }
        }
    }

    public class LayoutInflater
    {
        public static LayoutInflater From(Context context) => new LayoutInflater();
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        /// <summary>
        /// With attachToRoot set, this still returns the inflated view, whereas Android's
        /// LayoutInflater returns the root it attached the view to.
        /// </summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Device.Current.Inflate(resource);
            if (attachToRoot)
            {
                root.AddView(view);
            }
            return view;
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        View ActionView { get; }
    }

    class Menu : IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    class MenuItem : IMenuItem
    {
        internal int ItemId;
        public View ActionView { get; set; }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }
    public enum LayoutRules { AlignParentBottom = 12 }

    public class TextView : View
    {
        public string Text { get; set; }
        public void SetTextColor(ColorStateList colors) { }
        internal override string Describe() => " \"" + Text + "\"";
    }

    public class Button : TextView { }
    public class LinearLayout : ViewGroup { }
    public class AdapterView : ViewGroup { }

    public class RelativeLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public void AddRule(LayoutRules verb) { }
        }
    }

    public class ProgressBar : View
    {
        public bool Indeterminate { get; set; }
        public int Progress { get; set; }
        internal override string Describe() => Indeterminate ? " (working)" : " " + Progress + "%";
    }

    /// <summary>Makes its rows through the adapter's GetView, handing back the old rows to recycle.</summary>
    public class ListView : AdapterView
    {
        BaseAdapter adapter;

        public BaseAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                var old = Children.ToList();
                Children.Clear();
                // Every row is built at once, and only when Adapter is assigned. Android makes
                // only the visible rows lazily and rebuilds them on NotifyDataSetChanged, which
                // this stub does not have.
                for (int i = 0; i < value.Count; i++)
                {
                    AddView(value.GetView(i, i < old.Count ? old[i] : null, this));
                }
            }
        }
    }

    public abstract class BaseAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public class Toast
    {
        string text;
        /// <summary>
        /// The duration is ignored, and the toast is only printed when Show is called.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };
        public void Show() => Device.Current.Out.WriteLine("toast: " + text);
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        string title, subtitle;
        internal IOnClickListener Navigation;
        public IMenu Menu { get; } = new Menu();
        public event EventHandler MenuItemClick;
        public void SetTitle(int resId) => title = Device.Current.GetString(resId);
        public void SetSubtitle(int resId) => subtitle = Device.Current.GetString(resId);
        public void InflateMenu(int resId) => Device.Current.InflateMenu(resId, this);
        public void SetNavigationIcon(int resId) { }
        public void SetNavigationOnClickListener(IOnClickListener listener) => Navigation = listener;
        internal override string Describe() => (title == null ? "" : " \"" + title + "\" \"" + subtitle + "\"") + (Navigation == null ? "" : " (back arrow)");
    }

    public class SearchView : View
    {
        internal IOnQueryTextListener Listener;
        public void SetOnQueryTextListener(IOnQueryTextListener listener) => Listener = listener;
        public void ClearFocus() { }

        public interface IOnQueryTextListener
        {
            bool OnQueryTextChange(string newText);
            bool OnQueryTextSubmit(string query);
        }
    }
}

namespace Android.Webkit
{
    public class WebView : View
    {
        string loaded;
        public WebSettings Settings { get; } = new WebSettings();
        /// <summary>
        /// The client is ignored and no page script runs; LoadData only keeps the data for
        /// printing.
        /// </summary>
        public void SetWebChromeClient(WebChromeClient client) { }
        public void LoadData(string data, string mimeType, string encoding) => loaded = data.ReplaceLineEndings(" ");
        public void Destroy() => Device.Current.Out.WriteLine("webview destroyed");
        internal override string Describe() => loaded == null ? "" : " loaded: " + loaded;
    }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
    }

    public class WebChromeClient : Java.Lang.Object { }

    public class MimeTypeMap
    {
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        /// <summary>
        /// Only "mp3" is known here and every other extension gives null, whereas Android's map
        /// covers many types.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension) => extension == "mp3" ? "audio/mpeg" : null;
    }
}
