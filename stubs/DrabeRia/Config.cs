// Stand-in for the maker's libraries: the program's settings (DrabeRia.Libs.ConfigData), kept as config.json in the state folder.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DrabeRia.Libs
{
    /// <summary>
    /// Settings read lazily from Home.Folder\config.json and written back on every set. A change of
    /// state folder (SELTEVAN_HOME) makes the next access read that folder's file.
    /// </summary>
    public static class ConfigData
    {
        internal sealed class Values
        {
            public string FirstPage = "";
            public bool SendTelemetry = true;
            public bool AcceptLicense;
            public bool RepairPrivacy;
            public bool RepairSolsalix;
            public bool CleanBackup;
            public string GroupId = "";
            public string UserName = "";
            public string EmailAddress = "";
            public string TicketId = "";
            public int CollectLogTimeout = 5;
            public int SendLogTimeout = 15;
            [JsonConverter(typeof(VersionConverter))] public Version LatestMB3Installer;
            [JsonConverter(typeof(VersionConverter))] public Version LatestMB3Controller;
            [JsonConverter(typeof(VersionConverter))] public Version LatestMB3Database;
        }

        private static readonly object sync = new object();
        private static Values values;
        private static string loadedFrom;

        public static string FirstPage { get { return Get(v => v.FirstPage); } set { Set(v => v.FirstPage = value ?? ""); } }
        public static bool SendTelemetry { get { return Get(v => v.SendTelemetry); } set { Set(v => v.SendTelemetry = value); } }
        public static bool AcceptLicense { get { return Get(v => v.AcceptLicense); } set { Set(v => v.AcceptLicense = value); } }
        public static bool RepairPrivacy { get { return Get(v => v.RepairPrivacy); } set { Set(v => v.RepairPrivacy = value); } }
        public static bool RepairSolsalix { get { return Get(v => v.RepairSolsalix); } set { Set(v => v.RepairSolsalix = value); } }
        public static bool CleanBackup { get { return Get(v => v.CleanBackup); } set { Set(v => v.CleanBackup = value); } }
        public static string GroupId { get { return Get(v => v.GroupId); } set { Set(v => v.GroupId = value ?? ""); } }
        public static string UserName { get { return Get(v => v.UserName); } set { Set(v => v.UserName = value ?? ""); } }
        public static string EmailAddress { get { return Get(v => v.EmailAddress); } set { Set(v => v.EmailAddress = value ?? ""); } }
        public static string TicketId { get { return Get(v => v.TicketId); } set { Set(v => v.TicketId = value ?? ""); } }
        /// <summary>Minutes.</summary>
        public static int CollectLogTimeout { get { return Get(v => v.CollectLogTimeout); } set { Set(v => v.CollectLogTimeout = value); } }
        /// <summary>Minutes.</summary>
        public static int SendLogTimeout { get { return Get(v => v.SendLogTimeout); } set { Set(v => v.SendLogTimeout = value); } }
        public static Version LatestMB3Installer { get { return Get(v => v.LatestMB3Installer); } set { Set(v => v.LatestMB3Installer = value); } }
        public static Version LatestMB3Controller { get { return Get(v => v.LatestMB3Controller); } set { Set(v => v.LatestMB3Controller = value); } }
        public static Version LatestMB3Database { get { return Get(v => v.LatestMB3Database); } set { Set(v => v.LatestMB3Database = value); } }

        private static T Get<T>(Func<Values, T> read)
        {
            lock (sync)
                return read(Current());
        }

        private static void Set(Action<Values> write)
        {
            lock (sync)
            {
                Values current = Current();
                write(current);
                try
                {
                    File.WriteAllText(loadedFrom, JsonConvert.SerializeObject(current, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError("Cannot save settings: " + ex.Message);
                }
            }
        }

        private static Values Current()
        {
            string path = Path.Combine(Home.Folder, "config.json");
            if (values == null || path != loadedFrom)
            {
                values = Load(path);
                loadedFrom = path;
            }
            return values;
        }

        private static Values Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<Values>(File.ReadAllText(path)) ?? new Values();
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("Cannot read settings, using defaults: " + ex.Message);
            }
            return new Values();
        }
    }
}
