/*
 * Shared base for cleanup handlers: it holds the MbCleanFactory subscription, a Status code set by
 * the download and installation callbacks, and a task that completes when the log upload reports
 * back. Setting MbCleanup subscribes the instance, and Dispose unsubscribes and disposes the
 * factory. Subclasses read Status after a failed download to pick their error text. SendComplete,
 * passed as the upload callback, completes tcsTask with true on success and false otherwise, and
 * copies the log to the common desktop when an upload fails.
 */
using DrabeRia.Libs;
using System;
using System.IO;
using System.Threading.Tasks;

namespace seltevan.Model
{
    public abstract class CleanupBase : ICleanup, IDisposable
    {
        protected enum ERROR
        {
            SUCCESS = 0,
            NETWORK_FAILURE = 1,
            DOWNLOAD_FAILURE = 2,
            DOWNLOAD_ABORT = 3,
            INSTALLATION_FAILURE = 4
        }

        public CleanupBase()
        {
            // Only InstallationSuccess returns Status to SUCCESS; DownloadSuccess leaves it
            // unchanged, so a failure code stays until an installation succeeds.
            Status = ERROR.SUCCESS;
        }

        /// <summary>
        /// Set only through the MbCleanup setter; subclasses keep their own reference to the same
        /// factory.
        /// </summary>
        private MbCleanFactory _mbclean;

        public abstract void PostrebootTask();

        [Obsolete("Use StartCleanup with RepairContext", true)]
        public abstract void StartCleanup(bool skipRebootSetup = false, bool isRepairCleanup = false);
        public abstract void StartCleanup(RepairContext context);

        public abstract void DownloadStart(ProgressEventArgs args);
        public abstract void DownloadProgress(ProgressEventArgs args);
        public abstract void PostRebootComplete(DrabeRia.Libs.PostRebootEventArgs e);
        public abstract void CleanupComplete(CleanupEventArgs args);

        protected ERROR Status { get; set; }

        public MbCleanFactory MbCleanup 
        {
            set
            {
                _mbclean = value;
                // Subscribing registers this object to receive the factory's callbacks.
                _mbclean.Subscribe(this);
            }                 
        }

        public Task<bool> tcsTask { get { return tcs.Task; } }
        /// <summary>
        /// Created once per instance and completed by SendComplete; SetResult throws if the task
        /// has already completed, so SendComplete can finish only once per instance.
        /// </summary>
        protected volatile TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        public void Dispose()
        {
            // Throws NullReferenceException if MbCleanup was never set.
            _mbclean.UnSubscribe(this);
            _mbclean.Dispose();
        }

        public virtual void DownloadSuccess(ProgressEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting download success message.");
        }

        public virtual void DownloadFailure(ProgressEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting download failure message.");
            Status = ERROR.DOWNLOAD_FAILURE;
        }

        public virtual void DownloadAbort(ProgressEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting download abort message.");
            Status = ERROR.DOWNLOAD_ABORT;
        }

        public virtual void NetworkFailure(ProgressEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting network failure message.");
            Status = ERROR.NETWORK_FAILURE;
        }

        public void InstallationSuccess(ProgressEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting installation Success message.");
            Status = ERROR.SUCCESS;
        }

        public void InstallationFailure(ProgressEventArgs args)
        {
            FileLogger.Instance.LogInfo("Getting installation Failure message.");
            Status = ERROR.INSTALLATION_FAILURE;
        }

        public virtual void SendComplete(CompletionEventArgs e)
        {
            if (e != null)
            {
                if (e.Success)
                {
                    var msg = $"{e.FileName} is sent to duckworth server dw_id:{e.DuckworthId}.";
                    FileLogger.Instance.LogInfo(msg);
                    tcs.SetResult(true);                                       
                    // GroupId is cleared only after a successful upload.
                    if (ConfigData.GroupId != "")
                    {
                        ConfigData.GroupId = "";
                    }
                }
                else
                {
                    var msg = $"Failed to upload {e.FileName} to the server. Copying file to the desktop.";
                    FileLogger.Instance.LogError(msg);
                    // The copy runs before tcs completes, so awaiting tcsTask also waits for the
                    // desktop copy.
                    MoveLogToDesktop(e.FileName);
                    tcs.SetResult(false);
                    return;
                }                    
            }
            else
            {
                // A null argument counts as a failed upload but copies nothing.
                tcs.SetResult(false);
            }
        }

        protected void MoveLogToDesktop(string source)
        {
            // The file is copied rather than moved, so the source stays in place, and a desktop
            // file with the same name is overwritten. A failure to create the directory or copy
            // the file is logged without throwing.
            var commonDesktopPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            if (!Directory.Exists(commonDesktopPath))
            {
                try
                {
                    Directory.CreateDirectory(commonDesktopPath);
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.LogError($"Failed to create missing Desktop path. {ex.Message}");
                    return;
                }
            }

            var filename = Path.GetFileName(source);
            var destination = Path.Combine(commonDesktopPath,filename);
            try
            {
                File.Copy(source, destination, true);
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError($"Failed to copy log file to the desktop. {ex.Message}");
            }

        }
    }
}
