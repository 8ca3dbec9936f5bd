namespace DCut.Core
{
    using System;
    using System.IO;
    using DCut;
    using DCut.Api;
    using dvr2wmv;

    /// <summary>
    /// The DvrmsCompressor class is a wrapper around the ICDvr2WMV interface, which
    /// handles dvr-ms to wmv file conversions.
    /// </summary>
    public class DvrmsCompressor : ITask
    {
        #region Fields
        private bool compatabilityMode;
        /// <summary>
        /// One COM converter at a time; Stop disposes it and creates a fresh one for the next Start.
        /// </summary>
        private ICDvr2WMV compressor = new CCDvr2WMVClass();
        
        private bool inSecondPass = false;
        private bool isRunning = false;
        private string sourceFile = string.Empty;
        private string destFile = string.Empty;
        private string profileFile = string.Empty;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the <see cref="DvrmsCompressor"/> class.
        /// </summary>
        public DvrmsCompressor()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a boolean value representing whether or not to use the compatability mode.
        /// </summary>
        /// <value>True if compatability mode should be used, false otherwise.</value>
        public bool CompatabilityMode
        {
            get
            {
                return compatabilityMode;
            }
            set
            {
                // The COM property takes 1 or 0 rather than a bool.
                if (value == true) compressor.CompatibilityMode = 1;
                else compressor.CompatibilityMode = 0;

                compatabilityMode = value;
            }
        }

        /// <summary>
        /// Gets a boolean value representing whether or not the compressor is active.
        /// </summary>
        /// <value>True if the compressor is active, false otherwise.</value>
        public bool IsRunning
        {
            // This getter changes state: in two-pass mode the first IsFinished reading only marks
            // the second pass, and only the next one clears isRunning. Polling it is what moves
            // the pass forward.
            get
            {
                if (compressor.IsFinished == 1)
                {
                    if (compressor.TwoPass == 1)
                    {
                        if (!inSecondPass) inSecondPass = true;
                        else isRunning = false;
                    }
                    else
                    {
                        isRunning = false;
                    }
                }

                return isRunning;
            }
        }

        /// <summary>
        /// Gets an integer representing the percentage of the current pass that is complete.
        /// </summary>
        /// <value>An int value representing the percentage complete in the range 0-100.</value>
        public int PercentComplete
        {
            get
            {
                int percentage = 0;

                // Reading IsRunning here can itself advance inSecondPass.
                if (!IsRunning) return 0;

                if (compressor.Duration > 0)
                {
                    // Position divided by duration, scaled to 0-100; a zero duration keeps 0 and
                    // avoids dividing by zero.
                    percentage = (int)(((float)compressor.CurrentPosition / (float)compressor.Duration) * 100);
                }

                // Each pass counts as half: in two-pass mode 60 % of the second pass reports 30 +
                // 50 = 80.
                if (compressor.TwoPass == 1)
                {
                    percentage /= 2;
                    if (inSecondPass) percentage += 50;
                }

                return percentage;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Sets the file to be compressed during the Start method.
        /// </summary>
        /// <param name="sourceFilePath">A full or relative valid path to the source file.</param>
        /// <exception cref="System.ArgumentNullException">The sourceFilePath is null.</exception>
        /// <exception cref="System.ArgumentException">The sourceFilePath doe not point to a valid file.</exception>
        public void SetSourceFile(string sourceFilePath)
        {
            if (sourceFilePath == null) throw new ArgumentNullException("sourceFilePath");
            if (!File.Exists(sourceFilePath)) throw new ArgumentException("The specified source file does not exist");
            
            sourceFile = sourceFilePath;
        }

        /// <summary>
        /// Sets the desination for the file to be compressed during the Start method.
        /// </summary>
        /// <param name="destinationFilePath">A full or relative path to the desired output file.</param>
        /// <exception cref="System.ArgumentNullException">The destinationFilePath is null.</exception>
        public void SetDestFile(string destinationFilePath)
        {
            if (destinationFilePath == null) throw new ArgumentNullException("destinationFilePath");
            destFile = destinationFilePath;
        }

        /// <summary>
        /// Sets the compression profile to use when compressing files on the Start method.
        /// </summary>
        /// <param name="profileFilePath">A full or relative path to a valid profile file (.Prx).</param>
        /// <exception cref="System.ArgumentNullException">The profileFilePath is null.</exception>
        /// <exception cref="System.ArgumentException">The profileFilePath does not specify a profile file.</exception>
        public void SetProfileFile(string profileFilePath)
        {
            if (profileFilePath == null) throw new ArgumentNullException("profileFilePath");
            if (!File.Exists(profileFilePath)) throw new ArgumentException("The specified profile file does not exist");
            
            profileFile = profileFilePath;
        }

        /// <summary>
        /// Returns the extension of the output file, which is always wmv.
        /// </summary>
        /// <returns>A string specifying the file extension of the output file.</returns>
        public string GetOutputFileType()
        {
            return "wmv";
        }

        /// <summary>
        /// Starts the compression of the given source file.
        /// </summary>
        public void Start()
        {
            // Initialize rereads the configuration and resets the pass flags before any settings
            // are checked, so a failed validation still leaves the state reset.
            Initialize();
            ValidateSettings();

            compressor.SourceFile = this.sourceFile;
            compressor.DestFile = this.destFile;
            compressor.Profile = this.profileFile;
            // StartConversion returns before the work finishes; progress is then read through
            // IsRunning and PercentComplete.
            compressor.StartConversion();

            isRunning = true;
        }

        /// <summary>
        /// Stops the compression of the source file.
        /// </summary>
        public void Stop()
        {
            // Dispose runs straight after StopConversion; the fresh converter reports no conversion.
            compressor.StopConversion();
            compressor.Dispose();
            compressor = new CCDvr2WMVClass();
            isRunning = false;
        }

        private void Initialize()
        {
            // The trace level and compatibility mode come from the registry on every Start,
            // overwriting any value set on the property earlier.
            Configuration config = ConfigurationManager.Instance.GetConfiguration();
            compressor.Initialize();
            compressor.TraceLevel = config.TraceLevel;

            isRunning = false;
            inSecondPass = false;
            CompatabilityMode = config.CompatabilityMode;
        }

        private void ValidateSettings()
        {
            // The profile is not checked here; an unset profile is passed on as an empty string.
            if (sourceFile == string.Empty) throw new InvalidOperationException("Source file has not been set.");
            if (destFile == string.Empty) throw new InvalidOperationException("Destination file has not been set.");
        }
        #endregion
    }
}
