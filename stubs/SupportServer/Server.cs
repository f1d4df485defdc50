// Stand-in for the vendor's support web services: tickets, log uploads, telemetry, latest versions and installer downloads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SupportServer
{
    /// <summary>One stored log upload.</summary>
    public sealed class StoredUpload
    {
        public StoredUpload(string id, string ticketId, string fileName, long size, string path)
        {
            Id = id; TicketId = ticketId; FileName = fileName; Size = size; Path = path;
        }
        public string Id { get; }
        public string TicketId { get; }
        public string FileName { get; }
        public long Size { get; }
        public string Path { get; }
    }

    public class Server : IDisposable
    {
        private static readonly string[] TelemetryKinds = { "client", "useraction", "applog" };
        private readonly object _lock = new object();
        private readonly string _root;
        private readonly int _queryLimit, _uploadLimit;
        private readonly List<JObject> _tickets = new List<JObject>();
        private readonly List<StoredUpload> _uploads = new List<StoredUpload>();
        private readonly Dictionary<string, int> _queries = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _telemetry = new Dictionary<string, int>();
        private int _nextTicketId = 1000, _nextUploadId = 1;
        private HttpListener _listener;
        private Thread _loop;

        /// <param name="root">Folder holding versions.json and downloads/ (default: the program's folder).</param>
        public Server(int port, string root = null, int queryLimit = 20, int uploadLimit = 3)
        {
            Port = port;
            _root = root ?? AppDomain.CurrentDomain.BaseDirectory;
            _queryLimit = queryLimit;
            _uploadLimit = uploadLimit;
            UploadFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SupportServer-" + Guid.NewGuid().ToString("N"), "uploads");
        }

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";
        /// <summary>Uploads go to UploadFolder/&lt;ticket id&gt;/&lt;upload id&gt;-&lt;file name&gt;; the temp folder is deleted by Dispose.</summary>
        public string UploadFolder { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public int TelemetryCount(string kind)
        {
            lock (_lock) return _telemetry.TryGetValue(kind, out int n) ? n : 0;
        }

        /// <summary>Copies of the posted ticket requests, each with "ticket_id" added.</summary>
        public IReadOnlyList<JObject> Tickets
        {
            get { lock (_lock) return _tickets.Select(t => (JObject)t.DeepClone()).ToList(); }
        }

        public IReadOnlyList<StoredUpload> Uploads
        {
            get { lock (_lock) return _uploads.ToList(); }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            var listener = _listener;
            _loop = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true };
            _loop.Start();
        }

        public void Stop()
        {
            if (_listener == null) return;
            try { _listener.Close(); } catch (Exception) { }
            _loop.Join(2000);
            _listener = null;
        }

        public void Dispose()
        {
            Stop();
            try { Directory.Delete(System.IO.Path.GetDirectoryName(UploadFolder), true); } catch (Exception) { }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath.TrimStart('/');
                string[] parts = path.Split('/');
                var query = ParseQuery(req.Url.Query);
                string method = req.HttpMethod;
                if (method == "POST" && path == "tickets")
                    PostTicket(req, res);
                else if (method == "GET" && path == "tickets")
                    SearchTickets(res, Get(query, "ticket_id"), Get(query, "email"));
                else if (method == "POST" && parts.Length == 3 && parts[0] == "tickets" && parts[2] == "logs")
                    Upload(req, res, parts[1], Get(query, "name"));
                else if (method == "POST" && parts.Length == 2 && parts[0] == "telemetry" && TelemetryKinds.Contains(parts[1]))
                    Telemetry(req, res, parts[1]);
                else if (method == "POST" && path == "keystone/unredeem")
                    Json(res, ParseObject(ReadText(req)) == null ? 400 : 200, new JObject());
                else if (method == "GET" && path == "versions")
                    Versions(res);
                else if (method == "GET" && parts.Length == 2 && parts[0] == "downloads")
                    Download(res, Uri.UnescapeDataString(parts[1]));
                else
                    Json(res, 404, new JObject());
            }
            catch (Exception)
            {
                try { Json(res, 500, new JObject()); } catch (Exception) { }
            }
            finally
            {
                try { res.Close(); } catch (Exception) { }
            }
        }

        private void PostTicket(HttpListenerRequest req, HttpListenerResponse res)
        {
            JObject ticket = ParseObject(ReadText(req));
            string email = (ticket?["email"] as JValue)?.Value as string;
            if (string.IsNullOrEmpty(email)) { Json(res, 400, new JObject()); return; }
            string id;
            lock (_lock)
            {
                id = (_nextTicketId++).ToString();
                ticket["ticket_id"] = id;
                _tickets.Add(ticket);
            }
            Json(res, 200, new JObject { ["ticket_id"] = id });
        }

        private void SearchTickets(HttpListenerResponse res, string id, string email)
        {
            var found = new JArray();
            string status = "OK";
            lock (_lock)
            {
                _queries.TryGetValue(email, out int n);
                _queries[email] = ++n;
                if (n > _queryLimit)
                    status = "LIMIT_EXCEEDED";
                else
                    foreach (var t in _tickets)
                        if ((string)t["ticket_id"] == id && string.Equals((t["email"] as JValue)?.Value as string, email, StringComparison.OrdinalIgnoreCase))
                            found.Add(new JObject { ["ticket_id"] = id, ["title"] = (t["subject"] as JValue)?.Value as string ?? "", ["agent_name"] = "" });
            }
            Json(res, 200, new JObject { ["status"] = status, ["tickets"] = found });
        }

        private void Upload(HttpListenerRequest req, HttpListenerResponse res, string ticketId, string name)
        {
            name = System.IO.Path.GetFileName(name);
            if (string.IsNullOrEmpty(name)) { Json(res, 400, new JObject()); return; }
            var body = new MemoryStream();
            req.InputStream.CopyTo(body);
            int status = 200;
            string uploadId = null;
            lock (_lock)
            {
                if (!_tickets.Any(t => (string)t["ticket_id"] == ticketId))
                    status = 404;
                else if (_uploads.Count(u => u.TicketId == ticketId) >= _uploadLimit)
                    status = 429;
                else
                {
                    uploadId = (_nextUploadId++).ToString();
                    string dir = System.IO.Path.Combine(UploadFolder, ticketId);
                    Directory.CreateDirectory(dir);
                    string file = System.IO.Path.Combine(dir, uploadId + "-" + name);
                    File.WriteAllBytes(file, body.ToArray());
                    _uploads.Add(new StoredUpload(uploadId, ticketId, name, body.Length, file));
                }
            }
            Json(res, status, status == 200 ? new JObject { ["id"] = uploadId } : new JObject());
        }

        private void Telemetry(HttpListenerRequest req, HttpListenerResponse res, string kind)
        {
            try { JToken.Parse(ReadText(req)); }
            catch (JsonException) { Json(res, 400, new JObject()); return; }
            lock (_lock)
            {
                _telemetry.TryGetValue(kind, out int n);
                _telemetry[kind] = n + 1;
            }
            Json(res, 200, new JObject());
        }

        private void Versions(HttpListenerResponse res)
        {
            string file = System.IO.Path.Combine(_root, "versions.json");
            if (!File.Exists(file)) { Json(res, 404, new JObject()); return; }
            Send(res, 200, Encoding.UTF8.GetBytes(File.ReadAllText(file)));
        }

        private void Download(HttpListenerResponse res, string name)
        {
            string file = System.IO.Path.Combine(_root, "downloads", name);
            if (name.Length == 0 || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0 || !File.Exists(file))
            {
                Json(res, 404, new JObject());
                return;
            }
            using (var fs = File.OpenRead(file))
            {
                res.ContentType = "application/octet-stream";
                res.ContentLength64 = fs.Length;
                fs.CopyTo(res.OutputStream);
            }
        }

        private static string ReadText(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static JObject ParseObject(string text)
        {
            try { return JObject.Parse(text); }
            catch (JsonException) { return null; }
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return result;
        }

        private static string Get(Dictionary<string, string> query, string key)
        {
            return query.TryGetValue(key, out string value) ? value : "";
        }

        private static void Json(HttpListenerResponse res, int status, JObject body)
        {
            Send(res, status, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }

        private static void Send(HttpListenerResponse res, int status, byte[] body)
        {
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }
    }
}
