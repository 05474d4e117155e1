// Replacement for the two servers that the app calls, on 127.0.0.1 only: the host of the config
// file (GET /c, the file FOLDER/c) and the media server (GET /search, /stream and /download over
// the catalog FOLDER/songs.tsv, one "code<TAB>title<TAB>time" a line, audio in FOLDER/<code>.mp3).
// Usage: MediaServer PORT FOLDER
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

public static class MediaServer
{
    /// <summary>Each request served, as "STATUS RAWURL".</summary>
    public static readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine("serving " + args[1] + " on http://127.0.0.1:" + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                Serve(listener.GetContext(), folder);
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Serve(HttpListenerContext context, string folder)
    {
        var query = context.Request.QueryString;
        var response = context.Response;
        string path = context.Request.Url.AbsolutePath;
        var songs = File.ReadAllLines(Path.Combine(folder, "songs.tsv")).Select(l => l.Split('\t')).ToList();
        var song = songs.FirstOrDefault(s => s[0] == query["code"]);
        byte[] body = null;
        if (path == "/c")
        {
            body = File.ReadAllBytes(Path.Combine(folder, "c"));
            response.ContentType = "application/json";
        }
        else if (string.IsNullOrEmpty(context.Request.Headers["Authorization"]) && string.IsNullOrEmpty(query["authorization"]))
        {
            response.StatusCode = 401;
        }
        else if (path == "/search")
        {
            var found = songs.Where(s => s[1].Contains(query["query"] ?? "", StringComparison.OrdinalIgnoreCase));
            body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(found.Select(s => new { title = s[1], time = s[2], code = s[0] })));
            response.ContentType = "application/json";
        }
        else if ((path == "/stream" || path == "/download") && song != null)
        {
            body = File.ReadAllBytes(Path.Combine(folder, song[0] + ".mp3"));
            response.ContentType = "audio/mpeg";
        }
        else
        {
            response.StatusCode = 404;
        }
        string served = response.StatusCode + " " + context.Request.RawUrl;
        Requests.Enqueue(served);
        Console.WriteLine(served);
        if (body != null)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }
        response.Close();
    }
}
