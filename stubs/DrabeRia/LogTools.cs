// Stand-in for the maker's libraries: the log collection tools (mbcheck, FRST, mbgrab) and the log upload to a support ticket.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrabeRia.Libs
{
    public class DisposableList : IDisposable
    {
        private readonly List<IDisposable> _items = new List<IDisposable>();

        public T Add<T>(T item) where T : IDisposable
        {
            _items.Add(item);
            return item;
        }

        public void Dispose()
        {
            for (int i = _items.Count - 1; i >= 0; i--)
                _items[i]?.Dispose();
            _items.Clear();
        }
    }

    /// <summary>One collector: the work runs on a background task and completes tcsTask (true, false on error, canceled with the token).</summary>
    public abstract class LogCollector : IDisposable
    {
        internal const string GrabFileNameOnly = "seltania-grab-results.zip";

        private static readonly object FolderSync = new object();
        // True while the folder holds the files of a collection that has ended (or of an earlier run).
        private static bool _collectionEnded = true;

        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();
        private CancellationTokenRegistration _registration;

        /// <summary>The one temp folder every collector writes into.</summary>
        internal static string Folder
        {
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), "seltevan-logs");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>A collection starts with its first collector: the files of the one before it are removed.</summary>
        internal static void StartCollection()
        {
            lock (FolderSync)
            {
                if (!_collectionEnded)
                    return;
                _collectionEnded = false;
                foreach (string file in Directory.GetFiles(Folder))
                    File.Delete(file);
            }
        }

        /// <summary>The collection ends when its zip is made or it is canceled.</summary>
        protected static void EndCollection()
        {
            lock (FolderSync)
                _collectionEnded = true;
        }

        public Task<bool> tcsTask { get { return _tcs.Task; } }

        public void CollectLogs(CancellationTokenSource cts = null)
        {
            CancellationToken token = Watch(cts);
            Task.Run(() => Run(token));
        }

        protected CancellationToken Watch(CancellationTokenSource cts)
        {
            CancellationToken token = cts?.Token ?? CancellationToken.None;
            _registration = token.Register(() => _tcs.TrySetCanceled());
            return token;
        }

        protected void Run(CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                Collect(Folder, token);
                _tcs.TrySetResult(true);
            }
            catch (OperationCanceledException)
            {
                EndCollection();
                _tcs.TrySetCanceled();
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError($"{GetType().Name} failed: {ex.Message}");
                _tcs.TrySetResult(false);
            }
        }

        protected abstract void Collect(string folder, CancellationToken token);

        public void Dispose()
        {
            _registration.Dispose();
        }
    }

    public class CollectMbchecklogs : LogCollector
    {
        public CollectMbchecklogs()
        {
            StartCollection();
        }

        protected override void Collect(string folder, CancellationToken token)
        {
            var text = new StringBuilder();
            text.AppendLine($"Machine: {Environment.MachineName}");
            text.AppendLine($"User: {Environment.UserName}");
            text.AppendLine($"OS: {MbCheckFactory.OsCaption()} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})");
            text.AppendLine($"Time: {DateTime.Now:u}");
            text.AppendLine("Installed products (installed.json):");
            lock (InstalledStore.Sync)
                text.AppendLine(InstalledStore.ReadRaw());
            token.ThrowIfCancellationRequested();
            File.WriteAllText(Path.Combine(folder, "mbcheck-results.txt"), text.ToString());
        }
    }

    public class CollectFrstLogs : LogCollector
    {
        protected override void Collect(string folder, CancellationToken token)
        {
            var text = new StringBuilder();
            text.AppendLine($"FRST scan on {Environment.MachineName} at {DateTime.Now:u}");
            text.AppendLine("Processes:");
            foreach (Process p in Process.GetProcesses().OrderBy(p => p.Id))
            {
                token.ThrowIfCancellationRequested();
                text.AppendLine($"  {p.Id,6} {p.ProcessName}");
                p.Dispose();
            }
            token.ThrowIfCancellationRequested();
            File.WriteAllText(Path.Combine(folder, "FRST.txt"), text.ToString());
        }
    }

    public class CollectMbgrabLogs : LogCollector
    {
        public string GrabFileName { get; private set; }

        /// <summary>The same zip, made on the calling thread.</summary>
        public void StoreLogs(CancellationTokenSource cts)
        {
            Run(Watch(cts));
        }

        protected override void Collect(string folder, CancellationToken token)
        {
            string zip = Path.Combine(folder, GrabFileNameOnly);
            if (File.Exists(zip))
                File.Delete(zip);
            try
            {
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    foreach (string file in Directory.GetFiles(folder).Where(f => f != zip))
                    {
                        token.ThrowIfCancellationRequested();
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
            }
            catch
            {
                File.Delete(zip);
                throw;
            }
            finally
            {
                EndCollection();
            }
            GrabFileName = zip;
        }
    }

    public class SendMbCheckJson
    {
        private readonly CancellationToken _token;

        public SendMbCheckJson(CancellationTokenSource cts)
        {
            _token = cts?.Token ?? CancellationToken.None;
            LogCollector.StartCollection();
        }

        /// <summary>Writes mbcheck.json (this machine and its installed products) into the collection folder.</summary>
        public Task LaunchSendTask()
        {
            return Task.Run(() =>
            {
                string raw;
                lock (InstalledStore.Sync)
                    raw = InstalledStore.ReadRaw();
                _token.ThrowIfCancellationRequested();
                try
                {
                    var json = new JObject
                    {
                        ["machineName"] = Environment.MachineName,
                        ["os"] = MbCheckFactory.OsCaption(),
                        ["osArchitecture"] = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                        ["time"] = DateTime.Now.ToString("u"),
                        ["installed"] = JToken.Parse(raw)
                    };
                    File.WriteAllText(Path.Combine(LogCollector.Folder, "mbcheck.json"), json.ToString(Formatting.Indented));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                    FileLogger.Instance.LogError("Cannot write mbcheck.json: " + ex.Message);
                }
            }, _token);
        }
    }

    /// <summary>POST tickets/{id}/logs?name={file}: the server's answer, or an exception when it can't be reached.</summary>
    internal static class LogUpload
    {
        internal static CompletionEventArgs Post(string ticketId, string file, CancellationToken token)
        {
            var result = new CompletionEventArgs { FileName = file };
            string url = $"{Home.ServerUrl}tickets/{Uri.EscapeDataString(ticketId)}/logs?name={Uri.EscapeDataString(Path.GetFileName(file))}";
            using (var client = new HttpClient())
            using (var content = new ByteArrayContent(File.ReadAllBytes(file)))
            using (HttpResponseMessage response = client.PostAsync(url, content, token).GetAwaiter().GetResult())
            {
                result.StatusCode = (int)response.StatusCode;
                result.Success = response.IsSuccessStatusCode;
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!result.Success)
                    result.Reason = response.ReasonPhrase;
                else if (body.TrimStart().StartsWith("{"))
                    result.DuckworthId = (string)JObject.Parse(body)["id"];
            }
            return result;
        }
    }

    public class UploadLogs
    {
        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();
        private CancellationTokenSource _cancel;

        /// <summary>True when the server answered (see result), false when it could not be reached or there is no ticket.</summary>
        public Task<bool> tcsTask { get { return _tcs.Task; } }

        public CompletionEventArgs result { get; private set; }

        public void UploadLog(string fileName, bool deleteAfter, CancellationTokenSource cts)
        {
            CancellationToken outer = cts?.Token ?? CancellationToken.None;
            _cancel = CancellationTokenSource.CreateLinkedTokenSource(outer);
            CancellationToken token = _cancel.Token;
            Task.Run(() =>
            {
                try
                {
                    string ticket = ConfigData.TicketId;
                    if (string.IsNullOrEmpty(ticket))
                    {
                        FileLogger.Instance.LogError($"No ticket to upload {fileName} to.");
                        _tcs.TrySetResult(false);
                        return;
                    }
                    token.ThrowIfCancellationRequested();
                    result = LogUpload.Post(ticket, fileName, token);
                    if (result.Success && deleteAfter)
                        File.Delete(fileName);
                    _tcs.TrySetResult(true);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    if (outer.IsCancellationRequested)
                        _tcs.TrySetCanceled();
                    else
                        _tcs.TrySetResult(false);
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError($"Upload of {fileName} failed: {ex.Message}");
                    _tcs.TrySetResult(false);
                }
            });
        }

        public void HandleSendingLogFilesTimeout()
        {
            _cancel?.Cancel();
            _tcs.TrySetResult(false);
        }
    }
}
