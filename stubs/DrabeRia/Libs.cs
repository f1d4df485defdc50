// Stand-in for the maker's libraries: logging, command line, network, elevation, platform and product helpers (DrabeRia.Libs).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DrabeRia.Libs
{
    /// <summary>Appends timestamped lines to seltevan.log in the state folder; never throws.</summary>
    public class FileLogger
    {
        private static readonly object sync = new object();
        public static FileLogger Instance { get; } = new FileLogger();

        private FileLogger() { }

        public void LogInfo(string message) { Write("INFO", message); }
        public void LogDebug(string message) { Write("DEBUG", message); }
        public void LogWarning(string message) { Write("WARNING", message); }
        public void LogError(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            try
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine);
                lock (sync)
                    File.AppendAllText(Path.Combine(Home.Folder, "seltevan.log"), line);
            }
            catch (Exception)
            {
                // Logging must never break the caller.
            }
        }
    }

    public static class ExceptionInfo
    {
        /// <summary>Type, message, inner exceptions and stack trace in one text.</summary>
        public static string GetExceptionMessage(Exception e)
        {
            return e == null ? string.Empty : e.ToString();
        }
    }

    public class ClientApplicationException : Exception
    {
        public ClientApplicationException(string message) : base(message) { }
        public ClientApplicationException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>Flags on the process's command line (case-insensitive).</summary>
    public static class CommandLineParser
    {
        public static bool IsAdminModeOn() { return Has("-admin"); }
        public static bool IsPostRebootOn() { return Has("-postreboot"); }
        public static bool IsUpgradeOn() { return Has("-upgrade"); }
        public static bool IsGatherLogsOn() { return Has("-gatherlogs"); }
        public static bool IsRepairOn() { return Has("-repair"); }

        private static bool Has(string flag)
        {
            return Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The log session: start, end and the user's cancel of an upload, logged.</summary>
    public static class LogFilesMgr
    {
        public static void Start()
        {
            FileLogger.Instance.LogInfo("Log session started.");
        }

        public static void Terminate()
        {
            FileLogger.Instance.LogInfo("Log session ended.");
        }

        public static void CancelUpload()
        {
            FileLogger.Instance.LogInfo("Log upload canceled by the user.");
        }
    }

    /// <summary>Network availability and its changes.</summary>
    public static class NetworkMonitor
    {
        /// <summary>While true, availability changes are not passed to the callback.</summary>
        public static bool disableMsg;

        private static readonly object sync = new object();
        private static Action<bool> callback;
        private static bool subscribed;

        public static bool IsAvailable
        {
            get
            {
                try { return NetworkInterface.GetIsNetworkAvailable(); }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// The system event is subscribed once and kept: unsubscribing breaks the next HTTP
        /// connection under Mono, so stopping only drops the callback.
        /// </summary>
        public static void StartMonitor(Action<bool> onChange)
        {
            lock (sync)
            {
                callback = onChange;
                if (subscribed)
                    return;
                try
                {
                    NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                    subscribed = true;
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogWarning("Network monitor unavailable: " + ex.Message);
                }
            }
        }

        public static void StopMonitor()
        {
            lock (sync)
                callback = null;
        }

        public static async Task WaitForNetworkAvailable()
        {
            while (!IsAvailable)
                await Task.Delay(1000).ConfigureAwait(false);
        }

        private static void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Action<bool> cb = callback;
            if (cb != null && !disableMsg)
                cb(e.IsAvailable);
        }
    }

    public static class NativeWin32
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }

    public static class Mitigations
    {
        /// <summary>The stand-in loads no module checks, so it never forces an exit.</summary>
        public static bool HasTriggeredExitDueToUnsafeModules { get { return false; } }
    }

    /// <summary>Runs the program elevated: either it already is, or it starts itself again with "runas".</summary>
    public class SelfElevationMgr
    {
        public enum Status
        {
            Allowed = 0,
            AlreadyElevated = Allowed,
            Elevated = 1,
            Failed = 2
        }

        public Status ElevateSelf(string args)
        {
            if (IsElevated())
                return Status.AlreadyElevated;
            try
            {
                var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, (args + " -admin").Trim())
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(start);
                return Status.Elevated;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Elevation failed: " + ex.Message);
                return Status.Failed;
            }
        }

        private static bool IsElevated()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return true;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    /// <summary>Values of the Windows product type (wProductType).</summary>
    public enum OSProductType
    {
        UNKNOWN = 0,
        WORKSTATION = 1,
        DOMAIN_CONTROLLER = 2,
        SERVER = 3
    }

    /// <summary>The Windows version and product type of this machine.</summary>
    public class TargetPlatform
    {
        /// <summary>Ordered by release.</summary>
        public enum WINDOWS_VERSION
        {
            UNKNOWN = 0,
            WINDOWS_XP,
            WINDOWS_VISTA,
            WINDOWS_7,
            WINDOWS_8,
            WINDOWS_8_1,
            WINDOWS_10
        }

        public TargetPlatform() { }

        /// <summary>Only the local machine is supported; null means this machine.</summary>
        public TargetPlatform(string machineName) : this() { }

        public WINDOWS_VERSION GetSystemVersion()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return WINDOWS_VERSION.WINDOWS_10; // off Windows (tests under Mono): a current Windows
            Version v = os.Version;
            if (v.Major >= 10) return WINDOWS_VERSION.WINDOWS_10;
            if (v.Major == 6)
            {
                switch (v.Minor)
                {
                    case 0: return WINDOWS_VERSION.WINDOWS_VISTA;
                    case 1: return WINDOWS_VERSION.WINDOWS_7;
                    case 2: return WINDOWS_VERSION.WINDOWS_8;
                    default: return WINDOWS_VERSION.WINDOWS_8_1;
                }
            }
            return v.Major == 5 ? WINDOWS_VERSION.WINDOWS_XP : WINDOWS_VERSION.UNKNOWN;
        }

        public OSProductType GetOSProductType()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return OSProductType.WORKSTATION; // off Windows (tests under Mono): a workstation
            try
            {
                var type = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string;
                switch (type)
                {
                    case "WinNT": return OSProductType.WORKSTATION;
                    case "LanmanNT": return OSProductType.DOMAIN_CONTROLLER;
                    case "ServerNT": return OSProductType.SERVER;
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogWarning("Cannot read the product type: " + ex.Message);
            }
            return OSProductType.UNKNOWN;
        }
    }

    public static class EmailValidation
    {
        private static readonly Regex pattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && pattern.IsMatch(email.Trim());
        }
    }

    /// <summary>Component ids of the installed products (bits of the cleanup masks).</summary>
    public enum ProductCode : uint
    {
        DRABERIA_ANTIMALWARE_SETUP = 1,
        DRABERIA_ANTIMALWARE_SETUP_64BIT = 2,
        ANTI_EXPLOIT_INSTALL = 4,
        ANTI_EXPLOIT_INSTALL_FILES = 8,
        DATA_SHREDDER_INSTALL = 512,
        PRIVACY_INSTALL = 2048,
        PRIVACY_INSTALL_64BIT = 4096,
        DRABERIA_VPN_INSTALL = 8192
    }

    public class InstalledSoftware
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public uint ProductId { get; set; }
        public string InstallLocation { get; set; }

        /// <summary>The ticket's product field: the name in lower-case words joined by '_', or "other".</summary>
        public string GetTicketProduct()
        {
            if (ProductId == 0 || string.IsNullOrWhiteSpace(Name))
                return "other";
            return Regex.Replace(Name.Trim().ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        }
    }

    /// <summary>Versions of the installed product, filled in by MbCheckFactory.GetUpdateInformation.</summary>
    public class UpdateInformation
    {
        public string InstallerVersion { get; set; }
        public string ControllerVersion { get; set; }
    }
}

namespace DrabeRia.Models
{
    internal static class ModelsPlaceholder { }
}
