namespace DCut.Core
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Threading;
    using DCut.Api;

    /// <summary>
    /// The WmvFileCutter class is a wrapper around the asfcut.exe application, which
    /// handles cutting of wmv and asf file types.
    /// </summary>
    public class WmvFileCutter : IFileCutter
    {
        #region Constants
        private const string AsfCutCommandName = "asfcut.exe";
        /// <summary>
        /// Source, output and segments-file paths are placed in quotes so paths with spaces
        /// survive; -bw sets a fixed buffer window value.
        /// </summary>
        private const string AsfCutParametersString = "-i \"{0}\" -o \"{1}\" -s \"{2}\" -bw 5000000";
        #endregion

        #region Fields
        private Configuration config;
        private volatile bool isRunning = false;
        private volatile int percentComplete = 0;
        private bool succeeded = false;

        private Process process = null;

        private string sourceFile = string.Empty;
        private string destFile = string.Empty;
        private string segmentsFile = string.Empty;

        private Segment[] segments = null;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the <see cref="WmvFileCutter"/> class.
        /// </summary>
        public WmvFileCutter()
        {
            // The configuration is read once when the cutter is built; later registry changes do
            // not affect this instance.
            this.config = ConfigurationManager.Instance.GetConfiguration();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets a boolean value representing whether or not the cutting operation is active.
        /// </summary>
        /// <returns>True if the cutter is in progress, false otherwise.</returns>
        public bool IsRunning 
        { 
            get 
            {
                return this.isRunning; 
            }
        }

        /// <summary>
        /// Gets an integer representing the percentage complete for the ASF file cutting operation.
        /// </summary>
        /// <returns>An integer representing the percentage complete in the range 0 - 100.</returns>
        public int PercentComplete 
        { 
            get 
            { 
                return this.percentComplete;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Sets the path to the file to be cut.
        /// </summary>
        /// <param name="sourceFilePath">A valid and/or relative path to an ASF/WMV file.</param>
        /// <exception cref="System.ArgumentNullException">The source file argument is null.</exception>
        /// <exception cref="System.ArgumentException">The source file argument is does not point to a valid file.</exception>
        public void SetSourceFile(string sourceFilePath)
        {
            if (sourceFilePath == null) throw new ArgumentNullException("sourceFilePath");
            if (!File.Exists(sourceFilePath)) throw new ArgumentException("The source file path does not exist");

            this.sourceFile = sourceFilePath;
        }

        /// <summary>
        /// Sets the remote destination file path.
        /// </summary>
        /// <param name="destFilePath">A full or relative path to the desired output file.</param>
        /// <exception cref="System.ArgumentNullException">The destFilePath argument is null.</exception>
        public void SetDestFile(string destFilePath)
        {
            if (destFilePath == null) throw new ArgumentNullException("destFilePath");
            this.destFile = destFilePath;
        }

        /// <summary>
        /// Sets the array of segments to be removed during the Start method.
        /// </summary>
        /// <remarks>
        /// A segment represents a portion of the video stream that will remain after the cut
        /// operation is performed.  Arrays of segments often overlap, since they represent the
        /// various chunks of video that we are going to concatenate together.
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">The segments array is null.</exception>
        /// <exception cref="System.ArgumentException">The segments array contains 0 elements.</exception>
        public void SetSegments(Segment[] segments)
        {
            if (segments == null) throw new ArgumentNullException("segments");
            if (segments.Length == 0) throw new ArgumentException("The segments array contains 0 elements");
            this.segments = segments;
        }

        /// <summary>
        /// Gets the extension of the destination file.
        /// </summary>
        /// <returns>A string specifying the file extension of the destination file.</returns>
        public string GetOutputFileType()
        {
            return "wmv";
        }

        /// <summary>
        /// Starts the cutting of the file given as the source file argument, writing a new file to 
        /// the destination file.
        /// </summary>
        /// <remarks>
        /// This method will return without waiting for the cut operation to finish.
        /// </remarks>
        public void Start()
        {
            // isRunning is cleared only by the monitor thread, so a second Start must wait for it.
            if (isRunning) throw new InvalidOperationException("Cannot start cutting becuase a cut is already in progress.");
            this.ValidateInputs();

            // Generate Segment file
            this.segmentsFile = this.GenerateSegmentsFile(this.sourceFile, this.segments);

            // Build command line
            string filePath = ConfigurationManager.InstallPath + "\\" + AsfCutCommandName;
            string arguments = String.Format(AsfCutParametersString, this.sourceFile, this.destFile, this.segmentsFile);
            Log.Instance.LogMessage(LogLevel.Debug, "The arguments for FileCutter are {0}", arguments);

            // Start Process
            ProcessStartInfo processInfo = this.CreateProcessStartInfo(filePath, arguments);
            this.process = Process.Start(processInfo);
            // Idle priority keeps the cut from competing with playback on the same machine; a
            // process that has already exited needs none.
            try { this.process.PriorityClass = ProcessPriorityClass.Idle; }
            catch (InvalidOperationException) { }

            isRunning = true;
            percentComplete = 0;
            succeeded = false;

            Thread thread = new Thread(new ThreadStart(this.MonitorAsfCutThread));
            thread.Start();
        }

        /// <summary>
        /// Stops the cutting of the source file. Does not work while a cut operation is in progress.
        /// </summary>
        /// <remarks>
        /// Use this method to check if an error occured during the cut operation.  If the cut succeeded,
        /// then this method returns nothing.  If the cut failed for some reason, a
        /// <see cref="System.InvalidOperationException"/> is thrown.
        /// </remarks>
        public void Stop()
        {
            // Stop cannot cancel anything; it only reports the result once the monitor thread has
            // finished.
            if (this.IsRunning) throw new InvalidOperationException("Stop not supported while cut is in progress");
            if (!this.succeeded) throw new InvalidOperationException("Cut of file failed.");
        }

        private void ValidateInputs()
        {
            if (this.sourceFile == string.Empty) throw new InvalidOperationException("Source file path is not set to a valid path");
            if (this.destFile == string.Empty) throw new InvalidOperationException("Destination file path is not set to a valid path");
            if (this.segments == null) throw new InvalidOperationException("Segments not set to a valid segment array.");
        }

        private string GenerateSegmentsFile(string sourceFilePath, Segment[] segments)
        {
            int directoryDelimeterIndex = sourceFilePath.LastIndexOf('\\');
            int dotIndex = sourceFilePath.LastIndexOf('.');
            //Since segments files go in the destination directory..
            string fileNameWithoutPathOrExtension = sourceFilePath.Substring(directoryDelimeterIndex + 1, dotIndex - directoryDelimeterIndex - 1);
            string segmentFile = config.EditedFileDestinationPath + @"\" + fileNameWithoutPathOrExtension + ".segments";

            using (TextWriter wr = new StreamWriter(segmentFile, false))
            {
                foreach (Segment segment in segments)
                {
                    // One line per segment: start time, then duration, each written with the
                    // current culture's number format.
                    wr.WriteLine("{0} {1}", segment.StartTime, segment.Duration);
                }
                wr.Flush();
            }

            return segmentFile;
        }

        private ProcessStartInfo CreateProcessStartInfo(string command, string arguments)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo(command, arguments);
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.RedirectStandardOutput = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;

            return processInfo;
        }

        /// <summary>
        /// This private method implements a thread that waits for the asfcut process to exit
        /// and then sets the appropriate state on the WMVFileCutter, depending on the
        /// return value and standard out stream output of the asfcut process.
        /// </summary>
        private void MonitorAsfCutThread()
        {
            // Standard output is read in full before WaitForExit; waiting first could block
            // forever once asfcut fills the pipe.
            string output = this.process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Log.Instance.LogMessage(LogLevel.Information, "Output from asfcut:\r\n{0}", output);

            // Any mention of "-bw" in the output is taken to mean the buffer window was too small.
            if (output.IndexOf("-bw") != -1)
            {
                DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Error, "Size of buffer window insufficient.  Encoding Failed");
                succeeded = false;
            }
            else if (output.IndexOf("error")!= -1 || output.IndexOf("ERROR") != -1)
            {
                DCut.Api.Log.Instance.LogMessage(DCut.Api.LogLevel.Error, "Errors occured during encoding.  Encoding Failed");
                succeeded = false;
            }
            else
            {
                // Only output with no error markers falls back to the exit code.
                succeeded = process.ExitCode == 0;
            }
            process.Dispose();
            // percentComplete jumps from 0 to 100 only at exit; no progress is reported in
            // between. It is set before isRunning is cleared, so a caller that sees the cut
            // finished also sees 100.
            this.percentComplete = 100;
            isRunning = false;

            if (this.config.ShouldDeleteSegmentFile)
            {
                try
                {
                    File.Delete(this.segmentsFile);
                }
                catch (Exception exception)
                {
                    Log.Instance.LogMessage(LogLevel.Warning, "Unable to delete segment file: {0}", exception);
                }
            }
        }

        #endregion
    }
}
