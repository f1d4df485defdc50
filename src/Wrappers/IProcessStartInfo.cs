/*
 * Abstraction of a few ProcessStartInfo settings, with Instance exposing a
 * System.Diagnostics.ProcessStartInfo object itself.
 */
namespace seltevan.Wrappers
{
    using System.Diagnostics;

    public interface IProcessStartInfo
    {
        string Arguments { get; set; }

        string FileName { get; set; }

        ProcessStartInfo Instance { get; }

        bool UseShellExecute { get; set; }

        bool RedirectStandardOutput { get; set; }

        string WorkingDirectory { get; set; }
    }
}
