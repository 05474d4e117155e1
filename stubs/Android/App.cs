// Host stand-in for Android.App, Android.Content, Android.OS, Android.Runtime, Android.Net,
// Android.Graphics, Android.Manifest, the support libraries' activities, dialogs and FileProvider,
// and Xamarin.Essentials: the called members only, run by the device in Device.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
    }

    public class Activity : Context
    {
        internal View Content;
        public Intent Intent { get; set; }
        public LayoutInflater LayoutInflater => new LayoutInflater();
        public Android.Content.Res.AssetManager Assets => new Android.Content.Res.AssetManager();

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnDestroy() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        internal void Create() => OnCreate(null);
        internal void Destroy() => OnDestroy();

        public void SetContentView(int layoutResID) => Content = Device.Current.Inflate(layoutResID);
        public T FindViewById<T>(int id) where T : View => Content?.FindViewById<T>(id);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));
        public void StartActivity(Intent intent) => Device.Current.StartActivity(intent);
        /// <summary>
        /// The request code is ignored and no result ever comes back to the caller, whereas Android
        /// delivers one later through OnActivityResult; the intent is simply started like any
        /// other.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => Device.Current.StartActivity(intent);
        public void Finish() => Device.Current.Post(() => Device.Current.Finish(this));
        public Permission CheckSelfPermission(string permission) => Device.Current.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        public void RequestPermissions(string[] permissions, int requestCode) => Device.Current.Ask(this, permissions, requestCode);
        public bool ShouldShowRequestPermissionRationale(string permission) => Device.Current.Denied.Contains(permission);

        public void RunOnUiThread(Action action)
        {
            if (Device.Current.OnUiThread)
            {
                action();
            }
            else
            {
                Device.Current.Post(action);
            }
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity { }

    public class AlertDialog
    {
        internal string Title;
        internal View View;
        /// <summary>
        /// Only one dialog is held, so showing a second dialog replaces the first on screen,
        /// whereas Android can stack several open dialogs.
        /// </summary>
        public void Show() => Device.Current.Dialog = this;

        public void Dismiss()
        {
            if (Device.Current.Dialog == this)
            {
                Device.Current.Dialog = null;
            }
        }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public AlertDialog Create() => dialog;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class FileProvider
    {
        /// <summary>A content URI under the first path of the provider's paths resource; throws, as
        /// Android does, for an authority that the manifest doesn't declare.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // The file is not checked against the configured root. A file outside it gives a path
            // with ".." segments here, whereas Android's FileProvider throws
            // IllegalArgumentException for a file outside every configured root.
            var provider = Device.Current.Manifest.Descendants("provider").FirstOrDefault(p => (string)p.Attribute(Device.A + "authorities") == authority)
                ?? throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            string paths = ((string)provider.Element("meta-data").Attribute(Device.A + "resource")).Substring(1);
            var path = XElement.Load(Device.Current.Resource(paths + ".xml")).Elements("external-path").First();
            string root = Path.GetFullPath(Path.Combine(Device.Current.External, (string)path.Attribute("path")));
            return Android.Net.Uri.Parse("content://" + authority + "/" + (string)path.Attribute("name") + "/" + Path.GetRelativePath(root, file.AbsolutePath));
        }
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public Context ApplicationContext => Device.Current.App;
        public string PackageName => (string)Device.Current.Manifest.Attribute("package");
        /// <summary>
        /// The intent is only printed and no receiver is ever called.
        /// </summary>
        public void SendBroadcast(Intent intent) => Device.Current.Out.WriteLine("broadcast: " + intent);

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            // The mode is ignored, and the preferences live in a plain key=value text file rather
            // than Android's XML preferences file.
            return new SharedPreferences(Path.Combine(Device.Current.DataDir, "shared_prefs", name + ".prefs"));
        }
    }

    public enum FileCreationMode { Private = 0 }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        internal Type Component;
        string action, type;
        Android.Net.Uri data;
        ActivityFlags flags;
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent() { }
        public Intent(string action) { this.action = action; }
        public Intent(Context context, Type type) { Component = type; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.GetValueOrDefault(name);
        public Intent SetAction(string action) { this.action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { this.data = data; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { this.data = data; this.type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { this.flags |= flags; return this; }
        public override string ToString() => action + " data=" + data + (type == null ? "" : " type=" + type) + (flags == 0 ? "" : " flags=" + flags);
    }

    public interface ISharedPreferences
    {
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
    }

    /// <summary>A preferences file on the device's disk, one key=value a line.</summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string path;
        readonly Dictionary<string, string> values;

        public SharedPreferences(string path)
        {
            this.path = path;
            values = File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
        }

        public int GetInt(string key, int defValue) => values.TryGetValue(key, out var v) ? int.Parse(v) : defValue;
        public bool GetBoolean(string key, bool defValue) => values.TryGetValue(key, out var v) ? bool.Parse(v) : defValue;
        /// <summary>
        /// Edit returns the preferences object itself, so a Put is visible to GetInt and GetBoolean
        /// before Commit. On Android, an editor's changes become visible only after commit or
        /// apply.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;
        public ISharedPreferencesEditor PutInt(string key, int value) { values[key] = value.ToString(); return this; }
        public ISharedPreferencesEditor PutBoolean(string key, bool value) { values[key] = value.ToString(); return this; }

        public bool Commit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.Select(p => p.Key + "=" + p.Value));
            return true;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Device.Current.AppDir, "Assets", fileName));
    }

    public class ColorStateList : Java.Lang.Object
    {
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList();
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public static readonly Color Black = new Color();
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type)
        {
            // The directory is created on every call here, whereas Android returns the path
            // without creating it.
            return new Java.IO.File(Directory.CreateDirectory(Path.Combine(Device.Current.External, type)).FullName);
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string uri;
        Uri(string uri) { this.uri = uri; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public override string ToString() => uri;
    }
}

namespace Android.Runtime
{
    public class GeneratedEnumAttribute : Attribute { }

    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : class => (T)(object)instance;
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Does nothing here, so Essentials never receives the activity or any permission results.
        /// </summary>
        public static void Init(Android.App.Activity activity, Bundle bundle) { }
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }
}
