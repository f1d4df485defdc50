/*
 * Wraps a system process behind an interface that mirrors Process members, so code can start a
 * process, wait on it and read its state through a replaceable object.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace seltevan.Wrappers
{
    public interface IProcess
    {
        /// <summary>
        /// These attributes repeat the ones on Process, keeping the member hidden from designers
        /// and serialization.
        /// </summary>
        [MonitoringDescription("ProcessExitCode")
        , Browsable(false)
        , DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        int ExitCode
        {
            get;
        }

        void Close();

        /// <summary>
        /// Exposes the underlying Process for callers that need members this interface does not
        /// list.
        /// </summary>
        Process ProcessInstance
        {
            get;
        }
        string ProcessName
        {
            get;
        }

        int Id
        {
            get;
        }

        bool Start();

        /// <summary>
        /// Start settings are set through their own wrapper interface rather than ProcessStartInfo.
        /// </summary>
        IProcessStartInfo StartInfo
        {
            get;
            set;
        }

        void WaitForExit();
        bool WaitForExit(int milliseconds);

        [Browsable(false)
        , MonitoringDescription("ProcessTerminated")
        , DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        bool HasExited
        {
            get;
        }

        [MonitoringDescription("ProcessEnableRaisingEvents")]
        [Browsable(false)]
        [DefaultValue(false)]
        bool EnableRaisingEvents
        {
            get;
            set;
        }

        void Dispose();

        void Initialize();
    }
}
