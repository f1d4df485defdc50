/*
 * Shared base for cleanup workflows that receive MbCleanFactory's ICleanup callbacks. Assigning
 * MbCleanup subscribes the instance to a factory, and Dispose unsubscribes and disposes that
 * factory. The failure and installation callbacks write Status, which starts as SUCCESS and is
 * overwritten by each later callback, so it holds the last outcome reported. SendComplete turns a
 * log upload result into the result of tcsTask.
 */
namespace seltevan.Helper
{
    public abstract class CleanupBase : DrabeRia.Libs.ICleanup, System.IDisposable
    {
        protected enum ERROR
        {
            SUCCESS = 0,
            NETWORK_FAILURE,
            DOWNLOAD_FAILURE,
            DOWNLOAD_ABORT,
            INSTALLATION_FAILURE
        }
        protected ERROR Status { get; set; }

        protected object parent;

        private DrabeRia.Libs.MbCleanFactory _mbclean;
        /// <summary>
        /// Write-only. The setter stores the factory and subscribes this instance to it.
        /// </summary>
        public DrabeRia.Libs.MbCleanFactory MbCleanup 
        {
            set {
                _mbclean = value;
                _mbclean.Subscribe(this);
            }
        }

        public CleanupBase(object caller)
        {
            parent = caller;
            Status = ERROR.SUCCESS;
        }
        /// <summary>
        /// Requires MbCleanup to have been assigned; otherwise _mbclean is null. AdvancedCleanup
        /// assigns it in its constructor.
        /// </summary>
        public void Dispose()
        {
            _mbclean.UnSubscribe(this);
            _mbclean.Dispose();
        }

        public abstract void StartCleanup();

        public virtual void DownloadSuccess(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting download success message.");
        }

        public virtual void DownloadFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting download failure message.");
            Status = ERROR.DOWNLOAD_FAILURE;
        }
        public virtual void DownloadAbort(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting download abort message.");
            Status = ERROR.DOWNLOAD_ABORT;
        }
        public virtual void NetworkFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting network failure message.");
            Status = ERROR.NETWORK_FAILURE;
        }

        public abstract void PostrebootTask();

        public abstract void DownloadStart(DrabeRia.Libs.ProgressEventArgs args);
        public abstract void DownloadProgress(DrabeRia.Libs.ProgressEventArgs args);
        /// <summary>
        /// Resets Status to SUCCESS, which replaces any download failure recorded earlier.
        /// </summary>
        public void InstallationSuccess(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting installation Success message.");
            Status = ERROR.SUCCESS;
        }
        public void InstallationFailure(DrabeRia.Libs.ProgressEventArgs args)
        {
            DrabeRia.Libs.FileLogger.Instance.LogInfo("Getting installation Failure message.");
            Status = ERROR.INSTALLATION_FAILURE;
        }
        public abstract void PostRebootComplete(DrabeRia.Libs.PostRebootEventArgs e);
        public abstract void CleanupComplete(DrabeRia.Libs.CleanupEventArgs args);

        /// <summary>
        /// A null args and a failed upload both complete tcs with false. A successful upload logs
        /// the file name and server id and completes it with true.
        /// </summary>
        public void SendComplete(DrabeRia.Libs.CompletionEventArgs e)
        {
            if (e != null)
            {
                string message;
                if (e.Success)
                {
                    message = string.Format("{0} is sent to duckworth server dw_id:{1}.", e.FileName, e.DuckworthId);
                    DrabeRia.Libs.FileLogger.Instance.LogInfo(message);

                    tcs.SetResult(true);
                }
                else
                {
                    message = string.Format("ERROR!! Failed to send {0} to duckworth server. !!!!!!", e.FileName);
                    DrabeRia.Libs.FileLogger.Instance.LogError(message);

                    tcs.SetResult(false);
                }
            }
            else
            {
                tcs.SetResult(false);
            }
        }
        public System.Threading.Tasks.Task<bool> tcsTask { get { return tcs.Task; } }
        /// <summary>
        /// A single TaskCompletionSource is created per instance. SetResult can complete it once,
        /// and a second call throws InvalidOperationException. volatile makes reads from other
        /// threads see the latest reference.
        /// </summary>
        protected volatile System.Threading.Tasks.TaskCompletionSource<bool> tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
    }
}
