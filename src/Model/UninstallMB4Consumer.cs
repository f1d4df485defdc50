/*
 * Finds where an installed application lives and runs its uninstaller silently, mapping each way
 * this can fail to an ExitCode. The location comes from the application's uninstall registry key,
 * checked in the 64-bit view and then the 32-bit one, with a fixed folder under Program Files as
 * the fallback. The uninstaller is started without a window and given five minutes, and it is
 * killed if it overruns; otherwise its own exit code is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using DrabeRia.JSON;
using DrabeRia.Libs;
using DrabeRia.SELTANIACommon;

namespace seltevan.Model
{
    public class UninstallMB4Consumer
    {
        /// <summary>
        /// Uninstall key read in both registry views; its InstallLocation value gives the folder
        /// that holds the uninstaller.
        /// </summary>
        private const string ConsumerUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{35065F43-4BB2-439A-BFF7-0F1014F2E0CD}_is1";
        /// <summary>
        /// Relative to Program Files, and used only when neither registry view yields a location.
        /// </summary>
        private const string ConsumerProgramFilesPath = @"Draberia\Anti-Malware";
        private const string InstallLocationValueName = "InstallLocation";
        private const string NoSurveySwitch = "/nosurvey";
        private const string SilentSwitch = "/silent";
        private const string UninstallProgramName = "mbuns.exe";
        private const string UninstallSwitch = "/uninstall";

        /// <summary>
        /// Returns FileNotFound when the folder is missing, ApplicationInitializationFailure when
        /// Start returns false, AccessDenied for any exception on start, Timeout after five
        /// minutes, UnknownError for other wait errors, and otherwise the uninstaller's exit code.
        /// </summary>
        public ExitCode Uninstall()
        {
            FileLogger.Instance.LogInfo("Begin uninstall consumer Draberia version 3 or greater");
            var uninstallLocation = FindUninstallLocation();
            FileLogger.Instance.LogDebug($"Uninstall location determined to be {uninstallLocation}, verify it exists");
            // A null location, which comes from a registry error, also lands here because
            // Directory.Exists returns false for null.
            if (!Directory.Exists(uninstallLocation))
            {
                FileLogger.Instance.LogInfo("Uninstall directory does not exits or you do not have access to it");
                return ExitCode.FileNotFound;
            }
            FileLogger.Instance.LogDebug("Create information to begin uninstallation process");
            var processStartInfo = new ProcessStartInfo(Path.Combine(uninstallLocation, UninstallProgramName))
            {
                Arguments = "/uninstall /nosurvey /silent",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // The using block disposes the Process handle on every return path, including the
            // error returns inside it.
            using (var uninstallProcess = new Process())
            {
                uninstallProcess.StartInfo = processStartInfo;
                FileLogger.Instance.LogInfo("Attempt to start the uninstall process");
                try
                {
                    if (!uninstallProcess.Start())
                    {
                        FileLogger.Instance.LogInfo("Process failed to start");
                        return ExitCode.ApplicationInitializationFailure;
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError($"Failed to start uninstall process: {ex}");
                    return ExitCode.AccessDenied;
                }
                FileLogger.Instance.LogInfo("Uninstallation process started successfully. Wait for exit with a timeout of 5 minutes");
                try
                {
                    // 5 minutes converts to 300000 ms; a false return means the uninstaller was
                    // still running.
                    if (!uninstallProcess.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                    {
                        // Thrown only to reach the timeout handler below, which kills the process.
                        throw new TimeoutException();
                    }
                }
                catch (TimeoutException)
                {
                    FileLogger.Instance.LogError($"Uninstallation timed out");
                    // Errors from Kill, such as the process having already exited, are ignored so
                    // the timeout code is still returned.
                    try { uninstallProcess.Kill(); } catch { }
                    return ExitCode.Timeout;
                }
                catch (Exception e)
                {
                    FileLogger.Instance.LogError($"An unexpected error occurred during uninstallation {e}");
                    try { uninstallProcess.Kill(); } catch { }
                    return ExitCode.UnknownError;
                }
                // The raw exit code is cast directly, so a value without a matching ExitCode
                // member passes through as a number.
                return (ExitCode)uninstallProcess.ExitCode;
            }
        }

        /// <summary>
        /// Returns the registry location if either view has one, otherwise the Program Files
        /// fallback, and null only when reading throws.
        /// </summary>
        private static string FindUninstallLocation()
        {
            // Check for the install path under the uninstall key in the 64-bit and then the 32-bit registry view
            // using the InstallLocation ValueName
            var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            string installLocation = null;
            try
            {
                installLocation = GetInstallLocationFromHiveKey(hklm64);
                if (!String.IsNullOrEmpty(installLocation))
                {
                    return installLocation;
                }
                installLocation = GetInstallLocationFromHiveKey(hklm32);
                if (!String.IsNullOrEmpty(installLocation))
                {
                    return installLocation;
                }
                var programFilesPath = Environment.GetEnvironmentVariable("ProgramFiles");
                // A missing or empty ProgramFiles variable falls back to the default system path.
                if (String.IsNullOrEmpty(programFilesPath)) { programFilesPath = "C:\\Program Files"; }
                return Path.Combine(programFilesPath, ConsumerProgramFilesPath);
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError($"Error reading from the registry. {ex}");
            }
            finally
            {
                // Both base keys are released whether the lookup returned, fell back or threw.
                hklm32.Dispose();
                hklm64.Dispose();
            }

            return installLocation;
        }

        /// <summary>
        /// Returns null when the key is absent or the value is missing or empty; Convert.ToString
        /// turns a missing value into an empty string.
        /// </summary>
        private static string GetInstallLocationFromHiveKey(RegistryKey hiveKey)
        {
            using (var registryKey = hiveKey.OpenSubKey(ConsumerUninstallKey))
            if (registryKey != null)
            {
                var installLocation = Convert.ToString(registryKey.GetValue(InstallLocationValueName));
                if (!String.IsNullOrEmpty(installLocation))
                {
                    return installLocation;
                }
            }
            return null;
        }

    }
}
