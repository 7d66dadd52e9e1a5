// Stands in for the maker's licence and report server, which is outside this project: every
// lease request is refused and every report is stored as a file. For tests and local runs only.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Brimeto.Services
{
    /// <summary>
    /// Listens on http://127.0.0.1:&lt;port&gt;/.
    /// /lease (any method): 403 {"error":"unlicensed","reason":"..."}.
    /// POST /report: the body is stored as received in the folder as report-*.json and answered
    /// 200 {"file":"&lt;name&gt;"}. Anything else: 404 (GET /report: 405).
    /// </summary>
    public sealed class ServicesStandIn : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Thread thread;

        ServicesStandIn(int port, string folder)
        {
            Folder = Path.GetFullPath(folder);
            Url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(Folder);
            listener.Prefixes.Add(Url);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true, Name = "ServicesStandIn" };
            thread.Start();
        }

        public string Url { get; }

        public string Folder { get; }

        public static ServicesStandIn Start(int port, string folder) => new ServicesStandIn(port, folder);

        public void Stop()
        {
            if (!listener.IsListening)
                return;
            listener.Stop();
            listener.Close();
            thread.Join(2000);
        }

        public void Dispose() => Stop();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("ServicesStandIn: " + ex.Message);
                    try { context.Response.Abort(); } catch (Exception) { }
                }
            }
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/lease" || path.StartsWith("/lease/", StringComparison.Ordinal))
            {
                Drain(request);
                Answer(context, 403, "{\"error\":\"unlicensed\",\"reason\":\"the stand-in services give no licences\"}");
            }
            else if (path == "/report" && request.HttpMethod == "POST")
            {
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                string name = "report-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json";
                File.WriteAllBytes(Path.Combine(Folder, name), body);
                Answer(context, 200, "{\"file\":\"" + name + "\"}");
            }
            else if (path == "/report")
            {
                Drain(request);
                Answer(context, 405, "{\"error\":\"method not allowed\"}");
            }
            else
            {
                Drain(request);
                Answer(context, 404, "{\"error\":\"not found\"}");
            }
        }

        static void Drain(HttpListenerRequest request)
        {
            if (request.HasEntityBody)
                request.InputStream.CopyTo(Stream.Null);
        }

        static void Answer(HttpListenerContext context, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
