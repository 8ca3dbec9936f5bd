using System;

namespace DCut.Core
{
    /// <summary>
    /// Holds the COM class identifiers used when creating COM objects.
    /// </summary>
    public sealed class ClsidConstants
    {
        /// <summary>
        /// The class identifier of the stream buffer recording composer.
        /// </summary>
        public static readonly Guid StreamBufferComposeRecording = new Guid("D682C4BA-A90A-42FE-B9E1-03109849C423");

        /// <summary>
        /// Creates a new instance of the <see cref="ClsidConstants"/> class.
        /// </summary>
        public ClsidConstants()
        {
        }
    }
}
