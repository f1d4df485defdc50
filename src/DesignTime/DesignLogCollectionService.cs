namespace seltevan.DesignTime
{
    using seltevan.Model;
    using System;
    using System.Threading;

    /// <summary>
    /// This class is meant to be used to provide a service for use in desgin mode if no other
    /// interface implementation will be used.
    /// </summary>
    public class DesignLogCollectionService : ILogCollectionService
    {
        public void GatherLogs(bool shouldUpload, Action<LogCollectionStep, LogCollectionStatus, string> callback, CancellationTokenSource tokenSource = null) {}
    }
}
