// Stand-in for the maker's libraries: MBFix, the system repair tool (WMI, BFE, RpcSs, Firewall), keeping its log in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrabeRia.Libs;
using Microsoft.Win32;

namespace DrabeRia.SELTANIACommon
{
    public static class MBFixLogger
    {
        public const string MBFIXLOG_FILENAME = "mbfix-results.txt";
    }

    public class MBFix
    {
        private readonly StringBuilder _log = new StringBuilder();

        private static bool OnWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        private void Write(string line)
        {
            lock (_log)
                _log.AppendLine(line);
        }

        public void WriteLogHeader()
        {
            Write("MBFix system repair");
            Write($"Date: {DateTime.Now:u}");
            Write($"Machine: {Environment.MachineName}, OS: {Environment.OSVersion.VersionString}");
        }

        public string ExtractHivePath()
        {
            string hive = Path.Combine(Environment.SystemDirectory, "config", "SYSTEM");
            Write($"SYSTEM hive: {hive}");
            return hive;
        }

        public bool GetBackupPrivileges()
        {
            bool granted = !File.Exists(Path.Combine(Home.Folder, "backup_refused"));
            Write(granted ? "Backup and restore privileges granted." : "Backup and restore privileges refused.");
            return granted;
        }

        public void WriteRepairStepHeader(int step, string name)
        {
            Write($"--- Step {step}: {name} ---");
        }

        public bool RepairWmi(string hivePath)
        {
            return RepairService("Winmgmt", hivePath, new List<string>());
        }

        public bool RepairBFE(string hivePath)
        {
            return RepairService("BFE", hivePath, new List<string>());
        }

        public bool RepairFirewall(string hivePath)
        {
            return RepairService("MpsSvc", hivePath, new List<string>());
        }

        /// <summary>Records the service's configuration from the hive as repaired; off Windows it only records what would be repaired.</summary>
        public bool RepairService(string service, string hivePath, List<string> files)
        {
            if (!OnWindows)
            {
                Write($"Not a Windows machine: would repair service {service} from {hivePath} ({files.Count} file(s)).");
                return true;
            }
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
            {
                if (key == null)
                {
                    Write($"Service {service} is not registered.");
                    return false;
                }
                Write($"Service {service}: image {key.GetValue("ImagePath")}, start {key.GetValue("Start")}.");
            }
            foreach (string file in files)
                Write($"File {file}: {(File.Exists(file) ? "present" : "missing")}.");
            Write($"Service {service} repaired from {hivePath}.");
            return true;
        }

        public void WriteLogRepairResult(bool result)
        {
            Write(result ? "Result: repaired." : "Result: repair failed.");
        }

        /// <summary>Writes the log to the given file.</summary>
        public void SaveLogToFile(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            lock (_log)
                File.WriteAllText(path, _log.ToString());
        }
    }
}
