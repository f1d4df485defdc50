/*
 * Runs a sequence of registry and service repairs on a background task and reports progress for
 * each step through an event. Start first marks every step Pending. The task then backs up the
 * registry, prepares the hive file and backup privileges through the shared MBFix instance, runs
 * each repair whose flag is set in a fixed order, and finally copies the repair log to the common
 * desktop. The flags are read when the task runs, so they should be set before Start is called.
 * Cancellation is checked only between steps, never inside one.
 */
using DrabeRia.Libs;
using DrabeRia.SELTANIACommon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace seltevan.Model
{
    public class SystemRepairService : ISystemRepairService
    {
        /// <summary>
        /// Shared helper that writes the repair log and performs each repair; the hive path it
        /// extracts is passed back into every repair call.
        /// </summary>
        MBFix _mbfix = new MBFix();

        #region ISystemRepairService

        public bool FixWMI { get; set; }
        public bool FixBFE { get; set; }
        public bool FixRpcSs { get; set; }
        public bool FixFirewall { get; set; }

        /// <summary>
        /// Raised once for each step state change; a step whose flag is off stays at Pending
        /// because no further event is raised for it.
        /// </summary>
        public event EventHandler<SystemRepairStepStateChangedArgs> StepStateChanged;

        /// <summary>
        /// Returns true when the run finishes, and false when pre-operations fail or the user
        /// declines to continue without a backup; a cancellation observed between steps leaves the
        /// task Canceled instead. The confirmation delegate is called on the background thread.
        /// </summary>
        public System.Threading.Tasks.Task<bool> Start(CancellationToken token, Func<bool> regBackupConfirmation)
        {
            // These six Pending events fire synchronously on the caller's thread, before the task
            // is scheduled.
            RaiseStepStateChanged(SystemRepairStep.PreOperations, Helpers.StepState.Pending);
            RaiseStepStateChanged(SystemRepairStep.WMI, Helpers.StepState.Pending);
            RaiseStepStateChanged(SystemRepairStep.BFE, Helpers.StepState.Pending);
            RaiseStepStateChanged(SystemRepairStep.RpcSs, Helpers.StepState.Pending);
            RaiseStepStateChanged(SystemRepairStep.Firewall, Helpers.StepState.Pending);
            RaiseStepStateChanged(SystemRepairStep.PostOperations, Helpers.StepState.Pending);

            Stopwatch stopWatch = null;

            // Passing the token here means a token that is already cancelled prevents the body
            // from running at all.
            return Task.Factory.StartNew(() =>
            {
                FileLogger.Instance.LogInfo("System Repair started");

                stopWatch = new Stopwatch();
                stopWatch.Start();

                RaiseStepStateChanged(SystemRepairStep.PreOperations, Helpers.StepState.Running);

                // A failed or incomplete backup does not stop the run by itself; the delegate
                // decides, and a false answer ends the run before any repair.
                if (!BackupRegistry())
                {
                    if (!regBackupConfirmation())
                    {
                        FileLogger.Instance.LogInfo("User opted to not continue with system repair.");
                        stopWatch.Stop();
                        return false;
                    }
                    else
                    {
                        FileLogger.Instance.LogInfo("User opted to continue with system repair.");
                    }
                }

                _mbfix.WriteLogHeader();

                // Every repair call needs this path, so an empty result aborts the run.
                string hiveFile = _mbfix.ExtractHivePath();
                if (String.IsNullOrEmpty(hiveFile))
                {
                    FileLogger.Instance.LogError("Unable to extract hive file.");
                    stopWatch.Stop();
                    return false;
                }
                if (!_mbfix.GetBackupPrivileges())
                {
                    FileLogger.Instance.LogError("Unable to adjust token privileges.");
                    stopWatch.Stop();
                    return false;
                }

                // ThrowIfCancellationRequested raises OperationCanceledException with the same
                // token, which the task treats as cancellation rather than failure.
                token.ThrowIfCancellationRequested();

                RaiseStepStateChanged(SystemRepairStep.PreOperations, Helpers.StepState.Completed);

                FileLogger.Instance.LogInfo(string.Format("Hive file extracted at '{0}'", hiveFile));

                // This list only feeds the log line below; the repairs themselves read the flags
                // again.
                List<string> selected_fixes = new List<string>();

                if (FixWMI)
                    selected_fixes.Add("WMI");

                if (FixBFE)
                    selected_fixes.Add("BFE");

                if (FixRpcSs)
                    selected_fixes.Add("RpcSs");

                if (FixFirewall)
                    selected_fixes.Add("Firewall");

                FileLogger.Instance.LogInfo(string.Format("Selected fixes: {0}", string.Join(",", selected_fixes)));

                // Step numbers count only the repairs that run: with only BFE and Firewall
                // selected, BFE is step 1 and Firewall is step 2.
                int repair_step = 0;

                if (FixWMI)
                {
                    RaiseStepStateChanged(SystemRepairStep.WMI, Helpers.StepState.Running);
                    _mbfix.WriteRepairStepHeader(++repair_step, "WMI");

                    var result = _mbfix.RepairWmi(hiveFile);

                    _mbfix.WriteLogRepairResult(result);
                    RaiseStepStateChanged(SystemRepairStep.WMI, Helpers.StepState.Completed);
                }

                // A cancellation requested while WMI was being repaired takes effect here, before
                // BFE starts.
                token.ThrowIfCancellationRequested();

                if (FixBFE)
                {
                    RaiseStepStateChanged(SystemRepairStep.BFE, Helpers.StepState.Running);

                    _mbfix.WriteRepairStepHeader(++repair_step, "BFE");

                    var result = _mbfix.RepairBFE(hiveFile);

                    _mbfix.WriteLogRepairResult(result);
                    RaiseStepStateChanged(SystemRepairStep.BFE, Helpers.StepState.Completed);
                }

                token.ThrowIfCancellationRequested();

                if (FixRpcSs)
                {
                    RaiseStepStateChanged(SystemRepairStep.RpcSs, Helpers.StepState.Running);
                    _mbfix.WriteRepairStepHeader(++repair_step, "RpcSs");

                    List<string> files = new List<string>();

                    // RpcSs is repaired through the generic service routine, with its DLL path
                    // expanded from %SystemRoot%.
                    files.Add(System.Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\rpcss.dll"));

                    var result = _mbfix.RepairService("RpcSs", hiveFile, files);

                    _mbfix.WriteLogRepairResult(result);
                    RaiseStepStateChanged(SystemRepairStep.RpcSs, Helpers.StepState.Completed);
                }

                token.ThrowIfCancellationRequested();

                if (FixFirewall)
                {
                    RaiseStepStateChanged(SystemRepairStep.Firewall, Helpers.StepState.Running);
                    _mbfix.WriteRepairStepHeader(++repair_step, "Firewall");

                    var result = _mbfix.RepairFirewall(hiveFile);

                    _mbfix.WriteLogRepairResult(result);
                    RaiseStepStateChanged(SystemRepairStep.Firewall, Helpers.StepState.Completed);
                }

                // No cancellation check follows the Firewall step, so once that check has passed,
                // post-operations always run.
                RaiseStepStateChanged(SystemRepairStep.PostOperations, Helpers.StepState.Running);

                // Copy log file to the desktop
                string desktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), MBFixLogger.MBFIXLOG_FILENAME);

                // A failed copy is logged but does not change the true result.
                try
                {
                    _mbfix.SaveLogToFile(desktopPath);
                }
                catch (Exception e)
                {
                    // Arguments map by index: {0} is the desktop path, {1} the exception message
                    // and {2} the log file name.
                    FileLogger.Instance.LogError(string.Format("Error copying '{2}' to the Desktop. {0}: {1}",
                        desktopPath, e.Message, MBFixLogger.MBFIXLOG_FILENAME));
                }

                RaiseStepStateChanged(SystemRepairStep.PostOperations, Helpers.StepState.Completed);

                stopWatch.Stop();

                // The G format prints the elapsed TimeSpan in general long form, for example
                // 0:00:01:05.1230000.
                FileLogger.Instance.LogInfo(string.Format("System Repair took {0:G}.", stopWatch.Elapsed));

                return true;
            }, token);
        }
        #endregion

        /// <summary>
        /// Handlers run on whichever thread raises the event, which is the task's thread for every
        /// call except the initial Pending ones.
        /// </summary>
        private void RaiseStepStateChanged(SystemRepairStep step, Helpers.StepState state)
        {
            if (StepStateChanged != null)
            {
                StepStateChanged(this, new SystemRepairStepStateChangedArgs() { Step = step, State = state });
            }
        }

        /// <summary>
        /// Runs the ERUNT.exe found beside the calling assembly to dump the system and user
        /// registry hives into a folder under %systemroot%. Success is then judged only by whether
        /// six expected hive files exist there.
        /// </summary>
        private bool BackupRegistry()
        {
            FileLogger.Instance.LogInfo("Starting registry backup");
            var ExecutableLocation = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var psi = new ProcessStartInfo();

            string erunt_out_path = Environment.ExpandEnvironmentVariables(@"%systemroot%\ERUNT\SELTANIA");

            psi.FileName = ExecutableLocation + @"\ERUNT.exe";
            // Quoting keeps the output folder a single argument even if the expanded path contains
            // spaces.
            psi.Arguments = string.Format("\"{0}\" sysreg curuser otherusers /noconfirmdelete /noprogresswindow", erunt_out_path);

            psi.UseShellExecute = false;

            try
            {
                if (!Directory.Exists(erunt_out_path))
                {
                    FileLogger.Instance.LogInfo(string.Format("Create Registry backup folder: '{0}'", erunt_out_path));
                    Directory.CreateDirectory(erunt_out_path);
                }

                // Process.Start can return null when no new process is started, and that is
                // treated as a failed backup.
                Process proc = Process.Start(psi);
                if (proc == null)
                {
                    FileLogger.Instance.LogError("Registry backup failed");
                    return false;
                }

                // Backup registry might take a while. We set the timeout to 3 minutes.
                if (!proc.WaitForExit(3 * 60 * 1000))
                {
                    FileLogger.Instance.LogError(string.Format("Registry backup didn't finish in {0} minutes", 3));
                    proc.Kill();
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception from creating the folder, starting the tool or waiting on it is
                // logged with the command used and reported as failure.
                FileLogger.Instance.LogError(string.Format("OutputPath and Executable Filename '{0}'", psi.FileName));
                FileLogger.Instance.LogError(string.Format("Command Arguments '{0}'", psi.Arguments));
                FileLogger.Instance.LogError("Registry backup failed. " + e.Message);
                return false;
            }

            // Double check the registry backup was created: These files must be in the reg backup folder
            if (!File.Exists(erunt_out_path + @"\BCD") ||
               (!File.Exists(erunt_out_path + @"\DEFAULT")) ||
               (!File.Exists(erunt_out_path + @"\SAM")) ||
               (!File.Exists(erunt_out_path + @"\SECURITY")) ||
               (!File.Exists(erunt_out_path + @"\SOFTWARE")) ||
               (!File.Exists(erunt_out_path + @"\SYSTEM")))
            {
                // Each missing file is logged separately, so the log shows which of the six are
                // absent.
                FileLogger.Instance.LogError("Missing one of more registry backup files");
                if (!File.Exists(erunt_out_path + @"\BCD"))
                    FileLogger.Instance.LogError(string.Format("Missing: {0}", erunt_out_path + @"\BCD"));
                if (!File.Exists(erunt_out_path + @"\DEFAULT"))
                    FileLogger.Instance.LogError(string.Format("Missing: {0}", erunt_out_path + @"\DEFAULT"));
                if (!File.Exists(erunt_out_path + @"\SAM"))
                    FileLogger.Instance.LogError(string.Format("Missing: {0}", erunt_out_path + @"\SAM"));
                if (!File.Exists(erunt_out_path + @"\SECURITY"))
                    FileLogger.Instance.LogError(string.Format("Missing: {0}", erunt_out_path + @"\SECURITY"));
                if (!File.Exists(erunt_out_path + @"\SOFTWARE"))
                    FileLogger.Instance.LogError(string.Format("Missing: {0}", erunt_out_path + @"\SOFTWARE"));
                if (!File.Exists(erunt_out_path + @"\SYSTEM"))
                    FileLogger.Instance.LogError(string.Format("Missing: {0}", erunt_out_path + @"\SYSTEM"));
                return false;
            }

            FileLogger.Instance.LogInfo("Registry backup succeeded");
            return true;
        }

    }
}
