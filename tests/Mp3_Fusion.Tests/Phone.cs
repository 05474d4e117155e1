using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Android.Content;
using Android.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mp3_Fusion.Tests
{
    /// <summary>
    /// The app on a new device, started as the start command does, against its own replacement
    /// server on a copy of the sample data with the given config, at the given paths of it.
    /// </summary>
    public sealed class Phone
    {
        public const string Config = "{\"ac\": true, \"de\": false, \"rd\": \"https://example.org/new\"}";
        public readonly string Folder = Directory.CreateTempSubdirectory("mpf").FullName;
        public readonly string Server;
        public readonly StringWriter Log = new StringWriter();
        public Device Device;

        public Phone(string config = Config, string configPath = "/c", string serverPath = "")
        {
            string data = Directory.CreateDirectory(Path.Combine(Folder, "server")).FullName;
            foreach (var file in Directory.GetFiles(Data("")))
            {
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(data, "c"), config);
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            MediaServer.Start(port, data);
            MediaServer.Requests.Clear();
            Server = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("MPF_CONFIG_URL", Server + configPath);
            Environment.SetEnvironmentVariable("MPF_SERVER", Server + serverPath);
            Start();
        }

        public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
        public string Downloads(string name) => Path.Combine(Folder, "device", "storage", "Download", name);
        public ISharedPreferences Prefs => Device.App.GetSharedPreferences("mpf", FileCreationMode.Private);

        /// <summary>Starts the app afresh, on a new device over the same data folder.</summary>
        public void Start()
        {
            Device = new Device(AppContext.BaseDirectory, Path.Combine(Folder, "device"), Log);
            Device.Launch(Path.Combine(AppContext.BaseDirectory, "Mp3_Fusion.dll"));
        }

        public string Do(string command) => Device.Do(command);

        /// <summary>Waits (up to 10 s) until the device has printed the text.</summary>
        public bool Printed(string text)
        {
            for (int i = 0; i < 200 && !Log.ToString().Contains(text); i++)
            {
                System.Threading.Thread.Sleep(50);
            }
            return Log.ToString().Contains(text);
        }

        public string Search(string query)
        {
            Do("wait toolbar");
            Do("search " + query);
            return Do("wait song_name");
        }

        /// <summary>Searches "love" and opens row 0 ("Love Me Do", s1) or row 1 ("Love/Hate", s2).</summary>
        public string Open(int row)
        {
            Search("love");
            return Do("tap search_results " + row);
        }
    }
}
