namespace seltevan.Wrappers
{
    using System.Diagnostics;

    using Process = System.Diagnostics.Process;

    /// <summary>
    /// Process wrapper.
    /// </summary>
    public class ProcessWrapper : IProcess
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessWrapper"/> class.
        /// </summary>
        public ProcessWrapper()
        {
            this.Initialize();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the wrapper.
        /// </summary>
        public void Initialize()
        {
            // Each call makes a new Process; the StartInfo wrapper cached earlier still refers to
            // the previous process's start info.
            this.ProcessInstance = new Process();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the exit code.
        /// </summary>
        public int ExitCode
        {
            get
            {
                // Process.ExitCode throws if the process has not exited or was never started, so
                // call WaitForExit or check HasExited first.
                return this.ProcessInstance.ExitCode;
            }
        }

        /// <summary>
        /// Closes resources.
        /// </summary>
        public void Close()
        {
            this.ProcessInstance.Close();
        }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        public Process ProcessInstance { get; private set; }

        /// <summary>
        /// Gets is process name.
        /// </summary>
        public string ProcessName
        {
            get
            {
                return this.ProcessInstance.ProcessName;
            }
        }

        /// <summary>
        /// Gets the Id.
        /// </summary>
        public int Id
        {
            get
            {
                return this.ProcessInstance.Id;
            }
        }

        /// <summary>
        /// Starts the process.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool Start()
        {
            // Returns false when no new process was started, for example when shell execution
            // reused an existing one.
            return this.ProcessInstance.Start();
        }
        #endregion

        #region Private Fields

        private IProcessStartInfo _startInfo;

        #endregion

        /// <summary>
        /// Gets or sets the start info.
        /// </summary>
        public IProcessStartInfo StartInfo
        {
            get
            {
                // The first read wraps the process's own start info, so setting values on Instance
                // configures this process.
                return this._startInfo 
                        ?? (this._startInfo = new ProcessStartInfoWrapper(this.ProcessInstance.StartInfo));
            }
            
            set
            {
                this._startInfo = value;
                // A null value throws here, after the field has already been set to null.
                this.ProcessInstance.StartInfo = this._startInfo.Instance;
            }
        }

        /// <summary>
        /// Waits for exist.
        /// </summary>
        public void WaitForExit()
        {
            this.ProcessInstance.WaitForExit();
        }

        /// <summary>
        /// Waits for exist.
        /// </summary>
        /// <param name="milliseconds">
        /// The milliseconds.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool WaitForExit(int milliseconds)
        {
            // Returns false on timeout and the process keeps running; -1 waits with no limit.
            return this.ProcessInstance.WaitForExit(milliseconds);
        }

        /// <summary>
        /// Gets a value indicating whether has exited.
        /// </summary>
        public bool HasExited
        {
            get { return this.ProcessInstance.HasExited; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether enable raising events.
        /// </summary>
        public bool EnableRaisingEvents
        {
            get { return this.ProcessInstance.EnableRaisingEvents; }
            set { this.ProcessInstance.EnableRaisingEvents = value; }
        }
        /// <summary>
        /// Dispoes the process instance.
        /// </summary>
        public void Dispose()
        {
            // Dispose does not stop the process; it only releases the handle this wrapper holds.
            this.ProcessInstance.Dispose();
        }
    }
}
