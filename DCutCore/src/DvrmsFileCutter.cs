namespace DCut.Core
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Runtime.InteropServices;
    using SBE;
    using DCut.Core.WMFSDKWrapper;
    using DCut.Api;

    /// <summary>
    /// The DvrmsFileCutter class is a wrapper around the IStreamBufferRecComp interface, which
    /// handles cutting of dvrms files.
    /// </summary>
    public class DvrmsFileCutter : IFileCutter
    {
        #region Fields
        private int currentPosition;
        /// <summary>
        /// Segment durations are summed in whole seconds, the same unit GetCurrentLength reports,
        /// so the two can be compared.
        /// </summary>
        private int totalLength;
        /// <summary>
        /// Also serves as the running flag: IsRunning is true only while this thread is alive.
        /// </summary>
        private Thread mainWorkerThread = null;
        /// <summary>
        /// Set by the append thread or the worker and read by Stop; the first error of a run is
        /// kept here until the next Start clears it.
        /// </summary>
        private Exception appendException = null;

        /// <summary>
        /// One shared parameter block, filled just before each append thread starts. Only one
        /// append thread may run at a time, because a second would overwrite the first one's
        /// parameters.
        /// </summary>
        private AppendThreadParameters appendThreadParameters = new AppendThreadParameters();

        private bool phaseTwo = false;

        private string sourceFile = string.Empty;
        private string destFile = string.Empty;
        private Segment[] segments = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new instance of the <see cref="DvrmsFileCutter"/> class.
        /// </summary>
        public DvrmsFileCutter()
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets a Boolean representing whether or not the editing of files is in progress.
        /// </summary>
        /// <value>A Boolean representing whether or not the editing is in progress.</value>
        public bool IsRunning
        {
            get
            {
                if (mainWorkerThread == null) return false;
                return mainWorkerThread.IsAlive;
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
                if (!this.IsRunning) return 0;

                // Cutting and merging are each weighted as half of the progress
                if (totalLength == 0) percentage = 0;
                else
                {
                    // Each phase counts as half. Example: 30 of 120 seconds done in phase two
                    // gives 12 + 50 = 62.
                    percentage = (int)(((float)currentPosition / (float)totalLength) * 50);
                    if (phaseTwo) percentage += 50;
                }

                return percentage;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets the file to be cut the Start method.
        /// </summary>
        /// <param name="sourceFilePath">A full or relative path to the source dvr-ms file.</param>
        /// <exception cref="System.ArgumentNullException">The source file argument is null.</exception>
        /// <exception cref="System.ArgumentException">The source file argument is does not point to a valid file.</exception>
        public void SetSourceFile(string sourceFilePath)
        {
            if (sourceFilePath == null) throw new ArgumentNullException("sourceFilePath");
            if (!File.Exists(sourceFilePath)) throw new ArgumentException("The source file path does not exist");
            
            this.sourceFile = sourceFilePath;
        }

        /// <summary>
        /// Gets the extension of the destination file.
        /// </summary>
        /// <returns>A string specifying the file extension of the destination file.</returns>
        public string GetOutputFileType()
        {
            return "dvr-ms";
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
        /// Starts the editing of dvr-ms files from the source file to the destination file.
        /// </summary>
        public void Start()
        {
            this.ValidateSettings();
            this.Initialize();

            ThreadStart threadStart = new ThreadStart(this.EditFilesWorkerThreadProc);
            mainWorkerThread = new Thread(threadStart);
            mainWorkerThread.Start();
        }

        public void Stop()
        {
            // Abort ends the worker, whose catch closes the composer it holds; the error check below
            // still reports any failure recorded before the abort, but not the abort itself.
            if (mainWorkerThread.IsAlive) { mainWorkerThread.Abort(); mainWorkerThread.Join(); }
            if (appendException != null)
            {
                throw new ApplicationException("An error occurred while editing a DVR-MS File", this.appendException);
            }
        }

        private void Initialize()
        {
            // All counters are reset for each Start, so one instance can run more than once.
            totalLength = 0;
            currentPosition = 0;
            appendException = null;
            phaseTwo = false;

            // Duration is truncated to whole seconds per segment before summing, so 10.7 + 10.7
            // adds up to 20, not 21.
            foreach (Segment segment in this.segments) totalLength += (int)segment.Duration;
        }
        
        /// <summary>
        /// Runs before Initialize loops over the segments, so a missing array is reported here.
        /// </summary>
        private void ValidateSettings()
        {
            if (this.sourceFile == string.Empty) throw new InvalidOperationException("Source file path is not set to a valid path");
            if (this.destFile == string.Empty) throw new InvalidOperationException("Destination file path is not set to a valid path");
            if (this.segments == null) throw new InvalidOperationException("Segments not set to a valid segment array.");
        }

        /// <summary>
        /// Private method which runs on a worker thread and performs the actual editing of the sourceFile.
        /// </summary>
        private void EditFilesWorkerThreadProc()
        {
            Thread appendThread = null;
            IStreamBufferRecComp composerObj = null;

            try
            {
                // Resolves the composer's COM class from the registry; null means the class is not
                // registered on this machine.
                System.Type type = System.Type.GetTypeFromCLSID(ClsidConstants.StreamBufferComposeRecording);
                if (type == null)
                {
                    throw new NotSupportedException("DirectX (9 or higher) not installed?");
                }

                for (int i = 0; i < this.segments.Length; i++)
                {
                    // Create a new composer object for the current segment
                    composerObj = (IStreamBufferRecComp)Activator.CreateInstance(type);
                    // Temporary files sit next to the destination with an index suffix, for
                    // example "show.dvr-ms" gives "show_0.dvr-ms".
                    string segmentFileName = Path.ChangeExtension(destFile, null) + String.Format("_{0}.dvr-ms", i);

                    // Progress for earlier segments, so the current segment's position is added on
                    // top of it.
                    int currentCompletion = currentPosition;

                    // Delete the output file if it already exists
                    if (File.Exists(segmentFileName)) File.Delete(segmentFileName);
                    // The source file is passed in as the template whose stream profile the new
                    // file copies.
                    composerObj.Initialize(segmentFileName, sourceFile);
                    appendThread = this.StartAppendExThread(composerObj, this.sourceFile, this.segments[i]);

                    // Append calls block, so they run on a separate thread while this loop polls
                    // the length every 100 ms to update progress.
                    while (appendThread.IsAlive)
                    {
                        Thread.Sleep(100);

                        int segmentPosition;
                        int result = composerObj.GetCurrentLength(out segmentPosition);
                        if (result != 0) Marshal.ThrowExceptionForHR(result);

                        this.currentPosition = currentCompletion + segmentPosition;
                    }

                    if (appendException != null)
                    {
                        throw new ApplicationException("An error occurred while editing a dvr-ms file", appendException);
                    }

                    // Snaps progress to the segment's full length even if the last poll fell
                    // short.
                    currentPosition = currentCompletion + (int)this.segments[i].Duration;

                    composerObj.Close();
                    Marshal.ReleaseComObject(composerObj);
                    composerObj = null;
                }

                // Phase one acomplished, now we need to recompound the files
                phaseTwo = true;
                // Phase two measures the merged file's length, so progress restarts from zero.
                this.currentPosition = 0;

                // Then we are going to make a composer object to put it all together
                // Delete the output file if it already exists
                if (File.Exists(this.destFile)) File.Delete(this.destFile);

                composerObj = (IStreamBufferRecComp)Activator.CreateInstance(type);
                composerObj.Initialize(this.destFile, this.sourceFile);
                // Seconds are converted to 100-nanosecond units, the unit used for DirectShow
                // times and the metadata durations.
                this.CopyMetadata(this.sourceFile, composerObj, (ulong)(this.totalLength * 10000000.0));

                for (int i = 0; i < segments.Length; i++)
                {
                    string segmentFileName = Path.ChangeExtension(destFile, null) + String.Format("_{0}.dvr-ms", i);

                    appendThread = this.StartAppendThread(composerObj, segmentFileName);

                    while (appendThread.IsAlive)
                    {
                        Thread.Sleep(100);

                        // Writes straight into the field, so PercentComplete sees the merged
                        // length grow.
                        int result = composerObj.GetCurrentLength(out currentPosition);
                        if (result != 0) Marshal.ThrowExceptionForHR(result);
                    }

                    if (appendException != null)
                    {
                        throw new ApplicationException("An error occurred while merging dvr-ms file segments", appendException);
                    }

                    // Each temporary file is deleted once merged; if a failure happens earlier,
                    // the remaining segment files are left on disk.
                    File.Delete(segmentFileName);

                }
                composerObj.Close();
                Marshal.ReleaseComObject(composerObj);
                composerObj = null;
            }
            catch (Exception exception)
            {
                // Exceptions are stored, not rethrown, because nothing would catch them on this
                // thread; Stop rethrows them wrapped. An abort from Stop is a cancel, not an error.
                if (!(exception is ThreadAbortException)) this.appendException = exception;

                if (appendThread != null && appendThread.IsAlive) appendThread.Abort();
                if (composerObj != null)
                {
                    composerObj.Close();
                    Marshal.ReleaseComObject(composerObj);
                    composerObj = null;
                }
            }
        }

        /// <summary>
        /// Performs the actual copying of metadata from one file to another.
        /// </summary>
        /// <param name="wszSourceFileName">The path to the source file.</param>
        /// <param name="pRecComp">The target segments file.</param>
        /// <param name="qwDuration">A ulong variable representing the new duration.</param>
        private void CopyMetadata(string wszSourceFileName, IStreamBufferRecComp pRecComp, ulong qwDuration)
        {
            IStreamBufferRecordingAttribute targetAttributesFile;
            IWMMetadataEditor wmEditor;
            IWMHeaderInfo3 wmHeaderInfo;
            ushort wAttributeCount = 0;
            ushort wStream = 0;

            // Create and open the metadata editor
            WMFSDKFunctions.WMCreateEditor(out wmEditor);
            wmEditor.Open(wszSourceFileName);

            // Get the target attributes file from the target IStreamBufferRecComp interface
            targetAttributesFile = (IStreamBufferRecordingAttribute)pRecComp;

            // Get the number of attributies in the source file and loop through it
            wmHeaderInfo = (IWMHeaderInfo3)wmEditor;
            // Stream 0 holds the file-level attributes.
            wmHeaderInfo.GetAttributeCountEx(wStream, out wAttributeCount);

            for (ushort i = 0; i < wAttributeCount; i++)
            {
                WMT_ATTR_DATATYPE wmAType;
                ushort wLangId = 0;
                string pwszName = null;
                byte[] pValue = null;
                ushort pcbLength = 0;
                uint pcbValue = 0;

                // Get the size needed for the name string
                wmHeaderInfo.GetAttributeByIndexEx(wStream, i, pwszName, ref pcbLength, out wmAType, out wLangId, pValue, ref pcbValue);

                // Size the name string and the value array
                pwszName = new string('\0', pcbLength);
                pValue = new byte[pcbValue];

                // Get the name string and value from the metadata editor file
                wmHeaderInfo.GetAttributeByIndexEx(wStream, i, pwszName, ref pcbLength, out wmAType, out wLangId, pValue, ref pcbValue);

                // The buffer length counts the name's terminating null, which is dropped so the
                // names below compare exactly.
                pwszName = pwszName.TrimEnd('\0');
                if (pwszName.Equals("WM/MediaOriginalRunTime"))
                {
                    // If the new name is MediaOriginalRunTime, then set it to the new duration
                    byte[] duration = BitConverter.GetBytes(qwDuration);
                    SetAttributeAndFlush(targetAttributesFile, pwszName, (STREAMBUFFER_ATTR_DATATYPE)wmAType, duration, wmEditor);
                }
                else if (pwszName.Equals("WM/WMRVEncodeTime"))
                {
                    ulong encodeTime = BitConverter.ToUInt64(pValue, 0);
                    // The end time is rebuilt as encode start plus the new duration, so it matches
                    // the shorter file.
                    ulong endTime = encodeTime + qwDuration;
                    byte[] endTimeConv = BitConverter.GetBytes(endTime);
                    SetAttributeAndFlush(targetAttributesFile, "WM/WMRVEndTime", (STREAMBUFFER_ATTR_DATATYPE)wmAType, endTimeConv, wmEditor);
                }
                else if (pwszName.Equals("WM/WMRVEndTime"))
                {
                    // Drop media end time and recalculate above
                    continue;
                }
                else
                {
                    // Not any of the above, copy them directly over
                    SetAttributeAndFlush(targetAttributesFile, pwszName, (STREAMBUFFER_ATTR_DATATYPE)wmAType, pValue, wmEditor);
                }
            }

            // We are done, so close everything down
            wmEditor.Close();
            Marshal.ReleaseComObject(wmEditor);
        }

        /// <summary>
        /// Sets an attribute in the attribute file and then flushes it.
        /// </summary>
        /// <param name="targetFile">The <see cref="IStreamBufferRecordingAttribute"/> to set the attribute on.</param>
        /// <param name="attributeName">A string representing the name of the attribute.</param>
        /// <param name="attributeType">The <see cref="STREAMBUFFER_ATTR_DATATYPE"/> of the attribute being set.</param>
        /// <param name="attributeValue">A byte array representing the value of the attribute.</param>
        /// <param name="editor">The <see cref="IWMMetadataEditor"/> to use to flush the attribute modifications to the file.</param>
        private void SetAttributeAndFlush(IStreamBufferRecordingAttribute targetFile, string attributeName, STREAMBUFFER_ATTR_DATATYPE attributeType, byte[] attributeValue, IWMMetadataEditor editor)
        {
            try
            {
                // Any COM failure while setting or flushing one attribute is ignored, so a
                // rejected attribute is skipped and copying carries on. An empty value is passed
                // by a one-byte array, with its length of 0.
                ushort attributeLength = (ushort)attributeValue.Length;
                if (attributeLength == 0) attributeValue = new byte[1];
                targetFile.SetAttribute(0, attributeName, attributeType, ref attributeValue[0], attributeLength);
                editor.Flush();
            }
            catch (COMException)
            {
            }
        }

        private Thread StartAppendThread(IStreamBufferRecComp recComp, string sourceFile)
        {
            Thread appendThread = null;
            appendThreadParameters.AppendEx = false;
            appendThreadParameters.SourceFile = sourceFile;
            appendThreadParameters.RecordingComposer = recComp;
            ThreadStart start = new ThreadStart(this.AppendThreadProc);

            appendThread = new Thread(start);

            try
            {
                appendThread.Start();
            }
            catch
            {
                if (appendThread.IsAlive) appendThread.Abort();
                throw;
            }

            return appendThread;
        }

        private Thread StartAppendExThread(IStreamBufferRecComp recComp, string sourceFile, Segment segment)
        {
            Thread appendThread = null;
            appendThreadParameters.AppendEx = true;
            appendThreadParameters.SourceFile = sourceFile;
            appendThreadParameters.Segment = segment;
            appendThreadParameters.RecordingComposer = recComp;
            ThreadStart start = new ThreadStart(this.AppendThreadProc);

            appendThread = new Thread(start);

            try
            {
                appendThread.Start();
            }
            catch
            {
                if (appendThread.IsAlive) appendThread.Abort();
                throw;
            }

            return appendThread;
        }

        private void AppendThreadProc()
        {
            try
            {
                int result = 0;

                if (appendThreadParameters.AppendEx)
                {
                    // Segment times in seconds are scaled to 100 ns units, for example 12.5 s
                    // becomes 125000000.
                    result = appendThreadParameters.RecordingComposer.AppendEx(
                        appendThreadParameters.SourceFile,
                        (long)(appendThreadParameters.Segment.StartTime * 10000000.0),
                        (long)(appendThreadParameters.Segment.EndTime * 10000000.0));
                }
                else
                {
                    result = appendThreadParameters.RecordingComposer.Append(
                        appendThreadParameters.SourceFile);
                }

                // Failing HRESULTs become exceptions so they reach appendException through the
                // catch below.
                if (result != 0) Marshal.ThrowExceptionForHR(result);

            }
            catch (Exception exception)
            {
                if (!(exception is ThreadAbortException)) this.appendException = exception;
            }
        }

        /// <summary>
        /// Nested struct encapsulating parameters used by the AppendThreadProc method.
        /// </summary>
        public struct AppendThreadParameters
        {
            /// <summary>
            /// A string representing the source file path.
            /// </summary>
            public string SourceFile;

            /// <summary>
            /// The segment of the source file to append.
            /// </summary>
            public Segment Segment;

            public bool AppendEx;

            public IStreamBufferRecComp RecordingComposer;
        }
        #endregion
    }

}
