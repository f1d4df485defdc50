/*
 * Immutable outcome of an install attempt: an exit code, a message and an optional exception, all
 * fixed at construction.
 */
using System;

namespace seltevan.Installation
{
    public class SoftwareInstallResult
    {
        public Exception Exception { get; }
        public ExitCode ExitCode { get; }
        public string Message { get; }

        /// <summary>
        /// Exception defaults to null for outcomes that have none.
        /// </summary>
        public SoftwareInstallResult(ExitCode exitCode, string message, Exception exception = null)
        {
            this.ExitCode = exitCode;
            this.Message = message;
            this.Exception = exception;
        }
    }
}
