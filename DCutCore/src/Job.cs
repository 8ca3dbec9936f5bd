using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using DCut.Api;

namespace DCut.Core
{
    /// <summary>
    /// Represents a work item in a <see cref="JobQueue"/>.
    /// </summary>
    [Serializable]
    public class Job
    {
        /// <summary>
        /// The path to the source file this job will work on.
        /// </summary>
        public string SourceFilePath;
        /// <summary>
        /// The destination file path where the output of this job will go.
        /// </summary>
        public string DestinationFilePath;

        /// <summary>
        /// The Segment array this Job will remove from its source file.
        /// </summary>
        public Segment[] Segments;

        /// <summary>
        /// True if the SourceFilePath points to a dvrms file, and the Compress Segments option was chosen.
        /// </summary>
        public bool CompressFile;

        /// <summary>
        /// True if the segments option was chosen.
        /// </summary>
        public bool CutFile;

        /// <summary>
        /// Indicates whether or not the source file is to be deleted.
        /// </summary>
        public bool DeleteSourceFile;

        /// <summary>
        /// Date this Job was created.
        /// </summary>
        public DateTime CreationDate;

        /// <summary>
        /// An array of dvr2wmv profiles file names.
        /// </summary>
        public string[] Profiles;

        /// <summary>
        /// Indicates whether or not the source and destination will be linked
        /// by the recording setup service.
        /// </summary>
        public bool LinkSourceAndDestinationFiles = false;

        /// <summary>
        /// The file path where this job resides.
        /// </summary>
        [XmlIgnore]
        public string FilePath;

        /// <summary>
        /// A unique job ID created at construction time.
        /// </summary>
        [XmlIgnore]
        public Guid JobID;

        /// <summary>
        /// Initializes a new job.
        /// </summary>
        public Job()
        {
            this.JobID = Guid.NewGuid();
            this.CreationDate = DateTime.Now;
        }

        /// <summary>
        /// Deserializes an XML file into a Job object.
        /// </summary>
        /// <param name="inFile">Path to the Job xml definition file.</param>
        /// <returns>A Job object.</returns>
        public static Job ReadFromXML(string inFile)
        {
            //If the specified file doesn't exist. Throw an exception.
            if(!File.Exists(inFile))
            {
                throw new FileNotFoundException("File doesn't exist. File path: " + inFile);
            }
            
            Job newJob;
            
            using(StreamReader reader = new StreamReader(inFile))
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so the job file cannot pull in external
                // entities.
                settings.ProhibitDtd = true;
                settings.XmlResolver = null;
                newJob = (Job)xmlSerializer.Deserialize(XmlReader.Create(reader, settings));
                reader.Close();

                newJob.FilePath = inFile;

                //If there are no profiles, or a profile doesn't exist, we'll use the default profile specified by the config manager.
                if(newJob.Profiles == null)
                    newJob.Profiles = new string[] {ConfigurationManager.Instance.GetConfiguration().DefaultProfiles[0] };
                for(int i = 0; i < newJob.Profiles.Length; i++)
                {
                    if(!File.Exists(newJob.Profiles[i]))
                    {
                        newJob.Profiles = new string[] {ConfigurationManager.Instance.GetConfiguration().DefaultProfiles[0] };
                        break;
                    }
                }
            }

            return newJob;
        }

        /// <summary>
        /// Serializes this Job into an XML file, which then is its FilePath.
        /// </summary>
        /// <param name="outFile">Path to the Job xml definition file.</param>
        public void WriteToXML(string outFile)
        {
            lock(syncRoot)
            {
                using(StreamWriter writer = new StreamWriter(outFile))
                {
                    xmlSerializer.Serialize(writer, this);
                }
            }

            this.FilePath = outFile;
        }

        private static XmlSerializer xmlSerializer = new XmlSerializer(typeof(Job));
        private static object syncRoot = new object();
    }
}
