/*
 * Contract for installing software from a download address with a license key and option strings;
 * it can be cancelled and must be disposed.
 */
namespace seltevan.Installation
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IInstallSoftware : IDisposable
    {
        Task<SoftwareInstallResult> Install(string downloadUri, string licenseKey, IEnumerable<string> options, CancellationToken cancellationToken);
    }
}
