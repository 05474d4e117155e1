// Host stand-in: the start. It does the host's part only: creates the device (its data folder is
// the first argument), loads the app, launches the activity marked MainLauncher and hands the
// device standard input.
using System;
using System.IO;
using Android.Host;

var device = new Device(AppContext.BaseDirectory, args.Length > 0 ? args[0] : "device-data", Console.Out);
device.Launch(Path.Combine(AppContext.BaseDirectory, "Mp3_Fusion.dll"));
device.Run(Console.In);
