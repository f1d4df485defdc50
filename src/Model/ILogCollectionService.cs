/*
 * Contract for gathering logs and optionally uploading them, with progress reported step by step
 * through a callback.
 */
namespace seltevan.Model
{
    using seltevan.Helpers;
    using System;
    using System.Threading;

    public enum LogCollectionStep
    {
        Tool,
        Collection,
        Compression,
        Upload
    };

    public enum LogCollectionStatus
    {
        Started,
        Success,
        Failure,
        UploadExceeded,
        Canceled
    }

    /// <summary>
    /// Log collection service interface
    /// </summary>
    public interface ILogCollectionService
    {
        /// <summary>
        /// The callback receives the current step, its status and a message; tokenSource defaults
        /// to null.
        /// </summary>
        void GatherLogs(bool shouldUpload, Action<LogCollectionStep, LogCollectionStatus, string> callback, CancellationTokenSource tokenSource = null);

    }
}
