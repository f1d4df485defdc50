namespace seltevan.Wrappers
{
    using System.Diagnostics;

    /// <summary>
    /// Process start info wrapper class.
    /// </summary>
    public class ProcessStartInfoWrapper : IProcessStartInfo
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessStartInfoWrapper"/> class.
        /// </summary>
        public ProcessStartInfoWrapper()
        {
            // Instance is always set by the end of every constructor, so members that read it need
            // no null check.
            this.Initialize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessStartInfoWrapper"/> class.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        public ProcessStartInfoWrapper(string fileName)
        {
            this.Initialize(fileName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessStartInfoWrapper"/> class.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="arguments">
        /// The arguments.
        /// </param>
        public ProcessStartInfoWrapper(string fileName, string arguments)
        {
            this.Initialize(fileName, arguments);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessStartInfoWrapper"/> class.
        /// </summary>
        /// <param name="processStartInfo">
        /// The process start info.
        /// </param>
        public ProcessStartInfoWrapper(ProcessStartInfo processStartInfo)
        {
            // Keeps the given object as it is, so changes made through Instance also change the
            // caller's ProcessStartInfo.
            this.Initialize(processStartInfo);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the wrapper.
        /// </summary>
        public void Initialize()
        {
            this.Instance = new ProcessStartInfo();
        }

        /// <summary>
        /// Initializes the wrapper.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        public void Initialize(string fileName)
        {
            this.Instance = new ProcessStartInfo(fileName);
        }

        /// <summary>
        /// Initializes the wrapper.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="arguments">
        /// The arguments.
        /// </param>
        public void Initialize(string fileName, string arguments)
        {
            // Initialize replaces Instance; a ProcessWrapper that already took the earlier
            // Instance keeps using that one.
            this.Instance = new ProcessStartInfo(fileName, arguments);
        }

        /// <summary>
        /// Initializes the wrapper.
        /// </summary>
        /// <param name="processStartInfo">
        /// The process start info.
        /// </param>
        public void Initialize(ProcessStartInfo processStartInfo)
        {
            // A null argument leaves Instance null; ProcessWrapper.StartInfo's setter then hands
            // null to the process.
            this.Instance = processStartInfo;
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the arguments.
        /// </summary>
        public string Arguments { get { return this.Instance.Arguments; } set { this.Instance.Arguments = value; } }

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName { get { return this.Instance.FileName; } set { this.Instance.FileName = value; } }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        public ProcessStartInfo Instance { get; private set;  }

        /// <summary>
        /// Gets or sets a value indicating whether use shell execute.
        /// </summary>
        public bool UseShellExecute { get { return this.Instance.UseShellExecute; } set { this.Instance.UseShellExecute = value; } }

        /// <summary>
        /// Gets or sets a value indicating whether redirect standard output.
        /// </summary>
        public bool RedirectStandardOutput { get { return this.Instance.RedirectStandardOutput; } set { this.Instance.RedirectStandardOutput = value; } }

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        public string WorkingDirectory { get { return this.Instance.WorkingDirectory; } set { this.Instance.WorkingDirectory = value; } }

        #endregion
    }
}
