namespace DCut.Core
{
    using System;
    using DCut.Api;

    /// <summary>
    /// Provides a common interface for file cutters.
    /// </summary>
    public interface IFileCutter : ITask
    {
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
        void SetSegments(Segment[] segments);
    }
}
