// Stand-in for the maker's libraries: the cleaning engine (NativeMbCleanApi, MbCleanFactory, MbCheckFactory) working on installed.json in the state folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrabeRia.JSON;

namespace DrabeRia.JSON
{
    public class WindowsOSInformation
    {
        public string Caption { get; set; }
        public string OsArchitecture { get; set; }
    }
}

namespace DrabeRia.Libs
{
    public enum INIT_RESULT
    {
        CLEAN_INIT_SUCCEEDED = 0,
        INIT_RESULT_OK = CLEAN_INIT_SUCCEEDED,
        CLEAN_INIT_MISSING_CONF_FILE = 1,
        CLEAN_INIT_BAD_DATA = 2,
        CLEAN_INIT_FAILED = 3
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct INSTALLED_SOFTWARE
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DisplayName;
        [MarshalAs(UnmanagedType.LPWStr)] public string Version;
        [MarshalAs(UnmanagedType.LPWStr)] public string InstallLocation;
        public uint ComponentId;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INSTALLED_SOFTWARE_LIST
    {
        public int softwareCount;
        public IntPtr pInstalledSoftware;
    }

    /// <summary>The installed products: installed.json in the state folder, an array of product objects.</summary>
    internal static class InstalledStore
    {
        internal static readonly object Sync = new object();

        internal static string FilePath { get { return Path.Combine(Home.Folder, "installed.json"); } }

        internal static string ReadRaw()
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "[]";
        }

        internal static List<JObject> Load()
        {
            return JArray.Parse(ReadRaw()).OfType<JObject>().ToList();
        }

        internal static void Save(IEnumerable<JObject> products)
        {
            File.WriteAllText(FilePath, new JArray(products).ToString(Formatting.Indented));
        }

        internal static uint Id(JObject product)
        {
            return (uint?)product["ComponentId"] ?? 0u;
        }
    }

    public static class NativeMbCleanApi
    {
        private static readonly object DownloadSync = new object();
        private static CancellationTokenSource _download;

        // The three options of the native call change nothing in the stand-in.
        public static INIT_RESULT CleanInitV3(bool option1, bool option2, bool option3)
        {
            string path = Path.Combine(Directory.GetCurrentDirectory(), "clean.json");
            if (!File.Exists(path))
                return INIT_RESULT.CLEAN_INIT_MISSING_CONF_FILE;
            try
            {
                JObject conf = JToken.Parse(File.ReadAllText(path)) as JObject;
                if (conf == null || !(conf["repairReasonList"] is JArray))
                    return INIT_RESULT.CLEAN_INIT_BAD_DATA;
            }
            catch (JsonException)
            {
                return INIT_RESULT.CLEAN_INIT_BAD_DATA;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                FileLogger.Instance.LogError("Cannot read clean.json: " + ex.Message);
                return INIT_RESULT.CLEAN_INIT_FAILED;
            }
            return INIT_RESULT.CLEAN_INIT_SUCCEEDED;
        }

        /// <summary>Hands over a CoTaskMem array of INSTALLED_SOFTWARE; the caller destroys each entry and frees the array.</summary>
        public static bool GetInstalledSoftwareList(ref INSTALLED_SOFTWARE_LIST list, bool refresh)
        {
            List<INSTALLED_SOFTWARE> items;
            try
            {
                lock (InstalledStore.Sync)
                {
                    items = InstalledStore.Load().Select(p => new INSTALLED_SOFTWARE
                    {
                        DisplayName = (string)p["DisplayName"],
                        Version = (string)p["Version"],
                        InstallLocation = (string)p["InstallLocation"],
                        ComponentId = InstalledStore.Id(p)
                    }).ToList();
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Cannot read installed.json: " + ex.Message);
                return false;
            }

            int size = Marshal.SizeOf(typeof(INSTALLED_SOFTWARE));
            list.softwareCount = items.Count;
            list.pInstalledSoftware = items.Count == 0 ? IntPtr.Zero : Marshal.AllocCoTaskMem(size * items.Count);
            for (int i = 0; i < items.Count; i++)
                Marshal.StructureToPtr(items[i], new IntPtr(list.pInstalledSoftware.ToInt64() + size * i), false);
            return true;
        }

        public static bool isTamperProtectionActive()
        {
            return File.Exists(Path.Combine(Home.Folder, "tamper_protection"));
        }

        public static void CancelDownload()
        {
            lock (DownloadSync)
                _download?.Cancel();
        }

        public static void Destroy()
        {
            lock (DownloadSync)
            {
                _download?.Cancel();
                _download = null;
            }
        }

        public static void Reboot()
        {
            File.WriteAllText(Path.Combine(Home.Folder, "reboot.requested"), DateTime.Now.ToString("u"));
            FileLogger.Instance.LogInfo("Reboot requested (recorded, not performed).");
        }

        internal static CancellationTokenSource BeginDownload()
        {
            lock (DownloadSync)
                return _download = new CancellationTokenSource();
        }

        internal static void EndDownload(CancellationTokenSource cts)
        {
            lock (DownloadSync)
                if (_download == cts)
                    _download = null;
        }
    }

    public interface ICleanup
    {
        void DownloadStart(ProgressEventArgs args);
        void DownloadProgress(ProgressEventArgs args);
        void DownloadSuccess(ProgressEventArgs args);
        void DownloadFailure(ProgressEventArgs args);
        void DownloadAbort(ProgressEventArgs args);
        void NetworkFailure(ProgressEventArgs args);
        void InstallationSuccess(ProgressEventArgs args);
        void InstallationFailure(ProgressEventArgs args);
        void PostRebootComplete(PostRebootEventArgs e);
        void CleanupComplete(CleanupEventArgs args);
        void PostrebootTask();
        void SendComplete(CompletionEventArgs e);
    }

    public class ProgressEventArgs : EventArgs
    {
        /// <summary>The number of DownloadProgress steps that fill the bar.</summary>
        public int Range { get; set; }
    }

    public class PostRebootEventArgs : EventArgs
    {
        public bool CanUpgrade { get; set; }
    }

    public class CleanupEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public bool NeedReboot { get; set; }
        public bool PreparePostRebootFailure { get; set; }
    }

    public class CompletionEventArgs : EventArgs
    {
        public bool Success { get; set; }
        public string FileName { get; set; }
        public string DuckworthId { get; set; }
        public string Reason { get; set; }
        public int StatusCode { get; set; }
    }

    public class MbCleanFactory : IDisposable
    {
        internal const string CleanLogFileName = "mbst-clean-results.txt";
        private const string PostRebootFileName = "postreboot.json";
        private const int ProgressSteps = 100;

        private readonly List<ICleanup> _subscribers = new List<ICleanup>();

        private static string CleanLogPath { get { return Path.Combine(Home.Folder, CleanLogFileName); } }
        private static string PostRebootPath { get { return Path.Combine(Home.Folder, PostRebootFileName); } }

        public void Subscribe(ICleanup cleanup)
        {
            lock (_subscribers)
                if (!_subscribers.Contains(cleanup))
                    _subscribers.Add(cleanup);
        }

        public void UnSubscribe(ICleanup cleanup)
        {
            lock (_subscribers)
                _subscribers.Remove(cleanup);
        }

        public void Dispose()
        {
            lock (_subscribers)
                _subscribers.Clear();
        }

        private void Notify(Action<ICleanup> call)
        {
            ICleanup[] targets;
            lock (_subscribers)
                targets = _subscribers.ToArray();
            foreach (ICleanup target in targets)
                call(target);
        }

        /// <summary>Removes the products whose component id has a bit in the mask, then reports CleanupComplete.</summary>
        public Task DoCleanupAsync(uint componentIds, bool silent = false, bool repair = false)
        {
            return Task.Run(() =>
            {
                var args = new CleanupEventArgs();
                try
                {
                    List<JObject> removed, kept;
                    lock (InstalledStore.Sync)
                    {
                        List<JObject> all = InstalledStore.Load();
                        removed = all.Where(p => (InstalledStore.Id(p) & componentIds) != 0).ToList();
                        kept = all.Except(removed).ToList();
                        InstalledStore.Save(kept);
                    }
                    args.NeedReboot = removed.Any(p => (bool?)p["RebootRequired"] ?? false);
                    args.Success = !args.NeedReboot;

                    var log = new StringBuilder();
                    log.AppendLine("Draberia cleanup results");
                    log.AppendLine($"Date: {DateTime.Now:u}");
                    log.AppendLine($"Component mask: {componentIds}, silent: {silent}, repair: {repair}");
                    foreach (JObject p in removed)
                        log.AppendLine($"Removed: {p["DisplayName"]} {p["Version"]} (component {InstalledStore.Id(p)})");
                    log.AppendLine($"Products left: {kept.Count}");
                    log.AppendLine($"Reboot required: {args.NeedReboot}");
                    File.WriteAllText(CleanLogPath, log.ToString());

                    if (args.NeedReboot)
                    {
                        try
                        {
                            var state = new JObject { ["componentIds"] = componentIds, ["silent"] = silent, ["repair"] = repair };
                            File.WriteAllText(PostRebootPath, state.ToString());
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            FileLogger.Instance.LogError("Cannot record the post-reboot state: " + ex.Message);
                            args.PreparePostRebootFailure = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("Cleanup failed: " + ex.Message);
                    args.Success = false;
                }
                Notify(c => c.CleanupComplete(args));
            });
        }

        /// <summary>Finishes a cleanup that waited for a reboot: reinstall is allowed once none of its products is left.</summary>
        public Task ProcessPostRebootAsync()
        {
            return Task.Run(() =>
            {
                bool canUpgrade = false;
                try
                {
                    if (File.Exists(PostRebootPath))
                    {
                        uint mask = (uint)JObject.Parse(File.ReadAllText(PostRebootPath))["componentIds"];
                        lock (InstalledStore.Sync)
                            canUpgrade = !InstalledStore.Load().Any(p => (InstalledStore.Id(p) & mask) != 0);
                        File.Delete(PostRebootPath);
                        File.AppendAllText(CleanLogPath, $"Post reboot ({DateTime.Now:u}): cleanup {(canUpgrade ? "completed" : "incomplete")}.{Environment.NewLine}");
                    }
                    else
                    {
                        FileLogger.Instance.LogInfo("No pending post-reboot cleanup.");
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("Post-reboot processing failed: " + ex.Message);
                }
                Notify(c => c.PostRebootComplete(new PostRebootEventArgs { CanUpgrade = canUpgrade }));
            });
        }

        /// <summary>Downloads the installer from the support server; the product installer is then installed (recorded in installed.json).</summary>
        public bool DoDownloadInstallation(bool privacy)
        {
            string name = privacy ? "PrivacySetup.exe" : "DraberiaSetup.exe";
            string folder = Path.Combine(Path.GetTempPath(), "seltevan-download");
            string target = Path.Combine(folder, name);
            CancellationTokenSource cts = NativeMbCleanApi.BeginDownload();
            try
            {
                Directory.CreateDirectory(folder);
                using (var client = new HttpClient())
                using (cts.Token.Register(client.CancelPendingRequests))
                using (HttpResponseMessage response = client.GetAsync(Home.ServerUrl + "downloads/" + name, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        FileLogger.Instance.LogError($"Download of {name} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        Notify(c => c.DownloadFailure(new ProgressEventArgs { Range = ProgressSteps }));
                        return false;
                    }
                    long length = response.Content.Headers.ContentLength ?? 0;
                    Notify(c => c.DownloadStart(new ProgressEventArgs { Range = ProgressSteps }));
                    using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (cts.Token.Register(input.Dispose))
                    using (FileStream output = File.Create(target))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int shown = 0, read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            received += read;
                            int percent = length > 0 ? (int)Math.Min(ProgressSteps, received * ProgressSteps / length) : 0;
                            for (; shown < percent; shown++)
                                Notify(c => c.DownloadProgress(new ProgressEventArgs { Range = ProgressSteps }));
                        }
                        cts.Token.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (Exception ex) when (cts.IsCancellationRequested)
            {
                FileLogger.Instance.LogInfo($"Download of {name} canceled ({ex.GetType().Name}).");
                try { File.Delete(target); } catch (IOException) { }
                Notify(c => c.DownloadAbort(new ProgressEventArgs { Range = ProgressSteps }));
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is OperationCanceledException)
            {
                FileLogger.Instance.LogError($"Download of {name} failed: {ex.Message}");
                Notify(c => c.NetworkFailure(new ProgressEventArgs { Range = ProgressSteps }));
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                FileLogger.Instance.LogError($"Cannot store {name}: {ex.Message}");
                Notify(c => c.DownloadFailure(new ProgressEventArgs { Range = ProgressSteps }));
                return false;
            }
            finally
            {
                NativeMbCleanApi.EndDownload(cts);
                cts.Dispose();
            }

            Notify(c => c.DownloadSuccess(new ProgressEventArgs { Range = ProgressSteps }));
            // The privacy installer is only fetched for a later prompt; it is not installed here.
            if (privacy)
                return true;

            bool installed = Install(target);
            if (installed)
                Notify(c => c.InstallationSuccess(new ProgressEventArgs { Range = ProgressSteps }));
            else
                Notify(c => c.InstallationFailure(new ProgressEventArgs { Range = ProgressSteps }));
            return installed;
        }

        private static bool Install(string installer)
        {
            try
            {
                JObject latest;
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                    latest = JObject.Parse(client.GetStringAsync(Home.ServerUrl + "versions").GetAwaiter().GetResult());
                string version = (string)latest["installer"];
                if (string.IsNullOrEmpty(version))
                    throw new InvalidDataException("no installer version");

                uint id = (uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP;
                lock (InstalledStore.Sync)
                {
                    List<JObject> all = InstalledStore.Load();
                    all.RemoveAll(p => InstalledStore.Id(p) == id);
                    all.Add(new JObject
                    {
                        ["DisplayName"] = "Draberia",
                        ["Version"] = version,
                        ["ControllerVersion"] = (string)latest["controller"],
                        ["ComponentId"] = id,
                        ["InstallLocation"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Draberia"),
                        ["RebootRequired"] = false
                    });
                    InstalledStore.Save(all);
                }
                FileLogger.Instance.LogInfo($"Installed Draberia {version} from {installer}.");
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Installation failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Uploads the cleanup log to the current ticket; calls back once with the outcome.</summary>
        public static void UploadLogFile(Action<CompletionEventArgs> callback)
        {
            string file = CleanLogPath;
            Task.Run(() =>
            {
                CompletionEventArgs result;
                try
                {
                    string ticket = ConfigData.TicketId;
                    result = string.IsNullOrEmpty(ticket)
                        ? new CompletionEventArgs { Success = false, Reason = "NoTicketInfo", FileName = file }
                        : LogUpload.Post(ticket, file, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError($"Upload of {file} failed: {ex.Message}");
                    result = new CompletionEventArgs { Success = false, Reason = ex.Message, FileName = file };
                }
                callback(result);
            });
        }
    }

    public class MbCheckFactory : IDisposable
    {
        public string GetInstallationToken()
        {
            string path = Path.Combine(Home.Folder, "installation.token");
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        public void GetLogOnWIndowsOSInfo(WindowsOSInformation info)
        {
            info.Caption = OsCaption();
            info.OsArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }

        /// <summary>The versions of the installed Draberia product (installed.json: Version, optional ControllerVersion); null when not installed.</summary>
        public void GetUpdateInformation(UpdateInformation info)
        {
            var ids = new[] { (uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP, (uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP_64BIT };
            try
            {
                JObject product;
                lock (InstalledStore.Sync)
                    product = InstalledStore.Load().FirstOrDefault(p => ids.Contains(InstalledStore.Id(p)));
                info.InstallerVersion = (string)product?["Version"];
                info.ControllerVersion = (string)product?["ControllerVersion"];
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                FileLogger.Instance.LogError("Cannot read installed.json: " + ex.Message);
            }
        }

        internal static string OsCaption()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Environment.OSVersion.VersionString;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string product = key?.GetValue("ProductName") as string;
                return string.IsNullOrEmpty(product) ? Environment.OSVersion.VersionString : "Microsoft " + product;
            }
        }

        public void Dispose()
        {
        }
    }
}
