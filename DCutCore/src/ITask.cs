using System;

namespace DCut.Core
{
    /// <summary>
    /// Provides a common interface for both FileCutters and FileCompressors.
    /// </summary>
    public interface ITask
    {
        /// <summary>
        /// Gets a Boolean representing whether or not the editing of files is in progress.
        /// </summary>
        /// <value>A Boolean representing whether or not the editing is in progress.</value>
        bool IsRunning { get; }

        /// <summary>
        /// Gets an integer representing the percentage of the current pass that is complete.
        /// </summary>
        /// <value>An int value representing the percentage complete in the range 0-100.</value>
        int PercentComplete { get; }

        /// <summary>
        /// Sets the remote source file path.
        /// </summary>
        /// <param name="sourceFilePath">A full or relative path to the source file.</param>
        /// <exception cref="System.ArgumentNullException">The source file argument is null.</exception>
        /// <exception cref="System.ArgumentException">The source file argument is does not point to a valid file.</exception>
        void SetSourceFile(string sourceFilePath);

        /// <summary>
        /// Sets the remote destination file path.
        /// </summary>
        /// <param name="destFilePath">A full or relative path to the desired output file.</param>
        /// <exception cref="System.ArgumentNullException">The destFilePath argument is null.</exception>
        void SetDestFile(string destFilePath);

        /// <summary>
        /// Gets the extension of the destination file.
        /// </summary>
        /// <returns>A string specifying the file extension of the destination file.</returns>
        string GetOutputFileType();

        /// <summary>
        /// Starts the editing of a file from the source file to the destination file.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the cutting process and checks for completion errors.
        /// </summary>
        void Stop();
    }
}
