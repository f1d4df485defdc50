/*
 * Contract for a system repair run where flags choose which steps apply, an event reports each
 * step's state, and the task yields a bool.
 */
namespace seltevan.Model
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public enum SystemRepairStep
    {
        PreOperations,
        WMI,
        BFE,
        RpcSs,
        Firewall,
        PostOperations,
    }

    public interface ISystemRepairService
    {
        bool FixWMI { get; set; }
        bool FixBFE { get; set; }
        bool FixRpcSs { get; set; }
        bool FixFirewall { get; set; }

        event EventHandler<SystemRepairStepStateChangedArgs> StepStateChanged;

        /// <summary>
        /// The caller supplies a cancellation token and a function returning bool that confirms a
        /// registry backup.
        /// </summary>
        Task<bool> Start(CancellationToken token, Func<bool> regBackupConfirmation);
    }
}
