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
        public static readonly Guid StreamBufferComposeRecording;

        /// <summary>
        /// Creates a new instance of the <see cref="ClsidConstants"/> class.
        /// </summary>
        public ClsidConstants()
        {
        }
    }
}
