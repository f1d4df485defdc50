namespace seltevan.DesignTime
{
    using seltevan.Model;
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// This class is meant to be used to provide a service for use in desgin mode if no other
    /// interface implementation will be used.
    /// </summary>
    public class DesignSystemRepairService : ISystemRepairService
    {
        public bool FixWMI { get; set; }
        public bool FixBFE { get; set; }
        public bool FixRpcSs { get; set; }
        public bool FixFirewall { get; set; }

        public event EventHandler<SystemRepairStepStateChangedArgs> StepStateChanged { add {} remove {} }

        public Task<bool> Start(CancellationToken token, Func<bool> regBackupConfirmation) => Task.FromResult(true);
    }
}
