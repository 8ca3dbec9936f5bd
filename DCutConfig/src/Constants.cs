/*
 * Holds read-only placeholder strings: default text for a new rule's description, destination path
 * and filename filter, plus a marker that stands for the install directory.
 */
using System.IO;

namespace DCut.Config
{
    public sealed class Constants
    {
        #region Default rule values

        public static readonly string NewRuleDescription = "<Enter a description for your rule's here>";
        public static readonly string NewRuleDestinationPath = "<Enter the destination path for your rule's output files here>";
        public static readonly string NewRuleFilenameFilter = "<Enter word or phrase to identify files to process>";

        #endregion Default rule values

        public static readonly string DcutLocalPathText = "<DCut Install Directory>";

        /// <summary>
        /// The private constructor blocks instances, so callers read these fields statically.
        /// </summary>
        private Constants() { }
    }
}
