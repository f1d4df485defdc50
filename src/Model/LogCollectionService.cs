/*
 * Runs log collection synchronously on the calling thread in four reported steps: mbcheck
 * collection, FRST collection, mbgrab packaging, and finally an upload or a copy to the desktop.
 * Each step reports Started and then an outcome through the callback. The current step is kept in
 * operation so that the catch blocks report against it. Collectors are owned by a DisposableList
 * and disposed when control leaves the using block, early returns included. Waits use minute
 * timeouts from ConfigData and the shared token; cancelling that token ends the run with a
 * Canceled report.
 */
using seltevan.Properties;
using System;
using System.Threading;
using System.Threading.Tasks;
using DrabeRia.Libs;
using System.Collections.Generic;
using System.IO;

namespace seltevan.Model
{
    public class LogCollectionService : ILogCollectionService
    {
        public void GatherLogs(bool shouldUpload, Action<LogCollectionStep, LogCollectionStatus, string> callback, CancellationTokenSource tokenSource)
        {
            // Stays empty until mbgrab produces its file, so every callback before that passes an
            // empty path.
            string logFilePath = "";
            LogCollectionStep operation = LogCollectionStep.Collection;
            // A null source is replaced so that later Token reads do not throw. The caller never
            // holds this new source, so it cannot cancel it.
            tokenSource = tokenSource ?? new CancellationTokenSource();

            try
            {
                // added timeout for each job: maximum of 5 minutes for each job for mbcheck and mbgrab, 15 mins for FRST, and 15 mins for uploads *2
                var stopwatch = new System.Diagnostics.Stopwatch();
                // Minutes from ConfigData. For example, a CollectLogTimeout of 5 gives 300000 ms
                // for each wait built from it.
                var collectLogTimeout = new TimeSpan(0 /* Hrs */, ConfigData.CollectLogTimeout /* Mins */, 0 /* Secs */);
                var sendLogTimeout = new TimeSpan(0 /* Hrs */, ConfigData.SendLogTimeout /* Mins */, 0 /* Secs */);
                TimeSpan remainingTimeFromPreviousStep;
                using (var disposableList = new DisposableList()) //to remove temporary notification images created in the user context.
                {
                    List<Task> awaitableTasks = new List<Task>();
                    operation = LogCollectionStep.Collection;
                    callback(operation, LogCollectionStatus.Started, logFilePath);
                    stopwatch.Start();

                    // wait listener created in the user context to kill notification app.
                    if (shouldUpload)
                    {
                        SendMbCheckJson sendMbCheck = new SendMbCheckJson(tokenSource);
                        // The send task joins the WaitAll below, so step 1 also waits for it under
                        // the same timeout.
                        awaitableTasks.Add(sendMbCheck.LaunchSendTask());
                    }

                    // Collect mbCheck Json and log - group 1.
                    var collectMbChkLogs = disposableList.Add(new CollectMbchecklogs());
                    collectMbChkLogs.CollectLogs(tokenSource);
                    awaitableTasks.Add(collectMbChkLogs.tcsTask);
                                       
                    // Returns false on timeout while the tasks keep running; a cancelled token
                    // makes it throw OperationCanceledException instead.
                    bool allCompleted = Task.WaitAll(awaitableTasks.ToArray(), Convert.ToInt32(collectLogTimeout.TotalMilliseconds), tokenSource.Token);
                    stopwatch.Stop();
                    var elapsed = stopwatch.Elapsed;
                    // FRST gets what step 1 left of the collect budget. For example, with 5
                    // minutes and 1:30 used, the FRST wait is 3:30.
                    remainingTimeFromPreviousStep = collectLogTimeout - elapsed;

                    if (allCompleted)
                    {
                        FileLogger.Instance.LogInfo(string.Format("Collecting log files(mbcheck JSON, mbcheck log) took {0:G}.", elapsed));
                    }
                    else
                    {
                        FileLogger.Instance.LogWarning("Log files (mbcheck JSON, mbcheck log) were not collected completely due to a timeout.");
                        // After a timeout the FRST step gets the full budget again instead of
                        // almost nothing.
                        remainingTimeFromPreviousStep = collectLogTimeout;
                    }
                    
                    // Step 1 is reported as Success even after a timeout; the timeout only reaches
                    // the log.
                    callback(operation, LogCollectionStatus.Success, logFilePath);

                    // Collect FRST logs - group 2.
                    operation = LogCollectionStep.Tool;
                    callback(operation, LogCollectionStatus.Started, logFilePath);

                    // Restart resets the stopwatch, so each elapsed time is that step's own.
                    stopwatch.Restart();
                    var collectFrstLogs = disposableList.Add(new CollectFrstLogs());
                    collectFrstLogs.CollectLogs(tokenSource);
                    // A FRST timeout is logged, but the step still reports Success.
                    bool isCompleted = collectFrstLogs.tcsTask.Wait(Convert.ToInt32(remainingTimeFromPreviousStep.TotalMilliseconds), tokenSource.Token);
                    if (!isCompleted)
                    {
                        FileLogger.Instance.LogWarning("Log files (FRST) was not collected completely due to a timeout.");
                    }
                    stopwatch.Stop();
                    elapsed = stopwatch.Elapsed;
                    FileLogger.Instance.LogInfo(string.Format("Collecting log files(FRST) took {0:G}.", elapsed));
                    callback(operation, LogCollectionStatus.Success, logFilePath);

                    // Collect mbGrab Logs - group 3.
                    operation = LogCollectionStep.Compression;
                    callback(operation, LogCollectionStatus.Started, logFilePath);

                    string grabFileName = string.Empty;
                    stopwatch.Restart();
                    var collectMbgrabLogs = disposableList.Add(new CollectMbgrabLogs());
                    collectMbgrabLogs.CollectLogs(tokenSource);
                    awaitableTasks.Add(collectMbgrabLogs.tcsTask);
                    // mbgrab waits against the full collect timeout, not the remainder.
                    isCompleted = collectMbgrabLogs.tcsTask.Wait(Convert.ToInt32(collectLogTimeout.TotalMilliseconds), tokenSource.Token);
                    if (!isCompleted)
                    {
                        FileLogger.Instance.LogWarning("Log files (mbgrab) was not collected completely due to a timeout.");
                        callback(operation, LogCollectionStatus.Failure, logFilePath);
                        // The early return still disposes the collectors through the using block.
                        return;
                    }
                    stopwatch.Stop();
                    grabFileName = collectMbgrabLogs.GrabFileName;
                    logFilePath = grabFileName;
                    // A completed task with no file name also counts as a failure, because there
                    // is then nothing to upload or copy.
                    if (string.IsNullOrEmpty(grabFileName))
                    {
                        FileLogger.Instance.LogWarning("Log files (mbgrab) was not collected completely due to an error.");
                        callback(operation, LogCollectionStatus.Failure, logFilePath);
                        return;
                    }
                    elapsed = stopwatch.Elapsed;
                    FileLogger.Instance.LogInfo(string.Format("Collecting log file(mbgrab) took {0:G}.", elapsed));
                    callback(operation, LogCollectionStatus.Success, logFilePath);

                    // Upload mbGrab file - group 4.
                    operation = LogCollectionStep.Upload;
                    callback(operation, LogCollectionStatus.Started, logFilePath);

                    // Without an upload, the Upload step stands for copying the zip to the
                    // desktop.
                    if (shouldUpload)
                    {
                        // Start a log upload task to the Ticket Request Service(API)
                        stopwatch.Restart();
                        var uploadLogTask = new UploadLogs();
                        uploadLogTask.UploadLog(grabFileName, true, tokenSource);
                        // The upload waits against its own SendLogTimeout budget.
                        bool isSendingFinishedOnTime = uploadLogTask.tcsTask.Wait(Convert.ToInt32(sendLogTimeout.TotalMilliseconds), tokenSource.Token);
                        stopwatch.Stop();
                        elapsed = stopwatch.Elapsed;
                        // Check if file sending took more time than the remaining allowed time.
                        if (isSendingFinishedOnTime)
                        {
                            // When it was finished successfully.
                            FileLogger.Instance.LogInfo(string.Format("Uploading mbst-grab-results.zip took {0:G}.", elapsed));

                            // A true task result means the upload produced a result object; that
                            // object's Success flag then picks Success or Failure.
                            if (uploadLogTask.tcsTask.Result)
                            {
                                var eventArgs = uploadLogTask.result;

                                LogCollectionStatus logStatus = eventArgs.Success ? 
                                                                LogCollectionStatus.Success : 
                                                                LogCollectionStatus.Failure;

                                // HTTP 429 (Too Many Requests) replaces the chosen status with
                                // UploadExceeded.
                                if (eventArgs.StatusCode == 429)
                                {
                                    logStatus = LogCollectionStatus.UploadExceeded;
                                }

                                callback(operation, logStatus, grabFileName);
                            }
                            else
                                callback(operation, LogCollectionStatus.Failure, logFilePath);
                        }
                        else
                        {
                            // When it was not finished on time
                            FileLogger.Instance.LogInfo(@"Uploading mbst-grab-results.zip timed out.");
                            // After the timeout the code waits, with no limit and no token, for
                            // the upload task to finish. It then copies the zip to the desktop and
                            // reports Failure whatever the copy returned.
                            uploadLogTask.HandleSendingLogFilesTimeout();
                            // Wait until we get the response file back from the server.
                            uploadLogTask.tcsTask.Wait();
                            MoveFileToDesktop(grabFileName);
                            callback(operation, LogCollectionStatus.Failure, logFilePath);
                        }
                    }
                    else
                    {
                        // Reports Success only when the copy to the desktop worked.
                        if (!MoveFileToDesktop(grabFileName))
                            callback(operation, LogCollectionStatus.Failure, logFilePath);
                        else
                            callback(operation, LogCollectionStatus.Success, logFilePath);

                    }
                } // end of DisposableList 
            }
            catch (OperationCanceledException ex)
            {
                // Waits that were given the token throw this when it is cancelled, and the step in
                // progress is reported as Canceled.
                FileLogger.Instance.LogInfo(ex.Message);
                callback(operation, LogCollectionStatus.Canceled, logFilePath);
            }
            catch (AggregateException e)
            {
                // AggregateException is logged and reported as a failure of the current step.
                foreach (var ie in e.InnerExceptions)
                {
                    FileLogger.Instance.LogError(e.Message + " " + ie.Message);
                }
                callback(operation, LogCollectionStatus.Failure, logFilePath);
            }
        }

        /// <summary>
        /// Copies the file to the all-users desktop and keeps the source. Returns false when that
        /// folder is missing or any file operation throws.
        /// </summary>
        private bool MoveFileToDesktop(string path)
        {
            try
            {
                var destDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                if (!Directory.Exists(destDir))
                {
                    FileLogger.Instance.LogWarning("Desktop folder doesn't exist.");
                    return false;
                }
                var filename = Path.GetFileName(path);
                destDir = Path.Combine(destDir, filename);
                // File.Copy without overwrite throws if the target exists, so an older file with
                // the same name is deleted first.
                if (File.Exists(destDir))
                    File.Delete(destDir);
                File.Copy(path, destDir);
                FileLogger.Instance.LogDebug(string.Format("Zip file created (copied to) at {0}", destDir));
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError(ExceptionInfo.GetExceptionMessage(ex));
                return false;
            }

            return true;
        }
    }
}
