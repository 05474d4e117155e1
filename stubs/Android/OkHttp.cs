// Replacement for Square.OkHttp (the binding of OkHttp 2): real, synchronous HTTP through
// System.Net.Http, with the called members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Java.Util.Concurrent;

namespace Square.OkHttp
{
    public enum Protocol { Http11 }

    public class OkHttpClient
    {
        TimeSpan connectTimeout = TimeSpan.FromSeconds(10), readTimeout = TimeSpan.FromSeconds(10);
        IList<Protocol> protocols;
        /// <summary>
        /// The unit is ignored and the value is always taken as seconds, whereas OkHttp converts by
        /// the given TimeUnit.
        /// </summary>
        public void SetConnectTimeout(long timeout, TimeUnit unit) => connectTimeout = TimeSpan.FromSeconds(timeout);
        /// <summary>
        /// This becomes HttpClient.Timeout, which bounds the wait until the headers arrive, not
        /// each read of the body as OkHttp's read timeout does.
        /// </summary>
        public void SetReadTimeout(long timeout, TimeUnit unit) => readTimeout = TimeSpan.FromSeconds(timeout);
        public void SetProtocols(IList<Protocol> protocols) => this.protocols = protocols;
        public Call NewCall(Request request) => new Call(this, request);

        public class Call
        {
            readonly OkHttpClient client;
            readonly Request request;
            internal Call(OkHttpClient client, Request request) { this.client = client; this.request = request; }

            /// <summary>Sends the request and returns once the headers are in; the body is read from the response.</summary>
            public Response Execute()
            {
                var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = client.connectTimeout }) { Timeout = client.readTimeout };
                var message = new HttpRequestMessage(HttpMethod.Get, request.url);
                if (client.protocols != null)
                {
                    message.Version = HttpVersion.Version11;
                    message.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                }
                foreach (var header in request.headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                return new Response(http.Send(message, HttpCompletionOption.ResponseHeadersRead));
            }
        }
    }

    public class Request
    {
        internal string url;
        internal readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        public class Builder
        {
            readonly Request request = new Request();
            public Builder Url(string url) { request.url = url; return this; }
            public Builder AddHeader(string name, string value) { request.headers.Add(new KeyValuePair<string, string>(name, value)); return this; }
            public Request Build() => request;
        }
    }

    public class Response
    {
        readonly HttpResponseMessage message;
        readonly ResponseBody body;
        internal Response(HttpResponseMessage message) { this.message = message; body = new ResponseBody(message); }
        public ResponseBody Body() => body;
        public int Code() => (int)message.StatusCode;
        public bool IsSuccessful => message.IsSuccessStatusCode;
    }

    public class ResponseBody
    {
        readonly HttpResponseMessage message;
        internal ResponseBody(HttpResponseMessage message) { this.message = message; }
        public long ContentLength() => message.Content.Headers.ContentLength ?? -1;
        public Stream ByteStream() => message.Content.ReadAsStream();
        public void Close() => message.Dispose();

        public string String()
        {
            using (var reader = new StreamReader(ByteStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
